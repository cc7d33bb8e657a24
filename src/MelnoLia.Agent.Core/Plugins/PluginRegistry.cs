/*
 * Holds the loaded plugins keyed by name, ignoring case, and answers lookups across all of them.
 * Each lookup scans the plugins on every call. When two plugins expose the same capability or
 * relay name, which one is returned is not fixed.
 */
using System.Collections.Concurrent;
using MelnoLia.Agent.Abstractions;

namespace MelnoLia.Agent.Core.Plugins;

public sealed class PluginRegistry
{
    private readonly ConcurrentDictionary<string, IAgentPlugin> _plugins = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns a copied array, so callers can enumerate it while plugins are added or removed.
    /// </summary>
    public IReadOnlyCollection<IAgentPlugin> Plugins => _plugins.Values.ToArray();

    /// <summary>
    /// Returns false, and keeps the existing entry, when the name is already taken, ignoring case.
    /// </summary>
    public bool TryRegister(IAgentPlugin plugin) => _plugins.TryAdd(plugin.Name, plugin);

    public bool TryUnregister(string name) => _plugins.TryRemove(name, out _);

    public IAgentPlugin? GetByName(string name) => _plugins.TryGetValue(name, out var p) ? p : null;

    public IEnumerable<IJobHandler> GetAllJobHandlers() =>
        _plugins.Values.SelectMany(p => p.JobHandlers);

    public IJobHandler? FindHandler(string capabilityId) =>
        _plugins.Values.SelectMany(p => p.JobHandlers)
            .FirstOrDefault(h => string.Equals(h.CapabilityId, capabilityId, StringComparison.OrdinalIgnoreCase));

    public IEngineRelayTarget? FindRelayTarget(string name) =>
        _plugins.Values.SelectMany(p => p.RelayTargets)
            .FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

    public IEnumerable<ICapability> GetAllCapabilities() =>
        _plugins.Values.SelectMany(p => p.Capabilities);
}
