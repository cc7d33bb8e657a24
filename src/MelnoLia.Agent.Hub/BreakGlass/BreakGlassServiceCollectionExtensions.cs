using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MelnoLia.Agent.Core;

namespace MelnoLia.Agent.Hub.BreakGlass;

public static class BreakGlassServiceCollectionExtensions
{
    /// <summary>
    /// Wires the break-glass channel: options, the meshtasticd bridge client, and the
    /// hosted service. Inert unless BreakGlass:Enabled and a pinned key is loaded.
    /// </summary>
    public static IServiceCollection AddBreakGlassService(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        services.AddOptions<BreakGlassOptions>()
            .Bind(configuration.GetSection(BreakGlassOptions.SectionName));

        // This factory runs once when the service is resolved, so the pinned key is read at
        // startup only; a changed pin file needs a restart.
        services.AddHostedService(sp =>
        {
            var opts = sp.GetRequiredService<IOptions<BreakGlassOptions>>().Value;
            var hubOpts = sp.GetRequiredService<IOptions<AgentHubOptions>>().Value;
            var factory = sp.GetRequiredService<ILoggerFactory>();
            var hub = sp.GetRequiredService<AgentHubClient>();
            var lifetime = sp.GetRequiredService<IHostApplicationLifetime>();

            // A blank or whitespace path falls back to the data-directory default.
            var pinPath = string.IsNullOrWhiteSpace(opts.PinnedKeyPath)
                ? Path.Combine(AgentPaths.DataDirectory, "break-glass-pubkey.json")
                : opts.PinnedKeyPath;

            // Stays null on any load failure; the service then logs and stays inert instead of
            // running unauthenticated.
            byte[]? pinned = null;
            if (PinnedPanelKey.TryLoad(pinPath, out var key, out var why))
            {
                pinned = key;
            }
            else
            {
                factory.CreateLogger("breakglass").LogWarning(
                    "[breakglass] pinned key not loaded: {Reason}", why);
            }

            var bridge = new BreakGlassBridgeClient(
                opts.BridgeUrl, new HttpClient(), factory.CreateLogger<BreakGlassBridgeClient>());

            var diagnostics = new BreakGlassDiagnostics(
                hubConnected: () => hub.IsHubConnected,
                lastHubError: () => hub.LastHubError,
                hubConnectedAtUtc: () => hub.HubConnectedAtUtc,
                version: AgentHubClient.Version,
                logDirectory: AgentPaths.LogDirectory)
            {
                AgentId = hubOpts.AgentId,
            };

            // Replies are signed with the key at the hub KeyPath, the agent's own key, not the
            // pinned panel key.
            var signer = new ReplySigner(hubOpts.KeyPath);

            return new BreakGlassService(
                sp.GetRequiredService<IOptions<BreakGlassOptions>>(),
                bridge,
                diagnostics,
                pinned,
                hubOpts.AgentId,
                isHubConnected: () => hub.IsHubConnected,
                forceReconnectAsync: hub.ForceReconnectAsync,
                requestRestart: lifetime.StopApplication,   // `restart` = stop-and-let-the-service-manager-restart
                replySign: signer.SignBase64,
                clock: TimeProvider.System,
                logger: factory.CreateLogger<BreakGlassService>());
        });

        return services;
    }
}
