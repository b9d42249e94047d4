using SynoVo.Media;

namespace SynoVo.Tests;

public class DeltaEncoderTests
{
    // 4 x 3 tiles of 64; the last column is 8 pixels wide and the last row 2 pixels high.
    private const int W = 200, H = 130;
    /// <summary>
    /// Motion tiles go out at quality 50 without full chroma; a tile still for 300 ms is refined
    /// once at 90 with full chroma.
    /// </summary>
    private static readonly VideoQuality Quality = new(50, false, 90, TimeSpan.FromMilliseconds(300));
    private static readonly DateTimeOffset T0 = new(2025, 1, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Returns raw BGRA copies, so Apply reproduces pixels exactly and the canvas can be compared
    /// byte for byte.
    /// </summary>
    private sealed class FakeEncoder : IRectEncoder
    {
        public List<(PixelRect Rect, int Quality, bool FullChroma)> Calls { get; } = [];

        public TileRect Encode(byte[] frame, int frameWidth, PixelRect rect, int quality, bool fullChroma)
        {
            Calls.Add((rect, quality, fullChroma));
            return new TileRect(rect, TileFormat.RawBgra, TileGrid.CopyRect(frame, frameWidth, rect));
        }
    }

    private static byte[] Noise(int width = W, int height = H)
    {
        var frame = new byte[width * height * 4];
        // The fixed seed makes every same-size call return the same bytes, so the second frame in
        // the theory differs only in size or in the request.
        new Random(1).NextBytes(frame);
        return frame;
    }

    // Paints the update as the viewer would, after a trip through the wire format.
    private static void Apply(byte[] canvas, TileUpdate update)
    {
        var frame = TileFrame.Decode(update.Frame.Encode());
        foreach (var r in frame.Rects)
        {
            if (r.Format == TileFormat.Solid) TileGrid.Fill(canvas, frame.Width, r.Rect, BitConverter.ToUInt32(r.Data));
            else TileGrid.Paint(canvas, frame.Width, r.Rect, r.Data);
        }
    }

    [Fact]
    public void FirstFrameIsResetKeyframeCoveringFrame()
    {
        var fake = new FakeEncoder();
        var frame = Noise();

        var update = new DeltaEncoder(fake).Encode(frame, W, H, Quality, false, T0)!;

        // 12 changed tiles is the whole 4 x 3 grid; nothing is refined on a keyframe.
        Assert.Equal((1u, true, true, 12, 0),
            (update.FrameId, update.Keyframe, update.Frame.Reset, update.ChangedTiles, update.RefinedTiles));
        Assert.All(fake.Calls, c => Assert.Equal((50, false), (c.Quality, c.FullChroma)));
        var canvas = new byte[frame.Length];
        Apply(canvas, update);
        Assert.Equal(frame, canvas);
    }

    [Theory]
    [InlineData(W, H, true)]
    [InlineData(W, H + 1, false)]
    public void RequestedKeyframeOrNewSizeGivesResetAgain(int width, int height, bool requested)
    {
        var encoder = new DeltaEncoder(new FakeEncoder());
        encoder.Encode(Noise(), W, H, Quality, false, T0);

        // With the same seed and size this frame equals the first, so only the request can cause
        // the reset; the H + 1 case resets without one.
        var update = encoder.Encode(Noise(width, height), width, height, Quality, requested, T0)!;

        Assert.Equal((2u, true, true), (update.FrameId, update.Keyframe, update.Frame.Reset));
        Assert.Equal((width, height), (update.Frame.Width, update.Frame.Height));
    }

    [Fact]
    public void SendsOnlyChangedTilesFlatOnesAsSolidAndNothingWhenUnchanged()
    {
        var fake = new FakeEncoder();
        var encoder = new DeltaEncoder(fake);
        var frame = Noise();
        var canvas = new byte[frame.Length];
        Apply(canvas, encoder.Encode(frame, W, H, Quality, false, T0)!);
        fake.Calls.Clear();

        // The caller reuses its buffer: tile (1, 1) goes flat, one pixel changes in edge tile (3, 1).
        TileGrid.Fill(frame, W, new PixelRect(64, 64, 64, 64), 0xFF336699);
        // Pixel (195, 100) is in column 3 (192..199) and row 1 (64..127).
        frame[(100 * W + 195) * 4] ^= 0xFF;
        var update = encoder.Encode(frame, W, H, Quality, false, T0)!;

        Assert.Equal((2u, false, false, 2), (update.FrameId, update.Keyframe, update.Frame.Reset, update.ChangedTiles));
        var solid = Assert.Single(update.Frame.Rects, r => r.Format == TileFormat.Solid);
        Assert.Equal(new PixelRect(64, 64, 64, 64), solid.Rect);
        Assert.Equal(BitConverter.GetBytes(0xFF336699), solid.Data);
        // The flat tile never reaches the encoder, and the edge tile goes out clipped to 8 x 64.
        Assert.Equal([(new PixelRect(192, 64, 8, 64), 50, false)], fake.Calls);
        Apply(canvas, update);
        Assert.Equal(frame, canvas);

        // An unchanged frame with no refinement due yields null rather than an empty update.
        Assert.Null(encoder.Encode(frame, W, H, Quality, false, T0.AddMilliseconds(1)));
    }

    [Fact]
    public void RefinesStillTilesOnceAfterDelayAndChangedTilesWaitAgain()
    {
        var fake = new FakeEncoder();
        var encoder = new DeltaEncoder(fake);
        var frame = Noise();
        encoder.Encode(frame, W, H, Quality, false, T0);
        frame[0] ^= 0xFF; // tile (0, 0) changes 100 ms later
        encoder.Encode(frame, W, H, Quality, false, T0.AddMilliseconds(100));
        fake.Calls.Clear();

        // The other 11 tiles have been still since T0, so they become due at exactly 300 ms; tile
        // (0, 0) waits until 400.
        Assert.Null(encoder.Encode(frame, W, H, Quality, false, T0.AddMilliseconds(299)));
        var rest = encoder.Encode(frame, W, H, Quality, false, T0.AddMilliseconds(300))!;
        Assert.Equal((3u, 0, 11), (rest.FrameId, rest.ChangedTiles, rest.RefinedTiles));
        Assert.All(fake.Calls, c => Assert.Equal((90, true), (c.Quality, c.FullChroma)));
        Assert.DoesNotContain(fake.Calls, c => c.Rect.X == 0 && c.Rect.Y == 0);
        fake.Calls.Clear();

        Assert.Null(encoder.Encode(frame, W, H, Quality, false, T0.AddMilliseconds(399)));
        var first = encoder.Encode(frame, W, H, Quality, false, T0.AddMilliseconds(400))!;
        Assert.Equal((4u, 0, 1), (first.FrameId, first.ChangedTiles, first.RefinedTiles));
        Assert.Equal([(new PixelRect(0, 0, 64, 64), 90, true)], fake.Calls);

        // A refined tile is not sent again while it stays unchanged.
        Assert.Null(encoder.Encode(frame, W, H, Quality, false, T0.AddSeconds(5)));
    }
}
