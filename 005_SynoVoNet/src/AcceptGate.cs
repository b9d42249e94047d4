namespace SynoVo.Net;

/// <summary>
/// Holds an incoming request until the operator calls Accept or Reject, or the wait runs out.
/// The first decision wins; later calls do nothing.
/// </summary>
public sealed class AcceptGate(IClock clock)
{
    private readonly TaskCompletionSource<bool> _decision
        = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public void Accept() => _decision.TrySetResult(true);

    public void Reject() => _decision.TrySetResult(false);

    /// <summary>
    /// True on Accept; false on Reject or when the timeout passes first. Cancelling the token
    /// throws OperationCanceledException.
    /// </summary>
    public async Task<bool> WaitAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var delay = clock.Delay(timeout, stop.Token);
        var first = await Task.WhenAny(_decision.Task, delay).ConfigureAwait(false);
        // The delay is stopped once the decision is in, so no timer outlives the wait.
        stop.Cancel();
        if (first == _decision.Task)
        {
            return await _decision.Task.ConfigureAwait(false);
        }

        cancellationToken.ThrowIfCancellationRequested();
        return false;
    }
}
