/*
 * Checks the 32-bit integer and float to 16-bit sample conversions, including scaling, rounding
 * toward the expected values and clamping at the ends.
 */
using System;
using System.Linq;
using VALMEBEX.IceLink.WebRTC.NAudio;
using Xunit;

public class SampleTests {
    // Each sample set starts one sample in, and is written one sample in, so that the start
    // indexes are followed.
    private static short[] Convert(byte[] samples, Action<byte[], int, byte[], int, int> convert) {
        // Four zero bytes go in front and output starts at byte 2, so the first output short stays
        // 0; that is why each expected array begins with an extra 0.
        var input = new byte[4].Concat(samples).ToArray();
        var output = new byte[2 + samples.Length / 2];
        convert(input, 4, output, 2, samples.Length / 4);
        return Enumerable.Range(0, output.Length / 2).Select(i => BitConverter.ToInt16(output, i * 2)).ToArray();
    }

    [Fact]
    public void IntSamplesScaleToSixteenBits() {
        // 65537 * 100 + 32768 is 6586468, about 100.5 in the top 16 bits, and is expected to give
        // 100.
        var samples = new[] { 0, 65537 * 100 + 32768, -65537 * 100 - 32768, int.MaxValue, int.MinValue }.SelectMany(BitConverter.GetBytes).ToArray();
        Assert.Equal(new short[] { 0, 0, 100, -100, short.MaxValue, -32767 }, Convert(samples, NAudioCaptureProvider.IntBytesToShortBytes));
    }

    [Fact]
    public void FloatSamplesScaleToSixteenBitsClamped() {
        var samples = new[] { 0f, 0.5f, -0.5f, 1f, -1f, 2f, -2f }.SelectMany(BitConverter.GetBytes).ToArray();
        // 0.5 times 32768 gives 16384, and 2 and -2 are clamped to the 16-bit limits.
        Assert.Equal(new short[] { 0, 0, 16384, -16384, short.MaxValue, short.MinValue, short.MaxValue, short.MinValue }, Convert(samples, NAudioCaptureProvider.FloatBytesToShortBytes));
    }
}
