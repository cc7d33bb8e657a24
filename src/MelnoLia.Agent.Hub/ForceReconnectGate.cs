namespace MelnoLia.Agent.Hub;

/// <summary>
/// Single-flight gate around a forced reconnect: while one run holds the gate, further
/// attempts return false at once instead of queuing a second recycle.
/// </summary>
public sealed class ForceReconnectGate
{
    private int _busy;

    /// <summary>
    /// Runs <paramref name="run"/> unless another run holds the gate. True when it ran (even if it
    /// threw, in which case the exception reaches the caller); false when the gate was held.
    /// </summary>
    public async Task<bool> TryRunAsync(Func<Task> run)
    {
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
        {
            return false;
        }

        try
        {
            await run().ConfigureAwait(false);
            return true;
        }
        finally
        {
            Volatile.Write(ref _busy, 0);
        }
    }
}
