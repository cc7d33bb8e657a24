using Microsoft.Extensions.Logging;

namespace MelnoLia.Agent.Hub;

/// <summary>
/// Trailing-edge debounce for capability re-advertises: every <see cref="Trigger"/> restarts the
/// window, and the advertise delegate runs once the window passes with no further trigger. A
/// failed advertise is logged; the next trigger tries again.
/// </summary>
public sealed class CapabilityReadvertiser : IDisposable
{
    private readonly Func<CancellationToken, Task> _advertise;
    private readonly TimeSpan _debounce;
    private readonly ILogger _logger;
    private readonly CancellationToken _ct;
    private readonly ITimer _timer;
    private int _disposed;

    public CapabilityReadvertiser(
        Func<CancellationToken, Task> advertise,
        TimeSpan debounce,
        TimeProvider timeProvider,
        ILogger logger,
        CancellationToken ct)
    {
        _advertise = advertise;
        _debounce = debounce;
        _logger = logger;
        _ct = ct;
        _timer = timeProvider.CreateTimer(_ => _ = FireAsync(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    /// <summary>(Re)starts the debounce window. No-op once disposed or cancelled.</summary>
    public void Trigger()
    {
        if (Volatile.Read(ref _disposed) != 0 || _ct.IsCancellationRequested)
        {
            return;
        }

        try
        {
            _timer.Change(_debounce, Timeout.InfiniteTimeSpan);
        }
        catch (ObjectDisposedException) { /* disposed meanwhile */ }
    }

    private async Task FireAsync()
    {
        if (Volatile.Read(ref _disposed) != 0 || _ct.IsCancellationRequested)
        {
            return;
        }

        try
        {
            await _advertise(_ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_ct.IsCancellationRequested) { /* shutting down */ }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Debounced re-advertise failed");
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            _timer.Dispose();
        }
    }
}
