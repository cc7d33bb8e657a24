/*
 * Turns a list of plugin types into running plugins and tears them down when the host stops.
 * StartAsync handles each type in turn. It builds an instance through the service provider and
 * drops it if it is not an IAgentPlugin or if PluginPlatformGate rejects it. Otherwise it
 * registers the plugin in the shared PluginRegistry, gives it a PluginContext and awaits
 * InitializeAsync. StopAsync walks whatever the registry holds, so only plugins that reached
 * registration are shut down. A failure in one plugin is logged and does not stop the loop over
 * the others.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MelnoLia.Agent.Abstractions;
using MelnoLia.Agent.Core.Plugins;

namespace MelnoLia.Agent.Core.Hosting;

/// <summary>
/// Hosted service that initializes all registered <see cref="IAgentPlugin"/> instances and
/// shuts them down gracefully. This is the single entry point for the plugin lifecycle.
/// </summary>
public sealed class AgentPluginHost : IHostedService
{
    private readonly IServiceProvider _services;
    private readonly PluginRegistry _registry;
    private readonly IEventBus _eventBus;
    private readonly IConfiguration _configuration;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<AgentPluginHost> _logger;
    /// <summary>
    /// Snapshot of the injected sequence, taken once so the sequence is not enumerated again and
    /// Count is cheap.
    /// </summary>
    private readonly IReadOnlyList<Type> _pluginTypes;

    public AgentPluginHost(
        IServiceProvider services,
        PluginRegistry registry,
        IEventBus eventBus,
        IConfiguration configuration,
        ILoggerFactory loggerFactory,
        ILogger<AgentPluginHost> logger,
        IEnumerable<Type> pluginTypes)
    {
        _services = services;
        _registry = registry;
        _eventBus = eventBus;
        _configuration = configuration;
        _loggerFactory = loggerFactory;
        _logger = logger;
        _pluginTypes = pluginTypes.ToArray();
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Initialising {Count} plugin(s)", _pluginTypes.Count);
        foreach (var type in _pluginTypes)
        {
            try
            {
                // ActivatorUtilities fills constructor parameters from the container, so a plugin
                // type does not need its own registration.
                var instance = ActivatorUtilities.CreateInstance(_services, type);
                if (instance is not IAgentPlugin plugin)
                {
                    _logger.LogWarning("Plugin {Type} could not be activated as IAgentPlugin", type.FullName);
                    continue;
                }

                if (!PluginPlatformGate.IsSupported(plugin))
                {
                    _logger.LogInformation(
                        "Plugin {Name} withheld: does not support this platform ({Platforms} declared)",
                        plugin.Name, string.Join(",", plugin.SupportedPlatforms));
                    continue;
                }

                // The registry compares names case-insensitively, so "Foo" and "foo" collide and
                // the later type is skipped.
                if (!_registry.TryRegister(plugin))
                {
                    _logger.LogWarning("Duplicate plugin name {Name}; skipping", plugin.Name);
                    continue;
                }

                var dataDirectory = Path.Combine(AgentPaths.DataDirectory, "plugins", plugin.Name);
                var context = new PluginContext(
                    _eventBus,
                    _loggerFactory.CreateLogger("Plugin." + plugin.Name),
                    dataDirectory,
                    _configuration,
                    _services);

                // Registration happens before this call, so a plugin whose InitializeAsync throws
                // stays in the registry and StopAsync still shuts it down.
                await plugin.InitializeAsync(context, cancellationToken).ConfigureAwait(false);
                _logger.LogInformation("Plugin {Name} v{Version} initialised ({Capabilities} capability/ies)",
                    plugin.Name, plugin.Version, plugin.Capabilities.Count);
            }
            catch (Exception ex)
            {
                // A cancellation that surfaces as an exception is caught here too, and the loop
                // moves on to the next type.
                _logger.LogError(ex, "Plugin {Type} initialisation failed", type.FullName);
            }
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Reverse walks the registry's snapshot array backwards, but the dictionary behind it does
        // not promise insertion order.
        foreach (var plugin in _registry.Plugins.Reverse())
        {
            try
            {
                await plugin.ShutdownAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Plugin {Name} shutdown faulted", plugin.Name);
            }
        }
    }
}
