using System;
using System.Linq;
using NAudio.Wave;
using System.Threading;

namespace VALMEBEX.IceLink.WebRTC.NAudio {
    /// <summary>
    /// A singleton that represents the service used by capture and render providers for 
    /// ASIO devices. Having this means that each provider doesn't need to open/close the ASIO
    /// driver as they are initialized/destroyed.
    /// </summary>
    public class NAudioAsioService {
        /// <summary>
        /// The instance is created lazily under a double-checked lock, so concurrent first calls
        /// still produce a single instance.
        /// </summary>
        private static NAudioAsioService _Instance = null;
        private static object _InstanceLock = new object();

        private int _CaptureClockRate;
        private int _CaptureChannels;

        private int _RenderClockRate;
        private int _RenderChannels;
        private int _RenderLatency;

        private object ServiceLock = new object();
        /// <summary>
        /// This counts the providers that have called Start and not yet Stop. The driver runs while
        /// it is above zero.
        /// </summary>
        private int Count = 0;

        private BufferedWaveProvider WaveProvider;
        private AsioOut AsioOut;

        /// <summary>
        /// The singleton instance.
        /// </summary>
        public static NAudioAsioService Instance {
            get {
                // Reading Instance creates the singleton with the default 20 ms latency.
                // Initialize(int) only has an effect if it is called before the first read of
                // Instance.
                Initialize();
                return _Instance;
            }
        }

        /// <summary>
        /// Initialize the singleton.
        /// </summary>
        /// <remarks>
        /// The render latency defaults to 20 milliseconds.
        /// </remarks>
        public static void Initialize() {
            Initialize(20);
        }

        /// <summary>
        /// Initialize the singleton.
        /// </summary>
        /// <param name="renderLatency">The render latency in milliseconds.</param>
        public static void Initialize(int renderLatency) {
            if (_Instance == null) {
                lock (_InstanceLock) {
                    if (_Instance == null) {
                        var instance = new NAudioAsioService();
                        instance._CaptureClockRate = AudioCodec.CaptureClockRate;
                        instance._CaptureChannels = AudioCodec.CaptureChannels;
                        // Render takes the capture format, so InitRecordAndPlayback gets one rate
                        // for both directions.
                        instance._RenderClockRate = instance._CaptureClockRate; // assume same
                        instance._RenderChannels = instance._CaptureChannels; // assume same
                        instance._RenderLatency = renderLatency;
                        // Published only once set, so a thread that skips the lock never sees
                        // zero rates and channels.
                        _Instance = instance;
                    }
                }
            }
        }

        private NAudioAsioService() { }

        internal bool Start() {
            lock (ServiceLock) {
                Count++;
                // Only the first Start opens the driver. If opening fails or throws, the count is
                // rolled back and a partly opened driver is released, so that a later Start tries
                // again.
                if (Count <= 1) {
                    try {
                        if (!StartInternal()) {
                            Count--;
                            return false;
                        }
                        else {
                            return true;
                        }
                    }
                    catch {
                        Count--;
                        if (AsioOut != null) {
                            AsioOut.Dispose();
                        }
                        throw;
                    }
                }
                else {
                    return true;
                }
            }
        }

        internal bool Stop() {
            lock (ServiceLock) {
                Count--;
                // Only the last Stop closes the driver. If closing fails, the count is restored so
                // the service still counts as running.
                if (Count <= 0) {
                    if (!StopInternal()) {
                        Count++;
                        return false;
                    }
                    else {
                        return true;
                    }
                }
                else {
                    return true;
                }
            }
        }

        /// <summary>
        /// The capture clock rate.
        /// </summary>
        public int CaptureClockRate {
            get {
                return _CaptureClockRate;
            }
        }

        /// <summary>
        /// The capture channels.
        /// </summary>
        public int CaptureChannels {
            get {
                return _CaptureChannels;
            }
        }

        /// <summary>
        /// The render clock rate.
        /// </summary>
        public int RenderClockRate {
            get {
                return _RenderClockRate;
            }
        }

        /// <summary>
        /// The render channels.
        /// </summary>
        public int RenderChannels {
            get {
                return _RenderChannels;
            }
        }

        /// <summary>
        /// The render latency.
        /// </summary>
        public int RenderLatency {
            get {
                return _RenderLatency;
            }
        }

        internal string Label { get; private set; }

        internal event SingleAction<AudioBuffer> OnFrame;

        private bool StartInternal() {
            WaveProvider = new BufferedWaveProvider(new WaveFormat(RenderClockRate, 16, RenderChannels));
            // Once the buffer is full, samples that arrive are dropped instead of growing the
            // queue. BufferDuration caps the queued audio at RenderLatency, which is 20 ms by
            // default.
            WaveProvider.DiscardOnBufferOverflow = true;
            WaveProvider.BufferDuration = new TimeSpan(0, 0, 0, 0, RenderLatency);

            AsioOut = new AsioOut();
            // A single AsioOut both plays from WaveProvider and records, because ASIO gives one
            // client both directions.
            AsioOut.InitRecordAndPlayback(WaveProvider, CaptureChannels, CaptureClockRate);
            Label = AsioOut.DriverName;
            AsioOut.AudioAvailable += AsioOut_AudioAvailable;
            AsioOut.Play();
            return true;
        }

        private bool StopInternal() {
            AsioOut.Stop();
            AsioOut.Dispose();
            return true;
        }

        internal void Render(AudioBuffer frame) {
            WaveProvider.AddSamples(frame.Data, frame.Index, frame.Length);
        }

        private byte[] AsioInBuffer = null;
        private byte[] AsioOutBuffer = null;

        private void AsioOut_AudioAvailable(object sender, AsioAudioAvailableEventArgs e) {
            // The delegate is copied so a subscriber removed on another thread can't make it null
            // between the check and the call. When no one is subscribed, captured audio is
            // ignored.
            var forwardCopy = OnFrame;
            if (forwardCopy != null) {
                if (Thread.CurrentThread.Priority != ThreadPriority.AboveNormal) {
                    Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
                }

                // The buffers are allocated once and reused for every callback. The input holds
                // 96000 bytes, which is 24000 four-byte samples, and the output holds 48000 bytes,
                // which is 24000 two-byte samples.
                if (AsioInBuffer == null) { // both will be null
                    AsioInBuffer = new byte[48000 * 2];
                    AsioOutBuffer = new byte[48000];
                }

                var samplesPerBuffer = e.SamplesPerBuffer;
                // This is the total number of interleaved samples across all channels. For
                // example, 2 channels with 256 samples each gives 512 samples, which become 1024
                // bytes of 16-bit output.
                var dataLength = e.InputBuffers.Length * samplesPerBuffer;
                if (e.AsioSampleType == global::NAudio.Wave.Asio.AsioSampleType.Float32LSB) {
                    // 32bit float -> 16bit
                    CopyUnmanaged(e.InputBuffers, AsioInBuffer, samplesPerBuffer, 4);
                    NAudioCaptureProvider.FloatBytesToShortBytes(AsioInBuffer, 0, AsioOutBuffer, 0, dataLength);
                }
                else if (e.AsioSampleType == global::NAudio.Wave.Asio.AsioSampleType.Int32LSB) {
                    // 32bit int -> 16bit
                    CopyUnmanaged(e.InputBuffers, AsioInBuffer, samplesPerBuffer, 4);
                    NAudioCaptureProvider.IntBytesToShortBytes(AsioInBuffer, 0, AsioOutBuffer, 0, dataLength);
                }
                else if (e.AsioSampleType == global::NAudio.Wave.Asio.AsioSampleType.Int16LSB) {
                    // 16bit -> 16bit
                    CopyUnmanaged(e.InputBuffers, AsioOutBuffer, samplesPerBuffer, 2);
                }
                else {
                    Log.ErrorFormat("Unrecognized sample type '{0}'.", Enum.GetName(typeof(global::NAudio.Wave.Asio.AsioSampleType), e.AsioSampleType));
                    return;
                }

                // The same output buffer is reused on every callback, so subscribers must finish
                // with or copy the frame before the next callback.
                forwardCopy(new AudioBuffer(AsioOutBuffer, 0, dataLength * 2));
            }
        }

        /// <summary>
        /// When there is one channel the samples are copied straight across. When there are
        /// several, the separate per-channel buffers are interleaved sample by sample into one
        /// buffer.
        /// </summary>
        private void CopyUnmanaged(IntPtr[] inputBuffers, byte[] outputBuffer, int samplesPerBuffer, int sampleLength) {
            if (inputBuffers.Length == 1) {
                System.Runtime.InteropServices.Marshal.Copy(inputBuffers[0], outputBuffer, 0, samplesPerBuffer * sampleLength);
            }
            else {
                var offset = 0;
                var outputOffset = 0;
                for (var i = 0; i < samplesPerBuffer; i++) {
                    foreach (var inputBuffer in inputBuffers) {
                        // offset steps through each channel's buffer one sample at a time, and
                        // outputOffset steps through the interleaved output. With 2 channels of
                        // 4-byte samples, the second sample of channel 1 lands at output byte 12.
                        System.Runtime.InteropServices.Marshal.Copy(new IntPtr(inputBuffer.ToInt64() + offset), outputBuffer, outputOffset, sampleLength);
                        outputOffset += sampleLength;
                    }
                    offset += sampleLength;
                }
            }
        }
    }
}
