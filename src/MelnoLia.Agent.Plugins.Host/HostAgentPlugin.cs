using System.Reflection;
using Microsoft.Extensions.Logging;
using MelnoLia.Agent.Abstractions;
using MelnoLia.Agent.Core.Hosting;
using MelnoLia.Agent.Core.Processes;

namespace MelnoLia.Agent.Plugins.Host;

/// <summary>
/// Agent plugin for the host itself: apt packages (<c>host.pkg.*</c>), files
/// (<c>host.file.*</c>, through <see cref="HostFileService"/>) and roles applied by the privileged
/// role helper (<c>host.role.apply</c>, through <see cref="RoleHelperIo"/>).
/// </summary>
public sealed class HostAgentPlugin : IAgentPlugin
{
    private readonly ILogger<HostAgentPlugin> _logger;
    private readonly IProcessRunner _processRunner;
    /// <summary>
    /// Empty until InitializeAsync runs, so JobHandlers lists nothing before then.
    /// </summary>
    private IReadOnlyCollection<IJobHandler> _handlers = Array.Empty<IJobHandler>();

    public HostAgentPlugin(ILogger<HostAgentPlugin> logger, IProcessRunner? processRunner = null)
    {
        _logger = logger;
        // An injected runner replaces every dpkg-query and apt-get call.
        _processRunner = processRunner ?? new ProcessRunner();
    }

    public string Name => "host";

    /// <summary>
    /// Drops build metadata after '+', so "1.4.0+abc" gives "1.4.0"; "0.0.0" when the attribute is
    /// missing.
    /// </summary>
    public string Version =>
        typeof(HostAgentPlugin).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
        ?? "0.0.0";

    public IReadOnlyCollection<ICapability> Capabilities { get; } = new ICapability[]
    {
        new Capability("host.pkg.install", "Install apt packages that are not installed yet."),
        new Capability("host.pkg.remove", "Remove (or purge) apt packages."),
        new Capability("host.pkg.verify", "Verify apt packages are installed (read-only)."),
        new Capability("host.file.write", "Write a file atomically, optionally keeping a .bak copy."),
        new Capability("host.file.download", "Download an http(s) URL to a file, checking its SHA-256."),
        new Capability("host.file.extract", "Extract a .zip, .tar, .tar.gz or .tgz archive."),
        new Capability("host.file.mkdir", "Create a directory."),
        new Capability("host.file.delete", "Delete a file or directory (protected top-level folders need force)."),
        new Capability("host.role.apply", "Apply a host role through the privileged role helper."),
    };

    public IReadOnlyCollection<IJobHandler> JobHandlers => _handlers;

    public Task InitializeAsync(IPluginContext context, CancellationToken cancellationToken)
    {
        // One HostFileService is shared by all five file handlers.
        var files = new HostFileService();
        // Replaced as a whole on every call, so a second InitializeAsync builds fresh handlers
        // rather than adding to the old ones.
        _handlers = new IJobHandler[]
        {
            new HostPkgInstallHandler(_processRunner),
            new HostPkgRemoveHandler(_processRunner),
            new HostPkgVerifyHandler(_processRunner),
            new HostFileWriteHandler(files),
            new HostFileDownloadHandler(files),
            new HostFileExtractHandler(files),
            new HostFileMkdirHandler(files),
            new HostFileDeleteHandler(files),
            new HostRoleApplyHandler(new RoleHelperIo(RoleHelperPaths.Default)),
        };
        _logger.LogInformation("Host plugin ready (v{Version}); role requests at {RequestFile}", Version, RoleHelperPaths.Default.RequestFile);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Nothing to release: the handlers hold no resources this plugin disposes.
    /// </summary>
    public Task ShutdownAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
