/*
 * Wires the agent core into a service collection in three separate pieces: the core singletons and
 * hosted services, plugin type discovery from a directory, and the configured-services options.
 * AddDiscoveredPlugins supplies the IEnumerable<Type> that AgentPluginHost takes in its
 * constructor.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MelnoLia.Agent.Abstractions;
using MelnoLia.Agent.Core.Config;
using MelnoLia.Agent.Core.Plugins;
using MelnoLia.Agent.Core.Security;

namespace MelnoLia.Agent.Core.Hosting;

public static class AgentServiceCollectionExtensions
{
    public static IServiceCollection AddMelnoLiaAgentCore(this IServiceCollection services)
    {
        services.AddSingleton<IEventBus, EventBus>();
        services.AddSingleton<PluginRegistry>();
        services.AddSingleton<CredentialProtector>();
        services.AddSingleton<CredentialMigrationHelper>();
        services.AddSingleton<DynamicPluginManager>();
        // One restart scheduler shared by all paths.
        services.AddSingleton<IAgentRestartScheduler, AgentRestartScheduler>();
        // The generic host starts hosted services in the order they are added, so the plugins
        // passed to AgentPluginHost are initialised before DynamicPluginStartupLoader runs.
        services.AddHostedService<AgentPluginHost>();
        services.AddHostedService<DynamicPluginStartupLoader>();

        // Persist the Data Protection key ring on disk so keys survive restarts; the
        // directory is created at startup, not lazily.
        Directory.CreateDirectory(AgentPaths.KeyRingDirectory);
        services.AddDataProtection()
            .PersistKeysToFileSystem(new DirectoryInfo(AgentPaths.KeyRingDirectory))
            .SetApplicationName("MelnoLiaAgent");
        return services;
    }

    public static IServiceCollection AddDiscoveredPlugins(this IServiceCollection services, string pluginDirectory)
    {
        services.AddSingleton(sp =>
            new PluginLoader(sp.GetRequiredService<ILoggerFactory>().CreateLogger<PluginLoader>()));
        services.AddSingleton(sp =>
        {
            var loader = sp.GetRequiredService<PluginLoader>();
            // The cast registers the result under IEnumerable<Type>. Discovery runs only when this
            // singleton is first resolved, and that result is reused afterwards.
            return (IEnumerable<Type>)loader.DiscoverPluginTypes(pluginDirectory);
        });
        return services;
    }

    public static IServiceCollection AddConfiguredServices(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // The bind delegate runs when the options are first built and reads the section named by
        // ServicesConfigOptions.SectionName. A missing section leaves the defaults in place.
        services.Configure<ServicesConfigOptions>(options => configuration.GetSection(ServicesConfigOptions.SectionName).Bind(options));
        services.AddSingleton<IConfiguredServiceLoader, ConfiguredServiceLoader>();
        return services;
    }
}
