using System.Reflection;
using System.Runtime.Loader;

namespace MelnoLia.Agent.Core.Plugins;

/// <summary>
/// A dedicated, COLLECTIBLE load context for HOT-LOADED plugins, used by
/// <see cref="DynamicPluginManager"/>.
/// </summary>
/// <remarks>
/// <para>
/// The default <see cref="AssemblyLoadContext"/> pins every dll it loads for the
/// process lifetime — fine for the cold-start static set, but a hot plugin must
/// be able to release its dlls. So each install gets its own collectible
/// context: <see cref="AssemblyLoadContext.Unload"/> on disable/uninstall
/// (<see cref="DynamicPluginManager.UnloadAsync"/>) releases the dlls once
/// nothing else references them.
/// </para>
/// <para>
/// <b>Shared-contract rule:</b> load falls through to the DEFAULT context for
/// any <c>MelnoLia.Agent.*</c> assembly and for any assembly the default
/// context can provide, so a plugin shares the host's <c>IAgentPlugin</c> /
/// <c>IPluginContext</c> / logging / DI types. Everything else, native dlls
/// included (<see cref="LoadUnmanagedDll"/>), resolves through the plugin's own
/// deps.json inside the context's folder.
/// </para>
/// </remarks>
internal sealed class PluginLoadContext : AssemblyLoadContext
{
    private readonly AssemblyDependencyResolver _resolver;

    /// <summary>
    /// The context name carries the moduleId so it can be told apart in diagnostics. The resolver
    /// reads the deps.json beside the entry path.
    /// </summary>
    public PluginLoadContext(string entryAssemblyPath, string moduleId)
        : base($"plugin:{moduleId}", isCollectible: true)
    {
        _resolver = new AssemblyDependencyResolver(entryAssemblyPath);
    }

    /// <summary>
    /// Returning null hands the request to the default context.
    /// </summary>
    protected override Assembly? Load(AssemblyName assemblyName)
    {
        // Host contract: always the default context (see class rule).
        if (assemblyName.Name is not null
            && assemblyName.Name.StartsWith("MelnoLia.Agent.", StringComparison.Ordinal))
        {
            return null;
        }

        // Resolution, in preference order:
        //  1. A copy the default context can provide — return null so the
        //     default context's copy is used.
        //  2. A copy the plugin's own deps.json resolves inside its install folder.
        //  3. null, leaving the fallback to the default context.
        try
        {
            // When found, this load happens in the default context, so that dependency stays
            // pinned for the process lifetime even after this context unloads.
            if (AssemblyLoadContext.Default.LoadFromAssemblyName(assemblyName) is not null)
            {
                return null;
            }
        }
        catch (FileNotFoundException) { /* not host-provided — resolve below */ }
        catch (FileLoadException) { /* host copy not loadable — resolve below */ }

        var resolved = _resolver.ResolveAssemblyToPath(assemblyName);
        // A null path means the plugin's deps.json has no entry; null then leaves resolution to
        // the default context.
        return resolved is null ? null : LoadFromAssemblyPath(resolved);
    }

    protected override nint LoadUnmanagedDll(string unmanagedDllName)
    {
        var resolved = _resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
        // IntPtr.Zero lets the runtime fall back to its normal native library probing.
        return resolved is null ? IntPtr.Zero : LoadUnmanagedDllFromPath(resolved);
    }
}
