/*
 * Plays audio frames through one of three NAudio outputs, picked in priority order when the
 * provider is initialized. Initialize builds a shared buffer and then tries each requested API
 * until one starts. The chosen API is recorded so that Destroy knows which output to release.
 * Render only appends PCM bytes to that buffer, and the active output reads from it, so Initialize
 * must run before Render. Each output calls Play again whenever its playback stops, until Destroy
 * unhooks that handler.
 */
using System;
using System.Linq;
using System.Threading;
using NAudio.Wave;

namespace VALMEBEX.IceLink.WebRTC.NAudio {
    /// <summary>
    /// DirectSound is the enum's default value, so an API field that was never assigned reads as
    /// DirectSound.
    /// </summary>
    public enum NAudioRenderAPI {
        DirectSound,
        Wasapi,
        Wave
    }

    /// <summary>
    /// A render provider that supports non-ASIO devices.
    /// </summary>
    public class NAudioRenderProvider : AudioRenderProvider {
        private NAudioRenderAPI[] APIs;
        /// <summary>
        /// Holds the API that started. If every API failed, it holds the last one tried.
        /// </summary>
        private NAudioRenderAPI API;

        private BufferedWaveProvider WaveProvider;
        private DirectSoundOut DirectSoundOut;
        private WasapiOut WasapiOut;
        private WaveOutEvent WaveOut;

        /// <summary>
        /// Create a new instance.
        /// </summary>
        /// <param name="apis">The requested APIs, ordered by priority. If none are specified, DirectSound, Wave and then WASAPI are used.</param>
        public NAudioRenderProvider(params NAudioRenderAPI[] apis) {
            // A null array and an empty array both fall back to the default order, so there is
            // always at least one API to try.
            if (apis == null || apis.Length == 0) {
                apis = new NAudioRenderAPI[]{
                    NAudioRenderAPI.DirectSound,
                    NAudioRenderAPI.Wave,
                    NAudioRenderAPI.Wasapi
                };
            }
            APIs = apis;
        }

        /// <summary>
        /// Initialize the render provider.
        /// </summary>
        /// <param name="renderArgs">The render arguments.</param>
        public override void Initialize(AudioRenderInitializeArgs renderArgs) {
            // Frames are queued as 16-bit PCM at the provider's own rate and channel count, so
            // callers must deliver that format. At 48000 Hz stereo, 250 ms holds 48000 bytes.
            WaveProvider = new BufferedWaveProvider(new WaveFormat(ClockRate, 16, Channels));
            // When the buffer is full, extra samples are dropped instead of AddSamples throwing.
            WaveProvider.DiscardOnBufferOverflow = true;
            WaveProvider.BufferDuration = new TimeSpan(0, 0, 0, 0, 250); // prevents high CPU

            foreach (var api in APIs) {
                try {
                    if (api == NAudioRenderAPI.DirectSound) {
                        InitializeDirectSound();
                    }
                    else if (api == NAudioRenderAPI.Wasapi) {
                        InitializeWasapi();
                    }
                    else if (api == NAudioRenderAPI.Wave) {
                        InitializeWave();
                    }
                    else {
                        throw new Exception("Unrecognized API.");
                    }

                    Log.InfoFormat("Audio render initialized using {0}.", Enum.GetName(typeof(NAudioRenderAPI), api));
                    // The API is recorded only after its output is playing. The return after the
                    // try block is reached only on success.
                    API = api;
                }
                catch (Exception ex) {
                    Log.Error(string.Format("{0} audio render could not be initialized.", Enum.GetName(typeof(NAudioRenderAPI), api)), ex);
                    // The output that failed is released before the next API is tried.
                    API = api;
                    Destroy();
                    continue;
                }
                return;
            }
            // This is reached only when every requested API threw.
            throw new Exception("Audio render could not be initialized.");
        }

        /// <summary>
        /// Destroy the render provider.
        /// </summary>
        public override void Destroy() {
            // If Destroy runs before any Initialize, API is DirectSound and DirectSoundOut is
            // null, so nothing happens.
            if (API == NAudioRenderAPI.DirectSound) {
                DestroyDirectSound();
            }
            else if (API == NAudioRenderAPI.Wasapi) {
                DestroyWasapi();
            }
            else if (API == NAudioRenderAPI.Wave) {
                DestroyWave();
            }
        }

        /// <summary>
        /// Render an audio frame.
        /// </summary>
        /// <param name="buffer">The audio frame.</param>
        public override void Render(AudioBuffer buffer) {
            // Priority is raised once for each calling thread, because the check skips threads
            // that are already AboveNormal.
            if (Thread.CurrentThread.Priority != ThreadPriority.AboveNormal) {
                Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
            }
            // This only copies bytes into the queue. Playback happens on the output's own thread.
            WaveProvider.AddSamples(buffer.Data, buffer.Index, buffer.Length);
        }

        private void InitializeDirectSound() {
            DirectSoundOut = new DirectSoundOut();
            DirectSoundOut.Init(WaveProvider);
            DirectSoundOut.Play();
            DirectSoundOut.PlaybackStopped += DirectSoundStopped;
        }

        private void DirectSoundStopped(object sender, StoppedEventArgs e) {
            Log.Debug("DirectSound playback stopped unexpectedly. Restarting...", e.Exception);
            // This restarts the same output object. The handler stays attached until
            // DestroyDirectSound removes it.
            DirectSoundOut.Play();
        }

        private void DestroyDirectSound() {
            if (DirectSoundOut != null) {
                // Unhooking before Stop keeps DirectSoundStopped from restarting the playback that
                // Stop ends, if Stop raises PlaybackStopped.
                DirectSoundOut.PlaybackStopped -= DirectSoundStopped;
                DirectSoundOut.Stop();
                DirectSoundOut.Dispose();
            }
        }

        private void InitializeWasapi() {
            // Shared mode with a requested latency of 100 ms.
            WasapiOut = new WasapiOut(global::NAudio.CoreAudioApi.AudioClientShareMode.Shared, 100);
            WasapiOut.Init(WaveProvider);
            WasapiOut.Play();
            WasapiOut.PlaybackStopped += WasapiStopped;
        }

        private void WasapiStopped(object sender, StoppedEventArgs e) {
            Log.Debug("WASAPI playback stopped unexpectedly. Restarting...", e.Exception);
            WasapiOut.Play();
        }

        private void DestroyWasapi() {
            if (WasapiOut != null) {
                WasapiOut.PlaybackStopped -= WasapiStopped;
                WasapiOut.Stop();
                WasapiOut.Dispose();
            }
        }

        private void InitializeWave() {
            WaveOut = new WaveOutEvent();
            WaveOut.DesiredLatency = 100;
            // Always uses the first wave-out device.
            WaveOut.DeviceNumber = 0;
            WaveOut.Init(WaveProvider);
            WaveOut.Play();
            WaveOut.PlaybackStopped += WaveStopped;
        }

        private void WaveStopped(object sender, StoppedEventArgs e) {
            Log.Debug("Wave playback stopped unexpectedly. Restarting...", e.Exception);
            WaveOut.Play();
        }

        private void DestroyWave() {
            if (WaveOut != null) {
                WaveOut.PlaybackStopped -= WaveStopped;
                WaveOut.Stop();
                WaveOut.Dispose();
            }
        }
    }
}
