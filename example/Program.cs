/*
 * Runs captured audio straight into a renderer for a fixed number of seconds and prints running
 * frame and byte counts once a second. Main picks each provider from its arguments, gives both the
 * same clock rate and channel count, and attaches a frame handler that counts a frame, renders it
 * and counts it again. Setup must finish before capture starts, and teardown stops capture before
 * either provider is destroyed.
 */
using System;
using System.Threading;
using VALMEBEX;
using VALMEBEX.IceLink.WebRTC;
using VALMEBEX.IceLink.WebRTC.NAudio;

/// <summary>
/// Does a host's part: captures audio, renders every captured frame (a loopback) and counts both.
/// Example [CAPTURE] [RENDER] [CLOCK_RATE] [CHANNELS] [SECONDS] [DEVICE]
/// </summary>
public static class Program {
    /// <summary>
    /// The frame handler updates these while Main's report loop reads them, so every access goes
    /// through Interlocked; a plain 64-bit read is not atomic on a 32-bit runtime.
    /// </summary>
    private static long Captured, CapturedBytes, Rendered, RenderedBytes;

    /// <summary>
    /// Run the loopback.
    /// </summary>
    [STAThread]
    public static int Main(string[] args) {
        var capture = args.Length > 0 ? args[0] : "any";
        var render = args.Length > 1 ? args[1] : "any";
        var clockRate = args.Length > 2 ? int.Parse(args[2]) : 48000;
        var channels = args.Length > 3 ? int.Parse(args[3]) : 2;
        var seconds = args.Length > 4 ? int.Parse(args[4]) : 3;
        var device = args.Length > 5 ? args[5] : null;
        int deviceNumber;
        // TryParse returns false on null, so with no DEVICE argument neither a name selector nor a
        // device number is set; "2" sets device number 2, and any other text matches device names
        // that contain it.
        var isNumber = int.TryParse(device, out deviceNumber);

        AudioCaptureProvider captureProvider;
        if (capture == "asio") {
            captureProvider = new NAudioAsioCaptureProvider();
        }
        else {
            SingleFunction<string, bool> selector = null;
            if (device != null && !isNumber) {
                selector = name => name.Contains(device);
            }
            // "any" passes an empty API list; any other text must parse, ignoring case, as an
            // NAudioCaptureAPI name.
            captureProvider = new NAudioCaptureProvider(selector, capture == "any" ? new NAudioCaptureAPI[0] : new[] { Enum.Parse<NAudioCaptureAPI>(capture, true) });
        }
        AudioRenderProvider renderProvider;
        if (render == "asio") {
            renderProvider = new NAudioAsioRenderProvider();
        }
        else {
            renderProvider = new NAudioRenderProvider(render == "any" ? new NAudioRenderAPI[0] : new[] { Enum.Parse<NAudioRenderAPI>(render, true) });
        }

        captureProvider.DesiredClockRate = clockRate;
        captureProvider.DesiredChannels = channels;
        if (isNumber) {
            captureProvider.DesiredDeviceNumber = deviceNumber;
        }
        // Render gets the rate and channel count that capture was asked for, because the handler
        // passes each frame across unchanged.
        renderProvider.ClockRate = clockRate;
        renderProvider.Channels = channels;
        captureProvider.OnFrame += frame => {
            Interlocked.Increment(ref Captured);
            Interlocked.Add(ref CapturedBytes, frame.Length);
            renderProvider.Render(frame);
            // Rendered is counted only after Render returns, so a report can show it one behind
            // Captured.
            Interlocked.Increment(ref Rendered);
            Interlocked.Add(ref RenderedBytes, frame.Length);
        };

        // The handler is attached and render is initialized before capture starts, so the first
        // frame already has a renderer to go to.
        try {
            captureProvider.Initialize(new AudioCaptureInitializeArgs());
            renderProvider.Initialize(new AudioRenderInitializeArgs());
            captureProvider.Start();
        }
        catch (Exception ex) {
            Console.WriteLine("Could not start: {0}", ex.Message);
            return 1;
        }
        Console.WriteLine("Label: {0}", captureProvider.GetLabel());
        Console.WriteLine("Devices: {0}", string.Join(", ", captureProvider.GetDeviceNames()));
        // Counts are cumulative; with the defaults, three reports are printed about a second
        // apart.
        for (var i = 0; i < seconds; i++) {
            Thread.Sleep(1000);
            Console.WriteLine("Captured {0} frames ({1} bytes), rendered {2} frames ({3} bytes).", Interlocked.Read(ref Captured), Interlocked.Read(ref CapturedBytes), Interlocked.Read(ref Rendered), Interlocked.Read(ref RenderedBytes));
        }
        // Capture stops before anything is destroyed and render is destroyed last, the reverse of
        // setup order.
        captureProvider.Stop();
        captureProvider.Destroy();
        renderProvider.Destroy();
        return 0;
    }
}
