using System.Net;
using System.Security.Cryptography;
using SynoVo.Core;
using SynoVo.Net;

namespace SynoVo.Tests;

public sealed class NetRulesTests
{
    private static DateTimeOffset At(int ms) => DateTimeOffset.UnixEpoch.AddMilliseconds(ms);

    /// <summary>
    /// The payload byte equals the sequence, so delivery order can be read from it.
    /// </summary>
    private static WireFrame Frame(uint sequence) => new(1, 0, sequence, [(byte)sequence]);

    /// <summary>
    /// 25 bytes split at 10 give three fragments of 10, 10 and 5.
    /// </summary>
    private static readonly byte[] Counting = [.. Enumerable.Range(0, 25).Select(i => (byte)i)];

    [Fact]
    public void ReceiverHoldsFramesBehindAGapAndAcksDuplicatesButNotFramesBeyondTheWindow()
    {
        var receiver = new ReliableReceiver(window: 4);
        // Both frames are held behind missing 0, yet each is accepted and acked by its own
        // sequence.
        Assert.True(receiver.Push(Frame(2), out var delivered, out var ack) && receiver.Push(Frame(1), out delivered, out _));
        Assert.Equal((0, true, 2u), (delivered.Count, ack.IsAck, ack.Sequence));
        Assert.True(receiver.Push(Frame(0), out delivered, out _));
        Assert.Equal([0, 1, 2], delivered.Select(item => (int)item.Payload[0]));
        // A duplicate is acked again; 7 is four past the expected 3, outside a window of four.
        Assert.True(receiver.Push(Frame(0), out delivered, out ack));
        Assert.Equal((0, 0u), (delivered.Count, ack.Sequence));
        Assert.False(receiver.Push(Frame(7), out _, out _));
        Assert.Equal(0, receiver.Held);
    }

    // Enqueues until the sender refuses; gives how many it took.
    private static int Fill(ReliableSender sender)
    {
        var taken = 0;
        while (sender.TryEnqueue(1, [], At(0), out _)) taken++;
        return taken;
    }

    [Fact]
    public void UnansweredFrameIsResentAfterATimeoutThatDoublesUpToFourSeconds()
    {
        // With a window of one, only frame 0 goes out.
        var sender = new ReliableSender(window: 1);
        Fill(sender);
        var resent = Enumerable.Range(0, 200).Select(step => step * 50).Where(ms => sender.Due(At(ms)).Count > 0);
        // Gaps of 600, 1200 and 2400 ms double, then stop at 4000.
        Assert.Equal([300, 900, 2100, 4500, 8500], resent);
        // Once acked, the frame is never resent.
        sender.Ack(0);
        Assert.Empty(sender.Due(At(60_000)));
    }

    [Fact]
    public void ThreeLaterAcksResendTheMissingFrameOnce()
    {
        var sender = new ReliableSender();
        Fill(sender);
        Assert.Empty(sender.Ack(1, At(10)));
        Assert.Empty(sender.Ack(2, At(10)));
        // The third ack past missing 0 resends it, and a fourth does not resend it again.
        Assert.Equal([0u], sender.Ack(3, At(50)).Select(frame => frame.Sequence));
        Assert.Empty(sender.Ack(4, At(60)));
    }

    [Fact]
    public void FullWindowRefusesUntilTheOldestFrameIsAcked()
    {
        var sender = new ReliableSender(window: 2);
        Assert.Equal(2, Fill(sender));
        var space = sender.WaitForSpaceAsync(default);
        // A later frame, or a sequence never sent, leaves the oldest in the way.
        sender.Ack(1);
        sender.Ack(7);
        Assert.False(space.IsCompleted || sender.HasSpace);
        // Acking 0 releases both slots, since 1 was already acked, and completes the waiting task.
        sender.Ack(0);
        Assert.True(space.IsCompletedSuccessfully);
        Assert.Equal(2, Fill(sender));
    }

    [Fact]
    public void CongestionWindowGrowsPerAckAndShrinksWhenTheRoundTripSwells()
    {
        var sender = new ReliableSender(congestionControl: true, initialWindow: 4);
        Assert.Equal(4, Fill(sender));
        sender.Ack(0, At(10));
        Assert.Equal(2, Fill(sender)); // a window of five with three still out
        // 300 ms is over 100 ms above the 10 ms low: cut to 0.8 of 5, then the ack adds 1/4.
        sender.Ack(1, At(300));
        Assert.Equal(4.25, sender.CongestionWindow, 9);
    }

    /// <summary>
    /// The header is 10 bytes: a 5-byte payload makes 15, so 14 is cut short and 17 has two extra.
    /// </summary>
    [Theory]
    [InlineData(5, 17, true)] // trailing bytes are ignored
    [InlineData(5, 9, false)] // shorter than the header
    [InlineData(5, 14, false)] // payload cut short
    [InlineData(8 * 1024 * 1024 + 1, 8 * 1024 * 1024 + 11, false)] // over the 8 MiB cap
    public void WireFrameDecodesOnlyWhatArrivedWhole(int length, int size, bool decodes)
    {
        var bytes = new WireFrame(3, WireFrame.FlagAck, 7, new byte[length]).Encode();
        Array.Resize(ref bytes, size);
        Assert.Equal(decodes, WireFrame.TryDecode(bytes, out var frame));
        if (decodes) Assert.Equal((3, true, 7u, length), (frame.Channel, frame.IsAck, frame.Sequence, frame.Payload.Length));
    }

    [Fact]
    public void FragmentsJoinInAnyOrder()
    {
        // Pieces may come in any order; the message completes on the last one missing.
        var fragments = Datagrams.Fragment(9, Counting, maxPayload: 10);
        var pending = new Dictionary<uint, byte[][]>();
        byte[]? joined = null;
        foreach (var index in new[] { 2, 0, 1 })
        {
            Assert.Null(joined);
            Assert.True(Datagrams.TryAccept(fragments[index], pending, out joined));
        }
        Assert.Equal(Counting, joined);
        // A completed message is removed from the pending table.
        Assert.Empty(pending);
    }

    // 256 messages 0..255 wait for their second half when a new one starts.
    [Theory]
    [InlineData(256u, true)]
    [InlineData(uint.MaxValue, false)] // just behind 0: nothing is old enough
    public void FullTableEvictsOnlyMessagesMoreThan128Behind(uint id, bool accepted)
    {
        var pending = new Dictionary<uint, byte[][]>();
        // Each 2-byte message splits into two 1-byte fragments and only the first is sent, so all
        // 256 stay pending.
        for (uint old = 0; old < 256; old++) Datagrams.TryAccept(Datagrams.Fragment(old, new byte[2], 1)[0], pending, out _);
        Assert.Equal(accepted, Datagrams.TryAccept(Datagrams.Fragment(id, new byte[2], 1)[0], pending, out _));
        Assert.Equal(accepted, pending.ContainsKey(id));
        // From 256, ids 0..127 are more than 128 behind and evicted; 128 stays, leaving 129
        // entries.
        if (accepted) Assert.Equal((id - 128, 256 - (int)(id - 128) + 1), (pending.Keys.Min(), pending.Count));
        else Assert.Equal(256, pending.Count);
    }

    [Fact]
    public void BothSidesOfTheExchangeDeriveTheSameKey()
    {
        using var a = new EphemeralIdentity();
        using var b = new EphemeralIdentity();
        using var stranger = new EphemeralIdentity();
        using var cipher = new SessionCipher(a.Derive(b.Spki));
        var packet = cipher.Seal(new byte[100]);
        // The 28 extra bytes are nonce and tag, which is why 27 bytes are too short.
        Assert.Equal(128, packet.Length);
        Assert.Equal(new byte[100], SessionCrypto.Open(b.Derive(a.Spki), packet));
        Assert.Null(SessionCrypto.Open(a.Derive(stranger.Spki), packet));

        Assert.True(Fingerprints.Matches(a.Spki, a.Fingerprint));
        // Matches refuses the upper-cased form of a's own fingerprint.
        Assert.False(Fingerprints.Matches(a.Spki, b.Fingerprint) || Fingerprints.Matches(a.Spki, a.Fingerprint.ToUpperInvariant()));
    }

    [Theory]
    [InlineData(12, 128)] // one bit of the ciphertext flipped
    [InlineData(-1, 27)] // shorter than nonce and tag
    public void TamperedOrShortPacketOpensToNull(int flip, int keep)
    {
        var key = RandomNumberGenerator.GetBytes(32);
        using var cipher = new SessionCipher(key);
        // The instance and static Open must both refuse the packet.
        var packet = SessionCrypto.Seal(key, new byte[100])[..keep];
        if (flip >= 0) packet[flip] ^= 1;
        Assert.Null(cipher.Open(packet));
        Assert.Null(SessionCrypto.Open(key, packet));
    }

    [Fact]
    public void FileMessagesRoundTrip()
    {
        var id = Guid.NewGuid();
        FileTransferMessage[] messages =
            [new FileBegin(id, "zażółć/ł.txt", 1L << 40), new FileChunk(id, 3, [1, 2, 3]), new FileCommit(id), new FileCancel(id)];
        foreach (var message in messages)
        {
            var decoded = FileMessages.Decode(FileMessages.Encode(message));
            Assert.IsType(message.GetType(), decoded);
            Assert.Equivalent(message, decoded, strict: true);
        }
    }

    // Each case follows a 16-byte zero transfer id.
    [Theory]
    [InlineData("")] // no type byte
    [InlineData("09")] // unknown type
    [InlineData("01016105000000000000")] // FileBegin cut inside its size
    [InlineData("010161FFFFFFFFFFFFFFFF")] // FileBegin of size -1
    [InlineData("0200000000FFFFFFFF")] // FileChunk of length -1
    [InlineData("020000000002000000AA")] // FileChunk claiming two bytes, carrying one
    public void BrokenFileMessageIsAFormatException(string tail) =>
        Assert.Throws<FormatException>(() => FileMessages.Decode(Convert.FromHexString(new string('0', 32) + tail)));

    [Fact]
    public void LateUnreliableMoveIsDroppedWhileReliableSamplesAlwaysPass()
    {
        var order = new PointerOrder();
        (long Sequence, bool Reliable)[] samples = [(5, false), (4, false), (5, false), (3, true), (9, true), (8, false), (10, false)];
        // A move older than or equal to the newest is dropped; reliable samples always pass and
        // still advance it, so 8 after reliable 9 is dropped.
        Assert.Equal([true, false, false, true, true, false, true], samples.Select(item => order.Accept(item.Sequence, item.Reliable)));
    }

    [Theory]
    [InlineData(0, 1, 17)] // shorter than the header
    [InlineData(2, 2, 18)] // index equal to count
    public void VideoPacketWithShortHeaderOrIndexPastCountIsAFormatException(int index, int count, int keep)
    {
        // The header is 18 bytes, so 17 is short; an index must be below the count.
        var bytes = VideoWire.Encode(new VideoPacket(1, false, CodecPreference.Jpeg, 0, (ushort)index, (ushort)count, []));
        Assert.Throws<FormatException>(() => VideoWire.Decode(bytes.AsSpan(0, keep)));
    }

    [Fact]
    public void VideoPacketsJoinOutOfOrderAndANewerFrameDropsAnOlderIncompleteOne()
    {
        // The older frame uint.MaxValue is two 10-byte packets and stays incomplete.
        var older = VideoWire.Split(uint.MaxValue, false, CodecPreference.Jpeg, 0, new byte[20], 10);
        // The newer frame is 0, one past uint.MaxValue.
        var split = VideoWire.Split(0, true, CodecPreference.H264, 123456789, Counting, 10);
        var packets = split.Select(packet => VideoWire.Decode(VideoWire.Encode(packet))).ToList();
        Assert.Equivalent(split, packets, strict: true);

        var assembler = new VideoAssembler();
        // 25 bytes make three packets for frame 0, pushed out of order.
        foreach (var packet in new[] { older[0], packets[2], packets[0] }) Assert.False(assembler.Push(packet, out _, out _));
        Assert.True(assembler.Push(packets[1], out var frame, out var dropped));
        Assert.Equal(Counting, frame);
        // Completing frame 0 discards the one incomplete older frame.
        Assert.Equal(1, dropped);
        // A late packet of the discarded frame yields nothing.
        Assert.False(assembler.Push(older[1], out frame, out _));
        Assert.Null(frame);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("candidate:1 1 udp 1 127.0.0.1 9 typ")]
    [InlineData("cand:1 1 udp 1 127.0.0.1 9 typ host")]
    [InlineData("candidate:1 1 udp 1 127.0.0.1 9 type host")]
    [InlineData("candidate:1 1 udp high 127.0.0.1 9 typ host")]
    [InlineData("candidate:1 1 udp 1 localhost 9 typ host")]
    [InlineData("candidate:1 1 udp 1 127.0.0.1 0 typ host")]
    [InlineData("candidate:1 1 udp 1 127.0.0.1 65536 typ host")]
    public void MalformedCandidateIsRejected(string? text) => Assert.False(IceCandidate.TryParse(text, out _));

    [Fact]
    public void CandidatesParseBackFromTheirTextAndThePeerListSkipsJunkAndDuplicates()
    {
        var peers = new PeerList();
        var endPoint = new IPEndPoint(IPAddress.Loopback, 50000);
        // Junk and the repeated host line are skipped; the relay with the same endpoint is kept.
        foreach (var text in new[] { IceCandidate.Format("host", endPoint, 1), "junk", IceCandidate.Format("host", endPoint, 1),
                     IceCandidate.Format("relay", endPoint, int.MaxValue) })
            peers.Add(text);
        // Entries come back in arrival order, not by priority.
        Assert.Equal([new("host", endPoint, 1), new IceCandidate("relay", endPoint, int.MaxValue)], peers.Snapshot());
    }
}
