using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MelnoLia.Agent.Abstractions;

/// <summary>
/// Contract every agent plugin must implement. Lifecycle: Initialize → handle requests → Shutdown.
/// </summary>
public interface IAgentPlugin
{
    /// <summary>
    /// Only Name, Version, Capabilities, JobHandlers and the two lifecycle methods must be
    /// implemented. The other collections default to empty, which means no quotas, no
    /// classification claims and no relay targets, and the plugin loads on every platform. Each
    /// claim's bindings must use ids from Capabilities, or ClassificationClaimValidator rejects the
    /// claim.
    /// </summary>
    string Name { get; }
    string Version { get; }

    /// <summary>
    /// Capabilities this plugin offers.
    /// </summary>
    IReadOnlyCollection<ICapability> Capabilities { get; }

    /// <summary>
    /// Job handlers the plugin exposes.
    /// </summary>
    IReadOnlyCollection<IJobHandler> JobHandlers { get; }

    /// <summary>
    /// Quota dimensions this plugin declares, as <see cref="IQuotaDimension"/> declarations.
    /// </summary>
    IReadOnlyCollection<IQuotaDimension> Quotas => [];

    /// <summary>
    /// Classification capability claims. Plugins that classify paths declare the shared
    /// classification ids they implement and which of their capabilities handle each one.
    /// </summary>
    IReadOnlyCollection<IClassificationClaim> Classifications => [];

    /// <summary>
    /// OS platforms this plugin can load on. Empty means all platforms.
    /// </summary>
    IReadOnlyCollection<OSPlatform> SupportedPlatforms => [];

    /// <summary>
    /// Targets this plugin can relay to through the engine.
    /// </summary>
    IReadOnlyCollection<IEngineRelayTarget> RelayTargets => [];

    Task InitializeAsync(IPluginContext context, CancellationToken cancellationToken);
    Task ShutdownAsync(CancellationToken cancellationToken);
}
