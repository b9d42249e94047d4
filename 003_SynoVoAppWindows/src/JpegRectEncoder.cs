using System.IO;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SynoVo.Media;

namespace SynoVo.App.Windows;

/// <summary>
/// Tiles as JPEG through WPF's codec. Used off the UI thread by the streamer and the video
/// presenter, so every bitmap is frozen.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class JpegRectEncoder : IRectEncoder
{
    public TileRect Encode(byte[] frame, int frameWidth, PixelRect rect, int quality, bool fullChroma)
    {
        // WPF's JpegBitmapEncoder has no chroma-subsampling setting, so fullChroma goes unused:
        // every tile gets the encoder's fixed subsampling.
        var pixels = TileGrid.CopyRect(frame, frameWidth, rect);
        return new TileRect(rect, TileFormat.Jpeg, ScreenCapture.EncodeJpeg(pixels, rect.Width, rect.Height, quality));
    }

    /// <summary>The JpegBitmapEncoder.QualityLevel for a quality, which must lie in 1 to 100.</summary>
    public static int QualityLevel(int quality) => Math.Clamp(quality, 1, 100);

    /// <summary>
    /// Packed BGRA (stride width * 4) of a JPEG of exactly that size; a picture of another size
    /// throws, which the presenter answers with a keyframe request.
    /// </summary>
    public static byte[] Decode(byte[] jpeg, int width, int height)
    {
        var decoder = new JpegBitmapDecoder(new MemoryStream(jpeg, writable: false),
            BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        var converted = new FormatConvertedBitmap(decoder.Frames[0], PixelFormats.Bgr32, null, 0);
        converted.Freeze();
        var pixels = new byte[width * height * 4];
        converted.CopyPixels(new Int32Rect(0, 0, width, height), pixels, width * 4, 0);
        return pixels;
    }
}
