using System.Reflection;
using System.Runtime.Loader;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using MelnoLia.Agent.Abstractions;
using MelnoLia.Agent.Core.Hosting;

namespace MelnoLia.Agent.Core.Plugins;

/// <summary>
/// The host-side seam for DYNAMIC plugins: dll + companion metadata delivered
/// after the daemon booted, loaded into a per-install <see cref="PluginLoadContext"/>
/// and registered into the SAME <see cref="PluginRegistry"/> the static plugins
/// use — so a hot-loaded plugin is exercised by the dispatcher, health loop and
/// capabilities refresh identically to a built-in one, with no daemon restart.
///
/// Assembly discovery + type scanning + instantiation follow the same rules as
/// <see cref="PluginLoader"/>, and the host contract dlls it excludes are
/// excluded here too.
/// </summary>
public class DynamicPluginManager
{
    private readonly IServiceProvider _hostServices;
    private readonly PluginRegistry _registry;
    private readonly IEventBus _eventBus;
    private readonly IConfiguration _configuration;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<DynamicPluginManager> _logger;
    /// <summary>
    /// One gate serialises every load and unload, so the registry and both maps below are never
    /// changed by two callers at once; neither dictionary is thread-safe on its own.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    // Plugin name -> the context + assemblies it was loaded from, so unload can
    // tear the whole context down and release its dlls.
    private readonly Dictionary<string, LoadedPlugin> _byName = new(StringComparer.OrdinalIgnoreCase);
    // ModuleId -> plugin names, so unloading a master module has a handle.
    private readonly Dictionary<string, List<string>> _byModuleId = new(StringComparer.OrdinalIgnoreCase);

    public DynamicPluginManager(
        IServiceProvider hostServices,
        PluginRegistry registry,
        IEventBus eventBus,
        IConfiguration configuration,
        ILoggerFactory loggerFactory,
        ILogger<DynamicPluginManager> logger)
    {
        _hostServices = hostServices;
        _registry = registry;
        _eventBus = eventBus;
        _configuration = configuration;
        _loggerFactory = loggerFactory;
        _logger = logger;
    }

    /// <summary>
    /// Leaves every dependency null, so the base load and unload paths would dereference null; an
    /// instance built this way works only through overrides of the virtual members.
    /// </summary>
    protected DynamicPluginManager()
    {
        _hostServices = null!;
        _registry = null!;
        _eventBus = null!;
        _configuration = null!;
        _loggerFactory = null!;
        _logger = null!;
    }

    /// <summary>
    /// Load every candidate plugin dll inside <paramref name="installDir"/> (the
    /// folder a delivered <c>.ssmod</c> extracted to) into a fresh collectible
    /// context, instantiate the <see cref="IAgentPlugin"/> types, and register
    /// them under <paramref name="moduleId"/>. Returns the registered names +
    /// versions so the caller (the delivery handler) can feed <c>capabilities.refresh</c>.
    ///
    /// Each plugin is registered and then initialised via
    /// <see cref="IAgentPlugin.InitializeAsync"/>. A plugin whose init throws is
    /// unregistered and dropped; the rest still load.
    /// </summary>
    public virtual async Task<DynamicLoadResult> LoadFromDirectoryAsync(
        string installDir,
        string moduleId,
        CancellationToken ct)
    {
        // The token only cancels the wait for the gate; once inside, the load runs to completion,
        // since plugin init is given CancellationToken.None.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return LoadFromDirectoryLocked(installDir, moduleId);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Caller must hold _gate.
    /// </summary>
    private DynamicLoadResult LoadFromDirectoryLocked(string installDir, string moduleId)
    {
        if (!Directory.Exists(installDir))
        {
            return new DynamicLoadResult(false, Array.Empty<string>(), null, $"install directory not found: {installDir}");
        }

        // One dll can be the plugin entry; own deps live in the same folder. We
        // load the whole folder (minus the host contract dlls) into ONE context
        // so cross-dll references inside a multi-dll master plugin resolve.
        var candidates = Directory.GetFiles(installDir, "*.dll", SearchOption.AllDirectories)
            .Where(p => !PluginLoader.ExcludedFileNames.Contains(Path.GetFileName(p), StringComparer.OrdinalIgnoreCase))
            .ToList();
        // An empty folder, or one holding only host contract dlls, fails here before any load
        // context is created.
        if (candidates.Count == 0)
        {
            return new DynamicLoadResult(false, Array.Empty<string>(), null, $"no candidate plugin dll found under {installDir}");
        }

        // The primary assembly (if known) is the first one with a sibling
        // .deps.json; fall back to the first dll for resolver seeding purposes.
        var entry = candidates.FirstOrDefault(d => File.Exists(Path.ChangeExtension(d, ".deps.json"))) ?? candidates[0];
        // Every dll in the folder shares this one context, and its resolver reads only the entry
        // dll's deps.json.
        var context = new PluginLoadContext(entry, moduleId);

        var loadedNames = new List<string>();
        try
        {
            // Scan for IAgentPlugin types across every loaded dll.
            var pluginTypes = new List<Type>();
            foreach (var dll in candidates)
            {
                Assembly asm;
                try
                {
                    // LoadFromAssemblyPath rejects relative paths, hence the full path.
                    asm = context.LoadFromAssemblyPath(Path.GetFullPath(dll));
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "[dynplugin] {Module}: failed to load {Dll}", moduleId, Path.GetFileName(dll));
                    // A dll that will not load, such as a native one, is skipped; the remaining
                    // dlls are still scanned.
                    continue;
                }

                try
                {
                    foreach (var t in asm.GetTypes())
                    {
                        if (t is not null && !t.IsAbstract && !t.IsInterface && typeof(IAgentPlugin).IsAssignableFrom(t))
                        {
                            pluginTypes.Add(t);
                        }
                    }
                }
                catch (ReflectionTypeLoadException rte)
                {
                    // The types that did load are still used.
                    _logger.LogWarning(rte, "[dynplugin] {Module}: type-load failed for {Dll}", moduleId, Path.GetFileName(dll));
                    pluginTypes.AddRange(rte.Types.OfType<Type>().Where(t => !t.IsAbstract && !t.IsInterface && typeof(IAgentPlugin).IsAssignableFrom(t)));
                }
            }

            // Nothing usable was found, so the context is torn down at once to unlock the dlls.
            if (pluginTypes.Count == 0)
            {
                UnwindContext(context, moduleId);
                return new DynamicLoadResult(false, Array.Empty<string>(), null, $"no IAgentPlugin types found in {moduleId}");
            }

            // A constructor exception is not caught inside this loop. It reaches the outer catch,
            // which shuts down and unregisters every plugin this batch already initialised and
            // fails the whole module.
            foreach (var pluginType in pluginTypes)
            {
                // DI-construct so constructor deps resolve against the host's
                // service provider.
                var plugin = ActivatorUtilities.CreateInstance(_hostServices, pluginType) as IAgentPlugin;
                if (plugin is null)
                {
                    _logger.LogWarning("[dynplugin] {Module}: {Type} could not be activated as IAgentPlugin", moduleId, pluginType.FullName);
                    continue;
                }

                // The intrinsic platform gate: a dynamically delivered plugin is
                // held back on an unsupported OS the same way a static one is,
                // and is never registered or initialised.
                if (!PluginPlatformGate.IsSupported(plugin))
                {
                    _logger.LogInformation(
                        "Plugin {Name} withheld: does not support this platform ({Platforms} declared)",
                        plugin.Name, string.Join(",", plugin.SupportedPlatforms));
                    continue;
                }

                // False when the name is already taken, whether by a static plugin or by another
                // module; that plugin is never initialised.
                if (!_registry.TryRegister(plugin))
                {
                    _logger.LogWarning("[dynplugin] {Module}: duplicate plugin name {Name}; skipping", moduleId, plugin.Name);
                    continue;
                }

                try
                {
                    // The storage folder is keyed by plugin name alone, so a reinstall under the
                    // same name finds the earlier data.
                    var pluginStorage = Path.Combine(AgentPaths.DataDirectory, "plugins", plugin.Name);
                    var pluginContext = new PluginContext(
                        _eventBus,
                        _loggerFactory.CreateLogger("Plugin." + plugin.Name),
                        pluginStorage,
                        _configuration,
                        _hostServices);
                    // Runs synchronously while holding _gate, so an init that never returns blocks
                    // every later load and unload.
                    plugin.InitializeAsync(pluginContext, CancellationToken.None).GetAwaiter().GetResult();
                    loadedNames.Add(plugin.Name);
                    // Recorded only after init succeeds, so the catch below only needs to remove
                    // the registry entry.
                    _byName[plugin.Name] = new LoadedPlugin(plugin, context, installDir, moduleId);
                    _logger.LogInformation("[dynplugin] {Module}: loaded plugin {Name} v{Version} ({Caps} capability/ies)", moduleId, plugin.Name, plugin.Version, plugin.Capabilities.Count);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "[dynplugin] {Module}: {Name} initialise failed; dropping", moduleId, plugin.Name);
                    _registry.TryUnregister(plugin.Name);
                }
            }

            // Every type was withheld, duplicated or failed init, so no plugin holds the context
            // and it can be unwound.
            if (loadedNames.Count == 0)
            {
                UnwindContext(context, moduleId);
                return new DynamicLoadResult(false, Array.Empty<string>(), null, $"no plugins from {moduleId} registered (duplicate names or init failures)");
            }

            // Record the module→plugin mapping for unload.
            if (!_byModuleId.TryGetValue(moduleId, out var names))
            {
                names = new List<string>();
                _byModuleId[moduleId] = names;
            }
            // Loading the same moduleId again appends to its list; a name already present is not
            // added a second time (case-insensitive).
            names.AddRange(loadedNames.Where(n => !names.Contains(n, StringComparer.OrdinalIgnoreCase)));

            // Versions of the loaded plugins, for the caller's
            // capabilities.refresh fan-out.
            var versions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var n in loadedNames)
            {
                if (_byName.TryGetValue(n, out var lp))
                {
                    versions[n] = lp.Plugin.Version;
                }
            }

            // Published only when at least one plugin registered; every failure return stays
            // silent.
            _eventBus.Publish(new CapabilitiesChangedMessage($"loaded {moduleId}"));

            return new DynamicLoadResult(true, loadedNames, versions, null);
        }
        catch (Exception ex)
        {
            // A partial load must not leak: unregister whatever this batch got
            // before the throw.
            foreach (var n in loadedNames)
            {
                // Only plugins that finished init are in loadedNames, so only those are shut
                // down and unregistered here.
                try
                {
                    _byName[n].Plugin.ShutdownAsync(CancellationToken.None).GetAwaiter().GetResult();
                }
                catch (Exception shutdownEx)
                {
                    _logger.LogWarning(shutdownEx, "[dynplugin] {Name}: ShutdownAsync faulted during load rollback", n);
                }
                _registry.TryUnregister(n);
                _byName.Remove(n);
            }
            UnwindContext(context, moduleId);
            return new DynamicLoadResult(false, Array.Empty<string>(), null, $"load of {moduleId} failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Unload a previously hot-loaded plugin. <paramref name="nameOrModuleId"/>
    /// may be a plugin name OR its master moduleId (which unloads every plugin
    /// that module delivered). Each plugin is shut down first, deregistered
    /// from the registry, and the load context is unwound so the dlls unlock.
    /// No-op (returns false) when nothing matches — never throws on a miss or
    /// on static plugins (which are never in this context map).
    /// </summary>
    public virtual async Task<bool> UnloadAsync(string nameOrModuleId, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return UnloadLocked(nameOrModuleId);
        }
        finally
        {
            _gate.Release();
        }
    }

    private bool UnloadLocked(string nameOrModuleId)
    {
        List<string> targetNames;
        // The module id is checked first, so an argument matching both a module id and a plugin
        // name unloads the whole module.
        if (_byModuleId.TryGetValue(nameOrModuleId, out var moduleNames))
        {
            // A copy, because the module lists are pruned below while this list is still being
            // read.
            targetNames = moduleNames.ToList();
        }
        else if (_byName.ContainsKey(nameOrModuleId))
        {
            targetNames = new List<string> { nameOrModuleId };
        }
        else
        {
            return false;
        }

        var contexts = new HashSet<PluginLoadContext>();
        var removedAny = false;
        foreach (var name in targetNames)
        {
            if (!_byName.TryGetValue(name, out var lp))
            {
                // A name still in the module list but no longer loaded is skipped.
                continue;
            }

            try
            {
                // A faulting shutdown is logged only; the plugin is still unregistered and its
                // context released.
                lp.Plugin.ShutdownAsync(CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[dynplugin] {Name}: ShutdownAsync faulted during unload", name);
            }

            _registry.TryUnregister(name);
            _byName.Remove(name);
            contexts.Add(lp.Context);
            removedAny = true;
        }

        // Drop module→plugin mapping for any plugin we just removed.
        foreach (var kv in _byModuleId.Where(kv => kv.Value.Any(n => targetNames.Contains(n, StringComparer.OrdinalIgnoreCase))).ToList())
        {
            // Every module list holding a removed name is pruned, not only the one that matched;
            // an emptied list drops its module key.
            kv.Value.RemoveAll(n => targetNames.Contains(n, StringComparer.OrdinalIgnoreCase));
            if (kv.Value.Count == 0)
            {
                _byModuleId.Remove(kv.Key);
            }
        }

        foreach (var alc in contexts)
        {
            // Only unwind a context once no remaining plugin references it.
            if (_byName.Values.Any(v => ReferenceEquals(v.Context, alc)))
            {
                continue; // still loaded by a sibling
            }

            // The log label is the unload argument, not the context's own module.
            UnwindContext(alc, nameOrModuleId);
        }

        if (removedAny)
        {
            // Nothing is published when every target was already gone.
            _eventBus.Publish(new CapabilitiesChangedMessage($"unloaded {nameOrModuleId}"));
        }

        return removedAny;
    }

    /// <summary>
    /// Tear a load context all the way down so its dlls unlock: request the
    /// unload, then drive a few GC passes until the platform has actually
    /// collected the assemblies. The bounded loop exits as soon as the context
    /// actually dies and gives up at 8 passes rather than spinning forever if
    /// something else holds a reference — that residual case is logged and is
    /// non-fatal.
    /// </summary>
    private void UnwindContext(PluginLoadContext alc, string label)
    {
        var weakRef = new WeakReference(alc, trackResurrection: false);
        try { alc.Unload(); }
        catch (Exception ex) { _logger.LogDebug(ex, "[dynplugin] {Label}: ALC.Unload() threw", label); }

        const int MaxPasses = 8;
        for (int i = 0; weakRef.IsAlive && i < MaxPasses; i++)
        {
            GC.Collect();
            // Finalizers may hold the last references into the context, so they must run before
            // the next liveness check.
            GC.WaitForPendingFinalizers();
        }

        if (weakRef.IsAlive)
        {
            _logger.LogWarning(
                "[dynplugin] {Label}: plugin load context still alive after unload (likely a file lock); a daemon restart will fully reclaim it. Non-fatal.",
                label);
        }
    }

    /// <summary>
    /// One record per plugin; plugins from the same install share the same Context instance, which
    /// is how UnloadLocked finds siblings.
    /// </summary>
    private sealed record LoadedPlugin(IAgentPlugin Plugin, PluginLoadContext Context, string InstallDir, string ModuleId);
}
