/*
 * Exposes the SSH command capability to the agent. InitializeAsync moves credentials from the
 * legacy file beside the application into the data-directory store, then builds the credential
 * store and the single exec handler. Until InitializeAsync has run, JobHandlers is empty, so the
 * host must initialise the plugin before it asks for handlers.
 */
using Microsoft.Extensions.Logging;
using MelnoLia.Agent.Abstractions;
using MelnoLia.Agent.Core.Security;
using MelnoLia.Agent.Plugins.Internal;

namespace MelnoLia.Agent.Plugins.Ssh;

public sealed class SshAgentPlugin : IAgentPlugin
{
    private readonly CredentialProtector _protector;
    private readonly CredentialMigrationHelper _migration;
    private readonly ILogger<SshAgentPlugin> _logger;
    private readonly ILoggerFactory _loggerFactory;
    private SshCredentialStore? _store;
    private SshExecJobHandler? _execHandler;

    public IReadOnlyCollection<ICapability> Capabilities { get; } = new[]
    {
        new Capability(SshExecJobHandler.Capability, "Execute non-interactive shell commands over SSH.")
    };

    public SshAgentPlugin(
        CredentialProtector protector,
        CredentialMigrationHelper migration,
        ILogger<SshAgentPlugin> logger,
        ILoggerFactory loggerFactory)
    {
        _protector = protector;
        _migration = migration;
        _logger = logger;
        _loggerFactory = loggerFactory;
    }

    public string Name => "ssh";
    /// <summary>
    /// Read from assembly metadata on every access, with any "+build" suffix removed.
    /// </summary>
    public string Version => PluginPackageVersion.Of(this);

    /// <summary>
    /// A new one-element array is built on every read once the handler exists.
    /// </summary>
    public IReadOnlyCollection<IJobHandler> JobHandlers =>
        _execHandler is null ? Array.Empty<IJobHandler>() : new IJobHandler[] { _execHandler };

    public Task InitializeAsync(IPluginContext context, CancellationToken cancellationToken)
    {
        var path = SshCredentialStore.DefaultPath;
        var legacy = Path.Combine(AppContext.BaseDirectory, ".ixtezo", "ssh_credentials.json");
        // Migration runs before the store is built because the store's constructor writes an empty
        // document when no file exists at the path.
        _migration.Migrate(legacy, path);

        _store = new SshCredentialStore(path, _protector);
        _execHandler = new SshExecJobHandler(
            new SshExecutor(),
            _store,
            _loggerFactory.CreateLogger<SshExecJobHandler>());

        _logger.LogInformation("SSH plugin ready ({HostCount} stored host(s))", _store.ListHosts().Count);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Nothing is released here; the store and handler stay as they are.
    /// </summary>
    public Task ShutdownAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
