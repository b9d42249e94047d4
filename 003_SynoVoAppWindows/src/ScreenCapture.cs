using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using SynoVo.Core;

namespace SynoVo.App.Windows;

/// <summary>
/// Grabs the physical display through GDI. Windows-only.
/// </summary>
public sealed class ScreenCapture : IDisposable
{
    /// <summary>
    /// One grab per instance; Dispose releases it, so an instance is not used after disposal.
    /// </summary>
    private readonly GdiScreenGrab _grab = new();

    public static (int width, int height) PrimarySize() => GdiScreenGrab.PrimarySize();

    public static (int width, int height) Fit(int width, int height, int maxHeight)
        => GdiScreenGrab.Fit(width, height, maxHeight);

    /// <summary>True while Windows is showing the UAC prompt or the lock screen.</summary>
    public static bool SecureDesktopActive()
        => GdiScreenGrab.IsSecureDesktop(GdiScreenGrab.InputDesktopName());

    /// <summary>Scaled BGRA.</summary>
    public byte[] CaptureBgra(int targetWidth, int targetHeight, out int width, out int height)
        => _grab.CaptureBgra(targetWidth, targetHeight, out width, out height);

    /// <summary>
    /// Copies the screen into a caller-owned buffer.
    /// </summary>
    public void Capture(byte[] target, int width, int height) => _grab.Capture(target, width, height);

    /// <summary>Encodes one raw frame to JPEG.</summary>
    public static byte[] EncodeJpeg(byte[] bgra, int width, int height, int quality)
    {
        // Bgr32 ignores the fourth byte of each pixel. With a stride of width * 4, bgra must hold
        // at least width * height * 4 bytes, e.g. 1920 x 1080 needs 8,294,400.
        var source = BitmapSource.Create(width, height, 96, 96, System.Windows.Media.PixelFormats.Bgr32,
            null, bgra, width * 4);
        // A frozen source cannot be changed and is not tied to the thread that created it.
        source.Freeze();
        var encoder = new JpegBitmapEncoder { QualityLevel = JpegRectEncoder.QualityLevel(quality) };
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    public void Dispose() => _grab.Dispose();
}
