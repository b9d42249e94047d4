using System.Globalization;
using SynoVo.Core;

namespace SynoVo.Tests;

public class DeskIdTests
{
    [Fact]
    public void Generate_gives_nine_ascii_digits()
    {
        var id = DeskId.Generate();
        Assert.True(DeskId.IsValid(id));
        Assert.Matches("^[0-9]{3}-[0-9]{3}-[0-9]{3}$", DeskId.Format(id));
    }

    [Theory]
    [InlineData("SynoVo-123-456-789", "123456789")]
    [InlineData("  synovo 123 456 789 ", "123456789")]
    [InlineData("SYNOVO123456789", "123456789")]
    [InlineData("1-2 3456-789", "123456789")]
    [InlineData("12345678", null)]
    [InlineData("1234567890", null)]
    [InlineData("12a456789", null)]
    [InlineData("١٢٣٤٥٦٧٨٩", null)]
    [InlineData("SynoVo", null)]
    [InlineData(" ", null)]
    public void TryParse_takes_prefix_dashes_and_spaces_but_only_nine_ascii_digits(string input, string? expected)
    {
        Assert.Equal(expected is not null, DeskId.TryParse(input, out var digits));
        Assert.Equal(expected ?? "", digits);
    }

    [Fact]
    public void Group_DigitsOf_and_IndexAfterDigits_follow_partial_input()
    {
        Assert.Equal("123-4", DeskId.Group("1234"));
        Assert.Equal("123-456-789", DeskId.Group("123456789"));
        Assert.Throws<ArgumentException>(() => DeskId.Format("1234"));
        Assert.Equal("123456789", DeskId.DigitsOf("SynoVo 123-456-7890"));
        Assert.Equal("12", DeskId.DigitsOf("1x2-3", 2));
        Assert.Equal("", DeskId.DigitsOf("  "));
        Assert.Equal(0, DeskId.IndexAfterDigits("123-456-789", 0));
        Assert.Equal(3, DeskId.IndexAfterDigits("123-456-789", 3));
        Assert.Equal(5, DeskId.IndexAfterDigits("123-456-789", 4));
        Assert.Equal(5, DeskId.IndexAfterDigits("123-4", 7));
    }
}

public class SignalEndpointTests
{
    [Theory]
    [InlineData("127.0.0.1", "wss://127.0.0.1/v1/ws", "127.0.0.1")]
    [InlineData(" localhost:8080 ", "ws://localhost:8080/v1/ws", "localhost:8080")]
    [InlineData("example.org", "wss://example.org/v1/ws", "example.org")]
    [InlineData("[::1]:8443", "ws://[::1]:8443/v1/ws", "[::1]:8443")]
    [InlineData("[::1]", "wss://[::1]/v1/ws", "[::1]")]
    [InlineData("::1", "wss://[::1]/v1/ws", "[::1]")]
    [InlineData("ws://127.0.0.1:5000", "ws://127.0.0.1:5000/v1/ws", "127.0.0.1:5000")]
    [InlineData("wss://example.org/", "wss://example.org/v1/ws", "example.org")]
    [InlineData("wss://example.org:8443/custom", "wss://example.org:8443/custom", "example.org:8443")]
    public void TryCreate_accepts_hosts_ports_and_ws_urls(string input, string expected, string display)
    {
        Assert.True(SignalEndpoint.TryCreate(input, out var uri));
        Assert.Equal(expected, uri.AbsoluteUri);
        Assert.Equal(display, SignalEndpoint.DisplayHost(input));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("  ")]
    [InlineData("http://example.org")]
    [InlineData("localhost:0")]
    [InlineData("localhost:65536")]
    [InlineData("localhost:port")]
    [InlineData("exa_mple.org")]
    [InlineData("local host")]
    [InlineData("[::1")]
    [InlineData("[]:80")]
    [InlineData("[::1]8443")]
    public void TryCreate_rejects_bad_input_and_leaves_the_default(string? input)
    {
        Assert.False(SignalEndpoint.TryCreate(input, out var uri));
        Assert.Equal($"wss://{SignalEndpoint.DefaultHost}/v1/ws", uri.AbsoluteUri);
        Assert.Equal(SignalEndpoint.DefaultHost, SignalEndpoint.DisplayHost(input));
    }
}

public class CoreRuleTests
{
    [Fact]
    public void BoxScaler_keeps_flat_colour_exact_at_an_uneven_scale()
    {
        var source = new byte[7 * 5 * 4];
        for (var i = 0; i < source.Length; i += 4) (source[i], source[i + 1], source[i + 2], source[i + 3]) = (13, 200, 255, 77);
        var target = new byte[3 * 2 * 4];
        BoxScaler.Downscale(source, 7, 5, target, 3, 2);
        for (var i = 0; i < target.Length; i += 4) Assert.Equal(new byte[] { 13, 200, 255, 77 }, target[i..(i + 4)]);
    }

    [Fact]
    public void BoxScaler_halving_averages_each_two_by_two_block()
    {
        // Two 2x2 blocks side by side; the second has a rounding case (1+2+2+2)/4 = 1.75.
        byte[] source =
        [
            0, 0, 0, 0, 10, 20, 30, 40, 1, 1, 1, 1, 2, 2, 2, 2,
            20, 40, 60, 80, 30, 60, 90, 120, 2, 2, 2, 2, 2, 2, 2, 2,
        ];
        var target = new byte[2 * 4];
        BoxScaler.Downscale(source, 4, 2, target, 2, 1);
        Assert.Equal(new byte[] { 15, 30, 45, 60, 2, 2, 2, 2 }, target);
        Assert.Throws<ArgumentException>(() => BoxScaler.Downscale(source, 4, 2, new byte[64], 8, 2));
        Assert.Throws<ArgumentException>(() => BoxScaler.Downscale(source, 4, 2, new byte[3], 1, 1));
    }

    [Theory]
    [InlineData("a/b.txt", "a/b.txt")]
    [InlineData("a/../b.txt", "b.txt")]
    [InlineData(".", ".")]
    [InlineData("../root2/x", null)]
    [InlineData("../x", null)]
    [InlineData("a/../../x", null)]
    [InlineData("/etc/passwd", null)]
    [InlineData("a:b", null)]
    [InlineData("C:x", null)]
    [InlineData(" ", null)]
    public void FilePathSafety_keeps_results_inside_the_root(string relative, string? expected)
    {
        var root = Path.Combine(Path.GetTempPath(), "synovo-" + Guid.NewGuid(), "root");
        Assert.Equal(expected is not null, FilePathSafety.TryResolve(root, relative, out var full));
        Assert.Equal(expected is null ? "" : Path.GetFullPath(Path.Combine(root, expected)), full);
    }

    [Fact]
    public void ClipboardMirror_sends_only_new_local_text()
    {
        var mirror = new ClipboardMirror();
        mirror.Prime("a");
        Assert.False(mirror.ShouldSend("a"));
        Assert.True(mirror.ShouldSend("b"));
        Assert.False(mirror.ShouldSend("b"));
        mirror.Applied("c");
        Assert.False(mirror.ShouldSend("c"));
        Assert.False(mirror.ShouldSend(null));
        Assert.True(mirror.ShouldSend("a"));
    }

    [Theory]
    [InlineData(0L, "0 B")]
    [InlineData(1023L, "1023 B")]
    [InlineData(1024L, "1 KB")]
    [InlineData(1536L, "1.5 KB")]
    [InlineData(5L * 1024 * 1024, "5 MB")]
    [InlineData(1_342_177_280L, "1.25 GB")]
    public void Format_Size_picks_the_unit(long bytes, string expected)
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try { Assert.Equal(expected, Format.Size(bytes)); }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Theory]
    [InlineData(1.4, -0.2, 1.0, 0.0)]
    [InlineData(0.25, 0.75, 0.25, 0.75)]
    public void AgentInput_Pointer_clamps_to_the_screen(double x, double y, double ex, double ey)
    {
        var input = AgentInput.Pointer(x, y, AgentPointerAction.Wheel, 0, 120);
        Assert.Equal((AgentInputKind.Pointer, ex, ey, 120), (input.Kind, input.X, input.Y, input.Delta));
    }

    [Fact]
    public void InputTracker_releases_each_held_key_once()
    {
        var tracker = new InputTracker();
        tracker.KeyDown(65, 30);
        tracker.KeyDown(65, 30);
        tracker.KeyDown(65, 31);
        tracker.KeyDown(16, 42);
        tracker.KeyUp(16, 42);
        var released = tracker.ReleaseAll().OrderBy(e => e.ScanCode);
        Assert.Equal([new KeyEvent(65, 30, false), new KeyEvent(65, 31, false)], released);
        Assert.Empty(tracker.ReleaseAll());
    }
}
