using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MelnoLia.Agent.Core.Plugins;

namespace MelnoLia.Agent.Core.Hosting;

/// <summary>
/// Loads the operator's DYNAMIC plugins (<see cref="AgentPaths.DynamicPluginDirectory"/>)
/// into the <b>already-running</b> host at startup. Without this, a dynamic DLL dropped
/// while the agent is offline is not loaded until the next restart.
/// </summary>
/// <remarks>
/// <para>
/// Each immediate subdirectory is one <b>module</b>. Each subdirectory that holds at least
/// one non-excluded <c>*.dll</c> (searched recursively) is loaded as ONE batch via
/// <see cref="DynamicPluginManager.LoadFromDirectoryAsync(string, string?, System.Threading.CancellationToken)"/>
/// with <c>moduleId</c> = the subdirectory name. A subdirectory with no DLL is skipped.
/// </para>
/// <para>
/// A corrupt / unloadable directory must NEVER break startup: one bad module folder is
/// logged and skipped while the agent and the OTHER modules carry on loading.
/// </para>
/// </remarks>
public sealed class DynamicPluginStartupLoader : IHostedService
{
    private readonly DynamicPluginManager _manager;
    private readonly ILogger<DynamicPluginStartupLoader> _logger;

    public DynamicPluginStartupLoader(
        DynamicPluginManager manager,
        ILogger<DynamicPluginStartupLoader> logger)
    {
        _manager = manager;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        var root = AgentPaths.DynamicPluginDirectory;
        // A missing root is the normal state before any plugin is installed, so it is logged at
        // information level rather than as a warning.
        if (!Directory.Exists(root))
        {
            _logger.LogInformation(
                "[dynplugin] startup: dynamic plugin directory {Root} absent; nothing to load", root);
            return;
        }

        string[] moduleDirs;
        try
        {
            // Only the immediate subdirectories count as modules; loose DLLs directly under the
            // root are never loaded. If enumeration fails, no module loads at all.
            moduleDirs = Directory.GetDirectories(root);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[dynplugin] startup: cannot enumerate {Root}; skipping", root);
            return;
        }

        int loaded = 0;
        foreach (var dir in moduleDirs)
        {
            // Cancellation is checked only between modules. Modules already loaded stay loaded,
            // and the summary line still logs the partial count.
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            bool hasDll;
            try
            {
                // Only file names are compared, ignoring case, so an excluded DLL in any nested
                // folder is ignored too. A folder holding nothing but excluded DLLs is skipped
                // silently, with no log line.
                hasDll = Directory.EnumerateFiles(dir, "*.dll", SearchOption.AllDirectories)
                    .Any(p => !PluginLoader.ExcludedFileNames.Contains(
                        Path.GetFileName(p), StringComparer.OrdinalIgnoreCase));
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[dynplugin] startup: cannot scan {Dir}; skipping", dir);
                continue;
            }

            if (!hasDll)
            {
                continue;
            }

            // The subfolder IS the module.
            var moduleId = Path.GetFileName(dir);
            try
            {
                var result = await _manager.LoadFromDirectoryAsync(
                    dir, moduleId, cancellationToken).ConfigureAwait(false);
                if (result.Success)
                {
                    // Only successful batches add to the total, counting plugin names rather than
                    // module folders.
                    loaded += result.LoadedPluginNames.Count;
                    _logger.LogInformation(
                        "[dynplugin] startup: loaded {Count} plugin(s) from {Module}: {Names}",
                        result.LoadedPluginNames.Count, moduleId,
                        string.Join(", ", result.LoadedPluginNames));
                }
                else
                {
                    _logger.LogWarning(
                        "[dynplugin] startup: {Module} did not load: {Error}",
                        moduleId, result.Error);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "[dynplugin] startup: load of {Module} threw; continuing", moduleId);
            }
        }

        _logger.LogInformation(
            "[dynplugin] startup: {Loaded} dynamic plugin(s) loaded from {Root}", loaded, root);
    }

    /// <summary>
    /// Stopping does nothing here, so loaded plugins are not unloaded.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
