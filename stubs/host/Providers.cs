// Stand-in for the host media stack: the provider base classes that src/ overrides, written from
// what src/ and a host call on them.
namespace VALMEBEX.IceLink.WebRTC {
    /// <summary>
    /// What the host hands to a capture provider's Initialize.
    /// </summary>
    public class AudioCaptureInitializeArgs {
    }

    /// <summary>
    /// What the host hands to a render provider's Initialize.
    /// </summary>
    public class AudioRenderInitializeArgs {
    }

    /// <summary>
    /// A source of captured audio frames.
    /// </summary>
    public abstract class AudioCaptureProvider {
        /// <summary>
        /// The clock rate that the host wants frames at.
        /// </summary>
        public int DesiredClockRate { get; set; }

        /// <summary>
        /// The channel count that the host wants frames with.
        /// </summary>
        public int DesiredChannels { get; set; }

        /// <summary>
        /// The device that the host wants, if any.
        /// </summary>
        public int? DesiredDeviceNumber { get; set; }

        /// <summary>
        /// The device in use.
        /// </summary>
        public int DeviceNumber { get; protected set; }

        /// <summary>
        /// Raised with each captured frame; the host attaches here.
        /// </summary>
        public event SingleAction<AudioBuffer> OnFrame;

        /// <summary>
        /// Hand a captured frame to the host.
        /// </summary>
        protected void RaiseFrame(AudioBuffer frame) {
            var onFrame = OnFrame;
            if (onFrame != null) {
                onFrame(frame);
            }
        }

        /// <summary>
        /// Initialize capture.
        /// </summary>
        public abstract void Initialize(AudioCaptureInitializeArgs captureArgs);

        /// <summary>
        /// Destroy capture.
        /// </summary>
        public abstract void Destroy();

        /// <summary>
        /// Start capturing audio.
        /// </summary>
        public abstract bool Start();

        /// <summary>
        /// Stop capturing audio.
        /// </summary>
        public abstract void Stop();

        /// <summary>
        /// Get the device label.
        /// </summary>
        public abstract string GetLabel();

        /// <summary>
        /// Get the device names.
        /// </summary>
        public abstract string[] GetDeviceNames();
    }

    /// <summary>
    /// A sink for audio frames to be played.
    /// </summary>
    public abstract class AudioRenderProvider {
        /// <summary>
        /// The clock rate of the frames that the host renders.
        /// </summary>
        public int ClockRate { get; set; }

        /// <summary>
        /// The channel count of the frames that the host renders.
        /// </summary>
        public int Channels { get; set; }

        /// <summary>
        /// Initialize render.
        /// </summary>
        public abstract void Initialize(AudioRenderInitializeArgs renderArgs);

        /// <summary>
        /// Destroy render.
        /// </summary>
        public abstract void Destroy();

        /// <summary>
        /// Render an audio frame.
        /// </summary>
        public abstract void Render(AudioBuffer frame);
    }
}
