// Stand-in for the host media stack: its audio frame, capture format, PCM helpers and resampler,
// written from what src/ calls. Samples are 16-bit little-endian PCM, interleaved.
using System;

namespace VALMEBEX.IceLink.WebRTC {
    /// <summary>
    /// A frame of 16-bit PCM audio: Length bytes of Data from Index on.
    /// </summary>
    public class AudioBuffer {
        /// <summary>
        /// Create a new instance.
        /// </summary>
        public AudioBuffer(byte[] data, int index, int length) {
            Data = data;
            Index = index;
            Length = length;
        }

        /// <summary>
        /// The bytes that hold the frame.
        /// </summary>
        public byte[] Data { get; set; }

        /// <summary>
        /// Where the frame starts in Data.
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// The frame's length in bytes.
        /// </summary>
        public int Length { get; set; }

        /// <summary>
        /// Convert a sample from -1..1 to 16 bits, clamped.
        /// </summary>
        public static short ShortFromFloat(float value) {
            return (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, value * 32768f));
        }
    }

    /// <summary>
    /// The host's audio format.
    /// </summary>
    public static class AudioCodec {
        /// <summary>
        /// The clock rate that the host captures at.
        /// </summary>
        public static int CaptureClockRate {
            get {
                return 48000;
            }
        }

        /// <summary>
        /// The channel count that the host captures with.
        /// </summary>
        public static int CaptureChannels {
            get {
                return 2;
            }
        }
    }

    /// <summary>
    /// Little-endian PCM sample reads and writes.
    /// </summary>
    public static class SoundUtility {
        /// <summary>
        /// Read a 32-bit integer sample.
        /// </summary>
        public static int ReadPcmInt(byte[] data, int index) {
            return data[index] | data[index + 1] << 8 | data[index + 2] << 16 | data[index + 3] << 24;
        }

        /// <summary>
        /// Read a 32-bit float sample.
        /// </summary>
        public static float ReadPcmFloat(byte[] data, int index) {
            return BitConverter.ToSingle(BitConverter.GetBytes(ReadPcmInt(data, index)), 0);
        }

        /// <summary>
        /// Write a 16-bit sample.
        /// </summary>
        public static void WritePcmShort(short value, byte[] data, int index) {
            data[index] = (byte)value;
            data[index + 1] = (byte)(value >> 8);
        }
    }

    /// <summary>
    /// Converts 16-bit PCM from one clock rate to another by linear interpolation.
    /// </summary>
    public class Resampler {
        private int InputClockRate;
        private int OutputClockRate;

        /// <summary>
        /// Create a new instance.
        /// </summary>
        public Resampler(int inputClockRate, int outputClockRate) {
            InputClockRate = inputClockRate;
            OutputClockRate = outputClockRate;
        }

        /// <summary>
        /// Convert a frame in place: resample it when a resampler is given, and change its channel
        /// count (mono to more by copying, more to mono by averaging).
        /// </summary>
        /// <returns>False when the conversion can't be done.</returns>
        public static bool ResampleAndConvert(AudioBuffer frame, Resampler resampler, int inputChannels, int outputChannels) {
            if (inputChannels < 1 || outputChannels < 1 || (inputChannels != outputChannels && inputChannels != 1 && outputChannels != 1)) {
                return false;
            }
            if (resampler == null && inputChannels == outputChannels) {
                return true;
            }
            var inputFrames = frame.Length / 2 / inputChannels;
            var outputFrames = resampler == null ? inputFrames : (int)((long)inputFrames * resampler.OutputClockRate / resampler.InputClockRate);
            var data = new byte[outputFrames * outputChannels * 2];
            for (var i = 0; i < outputFrames; i++) {
                var position = resampler == null ? i : (double)i * resampler.InputClockRate / resampler.OutputClockRate;
                var first = (int)position;
                var next = Math.Min(first + 1, inputFrames - 1);
                for (var channel = 0; channel < outputChannels; channel++) {
                    var a = Read(frame, first, inputChannels, outputChannels, channel);
                    var b = Read(frame, next, inputChannels, outputChannels, channel);
                    SoundUtility.WritePcmShort((short)Math.Round(a + (b - a) * (position - first)), data, (i * outputChannels + channel) * 2);
                }
            }
            frame.Data = data;
            frame.Index = 0;
            frame.Length = data.Length;
            return true;
        }

        private static double Read(AudioBuffer frame, int frameIndex, int inputChannels, int outputChannels, int channel) {
            // The same channel count reads the channel itself; one side mono copies its one
            // channel, or averages the others into it.
            var first = inputChannels == outputChannels ? channel : 0;
            var count = inputChannels == outputChannels ? 1 : inputChannels;
            var index = frame.Index + (frameIndex * inputChannels + first) * 2;
            var sum = 0.0;
            for (var i = 0; i < count; i++) {
                sum += (short)(frame.Data[index + i * 2] | frame.Data[index + i * 2 + 1] << 8);
            }
            return sum / count;
        }
    }
}
