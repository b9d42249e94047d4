namespace SynoVo.Net;

/// <summary>
/// The passage of time as AcceptGate sees it, so a test can end a wait without waiting.
/// </summary>
public interface IClock
{
    Task Delay(TimeSpan delay, CancellationToken cancellationToken);
}

public sealed class SystemClock : IClock
{
    public Task Delay(TimeSpan delay, CancellationToken cancellationToken)
        => Task.Delay(delay, cancellationToken);
}
