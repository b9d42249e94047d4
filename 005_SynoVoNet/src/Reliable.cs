namespace SynoVo.Net;

/// <summary>
/// One unit on a transport. <paramref name="Sequence"/> orders a channel.
/// </summary>
public readonly record struct WireFrame(byte Channel, byte Flags, uint Sequence, byte[] Payload)
{
    public const byte FlagAck = 0x01;

    public bool IsAck => (Flags & FlagAck) != 0;

    /// <summary>
    /// Header is channel(1), flags(1), sequence(4, little-endian), length(4, little-endian), then
    /// the payload; an empty payload encodes to 10 bytes.
    /// </summary>
    public byte[] Encode()
    {
        var bytes = new byte[10 + Payload.Length];
        bytes[0] = Channel;
        bytes[1] = Flags;
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(2), Sequence);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(6), (uint)Payload.Length);
        Payload.CopyTo(bytes.AsSpan(10));
        return bytes;
    }

    public static bool TryDecode(ReadOnlySpan<byte> data, out WireFrame frame)
    {
        frame = default;
        if (data.Length < 10)
        {
            return false;
        }

        var length = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(data[6..]);
        // Caps a claimed length at 8 MiB, and the long cast keeps 10 + length from overflowing
        // before comparing with what arrived; extra trailing bytes are ignored.
        if (length > 8 * 1024 * 1024 || data.Length < 10 + (long)length)
        {
            return false;
        }

        frame = new WireFrame(
            data[0],
            data[1],
            System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(data[2..]),
            data.Slice(10, (int)length).ToArray());
        return true;
    }
}

public sealed class InFlight(WireFrame frame, DateTimeOffset sent)
{
    public WireFrame Frame { get; } = frame;
    public DateTimeOffset Sent { get; set; } = sent;
    public DateTimeOffset FirstSent { get; } = sent;
    public int Retries { get; set; }

    /// <summary>How many frames with a later sequence have been acknowledged
    /// while this one waited. An outstanding frame is treated as lost when
    /// enough later ones are seen delivered and it is not.</summary>
    public int LaterAcked { get; set; }
    public bool FastRetransmitted { get; set; }
}

/// <summary>
/// Sender half. A fixed ring holds what is in flight; its size is the window
/// rounded up to a power of two. With congestion control enabled the usable
/// part of the window follows the congestion window below.
/// </summary>
public sealed class ReliableSender
{
    public const int Window = 32;

    /// <summary>Frames acknowledged after a reordered one before it is re-sent.
    /// Three selective acknowledgements carried above a gap is the classic
    /// signal that the missing frame is lost rather than late.</summary>
    const int FastRetransmitAfter = 3;

    static readonly TimeSpan InitialTimeout = TimeSpan.FromMilliseconds(300);
    static readonly TimeSpan MinTimeout = TimeSpan.FromMilliseconds(150);
    static readonly TimeSpan MaxTimeout = TimeSpan.FromSeconds(2);
    static readonly TimeSpan MaxBackoff = TimeSpan.FromSeconds(4);
    static readonly TimeSpan MinVariance = TimeSpan.FromMilliseconds(50);
    static readonly TimeSpan QueueDelayLimit = TimeSpan.FromMilliseconds(100);
    static readonly TimeSpan MinRttWindow = TimeSpan.FromSeconds(10);

    /// <summary>The shortest wait before a frame is neither replayed nor
    /// declared lost while later frames are still arriving. A small fraction
    /// of the measured round trip on any real path. Within a datagram pair it
    /// is the floor rather than the choice.</summary>
    static readonly TimeSpan MinReorderWindow = TimeSpan.FromMilliseconds(4);

    /// <summary>
    /// Indexed by sequence AND _mask; the ring size is a power of two at least the window, so no
    /// two outstanding sequences share a slot.
    /// </summary>
    readonly InFlight?[] _slots;
    readonly uint _mask;
    readonly int _window;
    readonly bool _congestionControl;

    uint _next;
    uint _oldest;
    int _count;
    TimeSpan _minRtt = TimeSpan.MaxValue;

    TimeSpan? _smoothedRtt;
    TimeSpan _rttVariance;
    DateTimeOffset _minRttAt;
    TaskCompletionSource _space = NewSignal();
    bool _waiting;
    bool _closed;
    readonly object _gate = new();

    // Congestion state. A send window is not a congestion controller: it bounds
    // how much is in flight, not how fast frames are discharged. Without the
    // controller below a sender opens onto whatever link is present and
    // collapses under its own replays on anything slower, because once a queue
    // forms the measured round trip grows by its own depth and every frame
    // behind it reads as lost. Disabled, the window stays fixed.
    double _cwnd;
    double _ssthresh;
    int _epochAcked;
    int _epochLost;
    DateTimeOffset _delayReducedAt;

    public ReliableSender(int window = Window, bool congestionControl = false, int initialWindow = 4)
    {
        if (window < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(window));
        }

        // For example, a window of 20 gives 32 slots and a mask of 31.
        var slots = 1;
        while (slots < window)
        {
            slots <<= 1;
        }

        _slots = new InFlight?[slots];
        _mask = (uint)(slots - 1);
        _window = window;
        _congestionControl = congestionControl;
        // With congestion control on the usable window starts at initialWindow, clamped to
        // 1..window; off, it stays at the full window.
        _cwnd = congestionControl ? Math.Clamp(initialWindow, 1, window) : window;
        _ssthresh = window;
    }

    public int Capacity => _window;

    public int InFlightCount
    {
        get { lock (_gate) { return _count; } }
    }

    public double CongestionWindow
    {
        get { lock (_gate) { return _cwnd; } }
    }

    public TimeSpan? SmoothedRtt
    {
        get { lock (_gate) { return _smoothedRtt; } }
    }

    public TimeSpan RetransmitTimeout
    {
        get { lock (_gate) { return Timeout(); } }
    }

    public bool HasSpace
    {
        get { lock (_gate) { return HasSpaceLocked(); } }
    }

    public bool TryEnqueue(byte channel, byte[] payload, DateTimeOffset now, out WireFrame frame)
    {
        lock (_gate)
        {
            if (_closed || !HasSpaceLocked())
            {
                frame = default;
                return false;
            }
            frame = new WireFrame(channel, 0, _next, payload);
            _slots[_next & _mask] = new InFlight(frame, now);
            _next++;
            _count++;
            return true;
        }
    }

    public Task WaitForSpaceAsync(CancellationToken cancellationToken)
    {
        Task waiting;
        lock (_gate)
        {
            if (_closed)
            {
                // A closed sender answers waiters with a cancelled task instead of leaving them to
                // hang.
                return Task.FromCanceled(new CancellationToken(true));
            }
            if (HasSpaceLocked())
            {
                return Task.CompletedTask;
            }
            _waiting = true;
            waiting = _space.Task;
        }
        return waiting.WaitAsync(cancellationToken);
    }

    public void Close()
    {
        lock (_gate)
        {
            _closed = true;
            _space.TrySetCanceled();
        }
    }

    public void Ack(uint sequence)
    {
        _ = Ack(sequence, null);
    }

    /// <summary>Releases <paramref name="sequence"/> and returns the frames that
    /// a reordering schedule now considers lost. A sequence outside the frames
    /// currently in flight is answered with no change, so an acknowledgement
    /// for it must not move the window, and nothing is retained against an
    /// index the ring has already wrapped past.</summary>
    public IReadOnlyList<WireFrame> Ack(uint sequence, DateTimeOffset? now)
    {
        lock (_gate)
        {
            // Unsigned subtraction keeps this range check correct across sequence wraparound:
            // anything at or past _next, or before _oldest, gives a difference at least the
            // in-flight span.
            if (sequence - _oldest >= _next - _oldest)
            {
                return [];
            }
            var item = _slots[sequence & _mask];
            // A slot may already be empty from an earlier acknowledgement, so a duplicate ack
            // changes nothing.
            if (item is null || item.Frame.Sequence != sequence)
            {
                return [];
            }

            _slots[sequence & _mask] = null;
            _count--;
            if (now is { } acknowledged && item.Retries == 0)
            {
                // Karn's rule: only a frame that arrived on its first send gives a
                // round trip. A copy acknowledged late came from some send before.
                OnRttSample(acknowledged - item.FirstSent, acknowledged);
            }
            if (_congestionControl)
            {
                Grow();
                // An acknowledgement is the only event that proves the path is
                // delivering right now. Counting only losses would advance an
                // epoch only while frames are being lost, and on a clean link
                // the window would never be re-examined.
                _epochAcked++;
                EndEpochIfDue();
            }

            // Whatever was sent before this frame and has still not come back is
            // behind it.
            var reorder = ReorderWindow();
            List<WireFrame>? lost = null;
            // Every earlier frame still outstanding counts one more later acknowledgement towards
            // being declared lost by reordering.
            for (var index = _oldest; index != sequence; index++)
            {
                var behind = _slots[index & _mask];
                if (behind is null)
                {
                    continue;
                }
                behind.LaterAcked++;
                if (now is { } at && LostByReordering(behind, at, reorder))
                {
                    MarkFastRetransmit(behind, at);
                    (lost ??= []).Add(behind.Frame);
                }
            }
            // Advances past released slots only up to the first still-outstanding frame, so
            // _oldest always names the lowest unacknowledged sequence.
            while (_oldest != _next && _slots[_oldest & _mask] is null)
            {
                _oldest++;
            }
            // The wake belongs to the ack that opens the window, not to whichever
            // layer happened to enqueue before the task began waiting. Held here
            // so it leaves the gate with the ring already advanced.
            if (_waiting && HasSpaceLocked())
            {
                SignalSpace();
            }
            return lost ?? (IReadOnlyList<WireFrame>)[];
        }
    }

    // How long a frame may run overdue before it is replayed. Backoff lets a
    // genuinely starved path recover: without it a frame that is merely badly
    // delayed, because something else is saturating the link, is declared lost
    // again on every pass and only ever adds to the queue. The ceiling is
    // sixteen times the base, reached at the fourth replay.
    public IReadOnlyList<WireFrame> Due(DateTimeOffset now)
    {
        lock (_gate)
        {
            return DueLocked(now, Timeout());
        }
    }

    /// <summary>As <see cref="Due(DateTimeOffset)"/>, but with the base
    /// deadline taken from the caller's measured round trip instead of the
    /// sender's own timeout.</summary>
    public IReadOnlyList<WireFrame> Due(DateTimeOffset now, TimeSpan roundTrip)
    {
        lock (_gate)
        {
            return DueLocked(now, roundTrip);
        }
    }

    List<WireFrame> DueLocked(DateTimeOffset now, TimeSpan timeout)
    {
        var overdue = new List<WireFrame>();
        var reorder = ReorderWindow();
        for (var index = _oldest; index != _next; index++)
        {
            var item = _slots[index & _mask];
            if (item is null)
            {
                continue;
            }
            if (LostByReordering(item, now, reorder))
            {
                // The cheap signal, ahead of the slow one. Later frames are
                // arriving and this one is not among them, so the timer adds
                // only the wait for proof that was already in hand.
                MarkFastRetransmit(item, now);
                overdue.Add(item.Frame);
                continue;
            }
            // Doubles the deadline per retry up to 16x, then caps at 4 s; with a 300 ms base,
            // retries 0..4 wait 300, 600, 1200, 2400 and 4000 ms.
            var deadline = timeout * (1 << Math.Min(item.Retries, 4));
            if (deadline > MaxBackoff)
            {
                deadline = MaxBackoff;
            }
            if (now - item.Sent < deadline)
            {
                continue;
            }
            overdue.Add(item.Frame);
            // Restarts the clock from this replay so the next deadline is measured from the
            // resend.
            item.Sent = now;
            item.Retries++;
            OnLoss();
        }
        return overdue;
    }

    // Wide enough that a frame clear of a datagram pair is reordered by its own
    // flight rather than by timer granularity, and narrow enough that a real
    // loss is noticed in a fraction of a round trip.
    TimeSpan ReorderWindow()
    {
        // One eighth of the smoothed round trip, 37.5 ms before any sample, never below 4 ms.
        var window = (_smoothedRtt ?? InitialTimeout) / 8;
        return window > MinReorderWindow ? window : MinReorderWindow;
    }

    /// <summary>
    /// Fires at most once per frame; after that only the backoff timer can replay it.
    /// </summary>
    static bool LostByReordering(InFlight item, DateTimeOffset now, TimeSpan reorder) =>
        !item.FastRetransmitted && item.LaterAcked >= FastRetransmitAfter && now - item.Sent >= reorder;

    void MarkFastRetransmit(InFlight item, DateTimeOffset now)
    {
        item.FastRetransmitted = true;
        item.Retries++;
        item.Sent = now;
        OnLoss();
    }

    bool HasSpaceLocked() =>
        _next - _oldest < (uint)Math.Clamp((int)_cwnd, 1, _window);

    TimeSpan Timeout()
    {
        if (_smoothedRtt is not { } srtt)
        {
            return InitialTimeout;
        }
        // The variance of a steady connection falls towards zero, and a
        // deadline that close to the mean fires on ordinary scheduler and
        // frame-time jitter: the spurious loss then feeds straight back into
        // the congestion window. A floor on the variance term holds the
        // deadline a fixed distance above the mean instead.
        var spread = _rttVariance * 4;
        // For example, an srtt of 80 ms with variance 5 ms gives 80 + max(20, 50) = 130 ms, then
        // raised to the 150 ms floor.
        var computed = srtt + (spread > MinVariance ? spread : MinVariance);
        if (computed < MinTimeout)
        {
            return MinTimeout;
        }
        return computed > MaxTimeout ? MaxTimeout : computed;
    }

    void OnRttSample(TimeSpan sample, DateTimeOffset now)
    {
        if (sample < TimeSpan.Zero)
        {
            sample = TimeSpan.Zero;
        }
        if (_smoothedRtt is not { } previous)
        {
            // RFC 6298: the first sample seeds the mean, and half of it the
            // variance.
            _smoothedRtt = sample;
            _rttVariance = sample / 2;
        }
        else
        {
            // Variance is updated from the previous mean before the mean moves, with gains of 1/4
            // and 1/8.
            _rttVariance = _rttVariance * 0.75 + (sample - previous).Duration() * 0.25;
            _smoothedRtt = previous * 0.875 + sample * 0.125;
        }

        // The minimum expires after 10 s so a path whose base delay rises is not judged against a
        // stale low.
        if (sample < _minRtt || now - _minRttAt > MinRttWindow)
        {
            _minRtt = sample;
            _minRttAt = now;
        }
        if (_congestionControl && sample > _minRtt + QueueDelayLimit &&
            now - _delayReducedAt > (_smoothedRtt ?? sample))
        {
            // A queue is forming before any frame is dropped, which is when a
            // loss-only controller is too late. Take a modest step and no more
            // than one per round trip.
            Reduce(0.8);
            _delayReducedAt = now;
        }
    }

    /// <summary>
    /// End an observation epoch once it has seen as many outcomes as the
    /// window, and react to what it contained rather than to any single
    /// frame. Shared by the loss path and the acknowledgement path, because
    /// growth must be able to happen on a loss-free link: a congestion signal
    /// that only appears at the limit can never raise it.
    /// </summary>
    void EndEpochIfDue()
    {
        var outcomes = _epochAcked + _epochLost;
        // An epoch covers at least eight outcomes. The window backs off only
        // when more than one in ten of them were losses.
        if (outcomes < Math.Max(8, (int)_cwnd))
        {
            return;
        }
        if (_epochLost * 10 > outcomes)
        {
            Reduce(0.7);
        }
        _epochAcked = 0;
        _epochLost = 0;
    }

    void Grow()
    {
        // Slow start, then roughly one frame per round trip.
        _cwnd += _cwnd < _ssthresh ? 1 : 1 / _cwnd;
        if (_cwnd > _window)
        {
            _cwnd = _window;
        }
    }

    void OnLoss()
    {
        if (!_congestionControl)
        {
            return;
        }
        _epochLost++;
        EndEpochIfDue();
    }

    void Reduce(double factor)
    {
        // Never below 2, so repeated reductions leave room for acknowledgements to keep flowing.
        _ssthresh = Math.Max(2, _cwnd * factor);
        _cwnd = _ssthresh;
    }

    void SignalSpace()
    {
        var signal = _space;
        // The signal is replaced before completion so a waiter woken here cannot pick up the
        // already-finished task on its next wait.
        _space = NewSignal();
        _waiting = false;
        signal.TrySetResult();
    }

    static TaskCompletionSource NewSignal() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);
}

public readonly record struct ReliablePayload(byte Channel, byte[] Payload);

/// <summary>
/// Receiver half. Frames release in order; a gap holds the rest until the
/// missing one arrives.
/// </summary>
public sealed class ReliableReceiver
{
    readonly int _window;
    uint _expected;
    readonly Dictionary<uint, ReliablePayload> _held = [];

    public ReliableReceiver(int window = ReliableSender.Window)
    {
        _window = window;
    }

    public int Held => _held.Count;

    /// <summary>Account for a frame and report what can now be delivered, and
    /// the acknowledgement the caller must send back. A duplicate must be
    /// acknowledged as much as a delivery: acknowledging only what is released
    /// in order leaves a frame whose acknowledgement was lost starved of a new
    /// one, and the sender then retries it although it had already been
    /// received.</summary>
    public bool Push(WireFrame frame, out IReadOnlyList<ReliablePayload> delivered, out WireFrame ack)
    {
        ack = new WireFrame(frame.Channel, WireFrame.FlagAck, frame.Sequence, []);
        delivered = [];

        var ahead = frame.Sequence - _expected;
        // The signed cast treats up to 2^31 behind as already released, which holds across
        // wraparound.
        if ((int)ahead < 0)
        {
            // Already released. The acknowledgement does not know that, and an
            // unacknowledged frame is replayed until it is.
            return true;
        }
        if (ahead >= (uint)_window)
        {
            // Not acknowledged, deliberately: an ack stops the sender
            // retransmitting, and the frame must come again once the window
            // has moved.
            return false;
        }

        if (ahead != 0)
        {
            // A duplicate of a held frame overwrites it with the same content, and is acknowledged
            // again.
            _held[frame.Sequence] = new ReliablePayload(frame.Channel, frame.Payload);
            return true;
        }

        var released = new List<ReliablePayload> { new(frame.Channel, frame.Payload) };
        _expected++;
        // Drains every held frame that is now contiguous, so one arrival can release a whole run.
        while (_held.Remove(_expected, out var next))
        {
            released.Add(next);
            _expected++;
        }
        delivered = released;
        return true;
    }
}
