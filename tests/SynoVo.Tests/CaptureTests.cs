using SynoVo.Core;

namespace SynoVo.Tests;

public class DesktopCaptureTests
{
    sealed class FakeGrab(int width, int height, params CaptureStatus[] results) : IDuplicationGrab
    {
        readonly Queue<CaptureStatus> _results = new(results);
        public bool Disposed;
        public int Width => width;
        public int Height => height;
        public string Name => "fake";
        public string? LastError { get; set; }
        public CaptureStatus Capture(byte[] target, int targetWidth, int targetHeight, int waitMs) =>
            _results.Count > 0 ? _results.Dequeue() : CaptureStatus.Updated;
        public void Dispose() => Disposed = true;
    }

    sealed class FakeGdi : IScreenCopy
    {
        public int Calls;
        public void Capture(byte[] target, int width, int height) => Calls++;
        public void Dispose() { }
    }

    static readonly DateTime T0 = new(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    readonly FakeGdi _gdi = new();
    readonly byte[] _buffer = new byte[8 * 8 * 4];
    DateTime _now = T0;
    int _opens;

    DesktopCapture Create(Func<int, IDuplicationGrab?> open, bool allowDxgi = true) =>
        new(allowDxgi, () => (open(++_opens), "brak"), () => _gdi, () => _now);

    [Fact]
    public void Uses_DXGI_when_it_opens()
    {
        using var capture = Create(_ => new FakeGrab(8, 8));
        Assert.Equal(CaptureStatus.Updated, capture.Capture(_buffer, 8, 8, 0));
        Assert.Equal((CapturePath.Dxgi, 0, null), (capture.Path, _gdi.Calls, capture.DxgiError));
        Assert.StartsWith("DXGI", capture.Description);
    }

    [Fact]
    public void Unavailable_DXGI_falls_back_to_GDI_and_retries_after_a_growing_interval()
    {
        var grab = new FakeGrab(8, 8, CaptureStatus.Unavailable);
        using var capture = Create(n => n == 1 ? grab : null);
        var opened = new List<int>();
        for (var ms = 0; ms <= 18_000; ms += 100)
        {
            _now = T0.AddMilliseconds(ms);
            var before = _opens;
            Assert.Equal(CaptureStatus.Updated, capture.Capture(_buffer, 8, 8, 0));
            if (_opens > before) opened.Add(ms);
            if (ms == 0) Assert.Equal("pulpit przejęty", capture.DxgiError);
        }
        Assert.True(grab.Disposed);
        Assert.Equal([0, 500, 1500, 3500, 7500, 12_500, 17_500], opened);
        Assert.Equal((CapturePath.Gdi, "brak"), (capture.Path, capture.DxgiError));
        Assert.Equal(181, _gdi.Calls);
        Assert.Contains("DXGI niedostępne: brak", capture.Description);
    }

    [Fact]
    public void NoChange_is_passed_on_only_when_the_buffer_holds_a_frame_of_that_size()
    {
        var grab = new FakeGrab(8, 8, CaptureStatus.NoChange, CaptureStatus.Updated, CaptureStatus.NoChange, CaptureStatus.NoChange);
        using var capture = Create(_ => grab);
        // A fresh duplicate: the buffer's content is unknown, so GDI fills it.
        Assert.Equal((CaptureStatus.Updated, 1), (capture.Capture(_buffer, 8, 8, 0), _gdi.Calls));
        Assert.Equal(CaptureStatus.Updated, capture.Capture(_buffer, 4, 4, 0));
        Assert.Equal((CaptureStatus.NoChange, CapturePath.Dxgi), (capture.Capture(_buffer, 4, 4, 0), capture.Path));
        Assert.Equal((CaptureStatus.Updated, CapturePath.Gdi), (capture.Capture(_buffer, 2, 2, 0), capture.Path));
        Assert.Equal((2, 1, false), (_gdi.Calls, _opens, grab.Disposed));
    }

    [Fact]
    public void A_target_larger_than_the_duplicate_goes_GDI_and_drops_it()
    {
        var grab = new FakeGrab(4, 4);
        using var capture = Create(_ => grab);
        Assert.Equal(CaptureStatus.Updated, capture.Capture(_buffer, 8, 4, 0));
        Assert.Equal((CapturePath.Gdi, 1, true), (capture.Path, _gdi.Calls, grab.Disposed));
        Assert.Contains("8×4", capture.DxgiError);
        capture.Capture(_buffer, 4, 4, 0);
        Assert.Equal(1, _opens);
    }

    [Fact]
    public void Disabled_DXGI_never_opens_and_a_short_buffer_throws()
    {
        using var capture = Create(_ => new FakeGrab(8, 8), allowDxgi: false);
        capture.Capture(_buffer, 8, 8, 0);
        Assert.Equal((0, CapturePath.Gdi, 1), (_opens, capture.Path, _gdi.Calls));
        Assert.Throws<ArgumentException>(() => capture.Capture(_buffer, 9, 8, 0));
    }
}
