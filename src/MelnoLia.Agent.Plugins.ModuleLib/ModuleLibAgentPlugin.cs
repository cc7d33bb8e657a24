/*
 * Registers the module install, upgrade and uninstall job handlers and the agent self-update
 * handler. InitializeAsync must run before JobHandlers returns anything. It reads the Hub section,
 * builds a download HttpClient factory (with the agent's client certificate when one loads) and a
 * panel public-key client pinned to a file in the plugin data directory. It then looks up optional
 * host services and wires them into the handlers. Capabilities is recomputed on every access from
 * whether the helper file exists, while the agent.update handler itself is constructed
 * unconditionally.
 */
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MelnoLia.Agent.Abstractions;
using MelnoLia.Agent.Core;
using MelnoLia.Agent.Core.Hosting;
using MelnoLia.Agent.Core.Plugins;

namespace MelnoLia.Agent.Plugins.ModuleLib;

public sealed class ModuleLibAgentPlugin : IAgentPlugin
{
    /// <summary>
    /// Kept apart from BaseCapabilities so Capabilities can append it only when the helper file is
    /// present.
    /// </summary>
    private static readonly ICapability AgentUpdateCapability = new Capability(
        AgentUpdateJobHandler.Capability,
        "Upgrade this agent's melnolia-agent package to a given version via the root self-update helper (validated, health-gated, auto-rollback).",
        null);

    private static readonly ICapability[] BaseCapabilities = new[]
    {
        new Capability(
            ModuleLibInstallJobHandler.Capability,
            "Install a module by id + version. Downloads the signed .nupkg from the panel, verifies SHA-256 and Ed25519 signature, then extracts under the dynamic plugins directory. Agent restart required to load.",
            null),
        new Capability(
            ModuleLibUpgradeJobHandler.Capability,
            "Upgrade an installed module to a different version. Same pipeline as install; the extractor purges the prior install of the same id before writing.",
            null),
        new Capability(
            ModuleLibUninstallJobHandler.Capability,
            "Uninstall a module by id. Removes the per-module directory under the dynamic plugins root; never touches package-manager-owned built-ins.",
            null),
    };

    /// <summary>
    /// All handler fields stay null until InitializeAsync assigns them.
    /// </summary>
    private readonly ILogger<ModuleLibAgentPlugin> _logger;
    private readonly ILoggerFactory _loggerFactory;
    private ModuleLibInstallJobHandler? _installHandler;
    private ModuleLibUpgradeJobHandler? _upgradeHandler;
    private ModuleLibUninstallJobHandler? _uninstallHandler;
    private AgentUpdateJobHandler? _agentUpdateHandler;

    /// <summary>
    /// The <c>agent.update</c> capability is published ONLY when the self-update
    /// helper is actually installed. Evaluated on each Capabilities access, so a
    /// later helper install shows up without a daemon restart.
    /// </summary>
    public static bool SelfUpdateAvailable(AgentUpdatePaths paths) => File.Exists(paths.HelperFile);

    public ModuleLibAgentPlugin(ILogger<ModuleLibAgentPlugin> logger, ILoggerFactory loggerFactory)
    {
        _logger = logger;
        _loggerFactory = loggerFactory;
    }

    public string Name => "modulelib";

    /// <summary>
    /// Recomputed by reflection on every read from this plugin's own assembly.
    /// </summary>
    public string Version => MelnoLia.Agent.Plugins.Internal.PluginPackageVersion.Of(this);

    /// <summary>
    /// Each access does a File.Exists check. When the helper is present a fresh four-element array
    /// is built; otherwise the shared static array is returned.
    /// </summary>
    public IReadOnlyCollection<ICapability> Capabilities =>
        SelfUpdateAvailable(AgentUpdatePaths.Default)
            ? [.. BaseCapabilities, AgentUpdateCapability]
            : BaseCapabilities;

    public IReadOnlyCollection<IJobHandler> JobHandlers
    {
        get
        {
            // Only handlers that InitializeAsync has already created are listed, so before
            // initialisation the collection is empty. The agent.update handler appears here even
            // when its capability is not published.
            var handlers = new List<IJobHandler>(3);
            if (_installHandler is not null) handlers.Add(_installHandler);
            if (_upgradeHandler is not null) handlers.Add(_upgradeHandler);
            if (_uninstallHandler is not null) handlers.Add(_uninstallHandler);
            if (_agentUpdateHandler is not null) handlers.Add(_agentUpdateHandler);
            return handlers;
        }
    }

    public Task InitializeAsync(IPluginContext context, CancellationToken cancellationToken)
    {
        var hubSection = context.Configuration.GetSection("Hub");
        // A missing ServerUrl throws before any handler is assigned, leaving JobHandlers empty.
        var panelUrl = hubSection["ServerUrl"]
            ?? throw new InvalidOperationException(
                "ModuleLib plugin requires Hub:ServerUrl in agent.toml to know which panel to fetch modules from.");

        // CertPath and KeyPath may be null; the factory then falls back to unauthenticated
        // clients.
        var httpFactory = BuildAgentDownloadHttpClientFactory(
            hubSection["CertPath"],
            hubSection["KeyPath"],
            _logger);

        // Dynamic-plugin install root; created up front so installs can
        // extract into it.
        var dynamicPluginRoot = AgentPaths.DynamicPluginDirectory;
        // CreateDirectory does nothing if the directory already exists.
        Directory.CreateDirectory(dynamicPluginRoot);

        var pinFile = Path.Combine(context.DataDirectory, "panel-pubkey.json");
        // The public-key client gets bare HttpClient instances, not the certificate-bearing
        // factory built above.
        var pubkeyHttp = new PanelPubkeyClient(
            () => new HttpClient(),
            panelUrl,
            pinFile,
            _loggerFactory.CreateLogger<PanelPubkeyClient>());

        // Optional service; a null manager is passed straight into the handlers.
        var dynamicManager = context.Services.GetService(typeof(DynamicPluginManager)) as DynamicPluginManager;
        if (dynamicManager is null)
        {
            _logger.LogWarning(
                "ModuleLib: no DynamicPluginManager available — installs/upgrades will require a daemon restart to load");
        }

        // The as-cast yields null when the service is absent, and this value reaches only the
        // install handler.
        var agentRestarter = context.Services.GetService(typeof(IAgentRestartScheduler)) as IAgentRestartScheduler;

        _installHandler = new ModuleLibInstallJobHandler(
            _loggerFactory.CreateLogger<ModuleLibInstallJobHandler>(),
            httpFactory,
            pubkeyHttp,
            panelUrl,
            dynamicPluginRoot,
            dynamicManager,
            agentRestarter);
        // Upgrade reuses the install handler instance, so both share the same download, key and
        // extraction dependencies.
        _upgradeHandler = new ModuleLibUpgradeJobHandler(_installHandler, dynamicManager);
        _uninstallHandler = new ModuleLibUninstallJobHandler(
            _loggerFactory.CreateLogger<ModuleLibUninstallJobHandler>(),
            dynamicPluginRoot,
            dynamicManager);

        // hotLoad reports whether a DynamicPluginManager was found.
        _logger.LogInformation(
            "ModuleLib plugin ready (version {Version}) — panel={PanelUrl} dynamicRoot={Root} hotLoad={HotLoad}",
            Version,
            panelUrl,
            dynamicPluginRoot,
            dynamicManager is not null);

        // The agent-update handler is always registered; SelfUpdateAvailable gates
        // whether its capability is published.
        _agentUpdateHandler = new AgentUpdateJobHandler(
            AgentUpdatePaths.Default,
            () =>
                typeof(AgentRestartScheduler).Assembly.GetName().Version?.ToString()
                ?? "0.0.0",
            context.Services.GetService(typeof(IActiveJobCounter)) as IActiveJobCounter,
            TimeProvider.System,
            _loggerFactory.CreateLogger<AgentUpdateJobHandler>());
        // All setup is synchronous, so an already-completed task is returned.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Shutdown performs no work here.
    /// </summary>
    public Task ShutdownAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Builds the HttpClient factory ModuleLib uses for plugin downloads.
    /// When Hub:CertPath and Hub:KeyPath point at existing files, the returned
    /// factory produces clients that present the agent's client certificate on
    /// every TLS handshake. The cert is loaded once at startup and reused for
    /// every produced HttpClient.
    /// When the cert paths are missing or unloadable, the factory falls back to a
    /// bare HttpClient and logs so operators know downloads will be
    /// unauthenticated.
    /// </summary>
    private static Func<HttpClient> BuildAgentDownloadHttpClientFactory(
        string? certPath,
        string? keyPath,
        ILogger logger)
    {
        // Any one failing check falls back. For example, a configured CertPath with a missing key
        // file still yields bare clients.
        if (string.IsNullOrWhiteSpace(certPath) || string.IsNullOrWhiteSpace(keyPath)
            || !File.Exists(certPath) || !File.Exists(keyPath))
        {
            logger.LogWarning(
                "ModuleLib: Hub CertPath/KeyPath not configured — plugin downloads will be unauthenticated and the panel's mTLS-protected download endpoint will 401.");
            return () => new HttpClient();
        }

        // The certificate is loaded once and captured by the returned lambda.
        X509Certificate2 clientCert;
        try
        {
            // PEM-pair load then re-export to PFX-bundled form, so the
            // certificate behaves like a normal on-disk PFX during the
            // client TLS handshake.
            using var pem = X509Certificate2.CreateFromPemFile(certPath, keyPath);
            // The PEM-backed certificate is disposed by the using block. The re-imported PKCS#12
            // copy is the one kept for the handshakes.
            clientCert = X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pfx), password: null);
        }
        catch (Exception ex)
        {
            // Unreadable PEM or a key that does not match the certificate lands here.
            // InitializeAsync carries on with bare clients.
            logger.LogError(ex,
                "ModuleLib: failed to load agent client certificate from {CertPath}/{KeyPath}; plugin downloads will be unauthenticated.",
                certPath,
                keyPath);
            return () => new HttpClient();
        }

        // Each call creates a new handler and HttpClient, and disposing the client also disposes
        // the handler. Every client shares the same certificate object.
        return () =>
        {
            var handler = new HttpClientHandler();
            handler.ClientCertificates.Add(clientCert);
            return new HttpClient(handler, disposeHandler: true);
        };
    }

}
