/*
 * Runs one remote session over an encrypted datagram link by tagging every payload with a channel
 * number. Video packets, pointer moves and video acknowledgements go out once, while control,
 * input, clipboard and file messages pass through a reliable sender and receiver pair that
 * numbers, acknowledges and retransmits them. StartAsync launches the receive, retransmit and
 * keepalive loops on one shared cancellation source and then sends hello. The partner's hello sets
 * the peer protocol, and once both sides are at the current protocol (Modern), file traffic moves
 * to its own bulk window and pointer moves go unreliable. Received data becomes SessionItem
 * entries on an unbounded channel, file sends wait for a saved or failed verdict, and EndAsync
 * tears everything down only once.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using SynoVo.Capture;
using SynoVo.Core;
using SynoVo.Media;

namespace SynoVo.Net;

public sealed partial class LiveSession : IAsyncDisposable
{
    /// <summary>
    /// The keepalive loop wakes at this interval and checks for idleness each time, so with the
    /// default IdleTimeout of 30 s a silent session ends between 30 and 35 s after its last
    /// datagram.
    /// </summary>
    public static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// How often the retransmit loop asks both senders for frames that are due again.
    /// </summary>
    private static readonly TimeSpan RetransmitTick = TimeSpan.FromMilliseconds(20);
    public TimeSpan IdleTimeout { get; init; } = TimeSpan.FromSeconds(30);
    /// <summary>
    /// WaitDeliveryAsync restarts this budget for as long as file data is still unacknowledged.
    /// </summary>
    public TimeSpan FileAckTimeout { get; init; } = TimeSpan.FromSeconds(30);

    private readonly EncryptedDatagramLink _link;
    private readonly IDisplaySource _display;
    private readonly string _displayName;
    /// <summary>
    /// Carries control, input and clipboard traffic, plus file traffic whenever the session is not
    /// Modern (see SenderFor).
    /// </summary>
    private readonly ReliableSender _control = new(32, false, 4);
    private readonly ReliableReceiver _controlIn = new(32);
    /// <summary>
    /// Used for the file channel only when Modern, so bulk transfers get their own window of
    /// FileStreamWindow frames instead of blocking control messages.
    /// </summary>
    private readonly ReliableSender _bulk = new(FileStreamWindow, true, 4);
    private readonly ReliableReceiver _bulkIn = new(FileStreamWindow);
    /// <summary>
    /// Rebuilds whole encoded frames from the packets that SendVideoAsync splits them into.
    /// </summary>
    private readonly VideoAssembler _video = new();
    /// <summary>
    /// Writes incoming files under the incoming directory; the receive loop aborts any partial
    /// files when it exits.
    /// </summary>
    private readonly FileReceiver _files;
    private readonly HashSet<Guid> _failedFiles = [];
    private readonly Dictionary<Guid, string> _incomingNames = [];
    /// <summary>
    /// Concurrent because senders add and remove entries while the receive loop resolves them from
    /// file.saved and file.failed messages.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource<FileDeliveredItem>> _deliveries = [];
    /// <summary>
    /// Unbounded, so TryWrite succeeds while the session is open; once EndAsync completes the
    /// writer, later items are silently dropped.
    /// </summary>
    private readonly Channel<SessionItem> _items = Channel.CreateUnbounded<SessionItem>();
    /// <summary>
    /// Asynchronous continuations keep a waiter's code from running inline on the receive loop when
    /// hello arrives.
    /// </summary>
    private readonly TaskCompletionSource<HelloItem> _hello = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Shared by the three background loops; EndAsync cancels it to stop all of them.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Rejects pointer samples older than ones already delivered, going by the sequence number each
    /// sample carries.
    /// </summary>
    private readonly PointerOrder _pointerOrder = new();
    /// <summary>
    /// Guarded by locking on itself: HandleVideo records frames on the receive loop while
    /// SendVideoAckAsync snapshots it from another thread.
    /// </summary>
    private readonly VideoReceiveLog _videoLog = new();
    /// <summary>
    /// Incremented before use, so the first sample carries 1; a missing sequence is read as 0 on
    /// receipt.
    /// </summary>
    private long _pointerSequence;
    /// <summary>
    /// Stays 0 until the partner's hello arrives; hello handling stores at least 1.
    /// </summary>
    private int _peerProtocol;
    private long _protocolErrors;
    private string? _lastProtocolError;
    /// <summary>
    /// 0 while live and 1 once EndAsync has begun; set with Interlocked.Exchange.
    /// </summary>
    private int _disposed;
    private Task? _receive, _retransmit, _keepalive;

    /// <summary>Wire version this build speaks.</summary>
    public const int Protocol = 2;
    /// <summary>
    /// Upper size passed to VideoWire.Split for each packet's slice of an encoded frame.
    /// </summary>
    public const int VideoPacketPayload = 1100;
    /// <summary>
    /// Channel numbers travel in every WireFrame, so both peers must use the same values.
    /// </summary>
    public const byte ControlChannel = 1;
    public const byte VideoChannel = 2;
    public const byte InputChannel = 3;
    public const byte ClipboardChannel = 4;
    public const byte FileChannel = 5;
    public const byte PointerMoveChannel = 6;
    public const byte VideoAckChannel = 7;
    public const int FileStreamWindow = 1024;
    /// <summary>
    /// Limits how many frames may be in flight on the control sender before an older peer's file
    /// messages wait, leaving room for control traffic.
    /// </summary>
    private const int LegacyFileWindow = 16;
    /// <summary>
    /// Size of each read from the source stream; each block is then cut into chunks, so 256 KiB
    /// gives 64 chunks of 4096 bytes or 16 of 16384.
    /// </summary>
    private const int FileReadBlock = 256 * 1024;

    /// <summary>
    /// Creates the incoming directory before building the FileReceiver; an existing directory is
    /// left as it is.
    /// </summary>
    public LiveSession(string sessionId, EncryptedDatagramLink link, string incomingDirectory, IDisplaySource display, string displayName)
    {
        SessionId = sessionId;
        _link = link;
        IncomingDirectory = incomingDirectory;
        _display = display;
        _displayName = displayName;
        Directory.CreateDirectory(incomingDirectory);
        _files = new FileReceiver(incomingDirectory);
    }

    /// <summary>Wire version this host advertises.</summary>
    public int AnnouncedProtocol { get; init; } = Protocol;

    public string SessionId { get; }
    public string IncomingDirectory { get; }
    public Func<CancellationToken, Task>? NotifyEnded { get; init; }
    /// <summary>
    /// Picks one of two fixed display labels depending on whether the link is direct.
    /// </summary>
    public string PathLabel => _link.Path == SessionPathKind.Direct ? "Bezpośrednio" : "Przez serwer";
    public SessionPathKind Path => _link.Path;

    public ChannelReader<SessionItem> Items => _items.Reader;
    /// <summary>
    /// True as soon as EndAsync starts, before its teardown finishes.
    /// </summary>
    public bool IsEnded => Volatile.Read(ref _disposed) != 0;
    public string? EndReason { get; private set; }
    public DateTimeOffset LastReceived => _link.LastReceived;

    /// <summary>
    /// Diagnostic readouts taken from the two senders' own timing and window state.
    /// </summary>
    public TimeSpan RetransmitTimeout => _control.RetransmitTimeout;
    public double FileCongestionWindow => _bulk.CongestionWindow;
    public TimeSpan? FileRoundTrip => _bulk.SmoothedRtt;
    public int PeerProtocol => Volatile.Read(ref _peerProtocol);
    public long ProtocolErrors => Interlocked.Read(ref _protocolErrors);
    public string? LastProtocolError => Volatile.Read(ref _lastProtocolError);
    /// <summary>Raised on a thread pool thread as each acknowledgement arrives.</summary>
    public Action<VideoAck>? VideoAckReceived { get; set; }

    /// <summary>True once both peers speak at least the current protocol.</summary>
    public bool Modern => PeerProtocol >= Protocol && AnnouncedProtocol >= Protocol;

    /// <summary>
    /// Starts the loops before sending hello so that the partner's hello and the acknowledgement of
    /// ours can be received; the hello is reliable, so the retransmit loop resends it until
    /// acknowledged.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        _receive = Task.Run(() => ReceiveLoopAsync(_cts.Token));
        _retransmit = Task.Run(() => RetransmitAsync(_cts.Token));
        _keepalive = Task.Run(() => KeepaliveAsync(_cts.Token));
        // Only index, size and primary flag of each monitor go into the hello.
        var monitors = _display.Monitors.Select(m => new { m.Index, m.Width, m.Height, m.Primary }).ToArray();
        // A host announcing an older protocol leaves out proto, and the receiving DispatchControl
        // then treats it as protocol 1.
        string hello = AnnouncedProtocol >= Protocol
            ? JsonSerializer.Serialize(new { op = "hello", proto = AnnouncedProtocol, displayName = _displayName, monitors })
            : JsonSerializer.Serialize(new { op = "hello", displayName = _displayName, monitors });
        await SendReliableAsync(ControlChannel, Encoding.UTF8.GetBytes(hello), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Returns null if the partner does not say hello within the budget.</summary>
    public async Task<HelloItem?> WaitHelloAsync(TimeSpan budget, CancellationToken cancellationToken)
    {
        // A timeout becomes null, while cancellation still throws; EndAsync does not complete this
        // source, so after the session ends the wait runs out its budget.
        try { return await _hello.Task.WaitAsync(budget, cancellationToken).ConfigureAwait(false); }
        catch (TimeoutException) { return null; }
    }

    public Task SendClipboardAsync(string text, CancellationToken cancellationToken = default)
        => SendReliableAsync(ClipboardChannel, JsonSerializer.SerializeToUtf8Bytes(new { type = "text", text }), cancellationToken);

    /// <summary>
    /// Key events always use the reliable input channel, so they arrive in order and are never
    /// lost.
    /// </summary>
    public Task SendInputAsync(int virtualKey, int scanCode, bool down, CancellationToken cancellationToken = default)
        => SendReliableAsync(InputChannel, JsonSerializer.SerializeToUtf8Bytes(new { t = "k", vk = virtualKey, scan = scanCode, down }), cancellationToken);

    /// <summary>Pointer moves ride the unreliable pointer channel once both peers negotiated
    /// channels; every sample carries an absolute position, so a lost one is corrected by the
    /// next. Every other action stays on the reliable input channel, as does every sample with
    /// an older peer.</summary>
    public Task SendPointerAsync(double x, double y, PointerAction action, int button = 0, int delta = 0, CancellationToken cancellationToken = default)
    {
        // Moves and clicks draw from one counter, so PointerOrder on the receiving side can
        // compare samples that came by either path.
        long sequence = Interlocked.Increment(ref _pointerSequence);
        // Coordinates are normalized to the 0..1 range and clamped here and again on receipt.
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(new { t = "m", s = sequence, x = Math.Clamp(x, 0, 1), y = Math.Clamp(y, 0, 1), a = (int)action, b = button, d = delta });
        return action == PointerAction.Move && Modern
            ? SendUnreliableAsync(PointerMoveChannel, payload, cancellationToken)
            : SendReliableAsync(InputChannel, payload, cancellationToken);
    }

    public Task SendInputReleaseAsync(CancellationToken cancellationToken = default)
        => SendControlAsync(new { op = "input.release" }, cancellationToken);

    public Task SendSasAsync(CancellationToken cancellationToken = default)
        => SendControlAsync(new { op = "sas" }, cancellationToken);

    public Task SendSasResultAsync(bool ok, string? error, CancellationToken cancellationToken)
        => SendControlAsync(new { op = "sas.result", ok, error }, cancellationToken);

    public Task SendQualityAsync(QualityProfile profile, int maxFps, ResolutionCap resolution, CancellationToken cancellationToken = default)
        => SendControlAsync(new { op = "quality", profile = (int)profile, fps = maxFps, resolution = (int)resolution }, cancellationToken);

    public Task SendInputStatsAsync(InputStatsItem stats, CancellationToken cancellationToken)
        => SendControlAsync(new { op = "input.stats", received = stats.Received, injected = stats.Injected, failed = stats.Failed, error = stats.LastError, note = stats.Note }, cancellationToken);

    public Task SendStatusAsync(string text, CancellationToken cancellationToken)
        => SendControlAsync(new { op = "status", text }, cancellationToken);

    public Task RequestKeyframeAsync(CancellationToken cancellationToken)
        => SendControlAsync(new { op = "keyframe" }, cancellationToken);

    /// <summary>Carries the applied frame and the receiver's view of what arrived. Only sent
    /// when both peers speak the current protocol.</summary>
    public Task SendVideoAckAsync(uint applied, CancellationToken cancellationToken)
    {
        // Returns quietly instead of throwing once ended or with an older peer, so a frame loop
        // can call it unconditionally.
        if (IsEnded || !Modern) return Task.CompletedTask;
        VideoAck ack;
        // The lock keeps Highest and Mask from one consistent moment while HandleVideo may be
        // recording a new frame.
        lock (_videoLog) ack = new VideoAck(applied, _videoLog.Highest, _videoLog.Mask);
        return SendUnreliableAsync(VideoAckChannel, ack.Encode(), cancellationToken);
    }

    public async Task SendVideoAsync(ReadOnlyMemory<byte> encoded, bool keyframe, uint frameId, CodecPreference codec, CancellationToken cancellationToken)
    {
        // Microseconds derived from milliseconds, so the last three digits are always zero:
        // 1700000000123 ms becomes 1700000000123000.
        long capturedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000;
        // Each packet is sent once straight through the link with no reliable sequencing, so a
        // lost packet is never resent.
        foreach (VideoPacket packet in VideoWire.Split(frameId, keyframe, codec, capturedAt, encoded.Span, VideoPacketPayload))
        {
            var wire = new WireFrame(VideoChannel, 0, 0, VideoWire.Encode(packet));
            await _link.SendAsync(wire.Encode(), cancellationToken).ConfigureAwait(false);
        }
    }

    public Task<FileDeliveredItem> SendFileAsync(string relativePath, byte[] content, CancellationToken cancellationToken)
        => SendFileAsync(relativePath, new MemoryStream(content, writable: false), content.Length, null, cancellationToken);

    /// <summary>Sends the file in chunks and waits for the partner's delivery confirmation.</summary>
    public async Task<FileDeliveredItem> SendFileAsync(string relativePath, Stream content, long size, IProgress<long>? progress, CancellationToken cancellationToken)
    {
        // Gives hello up to 5 s so Modern is known before chunk size and sender are chosen; if
        // hello never comes the transfer goes ahead with the legacy settings.
        if (PeerProtocol == 0) await WaitHelloAsync(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
        Guid id = Guid.NewGuid();
        var delivery = new TaskCompletionSource<FileDeliveredItem>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before FileBegin goes out so that even a quick verdict from the partner finds
        // its waiter.
        _deliveries[id] = delivery;
        try
        {
            await SendFileMessageAsync(new FileBegin(id, relativePath, size), cancellationToken).ConfigureAwait(false);
            byte[] buffer = new byte[FileReadBlock];
            // 4096-byte chunks when Modern, otherwise 16384.
            int chunkSize = Modern ? 4096 : 16_384;
            long sent = 0;
            int index = 0;
            // Bounded by the declared size, so stream bytes past size are never read.
            while (sent < size)
            {
                // A verdict that arrives mid-transfer, such as file.failed, stops sending at once
                // and is returned as is.
                if (delivery.Task.IsCompleted) return await delivery.Task.ConfigureAwait(false);
                int length = (int)Math.Min(buffer.Length, size - sent);
                // With throwOnEndOfStream false the read returns short only at end of stream; for
                // a declared 10 MB and a 6 MB stream, the read after 6 MB returns 0 and the
                // IOException below fires.
                int read = await content.ReadAtLeastAsync(buffer.AsMemory(0, length), length, throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false);
                if (read == 0) throw new IOException("Plik skrócił się w trakcie wysyłania.");
                // The chunk index keeps counting across blocks; a 10000-byte read with 4096-byte
                // chunks yields chunks of 4096, 4096 and 1808 bytes.
                for (int offset = 0; offset < read; offset += chunkSize)
                    await SendFileMessageAsync(new FileChunk(id, index++, buffer.AsSpan(offset, Math.Min(chunkSize, read - offset)).ToArray()), cancellationToken).ConfigureAwait(false);
                sent += read;
                // Reports the running total once per block, at most every 256 KiB.
                progress?.Report(sent);
            }
            // Commit follows the last chunk; the partner answers with file.saved or file.failed.
            await SendFileMessageAsync(new FileCommit(id), cancellationToken).ConfigureAwait(false);
            return await WaitDeliveryAsync(id, relativePath, delivery.Task, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error) when (error is OperationCanceledException or IOException && !IsEnded)
        {
            // A cancelled send, a failed read or a stream that ended early all leave the receiver
            // waiting, so it is told to drop the file. CancellationToken.None is used because the
            // caller's token may already have fired.
            await SendFileMessageAsync(new FileCancel(id), CancellationToken.None).ConfigureAwait(false);
            // Rethrows the original exception after the cancel message has gone out.
            throw;
        }
        finally { _deliveries.TryRemove(id, out _); }
    }

    public async ValueTask DisposeAsync()
    {
        await EndAsync("user").ConfigureAwait(false);
    }

    public Task EndByPeerAsync() => EndAsync("peer");

    private async Task EndAsync(string reason)
    {
        // Only the first caller runs the teardown; later callers return at once, even if the first
        // has not finished.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        EndReason = reason;
        // Cancelling first stops the loops before the senders and link they use are closed.
        _cts.Cancel();
        _control.Close();
        _bulk.Close();
        _items.Writer.TryComplete();
        // Wakes every SendFileAsync still waiting for a verdict with a cancellation.
        foreach (var delivery in _deliveries.Values) delivery.TrySetCanceled();
        await _link.DisposeAsync().ConfigureAwait(false);
        // Runs with CancellationToken.None and swallows failures so a failing callback cannot
        // break shutdown.
        if (NotifyEnded is not null) try { await NotifyEnded(CancellationToken.None).ConfigureAwait(false); } catch (Exception) { }
    }

    /// <summary>
    /// Polls in slices of at most one second, so cancellation, session end and in-flight data are
    /// rechecked each second. When the sender reports frames in flight, the deadline moves to now
    /// plus FileAckTimeout; only after FileAckTimeout passes with nothing in flight and no verdict
    /// does it return a failed item instead of throwing. For an older peer this counts every
    /// control frame in flight.
    /// </summary>
    private async Task<FileDeliveredItem> WaitDeliveryAsync(Guid id, string name, Task<FileDeliveredItem> delivery, CancellationToken cancellationToken)
    {
        // The deadline restarts while file data is still in flight.
        ReliableSender sender = SenderFor(FileChannel);
        DateTimeOffset deadline = DateTimeOffset.UtcNow + FileAckTimeout;
        while (true)
        {
            TimeSpan budget = deadline - DateTimeOffset.UtcNow;
            if (budget > TimeSpan.FromSeconds(1)) budget = TimeSpan.FromSeconds(1);
            // A cancelled delay also ends WhenAny, and the check below then throws; a budget
            // already at zero skips straight to the checks.
            if (budget > TimeSpan.Zero && await Task.WhenAny(delivery, Task.Delay(budget, cancellationToken)).ConfigureAwait(false) == delivery)
                return await delivery.ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            if (IsEnded) throw new OperationCanceledException("Sesja zakończona.");
            if (sender.InFlightCount > 0)
                deadline = DateTimeOffset.UtcNow + FileAckTimeout;
            else if (DateTimeOffset.UtcNow >= deadline)
                break;
        }
        // Reports the missing confirmation as a failed delivery rather than an exception.
        return new FileDeliveredItem(id, name, false, "Brak potwierdzenia od partnera.");
    }

    /// <summary>
    /// Both peers must map the file channel to the same window, and each decides from its own
    /// announced protocol and the partner's.
    /// </summary>
    private ReliableSender SenderFor(byte channel) => channel == FileChannel && Modern ? _bulk : _control;
    private ReliableReceiver ReceiverFor(byte channel) => channel == FileChannel && Modern ? _bulkIn : _controlIn;

    private Task SendControlAsync(object message, CancellationToken cancellationToken)
        => SendReliableAsync(ControlChannel, JsonSerializer.SerializeToUtf8Bytes(message), cancellationToken);

    /// <summary>For inline handlers that must free their caller before the send gets going.</summary>
    private void Post(object message, CancellationToken cancellationToken)
        => Task.Run(async () => { try { await SendControlAsync(message, cancellationToken).ConfigureAwait(false); } catch (Exception) { } });

    /// <summary>
    /// With an older peer this polls every 5 ms until the control window has room, and stops if the
    /// session ends.
    /// </summary>
    private async Task SendFileMessageAsync(FileTransferMessage message, CancellationToken cancellationToken)
    {
        // An older peer shares the control channel, so its in-flight file data is capped.
        if (!Modern)
            while (_control.InFlightCount >= LegacyFileWindow)
            {
                if (IsEnded) throw new OperationCanceledException("Sesja zakończona.");
                await Task.Delay(5, cancellationToken).ConfigureAwait(false);
            }
        await SendReliableAsync(FileChannel, FileMessages.Encode(message), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// No sequence number and no retransmission; throws once the session has ended.
    /// </summary>
    private async Task SendUnreliableAsync(byte channel, byte[] payload, CancellationToken cancellationToken)
    {
        if (IsEnded) throw new OperationCanceledException("Sesja zakończona.");
        await _link.SendAsync(new WireFrame(channel, 0, 0, payload).Encode(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// TryEnqueue numbers the frame and keeps it for retransmission; when the window is full this
    /// waits for space and rechecks IsEnded on each pass. The frame is sent once here, and
    /// RetransmitAsync sends any later copies.
    /// </summary>
    private async Task SendReliableAsync(byte channel, byte[] payload, CancellationToken cancellationToken)
    {
        ReliableSender sender = SenderFor(channel);
        WireFrame frame;
        while (true)
        {
            if (IsEnded) throw new OperationCanceledException("Sesja zakończona.");
            if (sender.TryEnqueue(channel, payload, DateTimeOffset.UtcNow, out frame)) break;
            await sender.WaitForSpaceAsync(cancellationToken).ConfigureAwait(false);
        }
        await _link.SendAsync(frame.Encode(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Every tick sends whatever frames both senders report as due; cancellation ends the loop
    /// quietly, and any other exception ends it as well.
    /// </summary>
    private async Task RetransmitAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(RetransmitTick, cancellationToken).ConfigureAwait(false);
                DateTimeOffset now = DateTimeOffset.UtcNow;
                foreach (WireFrame frame in _control.Due(now)) await _link.SendAsync(frame.Encode(), cancellationToken).ConfigureAwait(false);
                foreach (WireFrame frame in _bulk.Due(now)) await _link.SendAsync(frame.Encode(), cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task KeepaliveAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(PingInterval, cancellationToken).ConfigureAwait(false);
                // Ending from inside this loop cancels its own token, so it returns straight away
                // instead of pinging.
                if (DateTimeOffset.UtcNow - _link.LastReceived > IdleTimeout) { await EndAsync("timeout").ConfigureAwait(false); return; }
                // The ping is reliable, so the partner must answer it with an acknowledgement,
                // which keeps traffic flowing both ways.
                await SendControlAsync(new { op = "ping" }, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// A failure in one datagram is counted and the loop moves on; only cancellation of the session
    /// token ends it, and on exit any partly received files are aborted.
    /// </summary>
    private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            await foreach (byte[] plain in _link.Receive(cancellationToken).ConfigureAwait(false))
            {
                try { await HandleAsync(plain, cancellationToken).ConfigureAwait(false); }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
                catch (Exception failure) { NoteProtocolError(failure); }
            }
        }
        catch (OperationCanceledException) { }
        finally { _files.AbortAll(); }
    }

    /// <summary>
    /// Handles the unreliable channels first, since they carry no acknowledgements, then
    /// acknowledgements for our own frames, then reliable data.
    /// </summary>
    private async Task HandleAsync(byte[] plain, CancellationToken cancellationToken)
    {
        // Frames that fail to decode are dropped without being counted as errors.
        if (!WireFrame.TryDecode(plain, out WireFrame frame)) return;
        if (frame.Channel == VideoChannel) { HandleVideo(frame.Payload); return; }
        if (frame.Channel == PointerMoveChannel)
        {
            // A malformed pointer sample throws from here and is counted by the receive loop.
            using (JsonDocument pointer = JsonDocument.Parse(frame.Payload))
                DispatchPointer(pointer.RootElement, reliable: false);
            return;
        }
        if (frame.Channel == VideoAckChannel)
        {
            VideoAck ack = default;
            if (VideoAck.TryDecode(frame.Payload, out ack)) VideoAckReceived?.Invoke(ack);
            return;
        }
        // File data is ignored until the partner has said hello.
        if (frame.Channel == FileChannel && PeerProtocol == 0) return;
        if (frame.IsAck)
        {
            // Any frames that Ack returns are sent at once.
            foreach (WireFrame outgoing in SenderFor(frame.Channel).Ack(frame.Sequence, DateTimeOffset.UtcNow)) await _link.SendAsync(outgoing.Encode(), cancellationToken).ConfigureAwait(false);
            return;
        }
        // Push gives the acknowledgement to send and the payloads that are now ready; the
        // acknowledgement goes out before those payloads are dispatched.
        if (!ReceiverFor(frame.Channel).Push(frame, out IReadOnlyList<ReliablePayload>? ready, out WireFrame acknowledgement)) return;
        await _link.SendAsync(acknowledgement.Encode(), cancellationToken).ConfigureAwait(false);
        foreach (var item in ready) Dispatch(item, cancellationToken);
    }

    /// <summary>
    /// Malformed packets are dropped; Push succeeds only when a packet completes a frame, and that
    /// frame is then recorded for the next video acknowledgement.
    /// </summary>
    private void HandleVideo(byte[] payload)
    {
        VideoPacket packet;
        try { packet = VideoWire.Decode(payload); }
        catch (FormatException) { return; }
        if (!_video.Push(packet, out byte[]? frame, out _)) return;
        lock (_videoLog) _videoLog.Received(packet.FrameId);
        // The frame is non-null whenever Push returned true.
        _items.Writer.TryWrite(new VideoItem(packet.FrameId, packet.IsKeyframe, frame!));
    }

    /// <summary>
    /// Each payload gets its own try, so one bad message does not stop the rest of the same batch.
    /// </summary>
    private void Dispatch(ReliablePayload item, CancellationToken cancellationToken)
    {
        try
        {
            switch (item.Channel)
            {
                case ControlChannel:
                    DispatchControl(item.Payload);
                    break;
                case InputChannel:
                    DispatchInput(item.Payload);
                    break;
                case ClipboardChannel:
                    using (JsonDocument message = JsonDocument.Parse(item.Payload))
                        _items.Writer.TryWrite(new ClipboardItem(message.RootElement.GetProperty("text").GetString() ?? ""));
                    break;
                case FileChannel:
                    ReceiveFile(item.Payload, cancellationToken);
                    break;
            }
        }
        catch (Exception failure) { NoteProtocolError(failure); }
    }

    /// <summary>
    /// Keeps a running count and only the most recent error, formatted as type name and message.
    /// </summary>
    private void NoteProtocolError(Exception ex)
    {
        Interlocked.Increment(ref _protocolErrors);
        Volatile.Write(ref _lastProtocolError, $"{ex.GetType().Name}: {ex.Message}");
    }

    private void DispatchInput(byte[] payload)
    {
        using var input = JsonDocument.Parse(payload);
        JsonElement message = input.RootElement;
        // A message without t is treated as a key event, as older senders produce.
        string kind = message.TryGetProperty("t", out JsonElement tag) ? tag.GetString() ?? "k" : "k";
        if (kind == "m") { DispatchPointer(message, reliable: true); return; }
        _items.Writer.TryWrite(new InputItem(message.GetProperty("vk").GetInt32(), message.GetProperty("scan").GetInt32(), message.GetProperty("down").GetBoolean()));
    }

    private void DispatchPointer(JsonElement root, bool reliable)
    {
        // A sample without s gets sequence 0 and is left to PointerOrder to accept or reject.
        long sequence = root.TryGetProperty("s", out JsonElement s) ? s.GetInt64() : 0;
        if (!_pointerOrder.Accept(sequence, reliable)) return;
        _items.Writer.TryWrite(new PointerItem(
            Math.Clamp(root.GetProperty("x").GetDouble(), 0, 1),
            Math.Clamp(root.GetProperty("y").GetDouble(), 0, 1),
            (PointerAction)root.GetProperty("a").GetInt32(),
            root.GetProperty("b").GetInt32(),
            root.GetProperty("d").GetInt32()));
    }

    private void DispatchControl(byte[] payload)
    {
        using JsonDocument document = JsonDocument.Parse(payload);
        JsonElement message = document.RootElement;
        switch (message.TryGetProperty("op", out JsonElement op) ? op.GetString() : null)
        {
            case "hello":
                // A missing or non-numeric proto counts as 1, and smaller numbers are raised to 1:
                // proto 0 gives 1, proto 2 gives 2.
                int peerProtocol = message.TryGetProperty("proto", out JsonElement p) && p.ValueKind == JsonValueKind.Number
                    ? Math.Max(1, p.GetInt32()) : 1;
                Volatile.Write(ref _peerProtocol, peerProtocol);
                var hello = new HelloItem(message.TryGetProperty("displayName", out JsonElement name) ? name.GetString() ?? "" : "", peerProtocol);
                // A repeated hello still updates the protocol and is queued again, but waiters
                // keep the first result.
                _hello.TrySetResult(hello);
                _items.Writer.TryWrite(hello);
                break;
            case "keyframe": _items.Writer.TryWrite(new KeyframeRequestItem()); break;
            // Required fields throw if absent, and the error is counted; note is optional.
            case "input.stats": _items.Writer.TryWrite(new InputStatsItem(message.GetProperty("received").GetInt64(), message.GetProperty("injected").GetInt64(), message.GetProperty("failed").GetInt64(), message.GetProperty("error").GetInt32(), message.TryGetProperty("note", out JsonElement note) && note.ValueKind == JsonValueKind.String ? note.GetString() : null)); break;
            case "status": _items.Writer.TryWrite(new StatusItem(message.TryGetProperty("text", out JsonElement text) && text.ValueKind == JsonValueKind.String ? text.GetString() : null)); break;
            case "sas": _items.Writer.TryWrite(new SasRequestItem()); break;
            case "input.release": _items.Writer.TryWrite(new InputReleaseItem()); break;
            case "sas.result": _items.Writer.TryWrite(new SasResultItem(message.GetProperty("ok").GetBoolean(), message.TryGetProperty("error", out JsonElement error) && error.ValueKind == JsonValueKind.String ? error.GetString() : null)); break;
            // The integers are cast to the enums without range checks.
            case "quality": _items.Writer.TryWrite(new QualityItem((QualityProfile)message.GetProperty("profile").GetInt32(), message.GetProperty("fps").GetInt32(), (ResolutionCap)message.GetProperty("resolution").GetInt32())); break;
            case "file.saved":
            case "file.failed":
                // The verdict completes a waiting SendFileAsync if one is registered and is queued
                // for the consumer in either case.
                Guid id = message.GetProperty("id").GetGuid();
                var delivered = new FileDeliveredItem(id, message.GetProperty("name").GetString() ?? "", op.GetString() == "file.saved", message.TryGetProperty("error", out JsonElement reason) && reason.ValueKind == JsonValueKind.String ? reason.GetString() : null);
                if (_deliveries.TryGetValue(id, out TaskCompletionSource<FileDeliveredItem>? waiting)) waiting.TrySetResult(delivered);
                _items.Writer.TryWrite(delivered);
                break;
        }
    }
}
