using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;

namespace SynoVo.Net;

/// <summary>Long-term TURN credentials handed out by signalling for one session.</summary>
public sealed record TurnCredentials(string[] Urls, string Username, string Password, int Ttl);

/// <summary>
/// The path through a TURN relay (RFC 5766, over UDP): allocate a relayed address, tell the
/// partner about it as a "relay" candidate, permit the partner's relayed address and run the same
/// key exchange as <see cref="DirectConnect"/> through the relay.
/// </summary>
public static class RelayConnect
{
    /// <summary>How long the partner's relayed address and its answer are waited for.</summary>
    public static readonly TimeSpan Budget = TimeSpan.FromSeconds(15);

    public static async Task<EncryptedDatagramLink?> TryAsync(TurnCredentials credentials, IPEndPoint turnAddress,
        PeerList peers, EphemeralIdentity self, string peerFingerprint,
        Func<string, CancellationToken, Task> sendCandidate, CancellationToken cancellationToken)
    {
        var turn = new TurnClient(turnAddress, credentials);
        EncryptedDatagramLink? link = null;
        try
        {
            var relayed = await turn.AllocateAsync(cancellationToken).ConfigureAwait(false);
            await sendCandidate(IceCandidate.Format("relay", relayed, 0), cancellationToken).ConfigureAwait(false);
            var found = await Handshake.RunAsync(turn.SendAsync,
                async ct => await turn.Data.ReadAsync(ct).ConfigureAwait(false),
                () => peers.Snapshot().Where(candidate => candidate.Type == "relay").Select(candidate => candidate.EndPoint),
                self, peerFingerprint, Budget, cancellationToken).ConfigureAwait(false);
            if (found is not { } peer) return null;
            link = new EncryptedDatagramLink(SessionPathKind.Relay, peer.Key,
                (data, ct) => turn.SendAsync(peer.EndPoint, data, ct),
                async ct =>
                {
                    try
                    {
                        return (await turn.Data.ReadAsync(ct).ConfigureAwait(false)).Data;
                    }
                    catch (ChannelClosedException)
                    {
                        throw new ObjectDisposedException(nameof(TurnClient));
                    }
                },
                turn.DisposeAsync);
            return link;
        }
        finally
        {
            // Without a link nothing else will free the allocation.
            if (link is null) await turn.DisposeAsync().ConfigureAwait(false);
        }
    }
}

/// <summary>
/// A TURN allocation held over one UDP socket: requests are retried and authenticated with the
/// long-term credential (realm and nonce from the server's 401), data goes out as Send indications
/// and comes in as Data indications, and the allocation and permissions are refreshed while it
/// lives.
/// </summary>
internal sealed class TurnClient : IAsyncDisposable
{
    private const uint Cookie = 0x2112A442;
    private const ushort Allocate = 0x003, Refresh = 0x004, SendIndication = 0x016, DataIndication = 0x017, CreatePermission = 0x008;
    private const ushort SuccessClass = 0x100, ErrorClass = 0x110;
    private const ushort Username = 0x0006, MessageIntegrity = 0x0008, ErrorCode = 0x0009, Lifetime = 0x000D,
        XorPeerAddress = 0x0012, DataAttribute = 0x0013, Realm = 0x0014, Nonce = 0x0015, XorRelayedAddress = 0x0016,
        RequestedTransport = 0x0019;

    private readonly UdpClient _udp = UdpTuning.Create();
    private readonly IPEndPoint _server;
    private readonly TurnCredentials _credentials;
    private readonly CancellationTokenSource _life = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<Dictionary<ushort, byte[]>>> _requests = [];
    private readonly Channel<(IPEndPoint From, byte[] Data)> _data = Channel.CreateUnbounded<(IPEndPoint, byte[])>();
    private readonly HashSet<IPAddress> _permitted = [];
    private readonly Task _pump;
    private Task? _refresh;
    private string? _realm, _nonce;
    private int _disposed;

    public TurnClient(IPEndPoint server, TurnCredentials credentials)
    {
        _server = server;
        _credentials = credentials;
        _pump = Task.Run(() => PumpAsync(_life.Token));
    }

    public ChannelReader<(IPEndPoint From, byte[] Data)> Data => _data.Reader;

    public async Task<IPEndPoint> AllocateAsync(CancellationToken cancellationToken)
    {
        var response = await RequestAsync(Allocate, [(RequestedTransport, [17, 0, 0, 0])], cancellationToken).ConfigureAwait(false);
        var lifetime = response.TryGetValue(Lifetime, out var value) ? BinaryPrimitives.ReadUInt32BigEndian(value) : 600u;
        // The allocation lasts its lifetime and a permission five minutes: both are renewed well
        // before either runs out.
        var period = TimeSpan.FromSeconds(Math.Clamp(lifetime / 2, 30, 240));
        _refresh = Task.Run(() => RefreshAsync(period, _life.Token));
        return ReadAddress(response[XorRelayedAddress]);
    }

    /// <summary>Sends [data] to [peer] through the relay, permitting the peer's address first.</summary>
    public async ValueTask SendAsync(IPEndPoint peer, byte[] data, CancellationToken cancellationToken)
    {
        bool known;
        lock (_permitted) known = _permitted.Contains(peer.Address);
        if (!known)
        {
            await RequestAsync(CreatePermission, [(XorPeerAddress, WriteAddress(peer))], cancellationToken).ConfigureAwait(false);
            lock (_permitted) _permitted.Add(peer.Address);
        }
        var message = Build(SendIndication, RandomNumberGenerator.GetBytes(12),
            [(XorPeerAddress, WriteAddress(peer)), (DataAttribute, data)], false);
        await _udp.SendAsync(message, _server, cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // A zero lifetime frees the relayed port at once instead of after its lifetime.
        try
        {
            using var quick = new CancellationTokenSource(TimeSpan.FromSeconds(1));
            if (_refresh is not null)
                await RequestAsync(Refresh, [(Lifetime, [0, 0, 0, 0])], quick.Token).ConfigureAwait(false);
        }
        catch (Exception) { }
        _life.Cancel();
        _udp.Dispose();
        _data.Writer.TryComplete();
        try { await _pump.ConfigureAwait(false); } catch (Exception) { }
        if (_refresh is not null) try { await _refresh.ConfigureAwait(false); } catch (Exception) { }
    }

    private async Task RefreshAsync(TimeSpan period, CancellationToken cancellationToken)
    {
        try
        {
            while (true)
            {
                await Task.Delay(period, cancellationToken).ConfigureAwait(false);
                await RequestAsync(Refresh, [], cancellationToken).ConfigureAwait(false);
                IPAddress[] permitted;
                lock (_permitted) permitted = [.. _permitted];
                foreach (var address in permitted)
                    await RequestAsync(CreatePermission, [(XorPeerAddress, WriteAddress(new IPEndPoint(address, 9)))], cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        catch (IOException) { }
    }

    /// <summary>Sends a request until it is answered; a 401 or 438 answer brings the realm and
    /// nonce to sign with, and the request goes again, signed.</summary>
    private async Task<Dictionary<ushort, byte[]>> RequestAsync(ushort method, (ushort, byte[])[] attributes,
        CancellationToken cancellationToken)
    {
        for (var round = 0; round < 3; round++)
        {
            var transaction = RandomNumberGenerator.GetBytes(12);
            var waiter = new TaskCompletionSource<Dictionary<ushort, byte[]>>(TaskCreationOptions.RunContinuationsAsynchronously);
            var key = Convert.ToHexString(transaction);
            _requests[key] = waiter;
            try
            {
                var message = Build(method, transaction, attributes, _nonce is not null);
                Dictionary<ushort, byte[]>? response = null;
                // Requests over UDP are retried with a doubling wait, as STUN does.
                for (var attempt = 0; attempt < 5 && response is null; attempt++)
                {
                    await _udp.SendAsync(message, _server, cancellationToken).ConfigureAwait(false);
                    try
                    {
                        response = await waiter.Task.WaitAsync(TimeSpan.FromMilliseconds(250 << attempt), cancellationToken).ConfigureAwait(false);
                    }
                    catch (TimeoutException) { }
                }
                if (response is null) throw new IOException("Serwer TURN nie odpowiada.");
                if (!response.TryGetValue(ErrorCode, out var error)) return response;
                var code = (error[2] & 7) * 100 + error[3];
                if (code is not (401 or 438) || !response.ContainsKey(Nonce))
                    throw new IOException($"Serwer TURN odmówił: {code} {Encoding.UTF8.GetString(error.AsSpan(4))}");
                _realm = response.TryGetValue(Realm, out var realm) ? Encoding.UTF8.GetString(realm) : _realm;
                _nonce = Encoding.UTF8.GetString(response[Nonce]);
            }
            finally
            {
                _requests.TryRemove(key, out _);
            }
        }
        throw new IOException("Serwer TURN nie przyjmuje poświadczeń.");
    }

    private async Task PumpAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                UdpReceiveResult received;
                try { received = await _udp.ReceiveAsync(cancellationToken).ConfigureAwait(false); }
                catch (SocketException) { continue; }
                var bytes = received.Buffer;
                if (!received.RemoteEndPoint.Equals(_server) || bytes.Length < 20 || (bytes[0] & 0xC0) != 0 ||
                    BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(4)) != Cookie)
                {
                    continue;
                }
                var type = BinaryPrimitives.ReadUInt16BigEndian(bytes);
                var attributes = Parse(bytes);
                if (attributes is null) continue;
                if (type == DataIndication && attributes.TryGetValue(XorPeerAddress, out var peer) &&
                    attributes.TryGetValue(DataAttribute, out var data))
                {
                    _data.Writer.TryWrite((ReadAddress(peer), data));
                }
                else if ((type & 0x110) is SuccessClass or ErrorClass &&
                    _requests.TryGetValue(Convert.ToHexString(bytes, 8, 12), out var waiter))
                {
                    waiter.TrySetResult(attributes);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
        finally { _data.Writer.TryComplete(); }
    }

    private byte[] Build(ushort type, byte[] transaction, (ushort Type, byte[] Value)[] attributes, bool sign)
    {
        var list = attributes.ToList();
        if (sign)
        {
            list.Add((Username, Encoding.UTF8.GetBytes(_credentials.Username)));
            list.Add((Realm, Encoding.UTF8.GetBytes(_realm ?? "")));
            list.Add((Nonce, Encoding.UTF8.GetBytes(_nonce!)));
        }
        var body = list.Sum(attribute => 4 + ((attribute.Value.Length + 3) & ~3));
        var message = new byte[20 + body + (sign ? 24 : 0)];
        BinaryPrimitives.WriteUInt16BigEndian(message, type);
        BinaryPrimitives.WriteUInt32BigEndian(message.AsSpan(4), Cookie);
        transaction.CopyTo(message, 8);
        var at = 20;
        foreach (var (attributeType, value) in list)
        {
            BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(at), attributeType);
            BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(at + 2), (ushort)value.Length);
            value.CopyTo(message, at + 4);
            at += 4 + ((value.Length + 3) & ~3);
        }
        // The length covers MESSAGE-INTEGRITY itself before the HMAC over everything ahead of it is
        // taken; the key is MD5(username:realm:password).
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(2), (ushort)(message.Length - 20));
        if (sign)
        {
            var key = MD5.HashData(Encoding.UTF8.GetBytes($"{_credentials.Username}:{_realm}:{_credentials.Password}"));
            BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(at), MessageIntegrity);
            BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(at + 2), 20);
            HMACSHA1.HashData(key, message.AsSpan(0, at)).CopyTo(message, at + 4);
        }
        return message;
    }

    private static Dictionary<ushort, byte[]>? Parse(byte[] message)
    {
        var end = Math.Min(message.Length, 20 + BinaryPrimitives.ReadUInt16BigEndian(message.AsSpan(2)));
        var attributes = new Dictionary<ushort, byte[]>();
        for (var at = 20; at + 4 <= end;)
        {
            var type = BinaryPrimitives.ReadUInt16BigEndian(message.AsSpan(at));
            var length = BinaryPrimitives.ReadUInt16BigEndian(message.AsSpan(at + 2));
            if (at + 4 + length > end) return null;
            attributes.TryAdd(type, message.AsSpan(at + 4, length).ToArray());
            at += 4 + ((length + 3) & ~3);
        }
        return attributes;
    }

    /// <summary>XOR-*-ADDRESS for IPv4: family, port and address XORed with the magic cookie.</summary>
    private static byte[] WriteAddress(IPEndPoint endPoint)
    {
        var value = new byte[8];
        value[1] = 1;
        BinaryPrimitives.WriteUInt16BigEndian(value.AsSpan(2), (ushort)(endPoint.Port ^ (Cookie >> 16)));
        var address = endPoint.Address.MapToIPv4().GetAddressBytes();
        BinaryPrimitives.WriteUInt32BigEndian(value.AsSpan(4), BinaryPrimitives.ReadUInt32BigEndian(address) ^ Cookie);
        return value;
    }

    private static IPEndPoint ReadAddress(byte[] value)
    {
        var port = BinaryPrimitives.ReadUInt16BigEndian(value.AsSpan(2)) ^ (int)(Cookie >> 16);
        var address = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(address, BinaryPrimitives.ReadUInt32BigEndian(value.AsSpan(4)) ^ Cookie);
        return new IPEndPoint(new IPAddress(address), port);
    }
}
