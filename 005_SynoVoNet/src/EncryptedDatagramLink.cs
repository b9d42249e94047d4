using System.Runtime.CompilerServices;

namespace SynoVo.Net;

/// <summary>
/// The session's datagram link: every message is sealed with the session key, split into
/// datagrams with <see cref="Datagrams"/>, and joined and opened on arrival; what does not open is
/// dropped. The datagrams travel over a plain UDP socket (direct) or a TURN allocation (relay).
/// </summary>
public sealed class EncryptedDatagramLink : IAsyncDisposable
{
    private readonly SessionCipher _cipher;
    private readonly Func<byte[], CancellationToken, ValueTask> _send;
    private readonly Func<CancellationToken, ValueTask<byte[]?>> _receive;
    private readonly Func<ValueTask> _close;
    private readonly Dictionary<uint, byte[][]> _pending = [];
    private long _received = DateTimeOffset.UtcNow.UtcTicks;
    private int _messageId;
    private int _disposed;

    /// <param name="receive">The next datagram from the partner; null for one to skip.</param>
    internal EncryptedDatagramLink(SessionPathKind path, byte[] key,
        Func<byte[], CancellationToken, ValueTask> send,
        Func<CancellationToken, ValueTask<byte[]?>> receive, Func<ValueTask> close)
    {
        Path = path;
        _cipher = new SessionCipher(key);
        _send = send;
        _receive = receive;
        _close = close;
    }

    public SessionPathKind Path { get; }

    /// <summary>When a message that opened last arrived; the link's creation before that.</summary>
    public DateTimeOffset LastReceived => new(Interlocked.Read(ref _received), TimeSpan.Zero);

    public async Task SendAsync(byte[] message, CancellationToken cancellationToken)
    {
        var id = (uint)Interlocked.Increment(ref _messageId);
        foreach (var datagram in Datagrams.Fragment(id, _cipher.Seal(message)))
            await _send(datagram, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Opened messages until the link is disposed or the token fires. Meant for one
    /// reader.</summary>
    public async IAsyncEnumerable<byte[]> Receive([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested && Volatile.Read(ref _disposed) == 0)
        {
            byte[]? datagram;
            try
            {
                datagram = await _receive(cancellationToken).ConfigureAwait(false);
            }
            catch (ObjectDisposedException)
            {
                yield break;
            }
            if (datagram is null || !Datagrams.TryAccept(datagram, _pending, out var sealedMessage) || sealedMessage is null)
                continue;
            var message = _cipher.Open(sealedMessage);
            if (message is null) continue;
            Interlocked.Exchange(ref _received, DateTimeOffset.UtcNow.UtcTicks);
            yield return message;
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        await _close().ConfigureAwait(false);
        _cipher.Dispose();
    }
}
