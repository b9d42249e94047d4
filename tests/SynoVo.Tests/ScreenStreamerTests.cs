using SynoVo.Capture;
using SynoVo.Core;
using SynoVo.Media;
using SynoVo.Net;
using static SynoVo.Tests.SessionTests;

namespace SynoVo.Tests;

public sealed class ScreenStreamerTests : IAsyncLifetime
{
    // SessionTests pairs the sessions; its relay is only for the relay test, so none is given.
    private readonly SessionTests _sessions = new(null!);
    private readonly CancellationTokenSource _stop = new();
    private readonly List<Task> _running = [];

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        _stop.Cancel();
        await Task.WhenAll(_running);
        await _sessions.DisposeAsync();
    }

    /// <summary>A viewer and a host that have both said hello, so both speak the current protocol.</summary>
    private async Task<(LiveSession Viewer, LiveSession Host)> PairAsync()
    {
        var (viewer, host) = await _sessions.PairAsync();
        await NextAsync<HelloItem>(viewer);
        await NextAsync<HelloItem>(host);
        return (viewer, host);
    }

    private void Run(ScreenStreamer streamer) => _running.Add(streamer.RunAsync(_stop.Token));

    [Theory]
    [InlineData(null, 1440, 1080)] // the settings defaults: Balanced, 1080 lines
    [InlineData(ResolutionCap.P720, 960, 720)]
    public async Task FramesShowTheDisplayScaledToThePlan(ResolutionCap? cap, int width, int height)
    {
        var (viewer, host) = await PairAsync();
        var streamer = new ScreenStreamer(host, new SolidDisplay(2000, 1500, 10, 20, 30), new RawEncoder());
        if (cap is { } resolution)
        {
            // As the app does: the viewer's request reaches the host's Items and goes on to the streamer.
            await viewer.SendQualityAsync(QualityProfile.Balanced, 30, resolution);
            streamer.Apply(await NextAsync<QualityItem>(host));
        }
        Run(streamer);

        var video = await NextAsync<VideoItem>(viewer);
        var frame = TileFrame.Decode(video.Payload);
        Assert.Equal((1u, true, true), (video.FrameId, video.Keyframe, frame.Reset));
        Assert.Equal((width, height), (frame.Width, frame.Height));
        Assert.Equal((long)width * height, frame.Rects.Sum(rect => rect.Rect.Area));
        Assert.All(frame.Rects, rect => Assert.Equal((TileFormat.Solid, "1E140AFF"), (rect.Format, Convert.ToHexString(rect.Data))));
    }

    [Fact]
    public async Task KeyframeRequestBringsAWholePictureOfAStillScreen()
    {
        var (viewer, host) = await PairAsync();
        var streamer = new ScreenStreamer(host, new SolidDisplay(100, 70, 1, 2, 3), new RawEncoder());
        Run(streamer);
        Assert.Equal(1u, (await NextAsync<VideoItem>(viewer)).FrameId);
        // Acknowledged, the first frame is not lost, and a still screen has nothing more to send.
        await viewer.SendVideoAckAsync(1, default);

        await viewer.RequestKeyframeAsync(default);
        await NextAsync<KeyframeRequestItem>(host);
        streamer.RequestKeyframe();
        var video = await NextAsync<VideoItem>(viewer);
        Assert.Equal((2u, true, true), (video.FrameId, video.Keyframe, TileFrame.Decode(video.Payload).Reset));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task AcksKeepChangesComingWhileSilenceEndsInKeyframes(bool ack)
    {
        var (viewer, host) = await PairAsync();
        Run(new ScreenStreamer(host, new Flicker(), new RawEncoder()));
        var keyframes = new bool[6];
        for (uint id = 1; id <= 6; id++)
        {
            var video = await NextAsync<VideoItem>(viewer);
            Assert.Equal(id, video.FrameId);
            keyframes[id - 1] = video.Keyframe;
            if (ack) await viewer.SendVideoAckAsync(id, default);
        }
        // Unanswered, four frames fill the way, so frame 5 waits for an earlier one to count as
        // lost and goes as a whole picture. Frame 6 may go as a change: all four can count as lost
        // in one collection.
        Assert.Equal(!ack, keyframes[4]);
        if (ack) Assert.False(keyframes[5]);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task EndOfTheSessionOrCancellationStopsTheStreamQuietly(bool endSession)
    {
        var (viewer, host) = await PairAsync();
        using var stop = new CancellationTokenSource();
        var running = new ScreenStreamer(host, new Flicker(), new RawEncoder()).RunAsync(stop.Token);
        await NextAsync<VideoItem>(viewer);
        if (endSession) await host.DisposeAsync();
        else stop.Cancel();
        await running.WaitAsync(TimeSpan.FromSeconds(5));
    }

    /// <summary>A screen of another grey at every capture, so every frame has something to send.</summary>
    private sealed class Flicker : IDisplaySource
    {
        private byte _shade;

        public IReadOnlyList<MonitorInfo> Monitors { get; } = [new MonitorInfo(0, 64, 48, true)];

        public RawFrame Capture(int monitorIndex)
        {
            _shade++;
            return new SolidDisplay(64, 48, _shade, _shade, _shade).Capture(0);
        }
    }

    private sealed class RawEncoder : IRectEncoder
    {
        public TileRect Encode(byte[] frame, int frameWidth, PixelRect rect, int quality, bool fullChroma)
            => new(rect, TileFormat.RawBgra, TileGrid.CopyRect(frame, frameWidth, rect));
    }
}
