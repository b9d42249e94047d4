using System.Net;
using System.Net.Sockets;
using SynoVo.Capture;
using SynoVo.Core;
using SynoVo.Media;
using SynoVo.Net;

namespace SynoVo.Tests;

/// <summary>
/// Two LiveSessions over real UDP on loopback. ScreenStreamerTests builds one with a null relay,
/// which only SessionRunsThroughTheTurnRelay reads.
/// </summary>
public sealed class SessionTests(TurnRelay relay) : IClassFixture<TurnRelay>, IAsyncLifetime
{
    private readonly List<IAsyncDisposable> _owned = [];
    private readonly string _root = Path.Combine(Path.GetTempPath(), "synovo-" + Guid.NewGuid().ToString("N"));

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        // Sessions go first, then the folder they save into.
        foreach (var item in _owned) await item.DisposeAsync();
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    /// <summary>
    /// Peers are told loopback with the socket's port, whatever address it is bound to.
    /// </summary>
    private static IPEndPoint Local(UdpClient udp) => new(IPAddress.Loopback, ((IPEndPoint)udp.Client.LocalEndPoint!).Port);

    /// <summary>Two sessions joined by DirectConnect on loopback, each told the other's address.</summary>
    internal async Task<(LiveSession Viewer, LiveSession Host)> PairAsync(TimeSpan? idle = null)
    {
        using var viewerKey = new EphemeralIdentity();
        using var hostKey = new EphemeralIdentity();
        var (viewerUdp, hostUdp) = (UdpTuning.Create(), UdpTuning.Create());
        var (viewerPeers, hostPeers) = (new PeerList(), new PeerList());
        viewerPeers.Add(IceCandidate.Format("host", Local(hostUdp), 1));
        hostPeers.Add(IceCandidate.Format("host", Local(viewerUdp), 1));
        // Both sides run at once. Each needs the other answering within 5 s and accepts only the
        // fingerprint it was given.
        var links = await Task.WhenAll(
            DirectConnect.TryAsync(viewerUdp, viewerPeers, viewerKey, hostKey.Fingerprint, TimeSpan.FromSeconds(5), default),
            DirectConnect.TryAsync(hostUdp, hostPeers, hostKey, viewerKey.Fingerprint, TimeSpan.FromSeconds(5), default));
        Assert.All(links, link => Assert.Equal(SessionPathKind.Direct, link!.Path));
        return await StartAsync(links[0]!, links[1]!, idle);
    }

    private async Task<(LiveSession Viewer, LiveSession Host)> StartAsync(EncryptedDatagramLink viewerLink,
        EncryptedDatagramLink hostLink, TimeSpan? idle = null)
    {
        var viewer = new LiveSession("s1", viewerLink, Path.Combine(_root, "viewer"), new SolidDisplay(4, 4, 0, 0, 0), "Widz")
            { IdleTimeout = idle ?? TimeSpan.FromSeconds(30) };
        var host = new LiveSession("s1", hostLink, Path.Combine(_root, "host"), new SolidDisplay(8, 6, 1, 2, 3), "Host");
        _owned.Add(viewer);
        _owned.Add(host);
        await Task.WhenAll(viewer.StartAsync(default), host.StartAsync(default));
        return (viewer, host);
    }

    internal static async Task<T> NextAsync<T>(LiveSession session) where T : SessionItem
    {
        // One 10 s limit for the whole search, not one per item.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (true)
        {
            var item = await session.Items.ReadAsync(timeout.Token);
            // Items of other types are read and dropped, so a later NextAsync cannot see them.
            if (item is T wanted) return wanted;
        }
    }

    [Fact]
    public async Task HelloCarriesNameAndProtocol()
    {
        var (viewer, host) = await PairAsync();
        var hello = await NextAsync<HelloItem>(viewer);
        Assert.Equal(("Host", LiveSession.Protocol), (hello.DisplayName, hello.Protocol));
        await NextAsync<HelloItem>(host);
        Assert.True(viewer.Modern && host.Modern);
    }

    [Fact]
    public async Task ControlMessagesCross()
    {
        var (viewer, host) = await PairAsync();
        await NextAsync<HelloItem>(viewer);
        await NextAsync<HelloItem>(host);

        await viewer.SendClipboardAsync("zażółć");
        Assert.Equal("zażółć", (await NextAsync<ClipboardItem>(host)).Text);
        await viewer.SendInputAsync(0x41, 30, true);
        Assert.Equal(new InputItem(0x41, 30, true), await NextAsync<InputItem>(host));
        await viewer.SendPointerAsync(1.5, 0.25, PointerAction.Move);
        // An X of 1.5 arrives as 1, so coordinates are kept within 0 to 1.
        Assert.Equal(new PointerItem(1, 0.25, PointerAction.Move, 0, 0), await NextAsync<PointerItem>(host));
        await viewer.SendPointerAsync(0.5, 0.5, PointerAction.Wheel, 0, -120);
        Assert.Equal(-120, (await NextAsync<PointerItem>(host)).Delta);
        await viewer.SendInputReleaseAsync();
        await NextAsync<InputReleaseItem>(host);
        await viewer.SendSasAsync();
        await NextAsync<SasRequestItem>(host);
        await host.SendSasResultAsync(false, "service", default);
        Assert.Equal(new SasResultItem(false, "service"), await NextAsync<SasResultItem>(viewer));
        await viewer.SendQualityAsync(QualityProfile.Quality, 15, ResolutionCap.P720);
        Assert.Equal(new QualityItem(QualityProfile.Quality, 15, ResolutionCap.P720), await NextAsync<QualityItem>(host));
        await host.SendStatusAsync("Ekran blokady", default);
        Assert.Equal("Ekran blokady", (await NextAsync<StatusItem>(viewer)).Text);
        await host.SendInputStatsAsync(new InputStatsItem(3, 2, 1, 5, "UAC"), default);
        Assert.Equal(new InputStatsItem(3, 2, 1, 5, "UAC"), await NextAsync<InputStatsItem>(viewer));
    }

    [Fact]
    public async Task FileOfSeveralChunksIsSavedAndConfirmed()
    {
        var (viewer, host) = await PairAsync();
        await NextAsync<HelloItem>(host);
        // Random bytes, so a misordered or repeated chunk changes the saved file.
        var content = new byte[300_000];
        Random.Shared.NextBytes(content);
        var progress = new List<long>();
        // SyncProgress reports on the caller's thread. Progress<T> posts its reports, so the last
        // one might not have arrived when the send returns.
        var delivered = await viewer.SendFileAsync("folder/dane.bin", new MemoryStream(content), content.Length,
            new SyncProgress(progress.Add), default);

        Assert.True(delivered.Ok, delivered.Error);
        // The last report is the whole length, 300,000.
        Assert.Equal(content.Length, progress[^1]);
        var saved = await NextAsync<FileSavedItem>(host);
        Assert.Equal(Path.Combine(host.IncomingDirectory, "folder", "dane.bin"), saved.Path);
        Assert.Equal(content, File.ReadAllBytes(saved.Path));
        // Exactly one file, so no partial or temporary file is left behind.
        Assert.Single(Directory.GetFiles(host.IncomingDirectory, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task FileOutsideTheFolderIsRefused()
    {
        var (viewer, host) = await PairAsync();
        // A name climbing out of the folder is refused, and the host is told the name as sent.
        var delivered = await viewer.SendFileAsync("../ucieczka.txt", [1, 2, 3], default);
        Assert.False(delivered.Ok);
        Assert.Equal("../ucieczka.txt", (await NextAsync<FileFailedItem>(host)).Name);
        Assert.False(File.Exists(Path.Combine(_root, "ucieczka.txt")));
    }

    [Fact]
    public async Task VideoFrameOfSeveralPacketsIsAssembled()
    {
        var (viewer, host) = await PairAsync();
        await NextAsync<HelloItem>(host);
        // Three full packets and a fourth of 17 bytes, so the last piece is short.
        var frame = new byte[LiveSession.VideoPacketPayload * 3 + 17];
        Random.Shared.NextBytes(frame);
        await host.SendVideoAsync(frame, true, 7, CodecPreference.Jpeg, default);
        var video = await NextAsync<VideoItem>(viewer);
        Assert.Equal((7u, true), (video.FrameId, video.Keyframe));
        Assert.Equal(frame, video.Payload);
    }

    [Fact]
    public async Task SilenceEndsTheSessionWithTimeout()
    {
        var (viewer, host) = await PairAsync(TimeSpan.FromSeconds(1));
        await host.DisposeAsync();
        await Task.WhenAny(viewer.Items.Completion, Task.Delay(TimeSpan.FromSeconds(15)));
        // The host's end does not reach the viewer as "peer" here, so silence past the 1 s idle
        // limit ends it.
        Assert.Equal("timeout", viewer.EndReason);
    }

    [Fact]
    public async Task DirectConnectGivesUpWithoutAnAnswerOrWithTheWrongKey()
    {
        using var self = new EphemeralIdentity();
        using var stranger = new EphemeralIdentity();
        // No side answers with this key.
        using var expected = new EphemeralIdentity();
        using var udp = UdpTuning.Create();
        using var other = UdpTuning.Create();
        var peers = new PeerList();
        peers.Add(IceCandidate.Format("host", Local(other), 1));
        var otherPeers = new PeerList();
        otherPeers.Add(IceCandidate.Format("host", Local(udp), 1));
        // The other side answers with a key that was not promised.
        var results = await Task.WhenAll(
            DirectConnect.TryAsync(udp, peers, self, expected.Fingerprint, TimeSpan.FromMilliseconds(700), default),
            DirectConnect.TryAsync(other, otherPeers, stranger, self.Fingerprint, TimeSpan.FromMilliseconds(700), default));
        // Neither side gets a link, not even the one that saw the key it expected.
        Assert.All(results, Assert.Null);
        // With no peers the attempt ends as null after its wait.
        Assert.Null(await DirectConnect.TryAsync(udp, new PeerList(), self, expected.Fingerprint, TimeSpan.FromMilliseconds(300), default));
    }

    [Fact]
    public async Task SessionRunsThroughTheTurnRelay()
    {
        using var viewerKey = new EphemeralIdentity();
        using var hostKey = new EphemeralIdentity();
        var (viewerPeers, hostPeers) = (new PeerList(), new PeerList());
        var turn = new IPEndPoint(IPAddress.Loopback, relay.Port);
        TurnCredentials Credentials(string id)
        {
            var (username, password) = relay.Credentials(id);
            return new TurnCredentials([relay.Url], username, password, 3600);
        }
        // Each side's candidates go straight into the other's peer list, as signalling would carry
        // them.
        var links = await Task.WhenAll(
            RelayConnect.TryAsync(Credentials("111111111"), turn, viewerPeers, viewerKey, hostKey.Fingerprint,
                (candidate, _) => { hostPeers.Add(candidate); return Task.CompletedTask; }, default),
            RelayConnect.TryAsync(Credentials("222222222"), turn, hostPeers, hostKey, viewerKey.Fingerprint,
                (candidate, _) => { viewerPeers.Add(candidate); return Task.CompletedTask; }, default));
        Assert.All(links, link => Assert.Equal(SessionPathKind.Relay, link!.Path));
        var (viewer, host) = await StartAsync(links[0]!, links[1]!);
        Assert.Equal("Przez serwer", viewer.PathLabel);
        await viewer.SendClipboardAsync("przez relay");
        Assert.Equal("przez relay", (await NextAsync<ClipboardItem>(host)).Text);
    }

    private sealed class SyncProgress(Action<long> report) : IProgress<long>
    {
        public void Report(long value) => report(value);
    }
}
