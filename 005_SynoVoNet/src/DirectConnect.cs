using System.Net;
using System.Net.Sockets;

namespace SynoVo.Net;

/// <summary>
/// A direct UDP path to the partner: both sides send their public key to every candidate the
/// partner advertised until one answers with a key whose fingerprint was promised by signalling.
/// </summary>
public static class DirectConnect
{
    /// <summary>The link over [udp], or null when no candidate answered within [budget]. The link
    /// owns the socket; on null it stays the caller's.</summary>
    public static async Task<EncryptedDatagramLink?> TryAsync(UdpClient udp, PeerList peers, EphemeralIdentity self,
        string peerFingerprint, TimeSpan budget, CancellationToken cancellationToken)
    {
        var found = await Handshake.RunAsync(
            (to, data, ct) => new ValueTask(udp.SendAsync(data, to, ct).AsTask()),
            async ct =>
            {
                try
                {
                    var result = await udp.ReceiveAsync(ct).ConfigureAwait(false);
                    return (result.RemoteEndPoint, result.Buffer);
                }
                catch (SocketException)
                {
                    return (null, []);
                }
            },
            () => peers.Snapshot().Select(candidate => candidate.EndPoint),
            self, peerFingerprint, budget, cancellationToken).ConfigureAwait(false);
        if (found is not { } peer) return null;
        return new EncryptedDatagramLink(SessionPathKind.Direct, peer.Key,
            (data, ct) => new ValueTask(udp.SendAsync(data, peer.EndPoint, ct).AsTask()),
            async ct =>
            {
                try
                {
                    return (await udp.ReceiveAsync(ct).ConfigureAwait(false)).Buffer;
                }
                catch (SocketException)
                {
                    return null;
                }
            },
            () =>
            {
                udp.Dispose();
                return ValueTask.CompletedTask;
            });
    }
}

/// <summary>
/// The key exchange both paths share. Each side repeats "hello + its SPKI" to every target and
/// answers a hello or an ack whose SPKI matches the expected fingerprint with "ack + its SPKI".
/// A side is done when an ack comes back, or when the partner, done already, sends a session
/// message that opens with the key; so both end on the same pair of addresses, or neither does.
/// </summary>
internal static class Handshake
{
    private const byte Hello = 1;
    private const byte Ack = 2;
    private static readonly TimeSpan Repeat = TimeSpan.FromMilliseconds(100);
    private static ReadOnlySpan<byte> Magic => "SVH1"u8;

    public static async Task<(IPEndPoint EndPoint, byte[] Key)?> RunAsync(
        Func<IPEndPoint, byte[], CancellationToken, ValueTask> send,
        Func<CancellationToken, ValueTask<(IPEndPoint? From, byte[] Data)>> receive,
        Func<IEnumerable<IPEndPoint>> targets, EphemeralIdentity self, string peerFingerprint,
        TimeSpan budget, CancellationToken cancellationToken)
    {
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        attempt.CancelAfter(budget);
        var token = attempt.Token;
        var hello = Packet(Hello, self.Spki);
        var ack = Packet(Ack, self.Spki);
        var repeater = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                foreach (var target in targets())
                {
                    // A candidate that cannot be reached must not stop the others.
                    try { await send(target, hello, token).ConfigureAwait(false); }
                    catch (SocketException) { }
                    catch (IOException) { }
                }
                await Task.Delay(Repeat, token).ConfigureAwait(false);
            }
        }, token);

        byte[]? key = null;
        try
        {
            while (true)
            {
                var (from, data) = await receive(token).ConfigureAwait(false);
                if (from is null) continue;
                if (data.Length > Magic.Length + 1 && data.AsSpan(0, Magic.Length).SequenceEqual(Magic))
                {
                    var spki = data[(Magic.Length + 1)..];
                    // A key that was not promised by signalling is not answered at all.
                    if (!Fingerprints.Matches(spki, peerFingerprint)) continue;
                    key ??= self.Derive(spki);
                    // Every hello is answered, and an ack that ends this side is answered once
                    // too, so the partner learns at once that the pair works both ways.
                    await send(from, ack, token).ConfigureAwait(false);
                    if (data[Magic.Length] == Ack) return (from, key);
                }
                // The partner is done and already talks on the link.
                if (key is not null && Datagrams.TryAccept(data, [], out var message) && message is not null &&
                    SessionCrypto.Open(key, message) is not null)
                {
                    return (from, key);
                }
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return null;
        }
        finally
        {
            attempt.Cancel();
            try { await repeater.ConfigureAwait(false); } catch (OperationCanceledException) { }
        }
    }

    private static byte[] Packet(byte kind, byte[] spki) => [.. Magic, kind, .. spki];
}
