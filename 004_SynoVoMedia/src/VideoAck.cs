using System.Buffers.Binary;

namespace SynoVo.Media;

/// <summary>A viewer's receipt for the frames it has handled: the newest frame id, a
/// 64-bit bitmap of the frames immediately before it, and the last id its decoder has
/// applied.
///
/// Three jobs in one fixed-size record. The 64 bits say exactly which frames arrived, so
/// the host forgets those and re-sends in full only the few missing. The decode counter is
/// what keeps later frames differential: the host never advances a frame further ahead than
/// this, which <c>MaxFramesUnapplied</c> enforces. Stale acks lose harder: an older value can
/// never fill in a bit of the mask, and the decode counter only moves forward.</summary>
public readonly record struct VideoAck(uint Applied, uint Highest, ulong Mask)
{
    /// <summary>
    /// The positional parameters feed these fields directly, so the properties below can be
    /// redeclared with explicit backing fields and still take their values from the primary
    /// constructor.
    /// </summary>
    private readonly uint _applied = Applied, _highest = Highest;
    private readonly ulong _mask = Mask;
    public const int Size = 16;

    /// <summary>The newest frame applied to the viewer's surface, whatever the outcome.</summary>
    public uint Applied { get => _applied; init => _applied = value; }

    /// <summary>The newest frame id received.</summary>
    public uint Highest { get => _highest; init => _highest = value; }

    /// <summary>Bit <c>k</c> set means frame <c>Highest - 1 - k</c> arrived.</summary>
    public ulong Mask { get => _mask; init => _mask = value; }

    public byte[] Encode()
    {
        // The wire layout is Applied in bytes 0-3, Highest in 4-7 and Mask in 8-15, all
        // little-endian, for a fixed total of Size bytes.
        var bytes = new byte[Size];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, Applied);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(4), Highest);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(8), Mask);
        return bytes;
    }

    public static bool TryDecode(ReadOnlySpan<byte> data, out VideoAck ack)
    {
        ack = default;
        // Shorter input is rejected. Longer input is accepted and its bytes past Size are ignored.
        if (data.Length < Size) return false;
        ack = new VideoAck(BinaryPrimitives.ReadUInt32LittleEndian(data),
                           BinaryPrimitives.ReadUInt32LittleEndian(data[4..]),
                           BinaryPrimitives.ReadUInt64LittleEndian(data[8..]));
        return true;
    }

    /// <summary>True when <paramref name="frameId"/> is at or behind what this ack speaks for.</summary>
    public bool Covers(uint frameId) => (int)(Highest - frameId) >= 0;

    /// <summary>True when <paramref name="frameId"/> is covered and arrived (counting itself).</summary>
    public bool Received(uint frameId)
    {
        var distance = (int)(Highest - frameId);
        // Distance 0 is Highest itself. Distance d from 1 to 64 reads bit d-1. Anything further
        // back, or ahead of Highest, counts as not received. For example, with Highest 10 and Mask
        // 0b101, frames 9 and 7 arrived.
        return distance == 0 || distance is > 0 and <= 64 && (Mask >> (distance - 1) & 1) == 1;
    }
}

/// <summary>The viewer's running record of which frames have arrived: the newest id plus the
/// bitmap of the frames just before it. Every outgoing ack is built from this, so the two
/// always agree -- it is the viewer-side end of <see cref="VideoAck"/>.</summary>
public sealed class VideoReceiveLog
{
    private bool _any;

    public uint Highest { get; private set; }
    public ulong Mask { get; private set; }

    /// <summary>Records a frame. Ids behind <see cref="Highest"/> only set their bit if the
    /// window still covers them; ids further back are simply out of mask and treated as
    /// unknown, which errs toward re-sending rather than toward a wrong repair.</summary>
    public void Received(uint frameId)
    {
        // The first frame seen starts the log. No earlier frame is known, so the mask starts
        // empty.
        if (!_any)
        {
            _any = true;
            Highest = frameId;
            Mask = 0;
            return;
        }
        // The signed difference keeps ordering correct across the 32-bit wrap. For example, frame
        // 1 after 0xFFFFFFFF gives a delta of 2.
        var delta = (int)(frameId - Highest);
        if (delta > 0)
        {
            // The first arm must come first so that only a jump of exactly 64 keeps the old
            // Highest, at bit 63. Past 64 the whole history falls out of the mask. For a delta of
            // 3, the bits shift by 3 and the old Highest lands on bit 2.
            Mask = delta switch { >= 64 and var d when d > 64 => 0, >= 64 => 1UL << 63,
                                  _ => Mask << delta | (1UL << (delta - 1)) };
            Highest = frameId;
        }
        else if (delta < 0 && delta >= -64) Mask |= 1UL << (-delta - 1);
    }
}

/// <summary>Everything the host can legally put on the wire, as one number.
///
/// Three windows feed it: frames in transit against the viewer's receive buffer, frames
/// above the viewer's confirmed decode against the decoder, and bytes in flight against what
/// the network is actually carrying. The last is the congestion window kept by the host: it
/// grows while data is being delivered and the window was what limited sending, is cut when
/// a frame turns out lost or a sample shows the path queueing, and is otherwise untouched.
/// Quality is never the lever -- a frame stops going out, and what arrives next is
/// same-display content, which supersedes it.</summary>
public sealed class VideoFlowControl
{
    public const int MaxFramesInTransit = 4;
    public const int MaxFramesUnapplied = 8;
    public const long InitialWindow = 512 * 1024;
    public const long MinWindow = 64 * 1024;
    public const long MaxWindow = 16L * 1024 * 1024;

    private readonly object _gate = new();
    /// <summary>
    /// With the wrap-aware order, enumeration runs oldest first, which lets the ack scan stop at
    /// the first uncovered id.
    /// </summary>
    private readonly SortedDictionary<uint, SentFrame> _unconfirmed = new(new WrapComparer());
    private readonly List<uint> _confirmed = new(), _lost = new();

    private long _window = InitialWindow;
    private long _inTransit;
    private TimeSpan? _srtt;
    private TimeSpan _minRtt = TimeSpan.MaxValue;
    private DateTimeOffset _minRttAt, _reducedAt, _lastAckAt;
    private bool _limited;
    private uint _lastSent, _applied;
    private bool _anyAck;
    private double _rate;
    private long _rateBytes;
    private DateTimeOffset _rateFrom;

    /// <summary>How far the standing queue may grow before this is read as congestion rather
    /// than the path's natural level.</summary>
    private static readonly TimeSpan QueueDelayLimit = TimeSpan.FromMilliseconds(100);

    /// <summary>Longest stretch this still vouches for the path's empty delay. Past it, the
    /// next sample replaces the minimum, so a minimum from an earlier path does not make
    /// every later queue read as congestion forever.</summary>
    private static readonly TimeSpan MinRttWindow = TimeSpan.FromSeconds(10);

    /// <summary>How long the viewer may go without answering before its last reported apply
    /// counter no longer holds frames back.</summary>
    private static readonly TimeSpan AckSilence = TimeSpan.FromSeconds(1);

    /// <summary>Floor under the loss timeout.</summary>
    private static readonly TimeSpan MinLossTimeout = TimeSpan.FromMilliseconds(400);

    /// <summary>Floor under the delivery rate used to size a frame's transfer allowance, so an
    /// unmeasured rate does not make that allowance unbounded.</summary>
    private const double MinRate = 256 * 1024;

    public long Window { get { lock (_gate) return _window; } }
    public long BytesInTransit { get { lock (_gate) return _inTransit; } }
    public int FramesInTransit { get { lock (_gate) return _unconfirmed.Count; } }
    public TimeSpan? RoundTrip { get { lock (_gate) return _srtt; } }
    public double DeliveryRate { get { lock (_gate) return _rate; } }

    /// <summary>True once any ack has arrived.</summary>
    public bool AckSeen { get { lock (_gate) return _anyAck; } }

    public void OnSent(uint frameId, int bytes, DateTimeOffset now)
    {
        lock (_gate)
        {
            _unconfirmed[frameId] = new SentFrame(bytes, now);
            _inTransit += bytes;
            _lastSent = frameId;
        }
    }

    /// <summary>Whether one more frame may leave now.
    ///
    /// With none in flight, the congestion window itself never holds a frame back: holding
    /// the very first one on a bandwidth reading would mean nothing on screen until a peer
    /// answers.</summary>
    public bool CanSend(DateTimeOffset now)
    {
        lock (_gate)
        {
            // A frame fits only if both the frame count and the byte count are under their limits.
            // An empty pipeline always admits one frame.
            var fits = _unconfirmed.Count == 0
                || (_unconfirmed.Count < MaxFramesInTransit && _inTransit < _window);
            // And nothing may run more than a few frames ahead of what the viewer has drawn.
            // That rule reads the viewer's apply counter -- which arrives only with acks, and
            // while they stop it repeats the last one it ever read. Enforced during a pause,
            // it would be not a slow path but an infinite queue, and the result a picture
            // frozen on one moment. So it holds only while acks keep coming.
            if (_anyAck && (int)(_lastSent - _applied) >= MaxFramesUnapplied
                && now - _lastAckAt < AckSilence)
            {
                fits = false;
            }
            // Recording that the byte window held sending back is what later allows the window to
            // grow; the frame cap and the apply rule do not count.
            if (_unconfirmed.Count > 0 && _inTransit >= _window) _limited = true;
            return fits;
        }
    }

    public void OnAck(VideoAck ack, DateTimeOffset now)
    {
        lock (_gate)
        {
            _anyAck = true;
            _lastAckAt = now;
            // The apply counter only moves forward, with wrap-aware comparison, so a reordered
            // older ack cannot pull it back.
            if ((int)(ack.Applied - _applied) > 0) _applied = ack.Applied;

            var delivered = 0L;
            TimeSpan? sample = null;
            var lostSeen = false;
            List<uint>? covered = null;

            foreach (var (id, frame) in _unconfirmed)
            {
                // Ids come in ascending order, so once one is ahead of the ack, every later one is
                // too.
                if (!ack.Covers(id)) break;
                (covered ??= new()).Add(id);
                _inTransit -= frame.Bytes;
                if (ack.Received(id))
                {
                    _confirmed.Add(id);
                    delivered += frame.Bytes;
                    // Only the frame whose arrival produced this ack gives a round-trip sample.
                    // Older frames waited in the queue for it.
                    if (id == ack.Highest) sample = now - frame.At;
                }
                else
                {
                    _lost.Add(id);
                    lostSeen = true;
                }
            }
            // Removal happens after the loop because a SortedDictionary cannot be modified while
            // it is being enumerated.
            if (covered is not null)
                foreach (var id in covered) _unconfirmed.Remove(id);

            UpdateRate(delivered, now);
            if (sample is { } rtt) OnRtt(rtt, delivered, now);
            // A mask that skips frame N while covering ones after it is direct evidence N is
            // gone -- no timer needed.
            if (lostSeen) Reduce(0.7, now);
            // The ack opens room, so the limited flag starts over until CanSend refuses again.
            _limited = false;
        }
    }

    /// <summary>Hands over what was confirmed and what has since gone unanswered too long --
    /// the caller repairs the latter. Loss is also charged against the congestion window:
    /// missing an acknowledgement is how a congested link says so.</summary>
    public void Collect(DateTimeOffset now, List<uint> confirmed, List<uint> lost)
    {
        lock (_gate)
        {
            List<uint>? overdue = null;
            var timeout = LossTimeout();
            // Each frame also gets the time it needs to cross at the measured delivery rate,
            // so a large frame is not called lost merely for being large.
            var rate = Math.Max(_rate, MinRate);
            foreach (var (id, frame) in _unconfirmed)
            {
                // For example, a 1 MiB frame at the 256 KiB/s floor gets 4 extra seconds beyond
                // the timeout.
                var overdueBy = timeout + TimeSpan.FromSeconds(frame.Bytes / rate);
                if (now - frame.At > overdueBy) (overdue ??= new()).Add(id);
            }
            if (overdue is not null)
            {
                foreach (var id in overdue)
                {
                    _inTransit -= _unconfirmed[id].Bytes;
                    _unconfirmed.Remove(id);
                    _lost.Add(id);
                }
                Reduce(0.7, now);
            }
            // Both lists are handed over and then cleared, so each id reaches the caller exactly
            // once.
            confirmed.AddRange(_confirmed);
            lost.AddRange(_lost);
            _confirmed.Clear();
            _lost.Clear();
        }
    }

    /// <summary>How long a frame may be out unanswered before it counts as lost: two
    /// round-trips plus a margin for jitter, one second before any round-trip is known, and
    /// never less than <see cref="MinLossTimeout"/>.</summary>
    private TimeSpan LossTimeout()
    {
        // For example, an srtt of 50 ms gives 250 ms, which the floor then raises to 400 ms.
        var timeout = _srtt is { } rtt ? rtt * 2 + TimeSpan.FromMilliseconds(150)
                                       : TimeSpan.FromSeconds(1);
        return timeout < MinLossTimeout ? MinLossTimeout : timeout;
    }

    private void OnRtt(TimeSpan sample, long delivered, DateTimeOffset now)
    {
        if (sample < TimeSpan.Zero) sample = TimeSpan.Zero; // a skewed host clock

        // This is a moving average that weights each new sample by 1/8. For example, 80 ms
        // followed by a sample of 160 ms gives 90 ms.
        _srtt = _srtt is { } prev ? prev * 0.875 + sample * 0.125 : sample;
        // The age of the estimate, not only a lower value, renews it. Without that, a
        // minimum from an earlier path would stand forever.
        if (sample < _minRtt || now - _minRttAt > MinRttWindow) { _minRtt = sample; _minRttAt = now; }

        // Delay growing past the path's floor is the controller's earliest warning that a
        // queue is forming.
        if (sample > _minRtt + QueueDelayLimit)
        {
            Reduce(0.8, now);
            return;
        }
        // Grow only while the window was actually in use: an idle one must not be inflated,
        // or the first contact afterwards fires a standing flood into an unknown link.
        else if (_limited)
        {
            // Growth is at least 16 KiB per sample, so an ack with nothing newly delivered still
            // opens the window, capped at MaxWindow.
            _window = Math.Min(MaxWindow, _window + Math.Max(delivered, 16 * 1024));
        }
    }

    private void Reduce(double factor, DateTimeOffset now)
    {
        // At most one cut per round-trip: a burst of losses out of one squeeze is one event,
        // not ten, and shrinking on each would hold the window against a link that was never
        // truly full.
        var rtt = _srtt ?? TimeSpan.FromMilliseconds(100);
        if (now - _reducedAt < rtt) return;
        // For example, a 512 KiB window cut by 0.7 becomes 358.4 KiB. It never falls below
        // MinWindow.
        _window = Math.Max(MinWindow, (long)(_window * factor));
        _reducedAt = now;
    }

    private void UpdateRate(long delivered, DateTimeOffset now)
    {
        // A default timestamp means no measurement interval has started yet.
        if (_rateFrom == default) _rateFrom = now;
        _rateBytes += delivered;
        var elapsed = now - _rateFrom;
        // Intervals shorter than 250 ms are too noisy to count, so their bytes carry into the next
        // interval.
        if (elapsed < TimeSpan.FromMilliseconds(250)) return;
        // For example, 300 KiB over 0.5 s is 600 KiB/s, which is then blended at a weight of 0.3.
        var sample = _rateBytes / elapsed.TotalSeconds;
        _rate = _rate <= 0 ? sample : _rate * 0.7 + sample * 0.3;
        _rateBytes = 0;
        _rateFrom = now;
    }

    private sealed record SentFrame(int Bytes, DateTimeOffset At);

    /// <summary>Orders frame ids across the 32-bit wrap, so the one awaiting confirmation is
    /// always the oldest even once the counter has turned over.</summary>
    private sealed class WrapComparer : IComparer<uint>
    {
        /// <summary>
        /// The signed difference orders ids within half the 32-bit range. For example, 0xFFFFFFFF
        /// sorts before 0.
        /// </summary>
        public int Compare(uint x, uint y) => ((int)(x - y)).CompareTo(0);
    }
}

/// <summary>Turns the flow-control window's verdict back into settings.
///
/// The window reacts within an ack or two; quality reacts within seconds. Running both off
/// the same signal makes them fight. So this only ever lowers quality: it notes whether the
/// window was what limited sending, and while that holds, steps the quality requested of the
/// capture down one step at a time, to at most <see cref="MaxDrop"/>.</summary>
public sealed class QualityGovernor
{
    public const int Step = 10;
    public const int MaxDrop = 35;

    /// <summary>How often the verdict is refreshed. Short enough to back off a genuinely
    /// starved link promptly; long enough that one transient stall is not read as one.</summary>
    private static readonly TimeSpan Period = TimeSpan.FromSeconds(1);

    private DateTimeOffset _periodStart;
    private int _samples, _limited, _calmPeriods;

    /// <summary>The adjustment to the requested quality, clamped to <c>[-MaxDrop, 0]</c>:
    /// never a boost.</summary>
    public int Offset { get; private set; }

    public void Sample(bool limited, DateTimeOffset now)
    {
        if (_periodStart == default) _periodStart = now;
        _samples++;
        if (limited) _limited++;
        if (now - _periodStart < Period) return; // the rest waits for the next one

        // For example, 6 limited samples out of 10 gives 0.6, which counts as a squeezed period.
        var squeezed = (double)_limited / Math.Max(1, _samples);
        if (squeezed > 0.5)
        {
            // Successive squeezed periods give offsets of -10, -20, -30 and then -35, where
            // MaxDrop stops them.
            Offset = Math.Max(-MaxDrop, Offset - Step);
            _calmPeriods = 0;
        }
        else if (squeezed < 0.1 && ++_calmPeriods >= 3)
        {
            // Recovery is deliberately slow -- half a step, and only after a run of clean
            // periods -- so the two loops do not chase each other.
            Offset = Math.Min(0, Offset + Step / 2);
            _calmPeriods = 0;
        }

        // Counters reset every period, so each verdict reflects only the last second.
        _periodStart = now;
        _samples = _limited = 0;
    }
}
