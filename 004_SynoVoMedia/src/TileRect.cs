/*
 * Integer pixel rectangle with derived edges and a 64-bit area, plus an encoded tile tagged by
 * format.
 */
namespace SynoVo.Media;

public readonly record struct PixelRect(int X, int Y, int Width, int Height)
{
    public int Right => X + Width;
    public int Bottom => Y + Height;
    public long Area => (long)Width * Height;
}

public sealed record TileRect(PixelRect Rect, TileFormat Format, byte[] Data);
