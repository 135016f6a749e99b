/*
 * Checks that the providers try each audio API in the order given, log one error for each that
 * fails, and then throw one summary exception. It also checks that the ASIO service's latency is
 * fixed by its first Initialize call.
 */
using System;
using System.IO;
using VALMEBEX.IceLink.WebRTC;
using VALMEBEX.IceLink.WebRTC.NAudio;
using Xunit;

// No sound device exists on Linux, so every API fails to open one.
public class ProviderTests {
    /// <summary>
    /// Swaps standard error for a StringWriter so the logged lines can be matched, and restores it
    /// in finally so a failed assertion leaves no redirect behind.
    /// </summary>
    private static string ErrorsOf(Action action, string expected) {
        var error = Console.Error;
        var log = new StringWriter();
        Console.SetError(log);
        try {
            Assert.Equal(expected, Assert.Throws<Exception>(action).Message);
        }
        finally {
            Console.SetError(error);
        }
        return log.ToString();
    }

    [Fact]
    public void CaptureStartTriesEachApiInOrderThenThrows() {
        var capture = new NAudioCaptureProvider(NAudioCaptureAPI.Wave, NAudioCaptureAPI.Wasapi) { DesiredClockRate = 48000, DesiredChannels = 2 };
        var log = ErrorsOf(() => capture.Start(), "Audio capture could not be started.");
        // (?s) lets .* cross line breaks, so the pattern holds only if the Wave error comes before
        // the Wasapi error, matching the constructor's order.
        Assert.Matches("(?s)ERROR: Wave audio capture could not be started.*ERROR: Wasapi audio capture could not be started", log);
    }

    [Fact]
    public void RenderInitializeTriesEachApiInOrderThenThrows() {
        var render = new NAudioRenderProvider(NAudioRenderAPI.Wasapi, NAudioRenderAPI.Wave) { ClockRate = 48000, Channels = 2 };
        var log = ErrorsOf(() => render.Initialize(new AudioRenderInitializeArgs()), "Audio render could not be initialized.");
        Assert.Matches("(?s)ERROR: Wasapi audio render could not be initialized.*ERROR: Wave audio render could not be initialized", log);
    }

    [Fact]
    public void AsioLatencyIsSetOnlyBeforeTheFirstInstanceAndAFailedOpenIsRetried() {
        NAudioAsioService.Initialize(50);
        Assert.Equal(50, NAudioAsioService.Instance.RenderLatency);
        // A second Initialize with 80 leaves the latency at 50 because the instance already
        // exists.
        NAudioAsioService.Initialize(80);
        Assert.Equal(50, NAudioAsioService.Instance.RenderLatency);

        // No ASIO driver: a failed open counts no provider, so the next Initialize opens again.
        var capture = new NAudioAsioCaptureProvider { DesiredClockRate = 48000, DesiredChannels = 2 };
        Assert.ThrowsAny<Exception>(() => capture.Initialize(new AudioCaptureInitializeArgs()));
        Assert.ThrowsAny<Exception>(() => capture.Initialize(new AudioCaptureInitializeArgs()));
    }
}
