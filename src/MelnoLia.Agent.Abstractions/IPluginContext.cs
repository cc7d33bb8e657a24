/*
 * Services handed to a plugin: event bus, logger, data directory, configuration and a service
 * provider.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MelnoLia.Agent.Abstractions;

public interface IPluginContext
{
    IEventBus EventBus { get; }
    ILogger Logger { get; }
    string DataDirectory { get; }
    IConfiguration Configuration { get; }
    IServiceProvider Services { get; }
}
