using System.Buffers.Binary;
using SynoVo.Core;

namespace SynoVo.Net;

/// <summary>One piece of an encoded video frame: packet [Index] of [Count].</summary>
public sealed record VideoPacket(uint FrameId, bool IsKeyframe, CodecPreference Codec, long CapturedAt,
    ushort Index, ushort Count, byte[] Data);

/// <summary>
/// Splits an encoded frame into packets that each fit one datagram, and back. Header is frame
/// id(4), flags(1), codec(1), capture time(8), index(2), count(2), all little-endian.
/// </summary>
public static class VideoWire
{
    private const int HeaderSize = 4 + 1 + 1 + 8 + 2 + 2;

    public static List<VideoPacket> Split(uint frameId, bool keyframe, CodecPreference codec, long capturedAt,
        ReadOnlySpan<byte> encoded, int maxPayload)
    {
        // An empty frame still goes as one packet, so the receiver learns the frame id.
        var count = Math.Max(1, (encoded.Length + maxPayload - 1) / maxPayload);
        var packets = new List<VideoPacket>(count);
        for (var index = 0; index < count; index++)
        {
            var offset = index * maxPayload;
            var data = encoded.Slice(offset, Math.Min(maxPayload, encoded.Length - offset)).ToArray();
            packets.Add(new VideoPacket(frameId, keyframe, codec, capturedAt, (ushort)index, (ushort)count, data));
        }
        return packets;
    }

    public static byte[] Encode(VideoPacket packet)
    {
        var bytes = new byte[HeaderSize + packet.Data.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, packet.FrameId);
        bytes[4] = packet.IsKeyframe ? (byte)1 : (byte)0;
        bytes[5] = (byte)packet.Codec;
        BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(6), packet.CapturedAt);
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(14), packet.Index);
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(16), packet.Count);
        packet.Data.CopyTo(bytes, HeaderSize);
        return bytes;
    }

    public static VideoPacket Decode(ReadOnlySpan<byte> payload)
    {
        if (payload.Length < HeaderSize) throw new FormatException("Za krótki pakiet obrazu.");
        var index = BinaryPrimitives.ReadUInt16LittleEndian(payload[14..]);
        var count = BinaryPrimitives.ReadUInt16LittleEndian(payload[16..]);
        if (index >= count) throw new FormatException("Zły numer pakietu obrazu.");
        return new VideoPacket(BinaryPrimitives.ReadUInt32LittleEndian(payload), (payload[4] & 1) != 0,
            (CodecPreference)payload[5], BinaryPrimitives.ReadInt64LittleEndian(payload[6..]),
            index, count, payload[HeaderSize..].ToArray());
    }
}

/// <summary>
/// Joins the packets of a frame. A frame is whole once all its packets are in; when one
/// completes, every older frame still missing packets is dropped, and later packets of frames
/// at or behind it are ignored.
/// </summary>
public sealed class VideoAssembler
{
    private readonly Dictionary<uint, byte[]?[]> _frames = [];
    private uint _completed;
    private bool _any;

    /// <returns>True with [frame] set when the packet completed a frame; [dropped] counts the
    /// older incomplete frames given up.</returns>
    public bool Push(VideoPacket packet, out byte[]? frame, out int dropped)
    {
        frame = null;
        dropped = 0;
        // The signed difference keeps the order right across the 32-bit wrap.
        if (_any && (int)(packet.FrameId - _completed) <= 0) return false;
        if (!_frames.TryGetValue(packet.FrameId, out var parts) || parts.Length != packet.Count)
            _frames[packet.FrameId] = parts = new byte[packet.Count][];
        parts[packet.Index] = packet.Data;
        if (parts.Any(part => part is null)) return false;

        frame = new byte[parts.Sum(part => part!.Length)];
        var at = 0;
        foreach (var part in parts)
        {
            part!.CopyTo(frame, at);
            at += part.Length;
        }
        _completed = packet.FrameId;
        _any = true;
        foreach (var id in _frames.Keys.Where(id => (int)(id - packet.FrameId) <= 0).ToList())
        {
            _frames.Remove(id);
            if (id != packet.FrameId) dropped++;
        }
        return true;
    }
}
