using MelnoLia.Agent.Abstractions;
using MelnoLia.Agent.Core.Plugins;

namespace MelnoLia.Agent.Plugins.ModuleLib;

/// <summary>
/// <c>module.upgrade</c>: the install pipeline, with the running module unloaded once the new
/// package has verified and before its earlier files are replaced.
/// </summary>
public sealed class ModuleLibUpgradeJobHandler : IJobHandler
{
    public const string Capability = "module.upgrade";

    private readonly ModuleLibInstallJobHandler _install;
    private readonly DynamicPluginManager? _manager;

    public ModuleLibUpgradeJobHandler(ModuleLibInstallJobHandler install, DynamicPluginManager? manager)
    {
        _install = install;
        _manager = manager;
    }

    public string CapabilityId => Capability;

    public Task<JobResult> ExecuteAsync(JobEnvelope envelope, IProgress<string> progress, CancellationToken cancellationToken) =>
        _install.InstallAsync(envelope, progress,
            (moduleId, ct) => _manager is null ? Task.CompletedTask : _manager.UnloadAsync(moduleId, ct),
            cancellationToken);
}
