using SynoVo.Core;
using SynoVo.Media;

namespace SynoVo.Tests;

public class TileTests
{
    /// <summary>
    /// Payload bytes 1..length make any mix-up of data between rectangles show in the hex
    /// comparison.
    /// </summary>
    static TileRect Rect(int x, int y, int w, int h, TileFormat format, int length) =>
        new(new PixelRect(x, y, w, h), format, Enumerable.Range(1, length).Select(i => (byte)i).ToArray());

    [Fact]
    public void TileFrame_round_trips_every_format()
    {
        var frame = new TileFrame(16, 8, true,
            [Rect(0, 0, 2, 1, TileFormat.RawBgra, 8), Rect(8, 4, 8, 4, TileFormat.Jpeg, 3), Rect(2, 0, 1, 1, TileFormat.Solid, 4)]);
        var bytes = frame.Encode();
        Assert.True(TileFrame.IsTileFrame(bytes));
        // An 11-byte frame header, 13 bytes per rectangle, and 8 + 3 + 4 payload bytes.
        Assert.Equal(11 + (3 * 13) + 15, bytes.Length);
        var decoded = TileFrame.Decode(bytes);
        Assert.Equal((16, 8, true), (decoded.Width, decoded.Height, decoded.Reset));
        Assert.Equal(frame.Rects.Select(r => (r.Rect, r.Format, Convert.ToHexString(r.Data))),
            decoded.Rects.Select(r => (r.Rect, r.Format, Convert.ToHexString(r.Data))));
    }

    /// <summary>
    /// Rows: width 0 and 16385, a rectangle past the right edge (6 + 4 &gt; 8) or bottom (7 + 2
    /// &gt; 8), zero width, empty JPEG, raw 2 x 1 needing 8 bytes, solid needing 4, and undefined
    /// format 0.
    /// </summary>
    [Theory]
    [InlineData(0, 8, 0, 0, 1, 1, TileFormat.Solid, 4)]
    [InlineData(16385, 8, 0, 0, 1, 1, TileFormat.Solid, 4)]
    [InlineData(8, 8, 6, 0, 4, 1, TileFormat.Solid, 4)]
    [InlineData(8, 8, 0, 7, 1, 2, TileFormat.Solid, 4)]
    [InlineData(8, 8, 0, 0, 0, 1, TileFormat.Solid, 4)]
    [InlineData(8, 8, 0, 0, 1, 1, TileFormat.Jpeg, 0)]
    [InlineData(8, 8, 0, 0, 2, 1, TileFormat.RawBgra, 4)]
    [InlineData(8, 8, 0, 0, 1, 1, TileFormat.Solid, 3)]
    [InlineData(8, 8, 0, 0, 1, 1, (TileFormat)0, 4)]
    public void TileFrame_Decode_rejects_bad_sizes_and_formats(int width, int height, int x, int y, int w, int h, TileFormat format, int length)
    {
        var bytes = new TileFrame(width, height, false, [Rect(x, y, w, h, format, length)]).Encode();
        Assert.Throws<FormatException>(() => TileFrame.Decode(bytes));
    }

    [Theory]
    [InlineData(0, (byte)'X', 0)]    // magic
    [InlineData(9, 5, 0)]            // more rectangles than bytes
    [InlineData(23, 0x80, 0)]        // negative length
    [InlineData(-1, 0, -1)]          // cut short
    [InlineData(-1, 0, 1)]           // trailing byte
    [InlineData(-1, 0, -20)]         // shorter than a header
    public void TileFrame_Decode_rejects_damaged_bytes(int at, byte value, int resize)
    {
        // This frame is 11 + 13 + 4 = 28 bytes, so resizing by -20 leaves 8, less than the header.
        var bytes = new TileFrame(8, 8, false, [Rect(0, 0, 1, 1, TileFormat.Solid, 4)]).Encode();
        Array.Resize(ref bytes, bytes.Length + resize);
        if (at >= 0) bytes[at] = value;
        Assert.Throws<FormatException>(() => TileFrame.Decode(bytes));
    }

    [Fact]
    public void TileGrid_Diff_marks_changed_tiles_including_clipped_edges()
    {
        var reference = new byte[10 * 6 * 4];
        var current = (byte[])reference.Clone();
        // Pixel (9, 5) is in the clipped tile of column 2, row 1, index 5.
        current[((5 * 10) + 9) * 4] = 1;
        // Only the alpha byte of pixel (5, 1) changes, and it still marks tile 1.
        current[((1 * 10) + 5) * 4 + 3] = 1;
        var changed = new bool[6];
        Assert.Equal(2, TileGrid.Diff(current, reference, 10, 6, 4, changed));
        Assert.Equal([false, true, false, false, false, true], changed);
    }

    [Fact]
    public void TileGrid_Merge_joins_same_column_runs_up_to_maxRows_and_clips_to_the_frame()
    {
        // 10x14 with 4-pixel tiles: 3 columns, 4 rows, the last column and row clipped.
        bool[] marked =
        [
            true, true, true,
            false, true, true,
            false, true, true,
            false, true, true,
        ];
        // Row 0 is one full-width run; the column 1..2 runs below share a span and join two rows
        // at a time, with the last row clipped to 2 pixels.
        Assert.Equal([new PixelRect(0, 0, 10, 4), new PixelRect(4, 4, 6, 8), new PixelRect(4, 12, 6, 2)],
            TileGrid.Merge(marked, 10, 14, 4, 2));
        // A gap splits a row into two runs, and the last one is clipped to 2 pixels wide.
        Assert.Equal([new PixelRect(0, 0, 4, 4), new PixelRect(8, 0, 2, 4)],
            TileGrid.Merge([true, false, true], 10, 4, 4, 2));
    }

    [Fact]
    public void TileGrid_SolidColor_finds_one_colour_and_rejects_a_mix()
    {
        var frame = new byte[4 * 4 * 4];
        TileGrid.Fill(frame, 4, new PixelRect(0, 0, 4, 4), 0x11223344);
        TileGrid.Fill(frame, 4, new PixelRect(1, 1, 2, 2), 0xAABBCCDD);
        // A colour comes back only when every pixel of the rectangle has it.
        Assert.Equal(0xAABBCCDDu, TileGrid.SolidColor(frame, 4, new PixelRect(1, 1, 2, 2)));
        Assert.Equal(0x11223344u, TileGrid.SolidColor(frame, 4, new PixelRect(0, 0, 4, 1)));
        Assert.Null(TileGrid.SolidColor(frame, 4, new PixelRect(0, 0, 2, 2)));
    }
}

public class StreamTests
{
    /// <summary>
    /// Fps is the lower of the profile's rate and maxFps, with 0 leaving the profile's rate;
    /// Resource under P1080 still gets 720, and the relay rows carry half their profile's direct
    /// byte rate.
    /// </summary>
    [Theory]
    [InlineData(QualityProfile.Balanced, 60, ResolutionCap.Full, false, 1080, 70, 30, 4_000_000)]
    [InlineData(QualityProfile.Balanced, 30, ResolutionCap.P720, true, 720, 70, 30, 2_000_000)]
    [InlineData(QualityProfile.Quality, 0, ResolutionCap.Full, false, 0, 85, 24, 8_000_000)]
    [InlineData(QualityProfile.Quality, 60, ResolutionCap.P1080, true, 1080, 85, 24, 4_000_000)]
    [InlineData(QualityProfile.Resource, 10, ResolutionCap.P1080, false, 720, 55, 10, 2_500_000)]
    public void StreamPlan_For_combines_profile_cap_fps_and_relay(QualityProfile profile, int maxFps, ResolutionCap cap, bool relay,
        int height, int jpeg, int fps, int bps)
    {
        var plan = StreamPlan.For(profile, maxFps, cap, relay);
        Assert.Equal((height, jpeg, fps, bps), (plan.MaxHeight, plan.JpegQuality, plan.Fps, plan.BytesPerSecond));
        Assert.Equal(jpeg, plan.Quality.MotionQuality);
    }

    [Fact]
    public void StreamPlan_pauses_a_frame_interval_or_the_send_time()
    {
        // At 10 fps and 2 500 000 bytes/s, 1000 bytes take under a frame interval, so 100 ms; 500
        // 000 bytes take 200 ms.
        var plan = StreamPlan.For(QualityProfile.Resource, 10, ResolutionCap.Full, false);
        Assert.Equal(TimeSpan.FromMilliseconds(100), plan.PauseAfter(1000));
        Assert.Equal(TimeSpan.FromMilliseconds(200), plan.PauseAfter(500_000));
        var quality = StreamPlan.For(QualityProfile.Quality, 30, ResolutionCap.Full, false).Quality;
        Assert.Equal(new VideoQuality(85, true, 95, TimeSpan.FromMilliseconds(250)), quality);
        Assert.True(quality.Refines);
        // 85 - 60 = 25 is raised to 30, and 85 + 30 = 115 is held at 100.
        Assert.Equal((30, 100), (quality.WithMotionOffset(-60).MotionQuality, quality.WithMotionOffset(30).MotionQuality));
    }

    [Fact]
    public void FrameScheduler_sends_changes_then_repeats_then_idles()
    {
        var scheduler = new FrameScheduler();
        var t0 = DateTimeOffset.UnixEpoch;
        bool At(int ms, byte value) => scheduler.ShouldSend([value], t0.AddMilliseconds(ms));
        // Unchanged content goes out at 0, 300, 1000 and 4000 ms, gaps of 300, 700 and 3000; new
        // content at 4100 goes out at once.
        var sent = new[] { (0, 1), (100, 1), (300, 1), (600, 1), (1000, 1), (2000, 1), (3999, 1), (4000, 1), (4100, 2), (4200, 2) }
            .Where(step => At(step.Item1, (byte)step.Item2)).Select(step => step.Item1);
        Assert.Equal([0, 300, 1000, 4000, 4100], sent);
        // Force lets exactly one unchanged frame through.
        scheduler.Force();
        Assert.True(At(4300, 2));
        Assert.False(At(4301, 2));
    }

    [Fact]
    public void QualityController_steps_down_in_turn_and_undoes_the_last_step()
    {
        var controller = new QualityController(QualityProfile.Balanced, CodecPreference.H264);
        var s = controller.State;
        void Seconds(double loss, int count = 1) { for (var i = 0; i < count; i++) controller.OnSecond(loss, false); }
        Seconds(0.1);
        Assert.Equal(30, s.Fps);
        Seconds(0.1);
        Assert.Equal(15, s.Fps);
        Seconds(0.1); Seconds(0.05); Seconds(0.1);
        Assert.Equal(6000, s.BitrateKbps);
        Seconds(0.1);
        Assert.Equal(4200, s.BitrateKbps);
        Seconds(0.1, 2);
        Assert.Equal((1280, 720), (s.Width, s.Height));
        // Seven clean seconds are not enough; the eighth undoes only the latest step, the
        // resolution, leaving fps and bitrate down.
        Seconds(0, 7);
        Assert.Equal(1280, s.Width);
        Seconds(0);
        Assert.Equal((1920, 1080, 15, 4200), (s.Width, s.Height, s.Fps, s.BitrateKbps));
        // Two lossy seconds take the resolution step again first.
        Seconds(0.1, 2);
        Assert.Equal((1280, 15, 4200), (s.Width, s.Fps, s.BitrateKbps));
        Assert.False(s.SuggestH264);
    }

    [Fact]
    public void QualityController_stops_at_the_floors()
    {
        // Forty lossy seconds stop at 640 x 360, 15 fps and 500 kbps.
        var controller = new QualityController(QualityProfile.Resource, CodecPreference.H264);
        for (var i = 0; i < 40; i++) controller.OnSecond(0.5, false);
        var s = controller.State;
        Assert.Equal((640, 360, 15, 500), (s.Width, s.Height, s.Fps, s.BitrateKbps));
    }

    /// <summary>
    /// Loss of 0.09 triggers and 0.08 does not; the flag stays through the clean second that
    /// follows.
    /// </summary>
    [Theory]
    [InlineData(CodecPreference.Jpeg, true, 0.09, true)]
    [InlineData(CodecPreference.Jpeg, true, 0.08, false)]
    [InlineData(CodecPreference.Jpeg, false, 0.5, false)]
    [InlineData(CodecPreference.H264, true, 0.5, false)]
    public void QualityController_suggests_H264_for_lossy_JPEG_over_a_relay(CodecPreference codec, bool relay, double loss, bool expected)
    {
        var controller = new QualityController(QualityProfile.Balanced, codec);
        controller.OnSecond(loss, relay);
        controller.OnSecond(0, relay);
        Assert.Equal(expected, controller.State.SuggestH264);
    }

    // Encoder bits: 1 H.264 hardware, 2 H.264 software, 4 H.265, 8 AV1, 16 JPEG.
    [Theory]
    [InlineData(CodecPreference.Auto, 0, CodecPreference.H264, false, "Brak enkodera H.264")]
    [InlineData(CodecPreference.Auto, 2, CodecPreference.H264, true, null)]
    [InlineData(CodecPreference.H264, 1, CodecPreference.H264, true, null)]
    [InlineData(CodecPreference.H265, 27, CodecPreference.H265, false, "Enkoder niedostępny")]
    [InlineData(CodecPreference.Av1, 8, CodecPreference.Av1, true, null)]
    [InlineData(CodecPreference.Jpeg, 16, CodecPreference.Jpeg, true, null)]
    [InlineData((CodecPreference)99, 31, (CodecPreference)99, false, "Enkoder niedostępny")]
    public void CodecResolver_Resolve_checks_the_encoders(CodecPreference selected, int bits, CodecPreference codec, bool available, string? reason)
    {
        // Bits 27 hold every encoder but H.265; Auto without any encoder resolves to unavailable
        // H.264, and value 99 is unavailable even with all bits.
        Assert.Equal(new CodecResolution(codec, available, reason), CodecResolver.Resolve(selected, Set(bits)));
    }

    [Fact]
    public void CodecResolver_Enabled_lists_Auto_first_then_what_exists()
    {
        Assert.Equal([CodecPreference.Auto], CodecResolver.Enabled(Set(0)));
        Assert.Equal([CodecPreference.Auto, CodecPreference.H264, CodecPreference.Av1], CodecResolver.Enabled(Set(1 | 8)));
        // With every bit set, the list is every enum value in declaration order.
        Assert.Equal(Enum.GetValues<CodecPreference>(), CodecResolver.Enabled(Set(31)));
    }

    static EncoderSet Set(int bits) => new((bits & 1) != 0, (bits & 2) != 0, (bits & 4) != 0, (bits & 8) != 0, (bits & 16) != 0);
}
