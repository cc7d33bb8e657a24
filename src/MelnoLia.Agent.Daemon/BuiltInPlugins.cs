/*
 * Keeps the fixed list of plugin types built into the daemon, derives each one's configuration
 * name from its type name, and returns the subset that configuration leaves enabled, in list
 * order.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MelnoLia.Agent.Plugins.Host;
using MelnoLia.Agent.Plugins.ModuleLib;
using MelnoLia.Agent.Plugins.NpmNet;
using MelnoLia.Agent.Plugins.Ssh;
using MelnoLia.Agent.Plugins.Virt;

namespace MelnoLia.Agent.Daemon;

/// <summary>
/// Single source of truth for plugins compiled INTO this daemon.
/// </summary>
public static class BuiltInPlugins
{
    /// <summary>
    /// Order here is the order FilterEnabled returns its result in.
    /// </summary>
    public static readonly IReadOnlyList<Type> Types = new[]
    {
        typeof(SshAgentPlugin),
        typeof(HostAgentPlugin),
        typeof(ModuleLibAgentPlugin),
        typeof(VirtAgentPlugin),
        typeof(NpmNetAgentPlugin),
    };

    public static string NameFor(Type type)
    {
        var name = type.Name;
        if (name.EndsWith("AgentPlugin", StringComparison.Ordinal))
        {
            // For example, SshAgentPlugin becomes Ssh and then ssh; a type name without the suffix
            // is only lowercased.
            name = name[..^"AgentPlugin".Length];
        }
        return name.ToLowerInvariant();
    }

    /// <summary>
    /// Returns each compiled-in plugin type unless the operator explicitly opts
    /// out via <c>[plugins.&lt;name&gt;] enabled = false</c>.
    /// </summary>
    public static IReadOnlyList<Type> FilterEnabled(IConfiguration configuration, ILogger logger)
    {
        var accepted = new List<Type>(Types.Count);
        foreach (var type in Types)
        {
            var name = NameFor(type);
            // Reads plugins:ssh:enabled for the ssh plugin; a missing key or section counts as
            // enabled, so only an explicit false drops a type.
            var enabled = configuration.GetSection($"plugins:{name}").GetValue<bool>("enabled", true);
            if (enabled)
            {
                accepted.Add(type);
                continue;
            }
            logger.LogInformation("Plugin '{Name}' disabled via [plugins.{Section}] enabled = false; skipping.", name, name);
        }
        return accepted;
    }
}
