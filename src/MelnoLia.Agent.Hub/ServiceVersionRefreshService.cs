using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MelnoLia.Agent.Abstractions;
using MelnoLia.Agent.Core.Plugins;

namespace MelnoLia.Agent.Hub;

/// <summary>
/// Refreshes <see cref="ServiceVersionCache"/> at start and then every five minutes, and
/// publishes <see cref="CapabilitiesChangedMessage"/> when a version changed so the hub link
/// re-advertises the manifest with it.
/// </summary>
public sealed class ServiceVersionRefreshService : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);

    private readonly ServiceVersionCache _cache;
    private readonly IEventBus _eventBus;
    private readonly ILogger<ServiceVersionRefreshService> _logger;

    public ServiceVersionRefreshService(
        ServiceVersionCache cache,
        IEventBus eventBus,
        ILogger<ServiceVersionRefreshService> logger)
    {
        _cache = cache;
        _eventBus = eventBus;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The timer merges ticks missed during a slow refresh into one, so refreshes never pile
        // up.
        using var timer = new PeriodicTimer(Interval);
        try
        {
            // do-while so the first refresh runs at start, not after the first five-minute wait.
            do
            {
                try
                {
                    if (await _cache.RefreshAsync(stoppingToken).ConfigureAwait(false))
                    {
                        // Published only when RefreshAsync reports a change, so an unchanged
                        // refresh sends nothing.
                        _eventBus.Publish(new CapabilitiesChangedMessage("service versions changed"));
                    }
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    // Shutdown during a refresh ends the loop at once.
                    return;
                }
                catch (Exception ex)
                {
                    // Any other failure is only logged; the next tick tries again.
                    _logger.LogWarning(ex, "[service-version] refresh failed");
                }
            }
            while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
        }
        catch (OperationCanceledException) { /* stopping */ }
    }
}
