/*
 * Decides for each captured frame whether to transmit it. A frame whose content differs from the
 * last one goes out at once. An unchanged frame is resent once at each delay in Repeats after the
 * change, after Force, or once Idle has passed since the last send.
 */
using System;

namespace SynoVo.Media;

public sealed class FrameScheduler
{
    public static readonly TimeSpan[] Repeats = [TimeSpan.FromMilliseconds(300), TimeSpan.FromSeconds(1)];
    public static readonly TimeSpan Idle = TimeSpan.FromSeconds(3);
    private byte[]? _last;
    private DateTimeOffset _changedAt, _lastSent = DateTimeOffset.MinValue;
    private int _repeat = Repeats.Length;
    private bool _force = true;
    public void Force() => _force = true;
    public bool ShouldSend(byte[] pixels, DateTimeOffset now)
    {
        if (_last is null || !pixels.AsSpan().SequenceEqual(_last))
        {
            _last = pixels;
            _changedAt = now;
            _repeat = 0;
            return Sent(now);
        }
        if (_force) return Sent(now);
        // Example: a frame changes at t=0, so unchanged calls at 0.3 s and 1 s each send once;
        // after that only the 3 s idle rule applies.
        if (_repeat < Repeats.Length && now - _changedAt >= Repeats[_repeat])
        {
            _repeat++;
            return Sent(now);
        }
        return now - _lastSent >= Idle && Sent(now);
    }
    private bool Sent(DateTimeOffset now)
    {
        _force = false;
        _lastSent = now;
        return true;
    }
}
