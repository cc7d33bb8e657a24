/*
 * Handles the module uninstall job: it reads the module id from the body and resolves its folder
 * under the dynamic plugin root through the install handler's helpers. It then asks the plugin
 * manager, when one was given, to unload the module, and deletes the folder recursively. The
 * result reports the unload and the removal separately. Any failure other than cancellation
 * becomes a failed result carrying the exception message.
 */
using Microsoft.Extensions.Logging;
using MelnoLia.Agent.Abstractions;
using MelnoLia.Agent.Core.Plugins;

namespace MelnoLia.Agent.Plugins.ModuleLib;

/// <summary>
/// <c>module.uninstall</c>: unloads the module, then removes only
/// <c>&lt;dynamic plugin dir&gt;/&lt;ModuleId&gt;</c>. Body <c>{"ModuleId":"..."}</c>.
/// </summary>
public sealed class ModuleLibUninstallJobHandler : IJobHandler
{
    public const string Capability = "module.uninstall";

    private readonly ILogger<ModuleLibUninstallJobHandler> _logger;
    private readonly string _root;
    private readonly DynamicPluginManager? _manager;

    public ModuleLibUninstallJobHandler(ILogger<ModuleLibUninstallJobHandler> logger, string dynamicPluginRoot, DynamicPluginManager? manager)
    {
        _logger = logger;
        _root = dynamicPluginRoot;
        _manager = manager;
    }

    public string CapabilityId => Capability;

    public async Task<JobResult> ExecuteAsync(JobEnvelope envelope, IProgress<string> progress, CancellationToken cancellationToken)
    {
        var moduleId = ModuleLibInstallJobHandler.ReadPayload<ModuleUninstallPayload>(envelope.Body)?.ModuleId;
        var moduleDir = ModuleLibInstallJobHandler.ModuleDirectory(_root, moduleId);
        // A payload that yields no module folder fails here, before anything is unloaded or
        // deleted.
        if (moduleDir is null)
        {
            return JobResult.Fail("invalid module payload");
        }

        try
        {
            // Unloading runs before the delete, so the folder is not removed under a loaded
            // module; with no manager, unloaded is false and the folder is still removed.
            var unloaded = _manager is not null && await _manager.UnloadAsync(moduleId!, cancellationToken).ConfigureAwait(false);
            // An id that was never installed is not an error: there is nothing left to remove.
            var removed = Directory.Exists(moduleDir);
            if (removed)
            {
                Directory.Delete(moduleDir, recursive: true);
            }
            progress.Report($"info:uninstalled {moduleId} (unloaded: {unloaded}, removed: {removed})");
            _logger.LogInformation("[modulelib] uninstalled {Module} (unloaded: {Unloaded}, removed: {Removed})", moduleId, unloaded, removed);
            return ModuleLibInstallJobHandler.Result(new { moduleId, unloaded, removed });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded from this catch, so a cancelled job propagates instead of
            // being reported as a failure.
            _logger.LogWarning(ex, "[modulelib] uninstall of {Module} failed", moduleId);
            return JobResult.Fail(ex.Message);
        }
    }
}
