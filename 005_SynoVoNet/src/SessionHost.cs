/*
 * Keeps a registration with a signalling server and builds encrypted sessions in both directions.
 * StartAsync loads identity, settings and the recent list from the state directory, registers, and
 * starts PumpAsync in the background. The pump sends signal events into the wait sources that
 * ConnectAsync and HandleIncomingAsync create and await, and it collects ICE candidates in Peers.
 * Both paths end in CompleteAsync, which advertises candidates, tries a direct UDP link within
 * DirectBudget, falls back to TURN relay, and starts a LiveSession. StartAsync must finish before
 * ConnectAsync; otherwise ConnectAsync fails with "offline".
 */
namespace SynoVo.Net;

using System.Net;
using System.Net.Sockets;
using SynoVo.Capture;
using SynoVo.Core;

/// <summary>
/// Utrzymuje połączenie z sygnalizacją, obsługuje zgłoszenia przychodzące
/// i nawiązuje sesje wychodzące.
/// </summary>
public sealed class SessionHost : IAsyncDisposable
{
    /// <summary>Pięć sekund na próbę połączenia bezpośredniego.</summary>
    public static readonly TimeSpan DefaultDirectBudget
        = TimeSpan.FromSeconds(5);

    /// <summary>Czas oczekiwania na odpowiedź drugiej strony.</summary>
    public static readonly TimeSpan DefaultAcceptWait
        = TimeSpan.FromSeconds(60);

    /// <summary>
    /// State directory holding identity.json, settings.json and recent.json, and by default the
    /// incoming folder for received files.
    /// </summary>
    private readonly string _directory;
    private readonly Uri _signalUri;
    private readonly string _machineName;
    private readonly IClock _clock;
    private readonly IdentityStore _identities = new();
    private readonly SettingsStore _settingsStore = new();
    private readonly RecentSessionStore _recentStore = new();
    /// <summary>
    /// Cancelled only by DisposeAsync; its token is what stops the pump.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Completed by the first incoming outcome only; later TrySetResult calls are ignored.
    /// Continuations run asynchronously, so awaiters never run inline on the handler that completes
    /// it.
    /// </summary>
    private readonly TaskCompletionSource<LiveSession?> _incoming
        = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Placeholder values until StartAsync replaces them from disk.
    /// </summary>
    private IdentityDocument _identity = new();
    private AppSettings _settings = new();
    private RecentSessionList _recent = new();
    /// <summary>
    /// Set only while HandleIncomingAsync waits for consent without a prompt delegate.
    /// </summary>
    private AcceptGate? _pendingGate;
    private WebSignalClient? _signal;

    // Odpowiedzi bierzemy z pompy zdarzeń, nie z operacji sygnalizacji.
    private TaskCompletionSource<ConnectAcceptEvent>? _acceptWait;
    /// <summary>
    /// Each wait source is null outside an attempt, so the pump's null-conditional TrySetResult
    /// drops replies that no one is waiting for.
    /// </summary>
    private TaskCompletionSource<TurnCredentialsEvent>? _turnWait;
    private TaskCompletionSource<SignalErrorEvent>? _errorWait;
    private TaskCompletionSource<ConnectRejectEvent>? _rejectWait;
    /// <summary>
    /// Stays null from the start of the connect call until the server issues an id, so an error
    /// arriving in that window is accepted as belonging to the attempt.
    /// </summary>
    private string? _attemptSessionId;

    public SessionHost(string directory, Uri signalUri,
        string machineName, IClock? clock = null)
    {
        _directory = directory;
        _signalUri = signalUri;
        _machineName = machineName;
        _clock = clock ?? new SystemClock();
        // Object initializers run after the constructor body, so an init-set Display replaces this
        // default.
        Display = new SolidDisplay(16, 16, 20, 40, 60);
    }

    /// <summary>Test: zamiast adresów lokalnych ogłasza adres
    /// 203.0.113.5 na porcie 9 i pomija próbę bezpośrednią.</summary>
    public bool AdvertiseClosedPort { get; init; }

    /// <summary>Adres TURN z <c>--turn</c> zamiast wyciągania go z użyczenia
    /// sygnalizacji.</summary>
    public IPEndPoint? TurnOverride { get; init; }

    /// <summary>Skąd brać ekran hostowany — domyślnie jednolita
    /// powierzchnia.</summary>
    public IDisplaySource Display { get; init; }

    public TimeSpan DirectBudget { get; init; } = DefaultDirectBudget;

    public TimeSpan AcceptWait { get; init; } = DefaultAcceptWait;

    /// <summary>Czy próbować połączenia bezpośredniego przed relay.</summary>
    public bool AllowDirect { get; init; } = true;

    /// <summary>Czy jest aktywna sesja użytkownika; wartość trafia do
    /// polityki przyjmowania zgłoszeń.</summary>
    public bool UserSessionActive { get; set; } = true;

    /// <summary>
    /// Filled by the pump from ICE candidate events and cleared at the start of every attempt; the
    /// direct and relay connectors read it.
    /// </summary>
    public PeerList Peers { get; } = new();

    /// <summary>
    /// Takes the values "offline", "online", "connecting" and "in_session".
    /// </summary>
    public string Status { get; private set; } = "offline";

    /// <summary>
    /// Holds the text of the last Fail call or incoming failure; it is not cleared on success.
    /// </summary>
    public string? LastError { get; private set; }

    public ConnectionNotice? Notice { get; private set; }

    /// <summary>Wynik zgłoszenia przychodzącego: sesja albo pusty wynik po
    /// odmowie lub błędzie.</summary>
    public event Action<LiveSession?>? IncomingSession;

    /// <summary>Dialog prośby: dostaje zgłoszenie i wraca zgodą operatora.
    /// Bez dialogu decyzję podejmują <see cref="Accept"/> i
    /// <see cref="Reject"/>.</summary>
    public Func<ConnectRequestEvent, CancellationToken, Task<bool>>? IncomingPrompt { get; set; }

    /// <summary>Dziennik pytań i przyjęć prowadzony przez gotowość.</summary>
    public DiagnosticLog Log { get; set; } = new();

    /// <summary>Bieżąca sesja.</summary>
    public LiveSession? Active { get; private set; }

    public RecentSessionList Recent => _recent;

    public AppSettings Settings => _settings;

    /// <summary>ID w postaci do wyświetlenia.</summary>
    public string FormattedId => DeskId.Format(_identity.Id);

    public string Id => _identity.Id;

    /// <summary>Wynik pierwszego zgłoszenia przychodzącego; odmowa lub
    /// błąd kończą go wynikiem pustym.</summary>
    public Task<LiveSession?> IncomingConnected => _incoming.Task;

    /// <summary>Czy zgłoszenie czeka na zgodę operatora.</summary>
    public bool IsAwaitingAccept => _pendingGate != null;

    /// <summary>Katalog odbioru plików (<c>incoming</c> obok stanu).</summary>
    public string? IncomingDirectory { get; init; }

    /// <summary>
    /// Every progress line also goes to Log, even when no progress sink is given.
    /// </summary>
    private void Report(IProgress<string>? progress, string message)
    {
        Log.Write(message);
        progress?.Report(message);
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Creates the state directory before any store reads from it.
        Directory.CreateDirectory(_directory);
        _identity = _identities.LoadOrCreate(Path.Combine(_directory, "identity.json"));
        _settings = _settingsStore.Load(Path.Combine(_directory, "settings.json"));
        _recent = _recentStore.Load(Path.Combine(_directory, "recent.json"));

        _signal = new WebSignalClient();
        // A blank display name falls back to the machine name; CompleteAsync uses the same rule
        // for the session host name.
        var name = string.IsNullOrWhiteSpace(_settings.DisplayName)
            ? _machineName : _settings.DisplayName;

        // Registration is awaited with the caller's token, so Status becomes "online" only after
        // the server has registered this id.
        await _signal.ConnectAndRegisterAsync(_signalUri, _identity.Id, name,
            $"pk-{_identity.Id}", cancellationToken).ConfigureAwait(false);
        Log.Write($"Zarejestrowano {FormattedId} jako \"{name}\" na {_signalUri}.");
        Status = "online";

        // The pump gets the lifetime token rather than the caller's, so it outlives the startup
        // token and stops only on dispose.
        _ = Task.Run(() => PumpAsync(_lifetime.Token));
    }

    /// <summary>
    /// Runs until the event channel completes or the lifetime is cancelled, then sets Status to
    /// "offline".
    /// </summary>
    private async Task PumpAsync(CancellationToken cancellationToken)
    {
        if (_signal == null)
        {
            return;
        }

        try
        {
            await foreach (var item in _signal.Events
                .ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                switch (item)
                {
                    case ConnectRequestEvent request:
                        // Not awaited, so a long consent wait does not stop the pump from
                        // delivering accept, TURN and error events.
                        _ = HandleIncomingAsync(request, cancellationToken);
                        break;
                    case ConnectAcceptEvent accept:
                        // A duplicate accept is ignored by TrySetResult; with no attempt running
                        // it is dropped.
                        _acceptWait?.TrySetResult(accept);
                        break;
                    case TurnCredentialsEvent turn:
                        _turnWait?.TrySetResult(turn);
                        break;
                    case IceCandidateEvent candidate:
                        Peers.Add(candidate.Candidate);
                        break;
                    case SignalErrorEvent error:
                        // Łączenia dotyczy tylko błąd powiązany z jego sesją.
                        if (_attemptSessionId == null || error.SessionId == _attemptSessionId)
                        {
                            _errorWait?.TrySetResult(error);
                        }
                        // Every error is logged, including errors for sessions other than the
                        // current attempt.
                        Log.Write($"Błąd {error.Code} sesja {error.SessionId ?? "-"}.");
                        break;
                    case ConnectRejectEvent rejected:
                        _rejectWait?.TrySetResult(rejected);
                        break;
                    case SessionEndEvent end:
                        Log.Write($"Partner zakończył sesję {end.SessionId}.");
                        // Only the active session with the same id is ended; ends for other ids
                        // are just logged.
                        if (Active?.SessionId == end.SessionId)
                        {
                            // Awaited inside the loop, so no further events are read until the
                            // session has ended.
                            await Active.EndByPeerAsync().ConfigureAwait(false);
                        }
                        break;
                    default:
                        break;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Runs on cancellation and on a completed channel alike.
            Status = "offline";
        }
    }

    /// <summary>Przyjmuje oczekujące zgłoszenie.</summary>
    public void Accept() => _pendingGate?.Accept();

    /// <summary>
    /// Like Accept, does nothing unless a gate is pending.
    /// </summary>
    public void Reject() => _pendingGate?.Reject();

    /// <summary>Zapisuje ustawienia.</summary>
    public void SaveSettings()
        => _settingsStore.Save(Path.Combine(_directory, "settings.json"), _settings);

    /// <summary>
    /// Overload without a progress sink.
    /// </summary>
    public Task<SessionOutcome> ConnectAsync(
        string partnerText, string? alias, CancellationToken cancellationToken)
        => ConnectAsync(partnerText, alias, null, cancellationToken);

    /// <summary>
    /// Parses the partner id, asks the server to connect, waits for accept, error or reject, then
    /// waits for TURN credentials and builds the session. Each failure returns an outcome through
    /// Fail; cancellation is rethrown.
    /// </summary>
    public async Task<SessionOutcome> ConnectAsync(
        string partnerText, string? alias, IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        Report(progress, $"[gotowość] ajent wystartował, zegar 0 s, budżet piramidy {DirectBudget.TotalSeconds:0} s");
        if (_signal == null)
        {
            return Fail("offline");
        }

        PeerReference target;
        try
        {
            // An ArgumentException from parsing becomes the outcome "bad.id" instead of
            // propagating.
            target = PeerReference.Parse(partnerText);
        }
        catch (ArgumentException)
        {
            return Fail("bad.id");
        }

        // The ephemeral key lives only for this call; its fingerprint goes to the server and to
        // the link handshake.
        using var self = new EphemeralIdentity();
        // All four wait sources exist before the request is sent, so a reply that arrives quickly
        // is not dropped by the pump.
        _acceptWait = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _turnWait = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _errorWait = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _rejectWait = new(TaskCreationOptions.RunContinuationsAsynchronously);
        Peers.Clear();

        string? sessionId;
        ConnectAcceptEvent accept;
        try
        {
            _attemptSessionId = null;
            var issued = await _signal.ConnectAsync(
                target.FingerprintPrefix, self.Fingerprint, [], cancellationToken)
                .ConfigureAwait(false);
            // From here on the pump passes on only errors tagged with this session id.
            _attemptSessionId = issued.SessionId;
            sessionId = issued.SessionId;
            // Accept and error each time out after AcceptWait; reject has none, but WhenAny
            // returns as soon as either timeout fires. With the default of 60 s and no reply, a
            // TimeoutException comes from awaiting the timed-out task and the outcome is
            // "peer.offline".
            var acceptTask = _acceptWait.Task.WaitAsync(AcceptWait, cancellationToken);
            var errorTask = _errorWait.Task.WaitAsync(AcceptWait, cancellationToken);
            var rejectTask = _rejectWait.Task;
            var first = await Task.WhenAny(acceptTask, errorTask, rejectTask)
                .ConfigureAwait(false);
            if (first == errorTask)
            {
                var error = await errorTask.ConfigureAwait(false);
                // Known codes become readable labels and unknown codes pass through; for example
                // "peer.busy" becomes "partner zajęty".
                return Fail(MapError(error.Code));
            }

            if (first == rejectTask)
            {
                return Fail("partner odrzucił");
            }

            accept = await acceptTask.ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            return Fail("peer.offline");
        }
        finally
        {
            // Cleared even on exceptions, so late accept, error or reject events fall on null and
            // are dropped.
            _acceptWait = null;
            _errorWait = null;
            _rejectWait = null;
            _attemptSessionId = null;
        }

        // Poświadczenia idą do pompy zdarzeń — turn.credentials dla sesji
        // relay przychodzi tuż przed connect.accept.
        TurnCredentialsEvent credentials;
        try
        {
            // The TURN wait source was created before the connect call, so credentials that
            // arrived before the accept are already stored.
            credentials = await _turnWait!.Task.WaitAsync(AcceptWait, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // The partner has accepted and waits for this side, so it is told the attempt failed.
            await EndQuietAsync(sessionId, "failed").ConfigureAwait(false);
            return Fail("sieć");
        }
        finally
        {
            _turnWait = null;
        }

        Status = "connecting";
        LiveSession? session;
        try
        {
            // The outgoing side also passes asHost: true, and it labels the peer by its formatted
            // id, or by the alias when one is given.
            session = await CompleteAsync(sessionId, self,
                accept.Fingerprint, asHost: true, target.FormattedSixes,
                alias ?? target.FormattedSixes, alias, credentials,
                cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The registration still holds, unless the pump has meanwhile gone offline.
            if (Status == "connecting") Status = "online";
            // Rethrown after the status is restored; the partner is not told.
            throw;
        }
        catch (Exception error)
        {
            // Like a session that could not be made: the partner is told, and the attempt fails.
            await EndQuietAsync(sessionId, "failed").ConfigureAwait(false);
            return Fail(error.Message);
        }
        // A null session means neither direct nor relay produced a link, and LastError already
        // holds the reason.
        if (session == null)
        {
            await EndQuietAsync(sessionId, "failed").ConfigureAwait(false);
            return Fail(LastError ?? "sieć");
        }

        Status = "in_session";
        // Records the parsed prefix, the alias or an empty string, the current UTC time and the
        // "control" kind, then saves the list at once.
        _recent.Touch(new RecentSession(target.FingerprintPrefix, alias ?? "", "", DateTimeOffset.UtcNow, "control"));
        _recentStore.Save(Path.Combine(_directory, "recent.json"), _recent);
        return new SessionOutcome(session, null);
    }

    /// <summary>
    /// Applies the incoming policy, gets consent when needed, accepts with a fresh key, waits for
    /// TURN credentials and builds the session. Each outcome, null included, completes
    /// IncomingConnected and raises IncomingSession.
    /// </summary>
    private async Task HandleIncomingAsync(
        ConnectRequestEvent request, CancellationToken cancellationToken)
    {
        try
        {
            // Decisions other than RejectBusy and ConsentUi skip consent and go straight to
            // accepting.
            var decision = IncomingPolicy.Decide(_settings.Unattended, UserSessionActive);

            if (decision == IncomingDecision.RejectBusy)
            {
                // Busy requests are rejected with reason "user" and the operator is not asked.
                await _signal!.SendRejectAsync(request.SessionId,
                    "user", cancellationToken).ConfigureAwait(false);
                LastError = "brak sesji użytkownika";
                _incoming.TrySetResult(null);
                IncomingSession?.Invoke(null);
                return;
            }

            if (decision == IncomingDecision.ConsentUi)
            {
                Log.Write($"Prośba od {request.FromName} ({DeskId.Format(request.FromId)}), sesja {request.SessionId}.");
                bool accepted;
                // A prompt delegate takes precedence over the Accept and Reject gate.
                if (IncomingPrompt != null)
                {
                    accepted = await IncomingPrompt(request, cancellationToken)
                        .ConfigureAwait(false);
                }
                else
                {
                    // While the gate is set, IsAwaitingAccept is true and Accept and Reject reach
                    // it. It is cleared once the wait has its answer.
                    _pendingGate = new AcceptGate(_clock);
                    accepted = await _pendingGate.WaitAsync(AcceptWait, cancellationToken)
                        .ConfigureAwait(false);
                    _pendingGate = null;
                }

                if (!accepted)
                {
                    Log.Write($"Odrzucono prośbę {request.SessionId}.");
                    await _signal!.SendRejectAsync(request.SessionId,
                        "user", cancellationToken).ConfigureAwait(false);
                    _incoming.TrySetResult(null);
                    IncomingSession?.Invoke(null);
                    return;
                }
            }

            using var self = new EphemeralIdentity();
            // The wait source exists before the accept goes out, so credentials sent right after
            // it are caught.
            _turnWait = new(TaskCreationOptions.RunContinuationsAsynchronously);
            Peers.Clear();
            await _signal!.SendAcceptAsync(request.SessionId,
                self.Fingerprint, cancellationToken).ConfigureAwait(false);
            // A timeout throws TimeoutException into the catch below, which ends the session as
            // "failed".
            var credentials = await _turnWait.Task
                .WaitAsync(AcceptWait, cancellationToken).ConfigureAwait(false);

            var session = await CompleteAsync(request.SessionId, self,
                request.Fingerprint, asHost: true, request.FromId, request.FromName,
                request.FromName, credentials, cancellationToken).ConfigureAwait(false);
            if (session == null)
            {
                await EndQuietAsync(request.SessionId, "failed").ConfigureAwait(false);
            }
            // The connection notice is created only for a successful session with notifications
            // enabled.
            if (session != null && _settings.NotifyOnConnect)
            {
                Notice = ConnectionNotice.Create(
                    request.FromName, request.FromId);
            }
            // Only the first outcome sets IncomingConnected; the event fires for every request.
            _incoming.TrySetResult(session);
            IncomingSession?.Invoke(session);
        }
        catch (Exception error)
        {
            // Catches cancellation too, so an incoming attempt stopped by dispose still sends
            // "failed" and reports a null session.
            LastError = error.Message;
            Log.Write($"Błąd przyjęcia {request.SessionId}: {error.Message}");
            await EndQuietAsync(request.SessionId, "failed").ConfigureAwait(false);
            _incoming.TrySetResult(null);
            IncomingSession?.Invoke(null);
        }
    }

    /// <summary>
    /// Uses CancellationToken.None so the end is sent even after the caller cancels, and logs
    /// instead of throwing so catch blocks can call it.
    /// </summary>
    private async Task EndQuietAsync(string sessionId, string reason)
    {
        try
        {
            if (_signal is { } signal)
            {
                await signal.SendEndAsync(sessionId, reason,
                    CancellationToken.None).ConfigureAwait(false);
            }

            // Logged only when the send did not throw.
            Log.Write($"session.end {sessionId} {reason}.");
        }
        catch (Exception error)
        {
            Log.Write($"session.end nie doszedł: {error.Message}");
        }
    }

    /// <summary>
    /// Advertises local candidates, tries a direct link and then a relay, and on success starts a
    /// LiveSession and makes it Active. It returns null when no link could be made.
    /// </summary>
    private async Task<LiveSession?> CompleteAsync(
        string sessionId, EphemeralIdentity self, string peerFingerprint,
        bool asHost, string peerId, string peerName, string? alias,
        TurnCredentialsEvent credentials, CancellationToken cancellationToken)
    {
        var udp = UdpTuning.Create();
        // The socket's bound port is the port advertised with each local address.
        var localPort = ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
        if (_signal is null)
        {
            return null;
        }
        EncryptedDatagramLink? link = null;
        try
        {
            // Test path that advertises a single fixed candidate in place of the real addresses.
            if (AdvertiseClosedPort)
            {
                await _signal.SendCandidateAsync(sessionId,
                    IceCandidate.Format("host",
                        new IPEndPoint(IPAddress.Parse("203.0.113.5"), 9), 1), cancellationToken)
                    .ConfigureAwait(false);
            }
            else
            {
                // Each local address goes out with the same port and priority 1.
                foreach (var host in LocalAddresses.Advertise(true))
                {
                    await _signal.SendCandidateAsync(sessionId,
                        IceCandidate.Format("host", new IPEndPoint(host, localPort), 1),
                        cancellationToken).ConfigureAwait(false);
                }
            }

            // The test flag always skips the direct attempt, even when AllowDirect is true.
            if (AllowDirect && !AdvertiseClosedPort)
            {
                link = await DirectConnect.TryAsync(
                    udp, Peers, self, peerFingerprint, DirectBudget,
                    cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception)
        {
            // A failed or cancelled send or direct attempt leaves the socket unused.
            udp.Dispose();
            throw;
        }

        if (link == null)
        {
            // The direct socket is released before the relay attempt.
            udp.Dispose();
            // The --turn address takes precedence over the URLs from signalling. If neither gives
            // an IP endpoint, an IOException is thrown, which ConnectAsync and the incoming
            // handler catch.
            var turnAddress = TurnOverride ?? ParseTurn(credentials.Urls)
                ?? throw new IOException("sieć blokuje połączenie bezpośrednie i relay");
            // Relay candidates reach the partner through the signalling connection under the same
            // session id.
            link = await RelayConnect.TryAsync(
                new TurnCredentials(credentials.Urls, credentials.Username,
                    credentials.Password, credentials.Ttl),
                turnAddress, Peers, self, peerFingerprint,
                (candidate, ct) => _signal.SendCandidateAsync(sessionId, candidate, ct),
                cancellationToken).ConfigureAwait(false);
        }

        if (link == null)
        {
            LastError = "sieć blokuje połączenie bezpośrednie i relay";
            return null;
        }

        Log.Write($"Kanał {link.Path} z {peerName}, sesja {sessionId}.");
        var hostName = string.IsNullOrWhiteSpace(_settings.DisplayName)
            ? _machineName : _settings.DisplayName;
        // Declared before the lambda so NotifyEnded can read the session's EndReason later.
        LiveSession? session = null;
        session = new LiveSession(sessionId, link,
            IncomingDirectory ?? Path.Combine(_directory, "incoming"),
            Display, hostName)
        {
            NotifyEnded = _ =>
            {
                // Only an outgoing session sets "in_session"; the pump's "offline" is kept.
                if (Status == "in_session") Status = "online";
                return EndQuietAsync(sessionId, session?.EndReason ?? "user");
            }
        };
        // Active is set before StartAsync, so a peer end arriving during start already finds the
        // session.
        Active = session;
        await session.StartAsync(cancellationToken).ConfigureAwait(false);
        return session;
    }

    /// <summary>
    /// Every failed outcome also resets Status to "online".
    /// </summary>
    private SessionOutcome Fail(string error)
    {
        LastError = error;
        Status = "online";
        return new SessionOutcome(null, error);
    }

    /// <summary>Kod błędu sygnalizacji → tekst na etykietę okna.</summary>
    private static string MapError(string code) => code switch
    {
        "peer.offline" => "partner offline",
        "peer.busy" => "partner zajęty",
        "rate.limited" => "limit połączeń",
        var other => other
    };

    /// <summary>Klient TURN akceptuje wyłącznie adres IP — nazwy hostów
    /// nie są rozwiązywane.</summary>
    public static IPEndPoint? ParseTurn(IEnumerable<string> urls)
    {
        foreach (var url in urls)
        {
            if (!url.StartsWith("turn:", StringComparison.Ordinal)
                || url.StartsWith("turns:", StringComparison.Ordinal))
            {
                continue;
            }

            var rest = url["turn:".Length..];
            var transport = rest.IndexOf('?');
            if (transport >= 0)
            {
                rest = rest[..transport];
            }

            var colon = rest.LastIndexOf(':');
            if (colon >= 0
                && int.TryParse(rest[(colon + 1)..], out var port)
                && IPAddress.TryParse(rest[..colon], out var address))
            {
                return new IPEndPoint(address, port);
            }
        }

        return null;
    }

    /// <summary>
    /// Cancels the pump first, then disposes the active session, and closes the signalling client
    /// last.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _lifetime.Cancel();
        if (Active != null)
        {
            await Active.DisposeAsync().ConfigureAwait(false);
        }

        if (_signal != null)
        {
            await _signal.DisposeAsync().ConfigureAwait(false);
        }
    }
}
