/*
 * Bundles the event bus, a logger, a per-plugin data folder, configuration and host services into
 * a read-only context that is handed to a plugin at initialisation.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

using MelnoLia.Agent.Abstractions;

namespace MelnoLia.Agent.Core.Plugins;

public sealed class PluginContext : IPluginContext
{
    public PluginContext(IEventBus eventBus, ILogger logger, string dataDirectory, IConfiguration configuration, IServiceProvider services)
    {
        this.EventBus = eventBus;
        this.Logger = logger;
        this.DataDirectory = dataDirectory;
        this.Configuration = configuration;
        this.Services = services;
        // An existing folder is left as it is; if creating it fails, the constructor throws and no
        // context is built.
        Directory.CreateDirectory(dataDirectory);
    }

    public IEventBus EventBus { get; }

    public ILogger Logger { get; }

    public string DataDirectory { get; }

    public IConfiguration Configuration { get; }

    public IServiceProvider Services { get; }
}
