/*
 * Derives a shared session key from an ephemeral P-256 key exchange and seals packets with
 * AES-GCM, laid out as a 12-byte random nonce, the ciphertext, then a 16-byte tag.
 * EphemeralIdentity exports its public key as SPKI, and Fingerprints hashes that so the peer's key
 * can be checked before Derive combines it with ours through HKDF. The resulting key feeds either
 * the one-shot SessionCrypto methods or a SessionCipher. Both Open variants answer short or
 * failing packets with null rather than an exception.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace SynoVo.Net;

public static class Fingerprints
{
    public static string Of(byte[] spki) =>
        "sha-256 " + Convert.ToHexString(SHA256.HashData(spki)).ToLowerInvariant();

    /// <summary>
    /// The comparison is ordinal, so an expected value with uppercase hex or another prefix never
    /// matches.
    /// </summary>
    public static bool Matches(byte[] spki, string expected) =>
        string.Equals(Of(spki), expected, StringComparison.Ordinal);
}

public sealed class EphemeralIdentity : IDisposable
{
    private readonly ECDiffieHellman _ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

    public byte[] Spki => _ecdh.PublicKey.ExportSubjectPublicKeyInfo();
    public string Fingerprint => Fingerprints.Of(Spki);

    public byte[] Derive(byte[] peerSpki)
    {
        using var peer = ECDiffieHellman.Create();
        peer.ImportSubjectPublicKeyInfo(peerSpki, out _);
        var shared = _ecdh.DeriveKeyMaterial(peer.PublicKey);
        // The 32-byte output is sized as an AES-256 key for the ciphers below.
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, outputLength: 32,
            info: Encoding.ASCII.GetBytes("synovo-v1"));
    }

    public void Dispose() => _ecdh.Dispose();
}

public static class SessionCrypto
{
    public static byte[] Seal(byte[] key, ReadOnlySpan<byte> plaintext)
    {
        // Every call draws a fresh random nonce, because GCM must never reuse a nonce under the
        // same key.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[16];
        using var aes = new AesGcm(key, 16);
        aes.Encrypt(nonce, plaintext, ciphertext, tag);

        // For example, a 5-byte plaintext yields 12 + 5 + 16 = 33 bytes.
        var packet = new byte[nonce.Length + ciphertext.Length + tag.Length];
        nonce.CopyTo(packet, 0);
        ciphertext.CopyTo(packet, nonce.Length);
        tag.CopyTo(packet, nonce.Length + ciphertext.Length);
        return packet;
    }

    public static byte[]? Open(byte[] key, ReadOnlySpan<byte> packet)
    {
        // A packet of exactly 28 bytes is valid and opens to an empty plaintext.
        if (packet.Length < 12 + 16)
        {
            return null;
        }

        var nonce = packet[..12];
        var tag = packet[^16..];
        var ciphertext = packet[12..^16];
        var plaintext = new byte[ciphertext.Length];
        try
        {
            using var aes = new AesGcm(key, 16);
            aes.Decrypt(nonce, ciphertext, tag, plaintext);
            return plaintext;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }
}

public sealed class SessionCipher : IDisposable
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private readonly AesGcm _seal;
    private readonly AesGcm _open;
    private bool _disposed;
    /// <summary>
    /// Separate gates let sealing and opening run at the same time, while each AesGcm instance
    /// serves one thread at a time.
    /// </summary>
    private readonly object _sealGate = new();
    private readonly object _openGate = new();

    public SessionCipher(byte[] key)
    {
        _seal = new AesGcm(key, TagSize);
        _open = new AesGcm(key, TagSize);
    }

    public byte[] Seal(ReadOnlySpan<byte> plaintext)
    {
        var packet = new byte[NonceSize + plaintext.Length + TagSize];
        var nonce = packet.AsSpan(0, NonceSize);
        // The nonce is filled outside the lock because it touches only this call's own buffer.
        RandomNumberGenerator.Fill(nonce);
        lock (_sealGate)
        {
            // Sealing after disposal throws, whereas Open returns null.
            ObjectDisposedException.ThrowIf(_disposed, this);
            _seal.Encrypt(nonce,
                plaintext,
                packet.AsSpan(NonceSize, plaintext.Length),
                packet.AsSpan(NonceSize + plaintext.Length, TagSize));
        }
        return packet;
    }

    public byte[]? Open(ReadOnlySpan<byte> packet)
    {
        if (packet.Length < NonceSize + TagSize)
        {
            return null;
        }

        var nonce = packet[..NonceSize];
        var ciphertext = packet[NonceSize..^TagSize];
        var tag = packet[^TagSize..];
        var plaintext = new byte[ciphertext.Length];
        try
        {
            lock (_openGate)
            {
                if (_disposed)
                {
                    return null;
                }
                _open.Decrypt(nonce, ciphertext, tag, plaintext);
            }
        }
        catch (CryptographicException)
        {
            return null;
        }
        return plaintext;
    }

    public void Dispose()
    {
        // Both gates are taken in this order, so that disposal waits for any seal or open already
        // in progress.
        lock (_sealGate)
        {
            lock (_openGate)
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                _seal.Dispose();
                _open.Dispose();
            }
        }
    }
}
