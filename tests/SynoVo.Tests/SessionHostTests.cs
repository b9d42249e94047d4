using System.Text.Json;
using SynoVo.Core;
using SynoVo.Net;

namespace SynoVo.Tests;

/// <summary>
/// Whole hosts run against the shared signalling server fixture, each with its own directory under
/// _root.
/// </summary>
public sealed class SessionHostTests(SignalServer server) : IClassFixture<SignalServer>, IAsyncLifetime
{
    private readonly List<SessionHost> _hosts = [];
    private readonly string _root = Path.Combine(Path.GetTempPath(), "synovo-" + Guid.NewGuid().ToString("N"));

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        // Hosts go first, as they keep files in their directories under _root.
        foreach (var host in _hosts) await host.DisposeAsync();
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    private async Task<SessionHost> StartAsync(string name, AppSettings? settings = null,
        bool accept = true, bool advertiseClosedPort = false, bool allowDirect = true, bool userSession = true,
        IClock? clock = null, Uri? signal = null)
    {
        var directory = Path.Combine(_root, name);
        // Written before the host is made, so it starts with these settings.
        if (settings is not null) new SettingsStore().Save(Path.Combine(directory, "settings.json"), settings);
        var host = new SessionHost(directory, signal ?? server.Uri, name, clock)
        {
            AdvertiseClosedPort = advertiseClosedPort,
            AllowDirect = allowDirect,
            UserSessionActive = userSession,
            IncomingPrompt = clock is null ? (_, _) => Task.FromResult(accept) : null,
        };
        _hosts.Add(host);
        await host.StartAsync(default);
        return host;
    }

    [Fact]
    public async Task ConnectsByIdAndTheClipboardCrosses()
    {
        var b = await StartAsync("B");
        var a = await StartAsync("A");
        var outcome = await a.ConnectAsync(b.FormattedId, "Biuro", default);
        // The host's session once the connect is taken, or null when refused.
        var incoming = await b.IncomingConnected;

        Assert.Null(outcome.Error);
        Assert.Equal(SessionPathKind.Direct, outcome.Session!.Path);
        Assert.Equal("A ogląda ten ekran", b.Notice!.Title);
        await outcome.Session!.SendClipboardAsync("tekst");
        Assert.Equal("tekst", (await SessionTests.NextAsync<ClipboardItem>(incoming!)).Text);
        var recent = JsonSerializer.Deserialize<List<RecentSession>>(File.ReadAllText(Path.Combine(_root, "A", "recent.json")))!;
        // The newest entry comes first and keeps the alias given to ConnectAsync.
        Assert.Equal((b.Id, "Biuro"), (recent[0].Id, recent[0].Alias));

        // Ending on one side ends the other's session through signalling, and the viewer is
        // online again.
        Assert.Equal("in_session", a.Status);
        await outcome.Session.DisposeAsync();
        Assert.Equal("online", a.Status);
        // Bounded, so a session that never ends fails on the reason instead of hanging.
        await Task.WhenAny(incoming!.Items.Completion, Task.Delay(TimeSpan.FromSeconds(10)));
        Assert.Equal("peer", incoming.EndReason);
    }

    /// <summary>The prompt refuses, or with nobody logged on the host refuses by itself.</summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task RequestsTheHostDoesNotTakeAreRefused(bool userSession)
    {
        var b = await StartAsync("B", accept: false, userSession: userSession);
        var a = await StartAsync("A");
        // The plain Id works as well as the formatted one.
        var outcome = await a.ConnectAsync(b.Id, null, default);
        Assert.Equal(("partner odrzucił", null), (outcome.Error, outcome.Session));
        Assert.Null(await b.IncomingConnected);
        Assert.Equal(userSession ? null : "brak sesji użytkownika", b.LastError);
    }

    /// <summary>Without a prompt the request waits for Accept, and is refused when the wait runs out.</summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task WithoutAPromptTheRequestWaitsForAccept(bool accept)
    {
        // InstantClock ends the wait for Accept at once, so a refusal needs no real time.
        // SystemClock leaves time to accept.
        var b = await StartAsync("B", clock: accept ? new SystemClock() : new InstantClock());
        var a = await StartAsync("A");
        // Not awaited yet, so Accept can be called while the request waits.
        var outcome = a.ConnectAsync(b.Id, null, default);
        if (accept)
        {
            while (!b.IsAwaitingAccept) await Task.Delay(10);
            b.Accept();
        }
        Assert.Equal(accept, (await outcome).Session is not null);
        // After either outcome the host is no longer waiting.
        Assert.False(b.IsAwaitingAccept);
    }

    private sealed class InstantClock : IClock
    {
        public Task Delay(TimeSpan delay, CancellationToken cancellationToken) => Task.CompletedTask;
    }

    [Fact]
    public async Task UnattendedAccessAcceptsWithoutThePrompt()
    {
        // The prompt would refuse, so a session here shows that unattended access skips it.
        var b = await StartAsync("B", new AppSettings { Unattended = true }, accept: false);
        var a = await StartAsync("A");
        Assert.NotNull((await a.ConnectAsync(b.Id, null, default)).Session);
        Assert.NotNull(await b.IncomingConnected);
    }

    [Theory]
    [InlineData("12345", "bad.id")]
    [InlineData("000-000-001", "partner offline")]
    public async Task ConnectFailsForABadOrUnknownId(string target, string error)
    {
        // "12345" fails the Id format. "000-000-001" is well formed, but nobody is registered
        // under it. Either way the viewer stays online.
        var a = await StartAsync("A");
        Assert.Equal(error, (await a.ConnectAsync(target, null, default)).Error);
        Assert.Equal("online", a.Status);
    }

    [Fact]
    public async Task HostsThatCannotMeetDirectlyMeetThroughTheRelay()
    {
        // B takes no direct path and A advertises a closed port, so only the relay is left.
        var b = await StartAsync("B", allowDirect: false);
        var a = await StartAsync("A", advertiseClosedPort: true);
        var outcome = await a.ConnectAsync(b.Id, null, default);
        Assert.Equal(SessionPathKind.Relay, outcome.Session!.Path);
        await outcome.Session!.SendClipboardAsync("relay");
        Assert.Equal("relay", (await SessionTests.NextAsync<ClipboardItem>((await b.IncomingConnected)!)).Text);
    }

    /// <summary>With no direct path and a relay given by name, which the client does not resolve,
    /// the attempt fails as an outcome, the viewer is online again and sends the end.</summary>
    [Fact]
    public async Task WithoutADirectPathOrARelayAddressTheAttemptFails()
    {
        using var named = new SignalServer("turn:localhost:3478");
        var b = await StartAsync("B", allowDirect: false, signal: named.Uri);
        var a = await StartAsync("A", advertiseClosedPort: true, signal: named.Uri);
        var outcome = await a.ConnectAsync(b.Id, null, default);
        Assert.Equal(("sieć blokuje połączenie bezpośrednie i relay", "online"), (outcome.Error, a.Status));
        Assert.Matches(@"session\.end \S+ failed\.", a.Log.Text);
        Assert.Null(await b.IncomingConnected);
    }

    [Fact]
    public async Task TheIdentitySurvivesARestart()
    {
        // The same name gives the same directory, so the second host loads the identity the first
        // stored.
        var first = await StartAsync("A");
        var id = first.Id;
        await first.DisposeAsync();
        Assert.Equal(id, (await StartAsync("A")).Id);
    }
}
