using System.IO;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using MelnoLia.Agent.Core.HostDetection;

namespace MelnoLia.Agent.Hub;

/// <summary>DI registrations for the long-lived Hub services (BaseUrl from <c>Hub:ServerUrl</c>, mTLS cert on the PanelApi handler, host + capability detection, dispatcher, hosted client).</summary>
public static class HubServiceCollectionExtensions
{
    /// <summary>
    /// The configuration argument is captured by the factory lambdas below and read when each
    /// singleton is first resolved, not when this method runs.
    /// </summary>
    public static IServiceCollection AddMelnoLiaAgentHub(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        services.AddOptions<AgentHubOptions>().Bind(configuration.GetSection(AgentHubOptions.SectionName));

        // Host + workload detection.
        services.AddSingleton<HostServiceDetector>();
        services.AddSingleton(_ => new SystemVitalsSampler());
        // Resolve the named PanelApi client from the factory explicitly.
        services.AddSingleton(sp => new DynamicServiceDetector(
            sp.GetRequiredService<IHttpClientFactory>().CreateClient("PanelApi"),
            runner: null,
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<DynamicServiceDetector>>(),
            AgentVersionResolver.Resolve(configuration.GetValue<string>("Hub:AgentVersion"), typeof(AgentVersionResolver).Assembly)));

        services.AddSingleton<ServiceVersionCache>();
        services.AddSingleton<CapabilityManifestBuilder>();

        // Track in-flight dispatches independently of AgentHubClient's receive-loop lifetime, so a transient
        // transport drop doesn't abandon a running bundle and so a pre-self-update drain can see/await them.
        // IActiveJobCounter exposes the same registry to the agent's host-level self-update drain without
        // taking a project dependency on the Hub assembly here.
        services.AddSingleton<MelnoLia.Agent.Hub.Dispatch.JobRunRegistry>();
        // Forwarding to the registered JobRunRegistry keeps one shared instance. A separate
        // AddSingleton<IActiveJobCounter, JobRunRegistry> would build a second, empty registry
        // that the drain would see instead.
        services.AddSingleton<MelnoLia.Agent.Core.Hosting.IActiveJobCounter>(sp => sp.GetRequiredService<MelnoLia.Agent.Hub.Dispatch.JobRunRegistry>());

        services.AddSingleton<MelnoLia.Agent.Hub.Dispatch.JobDispatcher>();
        services.AddHostedService<ServiceVersionRefreshService>();

        // Client cert provider for the PanelApi handler, configured from Hub:CertPath / Hub:KeyPath.
        services.AddSingleton<AgentClientCertificateProvider>();

        services.AddHttpClient("PanelApi", (sp, client) =>
        {
            // A WebSocket-direct URL can carry a /hubs/ suffix from older installs; strip it so the base is the
            // panel host PanelApiClient appends its API paths to.
            var raw = sp.GetRequiredService<IOptions<AgentHubOptions>>().Value.ServerUrl?.TrimEnd('/') is { Length: > 0 } url ? url : "https://localhost";
            // Cuts at the first "/hubs/", so a ServerUrl ending in /hubs/agent keeps only the part
            // before /hubs/.
            var baseAddr = raw.Contains("/hubs/") ? raw[..raw.IndexOf("/hubs/")] : raw;
            client.BaseAddress = new Uri(baseAddr);
            // This 30 s per-request timeout applies to every consumer of the PanelApi client,
            // including the detector and the report client.
            client.Timeout = TimeSpan.FromSeconds(30);
        })
        .ConfigurePrimaryHttpMessageHandler(sp =>
        {
            var provider = sp.GetRequiredService<AgentClientCertificateProvider>();
            var hubOptions = sp.GetRequiredService<IOptions<AgentHubOptions>>();

            // Bootstrap-flow agents only have CertPath+KeyPath assigned AFTER the bootstrap exchange
            // completes — the cert files don't exist at host startup. Add the client cert only when
            // both paths are configured AND the files exist; otherwise the handler runs anonymous.
            var certUsable =
                !string.IsNullOrWhiteSpace(hubOptions.Value.CertPath) &&
                !string.IsNullOrWhiteSpace(hubOptions.Value.KeyPath) &&
                File.Exists(hubOptions.Value.CertPath!) &&
                File.Exists(hubOptions.Value.KeyPath!);

            if (!certUsable)
                return new SocketsHttpHandler();

            // Reached only when both paths are set and both files exist on disk.
            var cert = provider.GetClientCertificate();
            return new SocketsHttpHandler { SslOptions = { ClientCertificates = new X509Certificate2Collection { cert } } };
        });

        services.AddSingleton(sp => new PanelApiClient(
            sp.GetRequiredService<IHttpClientFactory>().CreateClient("PanelApi"),
            configuration.GetValue<Guid>("Hub:AgentId"),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<PanelApiClient>>()));

        services.AddSingleton(sp => new NetworkReportClient(
            sp.GetRequiredService<IHttpClientFactory>().CreateClient("PanelApi"),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<NetworkReportClient>>()));

        // Dispatches panel bundle-stream runs into the co-process Engine API; singleton + interface
        // registration so the client can resolve it.
        services.AddSingleton<IEngineRelayHandler, EngineRelayHandler>();

        // Hub client. Registered twice intentionally:
        //   - As a singleton so the dispatcher + capability builder can inject it.
        //   - As an IHostedService instance *bound to that same singleton* so StartAsync runs once
        //     during host startup instead of lazily on first dispatcher injection.
        services.AddSingleton<AgentHubClient>();
        services.AddHostedService(sp => sp.GetRequiredService<AgentHubClient>());

        return services;
    }
}
