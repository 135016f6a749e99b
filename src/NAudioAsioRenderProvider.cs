using System.Linq;
using VALMEBEX;

namespace VALMEBEX.IceLink.WebRTC.NAudio {
    /// <summary>
    /// A render provider that supports ASIO devices..
    /// </summary>
    public class NAudioAsioRenderProvider : AudioRenderProvider {
        private NAudioAsioService Service = NAudioAsioService.Instance;

        private Resampler _Resampler; // only used if render rate differs from desired rate

        /// <summary>
        /// Initialize the render provider.
        /// </summary>
        /// <param name="renderArgs">The render arguments.</param>
        public override void Initialize(AudioRenderInitializeArgs renderArgs) {
            // The conversion here runs the other way from capture, from the call's rate to the
            // device rate. The resampler stays null when the two rates already match.
            if (ClockRate != Service.RenderClockRate) {
                _Resampler = new Resampler(ClockRate, Service.RenderClockRate);
            }

            Service.Start();
        }

        /// <summary>
        /// Destroy the render provider.
        /// </summary>
        public override void Destroy() {
            Service.Stop();
        }

        /// <summary>
        /// Render an audio frame.
        /// </summary>
        /// <param name="frame">The audio frame.</param>
        public override void Render(AudioBuffer frame) {
            // The frame is converted in place to the device's rate and channels before it is
            // queued. A frame that fails to convert is never queued.
            if (Resampler.ResampleAndConvert(frame, _Resampler, Channels, Service.RenderChannels)) {
                Service.Render(frame);
            }
            else {
                Log.Error("Could not resample/convert ASIO audio to be rendered.");
            }
        }
    }
}
