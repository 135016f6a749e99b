using System;
using System.Collections.Generic;
using System.Linq;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.Threading;
using System.IO;

namespace VALMEBEX.IceLink.WebRTC.NAudio {
    public enum NAudioCaptureAPI {
        Wasapi,
        Wave
    }

    /// <summary>
    /// A capture provider that supports non-ASIO devices.
    /// </summary>
    public class NAudioCaptureProvider : AudioCaptureProvider {
        /// <summary>
        /// The value is about 1/65537, which scales the 32-bit integer range down to roughly the
        /// 16-bit range. Results are still clamped afterwards.
        /// </summary>
        private static float IntToShortMulitplier = 1.5258323e-05f;

        private NAudioCaptureAPI[] APIs;
        private NAudioCaptureAPI API;
        private string Label;

        private SingleFunction<string, bool> Selector;

        private WasapiCapture WasapiIn = null;
        private byte[] WasapiInBuffer = null;
        private byte[] WasapiOutBuffer = null;

        private WaveInEvent WaveIn = null;

        /// <summary>
        /// Create a new instance.
        /// </summary>
        /// <param name="apis">The requested APIs, ordered by priority. If none are specified, WASAPI and then Wave are used.</param>
        public NAudioCaptureProvider(params NAudioCaptureAPI[] apis)
            : this(null, apis) {
        }

        /// <summary>
        /// Create a new instance.
        /// </summary>
        /// <param name="selector">A selector for choosing a device based on a friendly name.</param>
        /// <param name="apis">The requested APIs, ordered by priority. If none are specified, WASAPI and then Wave are used.</param>
        public NAudioCaptureProvider(SingleFunction<string, bool> selector, params NAudioCaptureAPI[] apis) {
            Selector = selector;
            // A null or empty list falls back to WASAPI and then Wave.
            if (apis == null || apis.Length == 0) {
                apis = new NAudioCaptureAPI[]{
                    NAudioCaptureAPI.Wasapi,
                    NAudioCaptureAPI.Wave
                };
            }
            APIs = apis;
        }

        /// <summary>
        /// Initialize capture.
        /// </summary>
        /// <param name="captureArgs">The capture arguments.</param>
        public override void Initialize(AudioCaptureInitializeArgs captureArgs) {
        }

        /// <summary>
        /// Destroy capture.
        /// </summary>
        public override void Destroy() {
        }

        /// <summary>
        /// Start capturing audio.
        /// </summary>
        /// <returns>A value indicating whether capture started successfully.</returns>
        public override bool Start() {
            // The APIs are tried in priority order and the first one that starts is used. If every
            // one fails, this throws instead of returning false.
            foreach (var api in APIs) {
                try {
                    if (api == NAudioCaptureAPI.Wasapi) {
                        StartWasapi();
                    }
                    else if (api == NAudioCaptureAPI.Wave) {
                        StartWave();
                    }
                    else {
                        throw new Exception("Unrecognized API.");
                    }

                    Log.InfoFormat("Audio capture started using {0}.", Enum.GetName(typeof(NAudioCaptureAPI), api));
                    API = api;
                    return true;
                }
                catch (Exception ex) {
                    Log.Error(string.Format("{0} audio capture could not be started.", Enum.GetName(typeof(NAudioCaptureAPI), api)), ex);
                    continue;
                }
            }
            throw new Exception("Audio capture could not be started.");
        }

        /// <summary>
        /// Stop capturing audio.
        /// </summary>
        public override void Stop() {
            // Only the API chosen in Start is stopped. Before any Start, API holds the enum
            // default, which is Wasapi.
            if (API == NAudioCaptureAPI.Wasapi) {
                StopWasapi();
            }
            else if (API == NAudioCaptureAPI.Wave) {
                StopWave();
            }
        }

        /// <summary>
        /// Get the device label.
        /// </summary>
        /// <returns>The device label.</returns>
        public override string GetLabel() {
            return Label;
        }

        /// <summary>
        /// Gets the device names.
        /// </summary>
        /// <returns>The device names.</returns>
        public override string[] GetDeviceNames() {
            var devices = new List<string>();
            // Which devices are listed depends on the API chosen in Start. In WASAPI order, a list
            // index matches the DeviceNumber used in StartWasapi.
            if (API == NAudioCaptureAPI.Wasapi) {
                var enumerator = new MMDeviceEnumerator();
                var endPoints = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);
                foreach (var endPoint in endPoints) {
                    devices.Add(endPoint.FriendlyName);
                }
            }
            else if (API == NAudioCaptureAPI.Wave) {
                for (var i = 0; i < WaveInEvent.DeviceCount; i++) {
                    devices.Add(WaveInEvent.GetCapabilities(i).ProductName);
                }
            }
            return devices.ToArray();
        }

        private void StartWasapi() {
            MMDevice endPoint = null;
            var enumerator = new MMDeviceEnumerator();
            // Device choice goes in this order: the desired number if it is in range, then the
            // first name the selector accepts, then the default console endpoint.
            if (DesiredDeviceNumber != null) {
                var endPoints = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);
                if (DesiredDeviceNumber < endPoints.Count) {
                    DeviceNumber = DesiredDeviceNumber.Value;
                    endPoint = endPoints[DeviceNumber];
                }
            }
            if (endPoint == null && Selector != null) {
                var endPoints = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);
                for (var i = 0; i < endPoints.Count; i++) {
                    var candidate = endPoints[i];
                    if (Selector(candidate.FriendlyName)) {
                        DeviceNumber = i;
                        endPoint = candidate;
                        break;
                    }
                }
            }
            if (endPoint == null) {
                DeviceNumber = 0;
                endPoint = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
            }
            Label = endPoint.FriendlyName;
            WasapiIn = new WasapiCapture(endPoint);
            // Only 32-bit float and 16-bit formats are handled below. Releasing the capture and
            // throwing here lets Start fall back to the next API.
            if (WasapiIn.WaveFormat.BitsPerSample != 32 && WasapiIn.WaveFormat.BitsPerSample != 16) {
                WasapiIn.Dispose();
                throw new Exception(string.Format("WASAPI wave format not supported ({0} bits per sample).", WasapiIn.WaveFormat.BitsPerSample));
            }
            WasapiIn.DataAvailable += WasapiIn_DataAvailable;
            WasapiIn.StartRecording();
        }

        private void StopWasapi() {
            if (WasapiIn != null) {
                WasapiIn.StopRecording();
                WasapiIn.Dispose();
            }
        }

        private void WasapiIn_DataAvailable(object sender, WaveInEventArgs e) {
            if (Thread.CurrentThread.Priority != ThreadPriority.AboveNormal) {
                Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
            }

            // The buffers are allocated on the first callback and then reused. The output buffer
            // limits each frame to 48000 bytes.
            if (WasapiInBuffer == null) { // both will be null
                WasapiInBuffer = new byte[48000];
                WasapiOutBuffer = new byte[48000];
            }

            byte[] data;
            int length;
            if (WasapiIn.WaveFormat.BitsPerSample == 32) {
                // 32-bit float samples are reduced to 16 bits, which halves the byte count. For
                // example, 3840 recorded bytes become 960 samples and 1920 bytes.
                var sampleCount = e.BytesRecorded / 4;
                FloatBytesToShortBytes(e.Buffer, 0, WasapiInBuffer, 0, sampleCount);
                data = WasapiInBuffer;
                length = sampleCount * 2;
            }
            else {
                data = e.Buffer;
                length = e.BytesRecorded;
            }
            using (var memStream = new MemoryStream(data, 0, length)) {
                // The source is described as 16-bit at the device's own rate and channel count, so
                // the conversion stream resamples to the rate and channels the call wants.
                var srcWaveFormat = new WaveFormat(WasapiIn.WaveFormat.SampleRate, 16, WasapiIn.WaveFormat.Channels);
                using (var srcStream = new RawSourceWaveStream(memStream, srcWaveFormat)) {
                    var dstWaveFormat = new WaveFormat(DesiredClockRate, 16, DesiredChannels);
                    using (var dstStream = new WaveFormatConversionStream(dstWaveFormat, srcStream)) {
                        var count = dstStream.Read(WasapiOutBuffer, 0, WasapiOutBuffer.Length);
                        RaiseFrame(new AudioBuffer(WasapiOutBuffer, 0, count));
                    }
                }
            }
        }

        private void StartWave() {
            WaveIn = new WaveInEvent();
            // Wave recording asks for the call's format directly, so no conversion is needed in
            // its callback.
            WaveIn.BufferMilliseconds = 100;
            WaveIn.NumberOfBuffers = 2;
            WaveIn.DataAvailable += WaveIn_DataAvailable;
            if (DesiredDeviceNumber != null) {
                WaveIn.DeviceNumber = DesiredDeviceNumber.Value;
            }
            WaveIn.WaveFormat = new WaveFormat(DesiredClockRate, 16, DesiredChannels);
            Label = WaveInEvent.GetCapabilities(WaveIn.DeviceNumber).ProductName;
            WaveIn.StartRecording();
        }

        private void StopWave() {
            if (WaveIn != null) {
                WaveIn.StopRecording();
                WaveIn.Dispose();
            }
        }

        private void WaveIn_DataAvailable(object sender, WaveInEventArgs e) {
            RaiseFrame(new AudioBuffer(e.Buffer, 0, e.BytesRecorded));
        }

        /// <summary>
        /// Convert an int byte array to a short byte array.
        /// </summary>
        /// <param name="intData">The int byte array.</param>
        /// <param name="intIndex">The int byte array index.</param>
        /// <param name="shortData">The short byte array.</param>
        /// <param name="shortIndex">The short byte array index.</param>
        /// <param name="sampleCount">The sample count.</param>
        public static void IntBytesToShortBytes(byte[] intData, int intIndex, byte[] shortData, int shortIndex, int sampleCount) {
            for (var i = 0; i < sampleCount; i++) {
                IntToShort(intData, intIndex, shortData, shortIndex);
                intIndex += 4;
                shortIndex += 2;
            }
        }

        /// <summary>
        /// Convert an int byte array to a short byte array.
        /// </summary>
        /// <param name="intData">The int byte array.</param>
        /// <param name="intIndex">The int byte array index.</param>
        /// <param name="shortData">The short byte array.</param>
        /// <param name="shortIndex">The short byte array index.</param>
        public static void IntToShort(byte[] intData, int intIndex, byte[] shortData, int shortIndex) {
            int value = SoundUtility.ReadPcmInt(intData, intIndex);
            // The product is clamped after scaling so that rounding can't push it past the 16-bit
            // range.
            int adjustedValue = (int)(value * IntToShortMulitplier);
            if (adjustedValue > short.MaxValue) {
                adjustedValue = short.MaxValue;
            }
            if (adjustedValue < short.MinValue) {
                adjustedValue = short.MinValue;
            }
            SoundUtility.WritePcmShort((short)adjustedValue, shortData, shortIndex);
        }

        /// <summary>
        /// Convert a float byte array to a short byte array.
        /// </summary>
        /// <param name="floatData">The float byte array.</param>
        /// <param name="floatIndex">The float byte array index.</param>
        /// <param name="shortData">The short byte array.</param>
        /// <param name="shortIndex">The short byte array index.</param>
        /// <param name="sampleCount">The sample count.</param>
        public static void FloatBytesToShortBytes(byte[] floatData, int floatIndex, byte[] shortData, int shortIndex, int sampleCount) {
            for (var i = 0; i < sampleCount; i++) {
                FloatToShort(floatData, floatIndex, shortData, shortIndex);
                floatIndex += 4;
                shortIndex += 2;
            }
        }

        /// <summary>
        /// Convert a float byte array to a short byte array.
        /// </summary>
        /// <param name="floatData">The float byte array.</param>
        /// <param name="floatIndex">The float byte array index.</param>
        /// <param name="shortData">The short byte array.</param>
        /// <param name="shortIndex">The short byte array index.</param>
        public static void FloatToShort(byte[] floatData, int floatIndex, byte[] shortData, int shortIndex) {
            var value = SoundUtility.ReadPcmFloat(floatData, floatIndex);
            var adjustedValue = AudioBuffer.ShortFromFloat(value);
            SoundUtility.WritePcmShort(adjustedValue, shortData, shortIndex);
        }
    }
}
