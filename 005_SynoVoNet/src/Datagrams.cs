using System.Buffers.Binary;

namespace SynoVo.Net;

/// <summary>
/// Fragmentation for UDP, where a datagram larger than the path MTU is
/// discarded outright rather than retransmitted.
///
/// One thousand two hundred keeps every datagram clear of a 1280-byte IPv6
/// path once the twelve-byte header and the IP and UDP headers are added.
/// </summary>
public static class Datagrams
{
    public const int MaxPayload = 1200;

    const byte Magic0 = 0xDD;
    const byte Magic1 = 0xF1;

    public static List<byte[]> Fragment(uint messageId, ReadOnlySpan<byte> payload, int maxPayload = MaxPayload)
    {
        // Ceiling division; for example 2500 bytes at 1200 gives three fragments of 1200, 1200 and
        // 100.
        var count = Math.Max(1, (payload.Length + maxPayload - 1) / maxPayload);

        // An empty message still arrives as one datagram, because its presence
        // is information.
        if (payload.Length == 0)
        {
            count = 1;
        }

        var datagrams = new List<byte[]>(count);
        for (var index = 0; index < count; index++)
        {
            var offset = index * maxPayload;
            var length = payload.Length == 0 ? 0 : Math.Min(maxPayload, payload.Length - offset);

            // Header is magic(2), index(2), count(2), message id(4), length(2), all little-endian;
            // a payload needing more than 65535 fragments does not fit the count field.
            var datagram = new byte[MinSize + length];
            datagram[0] = Magic0;
            datagram[1] = Magic1;
            BinaryPrimitives.WriteUInt16LittleEndian(datagram.AsSpan(FragmentIndex), (ushort)index);
            BinaryPrimitives.WriteUInt16LittleEndian(datagram.AsSpan(FragmentCount), (ushort)count);
            BinaryPrimitives.WriteUInt32LittleEndian(datagram.AsSpan(MessageId), messageId);
            BinaryPrimitives.WriteUInt16LittleEndian(datagram.AsSpan(Length), (ushort)length);
            payload.Slice(offset, length).CopyTo(datagram.AsSpan(MinSize));
            datagrams.Add(datagram);
        }
        return datagrams;
    }

    /// <summary>
    /// Accumulate one datagram. Returns true when the datagram is accepted;
    /// <paramref name="message"/> is set once the whole message is in hand.
    /// Partial messages that never complete stay pending until enough
    /// messages have passed them to be evicted.
    /// </summary>
    public static bool TryAccept(ReadOnlySpan<byte> datagram, Dictionary<uint, byte[][]> pending, out byte[]? message)
    {
        message = null;
        if (datagram.Length < MinSize || datagram[0] != Magic0 || datagram[1] != Magic1)
        {
            return false;
        }

        var index = BinaryPrimitives.ReadUInt16LittleEndian(datagram[FragmentIndex..]);
        var count = BinaryPrimitives.ReadUInt16LittleEndian(datagram[FragmentCount..]);
        var id = BinaryPrimitives.ReadUInt32LittleEndian(datagram[MessageId..]);
        var length = BinaryPrimitives.ReadUInt16LittleEndian(datagram[Length..]);

        if (count == 0 || index >= count || datagram.Length < MinSize + length)
        {
            return false;
        }

        // A single-fragment message skips the pending table entirely.
        if (count == 1)
        {
            message = datagram.Slice(MinSize, length).ToArray();
            return true;
        }

        // A count differing from the stored entry starts the message afresh, discarding parts
        // gathered under the old count.
        if (!pending.TryGetValue(id, out var parts) || parts.Length != count)
        {
            // Never let a flood of messages that never complete grow without
            // bound. Eviction takes only ones already old, never what is
            // currently outstanding.
            if (pending.Count >= MaxPending)
            {
                // Wrap-aware age: only messages more than 128 ids behind the new one are evicted.
                foreach (var key in pending.Keys.Where(key => (int)(id - key) > 128).ToList())
                {
                    pending.Remove(key);
                }
                if (pending.Count >= MaxPending)
                {
                    // Nothing old enough to make room: the new message waits
                    // until one of those outstanding completes or ages out.
                    return false;
                }
            }
            parts = new byte[count][];
            pending[id] = parts;
        }

        // A repeated fragment replaces the earlier copy, and the message completes only when every
        // index is filled.
        parts[index] = datagram.Slice(MinSize, length).ToArray();
        var total = 0;
        foreach (var part in parts)
        {
            if (part is null)
            {
                return true; // still waiting
            }
            total += part.Length;
        }

        var assembled = new byte[total];
        var at = 0;
        foreach (var part in parts)
        {
            Buffer.BlockCopy(part!, 0, assembled, at, part!.Length);
            at += part.Length;
        }
        message = assembled;
        pending.Remove(id);
        return true;
    }

    const int MaxPending = 256;
    const int FragmentIndex = 2;
    const int FragmentCount = 4;
    const int MessageId = 6;
    const int Length = 10;
    const int MinSize = 12;
}
