using System.Buffers;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Channels;

namespace SynoVo.Net;

/// <summary>The session ID the server gave to a <c>connect</c>.</summary>
public sealed record ConnectIssued(string SessionId);

/// <summary>
/// Client of the signalling server: JSON text frames over one WebSocket. Server messages become
/// <see cref="SignalEvent"/>s in <see cref="Events"/>, except <c>connect.issued</c>, which
/// completes the pending <see cref="ConnectAsync"/>.
/// </summary>
public sealed class WebSignalClient : IAsyncDisposable
{
    private readonly ClientWebSocket _socket = new();
    // ClientWebSocket allows one send at a time.
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly Channel<SignalEvent> _events = Channel.CreateUnbounded<SignalEvent>(
        new UnboundedChannelOptions { SingleWriter = true });
    // The server answers each connect with connect.issued in order, so waiters queue in send order.
    private readonly ConcurrentQueue<TaskCompletionSource<ConnectIssued>> _issued = new();
    private readonly CancellationTokenSource _lifetime = new();
    private Task? _receive, _heartbeat;

    /// <summary>Completes when the socket closes or the client is disposed.</summary>
    public ChannelReader<SignalEvent> Events => _events.Reader;

    /// <summary>
    /// Connects, registers and waits for <c>registered</c>; then starts reading events and sends
    /// a ping every heartbeatSec.
    /// </summary>
    public async Task ConnectAndRegisterAsync(Uri uri, string id, string name, string publicKey,
        CancellationToken cancellationToken)
    {
        await _socket.ConnectAsync(uri, cancellationToken).ConfigureAwait(false);
        await SendAsync(new { op = "register", id, name, publicKey }, cancellationToken)
            .ConfigureAwait(false);

        RegisteredEvent? registered = null;
        while (registered == null)
        {
            using var message = await ReceiveAsync(cancellationToken).ConfigureAwait(false)
                ?? throw new IOException("sygnalizacja zamknęła połączenie przed rejestracją");
            registered = Map(message.RootElement) as RegisteredEvent;
        }

        _events.Writer.TryWrite(registered);
        _receive = Task.Run(() => ReceiveLoopAsync(_lifetime.Token));
        if (registered.HeartbeatSec > 0)
        {
            _heartbeat = Task.Run(() => HeartbeatAsync(
                TimeSpan.FromSeconds(registered.HeartbeatSec), _lifetime.Token));
        }
    }

    /// <summary>Asks the server for a session with <paramref name="target"/>; returns once the
    /// server has issued its ID. The partner's answer comes later through Events.</summary>
    public async Task<ConnectIssued> ConnectAsync(string target, string fingerprint,
        IReadOnlyList<string> candidates, CancellationToken cancellationToken)
    {
        var issued = new TaskCompletionSource<ConnectIssued>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        await _sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Queued under the send lock, so the queue order is the order the connects went out.
            _issued.Enqueue(issued);
            await SendLockedAsync(new { op = "connect", target, fingerprint, candidates },
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }

        return await issued.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    public Task SendAcceptAsync(string sessionId, string fingerprint,
        CancellationToken cancellationToken)
        => SendAsync(new { op = "connect.accept", sessionId, fingerprint }, cancellationToken);

    public Task SendRejectAsync(string sessionId, string reason,
        CancellationToken cancellationToken)
        => SendAsync(new { op = "connect.reject", sessionId, reason }, cancellationToken);

    public Task SendCandidateAsync(string sessionId, string candidate,
        CancellationToken cancellationToken)
        => SendAsync(new { op = "ice.candidate", sessionId, candidate }, cancellationToken);

    public Task SendEndAsync(string sessionId, string reason,
        CancellationToken cancellationToken)
        => SendAsync(new { op = "session.end", sessionId, reason }, cancellationToken);

    private async Task SendAsync<T>(T message, CancellationToken cancellationToken)
    {
        await _sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await SendLockedAsync(message, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private Task SendLockedAsync<T>(T message, CancellationToken cancellationToken)
        => _socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message),
            WebSocketMessageType.Text, true, cancellationToken);

    /// <summary>One whole message, or null when the server closes.</summary>
    private async Task<JsonDocument?> ReceiveAsync(CancellationToken cancellationToken)
    {
        var buffer = new ArrayBufferWriter<byte>(4096);
        while (true)
        {
            var result = await _socket.ReceiveAsync(buffer.GetMemory(4096), cancellationToken)
                .ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return null;
            }

            buffer.Advance(result.Count);
            if (result.EndOfMessage)
            {
                return JsonDocument.Parse(buffer.WrittenMemory);
            }
        }
    }

    private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (await ReceiveAsync(cancellationToken).ConfigureAwait(false) is { } message)
            {
                using (message)
                {
                    var root = message.RootElement;
                    if (Text(root, "op") == "connect.issued")
                    {
                        if (_issued.TryDequeue(out var waiter))
                        {
                            waiter.TrySetResult(new ConnectIssued(Text(root, "sessionId") ?? ""));
                        }
                    }
                    else if (Map(root) is { } item)
                    {
                        _events.Writer.TryWrite(item);
                    }
                }
            }

            // The server closed first: answering its close completes the handshake.
            if (_socket.State == WebSocketState.CloseReceived)
            {
                await CloseAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception error) when (error is WebSocketException or OperationCanceledException
            or JsonException)
        {
        }
        finally
        {
            // A closed socket (or a frame that is not JSON) ends the event stream normally, and
            // connects still waiting for an ID fail instead of hanging.
            _events.Writer.TryComplete();
            while (_issued.TryDequeue(out var waiter))
            {
                waiter.TrySetException(new IOException("sygnalizacja rozłączona"));
            }
        }
    }

    private async Task HeartbeatAsync(TimeSpan interval, CancellationToken cancellationToken)
    {
        try
        {
            while (true)
            {
                await Task.Delay(interval, cancellationToken).ConfigureAwait(false);
                await SendAsync(new { op = "ping" }, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception error) when (error is WebSocketException or OperationCanceledException)
        {
        }
    }

    /// <summary>Null for ops the client has no event for.</summary>
    private static SignalEvent? Map(JsonElement message)
    {
        string Field(string name) => Text(message, name) ?? "";

        return Field("op") switch
        {
            "registered" => new RegisteredEvent(Number(message, "heartbeatSec")),
            "connect.request" => new ConnectRequestEvent(Field("sessionId"), Field("fromId"),
                Field("fromName"), Field("fromPublicKey"), Field("fingerprint")),
            "connect.accept" => new ConnectAcceptEvent(Field("sessionId"), Field("fingerprint")),
            "connect.reject" => new ConnectRejectEvent(Field("sessionId"), Field("reason")),
            "turn.credentials" => new TurnCredentialsEvent(Field("sessionId"), Urls(message),
                Field("username"), Field("password"), Number(message, "ttl")),
            "ice.candidate" => new IceCandidateEvent(Field("sessionId"), Field("candidate")),
            "session.end" => new SessionEndEvent(Field("sessionId"), Field("reason")),
            // An error need not belong to a session; its SessionId is then null, as SessionHost
            // expects.
            "error" => new SignalErrorEvent(Field("code"), Text(message, "sessionId")!),
            _ => null
        };
    }

    private static string? Text(JsonElement message, string name)
        => message.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;

    private static int Number(JsonElement message, string name)
        => message.TryGetProperty(name, out var value) && value.TryGetInt32(out var number)
            ? number : 0;

    private static string[] Urls(JsonElement message)
        => message.TryGetProperty("urls", out var value) && value.ValueKind == JsonValueKind.Array
            ? [.. value.EnumerateArray()
                .Where(url => url.ValueKind == JsonValueKind.String)
                .Select(url => url.GetString()!)]
            : [];

    private async Task CloseAsync(CancellationToken cancellationToken)
    {
        await _sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "",
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_socket.State == WebSocketState.Open)
        {
            // The close is best effort and brief; the socket is aborted below either way.
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await CloseAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (Exception error) when (error is WebSocketException or OperationCanceledException)
            {
            }
        }

        _lifetime.Cancel();
        foreach (var task in new[] { _receive, _heartbeat })
        {
            if (task != null)
            {
                await task.ConfigureAwait(false);
            }
        }

        // _lifetime is left undisposed so a second DisposeAsync is harmless.
        _socket.Dispose();
        _events.Writer.TryComplete();
    }
}
