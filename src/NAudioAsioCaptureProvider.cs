using System.Linq;
using VALMEBEX;

namespace VALMEBEX.IceLink.WebRTC.NAudio {
    /// <summary>
    /// A capture provider that supports ASIO devices..
    /// </summary>
    public class NAudioAsioCaptureProvider : AudioCaptureProvider {
        /// <summary>
        /// Every provider shares the one ASIO service, so the driver is opened once however many
        /// capture and render providers exist.
        /// </summary>
        private NAudioAsioService Service = NAudioAsioService.Instance;

        private Resampler _Resampler; // only used if capture rate differs from desired rate

        /// <summary>
        /// Initialize the capture provider.
        /// </summary>
        /// <param name="captureArgs">The capture arguments.</param>
        public override void Initialize(AudioCaptureInitializeArgs captureArgs) {
            // The resampler converts from the service's capture rate to the rate the call wants.
            // It stays null when the rates match, and a null resampler is what ResampleAndConvert
            // is given in that case.
            if (Service.CaptureClockRate != DesiredClockRate) { // shouldn't happen, but in case it does...
                _Resampler = new Resampler(Service.CaptureClockRate, DesiredClockRate);
            }

            // Start is reference counted, so this only opens the driver for the first provider.
            // Destroy must call Stop once for each Start, or the driver stays open.
            Service.Start();
        }

        /// <summary>
        /// Destroy the capture provider.
        /// </summary>
        public override void Destroy() {
            Service.Stop();
        }

        /// <summary>
        /// Start capturing audio.
        /// </summary>
        /// <returns>A value indicating whether capture started successfully.</returns>
        public override bool Start() {
            // Frames are delivered only while this handler is attached, so starting and stopping
            // capture never opens or closes the shared driver.
            Service.OnFrame += Service_OnFrame;
            return true;
        }

        private void Service_OnFrame(AudioBuffer frame) {
            // The conversion works on the frame in place and reads the channel counts from the
            // service. A frame that fails to convert is logged and dropped instead of being
            // raised.
            if (Resampler.ResampleAndConvert(frame, _Resampler, Service.CaptureChannels, DesiredChannels)) {
                RaiseFrame(frame);
            }
            else {
                Log.Error("Could not resample/convert captured ASIO audio.");
            }
        }

        /// <summary>
        /// Stop capturing audio.
        /// </summary>
        public override void Stop() {
            Service.OnFrame -= Service_OnFrame;
        }

        /// <summary>
        /// Get the device label.
        /// </summary>
        /// <returns>The device label.</returns>
        public override string GetLabel() {
            return Service.Label;
        }

        /// <summary>
        /// Gets the device names.
        /// </summary>
        /// <returns>The device names.</returns>
        public override string[] GetDeviceNames() {
            return new string[] { Service.Label };
        }
    }
}
