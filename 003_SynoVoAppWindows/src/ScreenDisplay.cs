/*
 * Reports the primary display as the only monitor, index 0, and captures it as a frame with three
 * bytes per pixel, asking for the primary size again on each capture.
 */
using SynoVo.Capture;
using SynoVo.Media;

namespace SynoVo.App.Windows;

/// <summary>The primary display, as GDI sees it.</summary>
public sealed class ScreenDisplay : IDisplaySource
{
    public IReadOnlyList<MonitorInfo> Monitors
    {
        get
        {
            var (width, height) = ScreenCapture.PrimarySize();
            return [new MonitorInfo(0, width, height, true)];
        }
    }

    public RawFrame Capture(int monitorIndex)
    {
        var (width, height) = ScreenCapture.PrimarySize();
        using var capture = new ScreenCapture();
        // Each requested dimension is rounded down to even, e.g. 1367 becomes 1366.
        var bgra = capture.CaptureBgra(width & ~1, height & ~1, out var w, out var h);
        var bgr = new byte[w * h * 3];
        // Each four-byte pixel yields three bytes: the fourth byte is dropped, and the first and
        // third swap places.
        for (int i = 0, o = 0; i < bgra.Length; i += 4, o += 3)
        {
            bgr[o] = bgra[i + 2];
            bgr[o + 1] = bgra[i + 1];
            bgr[o + 2] = bgra[i];
        }
        return new RawFrame(w, h, bgr);
    }
}
