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

/// <summary>Turns successive BGRA frames into tile updates: only the tiles that changed since the
/// last frame sent, and, when the quality asks for it, the same tiles once more at a higher quality
/// after they have stood still.</summary>
/// <remarks>Keeps its own copy of the last frame sent, so the caller may reuse its buffer.</remarks>
public sealed class DeltaEncoder(IRectEncoder encoder)
{
    /// <summary>Side of a tile in pixels; the tiles on the right and bottom edges are smaller.</summary>
    public const int TileSize = 64;

    /// <summary>At most this many tile rows in one merged rectangle, so a large change goes as
    /// bands of at most 256 pixels rather than one rectangle the size of the screen.</summary>
    public const int MaxRows = 4;

    private byte[] _last = [];
    private int _width, _height;
    // Both are indexed row-major like TileGrid.Diff's output.
    private bool[] _changed = [];
    // When each tile was last sent through the encoder at motion quality; null when nothing is
    // left to refine (never sent that way, sent as Solid, or refined already).
    private DateTimeOffset?[] _since = [];
    private uint _frameId;

    /// <summary>The update for <paramref name="frame"/> (rows of <paramref name="width"/> * 4
    /// bytes, packed); null when there is nothing to send.</summary>
    /// <remarks>The first frame, a frame of another size or <paramref name="keyframe"/> give the
    /// whole frame with <see cref="TileFrame.Reset"/>.</remarks>
    public TileUpdate? Encode(byte[] frame, int width, int height, VideoQuality quality,
        bool keyframe, DateTimeOffset now)
    {
        var tiles = TileGrid.Count(width, TileSize) * TileGrid.Count(height, TileSize);
        // The size starts at 0 x 0, so the first frame always lands here.
        if (width != _width || height != _height)
        {
            (_width, _height, keyframe) = (width, height, true);
            _last = new byte[width * height * 4];
            _changed = new bool[tiles];
            _since = new DateTimeOffset?[tiles];
        }

        int changed;
        if (keyframe)
        {
            Array.Fill(_changed, true);
            Array.Clear(_since);
            changed = tiles;
        }
        else changed = TileGrid.Diff(frame, _last, width, height, TileSize, _changed);

        // A tile is due when it has stood still for the whole delay; one that changed in this
        // frame is sent below at motion quality and starts waiting again.
        var due = new bool[tiles];
        var refined = 0;
        if (quality.Refines)
        {
            for (var i = 0; i < tiles; i++)
            {
                if (_changed[i] || _since[i] is not { } since || now - since < quality.RefineDelay) continue;
                due[i] = true;
                _since[i] = null;
                refined++;
            }
        }
        if (changed == 0 && refined == 0) return null;

        var rects = new List<TileRect>();
        foreach (var rect in TileGrid.Merge(_changed, width, height, TileSize, MaxRows))
        {
            // A flat rectangle is exact as four bytes, so it skips the encoder and never needs
            // refining.
            if (TileGrid.SolidColor(frame, width, rect) is { } color)
            {
                rects.Add(new TileRect(rect, TileFormat.Solid, BitConverter.GetBytes(color)));
                Mark(rect, null);
            }
            else
            {
                rects.Add(encoder.Encode(frame, width, rect, quality.MotionQuality, quality.MotionFullChroma));
                Mark(rect, now);
            }
        }
        // Due tiles have not changed, so the current frame still holds what the viewer has.
        foreach (var rect in TileGrid.Merge(due, width, height, TileSize, MaxRows))
            rects.Add(encoder.Encode(frame, width, rect, quality.RefineQuality, true));

        frame.AsSpan(0, _last.Length).CopyTo(_last);
        return new TileUpdate(++_frameId, keyframe, new TileFrame(width, height, keyframe, rects),
            changed, refined);
    }

    // Merged rectangles start on tile edges, so their tiles follow from their corners.
    private void Mark(PixelRect rect, DateTimeOffset? since)
    {
        var cols = TileGrid.Count(_width, TileSize);
        for (var row = rect.Y / TileSize; row < TileGrid.Count(rect.Bottom, TileSize); row++)
            for (var col = rect.X / TileSize; col < TileGrid.Count(rect.Right, TileSize); col++)
                _since[(row * cols) + col] = since;
    }
}
