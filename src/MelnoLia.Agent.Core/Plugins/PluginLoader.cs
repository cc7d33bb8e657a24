using System.Reflection;

using Microsoft.Extensions.Logging;

using MelnoLia.Agent.Abstractions;

namespace MelnoLia.Agent.Core.Plugins;

/// <summary>
/// Loads static plugins with Assembly.LoadFrom into the default context, so those assemblies are
/// never unloaded.
/// </summary>
public sealed class PluginLoader
{
    /// <summary>
    /// Filenames of the host's own assemblies. The host already loads these itself,
    /// so copies that ride along in a plugin folder are withheld from discovery.
    /// </summary>
    public static readonly string[] ExcludedFileNames = new[]
    {
        "MelnoLia.Agent.Abstractions.dll",
        "MelnoLia.Agent.Core.dll",
        "MelnoLia.Agent.Daemon.dll",
        "MelnoLia.Agent.Cli.dll",
    };

    private readonly ILogger _logger;
    private readonly Dictionary<string, Assembly> _loadedAssemblies = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _pluginPaths = new();

    public PluginLoader(ILogger logger)
    {
        _logger = logger;
    }

    public IReadOnlyList<Type> DiscoverPluginTypes(string pluginPath) =>
        DiscoverPluginTypes(new[] { pluginPath });

    public IReadOnlyList<Type> DiscoverPluginTypes(IEnumerable<string> pluginPaths)
    {
        // Each call replaces the folder set the resolver probes; blank entries are ignored.
        _pluginPaths.Clear();
        foreach (var path in pluginPaths)
        {
            if (!string.IsNullOrWhiteSpace(path))
            {
                _pluginPaths.Add(path);
            }
        }

        // Hook up the custom resolver so plugins can resolve dependencies that
        // live alongside the plugin DLLs.
        // Removed first, so a second discovery run does not subscribe the resolver twice.
        AppDomain.CurrentDomain.AssemblyResolve -= ResolveAssembly;
        AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;

        var pluginDlls = new List<string>();
        foreach (var path in _pluginPaths)
        {
            if (!Directory.Exists(path))
            {
                try
                {
                    // A missing folder is created, so a first run finds zero dlls instead of
                    // failing.
                    Directory.CreateDirectory(path);
                    _logger.LogInformation("Plugin directory created at {Path}", path);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Plugin discovery: cannot create {Path}; skipping", path);
                    continue;
                }
            }

            // Walk recursively so plugins laid out in nested folders are picked
            // up alongside the flat plugins/*.dll layout.
            //
            // Files whose names match the host assemblies are skipped
            // (see ExcludedFileNames): the host already loads its own copies.
            var found = Directory
                .GetFiles(path, "*.dll", SearchOption.AllDirectories)
                .Where(p => !ExcludedFileNames.Contains(Path.GetFileName(p), StringComparer.OrdinalIgnoreCase));
            pluginDlls.AddRange(found);
        }

        _logger.LogInformation("Plugin discovery: scanning {Count} dlls under {Paths}", pluginDlls.Count, string.Join(", ", _pluginPaths));

        // Pre-load every dll so the AssemblyResolve hook finds them when
        // types are scanned later.
        foreach (var dllPath in pluginDlls)
        {
            try
            {
                // Reads the identity without loading, so an assembly present in two folders loads
                // once; the first path found wins.
                var name = AssemblyName.GetAssemblyName(dllPath);
                if (!_loadedAssemblies.ContainsKey(name.FullName))
                {
                    var asm = Assembly.LoadFrom(dllPath);
                    _loadedAssemblies[name.FullName] = asm;
                    _logger.LogDebug("Plugin discovery: loaded {Dll}", Path.GetFileName(dllPath));
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Plugin discovery: failed to load {Dll}", Path.GetFileName(dllPath));
            }
        }

        var entryAsm = Assembly.GetEntryAssembly();
        if (entryAsm is not null)
        {
            // The entry assembly is scanned too, so plugin types compiled into the host itself are
            // discovered.
            _loadedAssemblies[entryAsm.FullName ?? entryAsm.GetName().FullName] = entryAsm;
        }

        var types = new List<Type>();
        // Distinct, because the resolver can store an assembly already in the map under an extra
        // key.
        foreach (var asm in _loadedAssemblies.Values.Distinct())
        {
            try
            {
                foreach (var type in asm.GetTypes())
                {
                    if (type is null || type.IsAbstract || type.IsInterface)
                    {
                        continue;
                    }

                    if (typeof(IAgentPlugin).IsAssignableFrom(type))
                    {
                        types.Add(type);
                    }
                }
            }
            catch (ReflectionTypeLoadException rte)
            {
                _logger.LogWarning(rte, "Plugin discovery: type-load failed for {Asm}", asm.GetName().Name);
                // The types that did load are still scanned.
                types.AddRange(rte.Types.OfType<Type>().Where(t => !t.IsAbstract && !t.IsInterface && typeof(IAgentPlugin).IsAssignableFrom(t)));
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Plugin discovery: scan failed for {Asm}", asm.GetName().Name);
            }
        }

        _logger.LogInformation("Plugin discovery: found {Count} plugin types", types.Count);
        return types;
    }

    private Assembly? ResolveAssembly(object? sender, ResolveEventArgs args)
    {
        // Nothing is resolved until a discovery run has recorded at least one non-blank folder.
        if (_pluginPaths.Count == 0)
        {
            return null;
        }

        if (_loadedAssemblies.TryGetValue(args.Name, out var loaded))
        {
            return loaded;
        }

        var requested = new AssemblyName(args.Name);
        foreach (var discoverPath in _pluginPaths)
        {
            if (!Directory.Exists(discoverPath))
            {
                continue;
            }

            // Probes by simple name only, so the first matching file that loads is returned
            // whatever its version.
            foreach (var probe in Directory.GetFiles(discoverPath, requested.Name + ".dll", SearchOption.AllDirectories))
            {
                try
                {
                    var asm = Assembly.LoadFile(probe);
                    _loadedAssemblies[args.Name] = asm;
                    return asm;
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Failed to resolve {Asm} from {Probe}", requested.Name, probe);
                }
            }
        }

        return null;
    }
}
