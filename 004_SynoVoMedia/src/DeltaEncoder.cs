namespace SynoVo.Media;

/// <summary>The codecs the encoder depends on, so the algorithm is testable without the
/// platform media foundation underneath -- the same seam the viewer has.</summary>
public interface IRectEncoder
{
    /// <summary><paramref name="rect"/> of the rendered display, as one self-describing tile,
    /// encoded at <paramref name="quality"/>, with full chroma when <paramref name="fullChroma"/>
    /// is set.</summary>
    TileRect Encode(byte[] frame, int frameWidth, PixelRect rect, int quality, bool fullChroma);
}

/// <summary>The codec a tile body is in.</summary>
public enum TileFormat : byte
{
    /// <summary>
    /// The values start at 1, so a zero byte matches no format.
    /// </summary>
    Jpeg = 1,

    /// <summary><c>w * h * 4</c> bytes of uncompressed pixels.</summary>
    RawBgra = 2,

    /// <summary>One ARGB colour; the body is those four bytes.</summary>
    Solid = 3,
}
