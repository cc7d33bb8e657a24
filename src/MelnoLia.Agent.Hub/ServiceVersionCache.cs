using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using MelnoLia.Agent.Abstractions;
using MelnoLia.Agent.Core.Plugins;

namespace MelnoLia.Agent.Hub;

/// <summary>
/// Caches the most recent ServiceVersionReport per plugin. A plugin opts in by
/// implementing IServiceVersionProvider on top of IAgentPlugin; plugins that
/// don't opt in are skipped. A per-plugin timeout keeps a stuck provider from
/// blocking the refresh.
/// </summary>
public sealed class ServiceVersionCache
{
    private static readonly TimeSpan PerProviderTimeout = TimeSpan.FromSeconds(10);

    private readonly PluginRegistry _registry;
    private readonly ILogger<ServiceVersionCache> _logger;
    /// <summary>
    /// Keys are case-insensitive, so "Nginx" and "nginx" share one entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, ServiceVersionReport?> _byPlugin;

    public ServiceVersionCache(PluginRegistry registry, ILogger<ServiceVersionCache> logger)
    {
        _registry = registry;
        _logger = logger;
        _byPlugin = new ConcurrentDictionary<string, ServiceVersionReport?>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Returns the cached version report for the plugin, or null when
    /// the plugin doesn't expose one or has never been polled successfully.</summary>
    public ServiceVersionReport? Get(string pluginName)
        => _byPlugin.TryGetValue(pluginName, out var report) ? report : null;

    /// <summary>
    /// Polls every IServiceVersionProvider plugin in the registry and updates
    /// the cache. Returns true when at least one entry changed.
    /// </summary>
    public async Task<bool> RefreshAsync(CancellationToken ct)
    {
        var changed = false;
        foreach (var plugin in _registry.Plugins)
        {
            // Plugins that are not providers never get an entry, so Get returns null for them.
            if (plugin is not IServiceVersionProvider provider) continue;

            // On failure or timeout the report stays null. That null is then stored, replacing any
            // earlier good report and counting as a change.
            ServiceVersionReport? report = null;
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Providers are polled one after another, each with its own 10-second budget. Five
                // stuck providers can hold a refresh for about 50 seconds.
                cts.CancelAfter(PerProviderTimeout);
                report = await provider.GetServiceVersionAsync(cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Outer cancel - propagate so the caller stops cleanly.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "[service-version] {Plugin} provider failed", plugin.Name);
            }

            // A plugin's first poll always counts as a change, even when the report is null.
            if (!_byPlugin.TryGetValue(plugin.Name, out var prev) || prev != report)
            {
                _byPlugin[plugin.Name] = report;
                changed = true;
            }
        }
        return changed;
    }
}
