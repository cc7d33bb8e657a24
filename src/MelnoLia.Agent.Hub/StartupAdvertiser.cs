using Microsoft.Extensions.Logging;

namespace MelnoLia.Agent.Hub;

/// <summary>
/// Runs the startup capability advertise until the hub stores the manifest: the delegate is
/// called again every retry interval while it throws, and the loop ends on the first success,
/// on cancellation of the given token, or on <see cref="Dispose"/>.
/// </summary>
public sealed class StartupAdvertiser : IDisposable
{
    private readonly Func<CancellationToken, Task> _advertise;
    private readonly TimeSpan _retryInterval;
    private readonly TimeProvider _time;
    private readonly ILogger _logger;
    private readonly CancellationTokenSource _cts;

    public StartupAdvertiser(
        Func<CancellationToken, Task> advertise,
        TimeSpan retryInterval,
        TimeProvider timeProvider,
        ILogger logger,
        CancellationToken ct)
    {
        _advertise = advertise;
        _retryInterval = retryInterval;
        _time = timeProvider;
        _logger = logger;
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
    }

    /// <summary>Starts the advertise loop in the background.</summary>
    public void Start()
    {
        var token = _cts.Token;
        _ = Task.Run(() => RunAsync(token));
    }

    private async Task RunAsync(CancellationToken ct)
    {
        for (var attempt = 1; !ct.IsCancellationRequested; attempt++)
        {
            try
            {
                await _advertise(ct).ConfigureAwait(false);
                if (attempt > 1)
                {
                    _logger.LogInformation("Startup advertise succeeded on attempt {Attempt}", attempt);
                }
                return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "Startup advertise attempt {Attempt} failed; retrying in {Delay}s",
                    attempt, _retryInterval.TotalSeconds);
            }

            try
            {
                await Task.Delay(_retryInterval, _time, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    public void Dispose()
    {
        try { _cts.Cancel(); }
        catch (ObjectDisposedException) { }
        _cts.Dispose();
    }
}
