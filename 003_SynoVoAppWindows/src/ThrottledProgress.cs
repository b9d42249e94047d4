using System.Diagnostics;
using System.Windows.Threading;

namespace SynoVo.App.Windows;

/// <summary>
/// Publishes transfer progress without flooding the UI thread. At most one publication is in
/// flight and only the latest value is kept.
/// </summary>
public sealed class ThrottledProgress : IProgress<long>
{
    private readonly Dispatcher _dispatcher;
    private readonly Action<long> _show;
    private readonly long _interval;
    private long _latest;
    private long _shownAt;
    private int _posted;

    /// <summary>
    /// _shownAt starts at zero, so the first report is not held back by the interval.
    /// </summary>
    public ThrottledProgress(Dispatcher dispatcher, TimeSpan interval, Action<long> show)
    {
        _dispatcher = dispatcher;
        _show = show;
        // Converted once to Stopwatch ticks; e.g. 250 ms at a frequency of 10,000,000 is 2,500,000
        // ticks.
        _interval = (long)(interval.TotalSeconds * Stopwatch.Frequency);
    }

    public void Report(long value)
    {
        // Stored before any early return, so a skipped report is still the value the next
        // publication shows.
        Interlocked.Exchange(ref _latest, value);
        if (Stopwatch.GetTimestamp() - Interlocked.Read(ref _shownAt) < _interval)
        {
            return;
        }
        // Only the caller that flips the flag from 0 to 1 posts; the others return while a post is
        // pending.
        if (Interlocked.Exchange(ref _posted, 1) == 1)
        {
            return;
        }
        // Stamp and publish on the dispatcher, so _shownAt and the posted flag always move
        // together there.
        _dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            Interlocked.Exchange(ref _shownAt, Stopwatch.GetTimestamp());
            Volatile.Write(ref _posted, 0);
            _show(Interlocked.Read(ref _latest));
        });
    }
}
