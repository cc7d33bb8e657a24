/*
 * Turns a plugin object into a version string. Of takes the runtime type's assembly, FromAssembly
 * reads its informational and assembly versions, and Normalise picks the first usable one. A null
 * plugin, a null assembly or any exception while reading the attributes all end in "0.0.0".
 */
using System.Reflection;

namespace MelnoLia.Agent.Plugins.Internal;

/// <summary>
/// Resolves a plugin's package version from its assembly: the informational
/// version without its "+build" metadata, else the assembly version, else "0.0.0".
/// </summary>
internal static class PluginPackageVersion
{
    private const string Unknown = "0.0.0";

    internal static string Of(object? plugin) =>
        plugin is null ? Unknown : FromAssembly(plugin.GetType().Assembly);

    internal static string FromAssembly(Assembly? assembly)
    {
        if (assembly is null)
            return Unknown;
        try
        {
            return Normalise(
                assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion,
                assembly.GetName().Version?.ToString());
        }
        catch
        {
            return Unknown;
        }
    }

    internal static string Normalise(string? informationalVersion, string? assemblyVersion)
    {
        if (!string.IsNullOrWhiteSpace(informationalVersion))
        {
            var plus = informationalVersion.IndexOf('+');
            // Example: "1.4.2+a1b2c3" becomes "1.4.2". An informational version of just "+a1b2c3"
            // leaves an empty core, so the assembly version is used instead.
            var core = (plus >= 0 ? informationalVersion[..plus] : informationalVersion).Trim();
            if (core.Length > 0)
                return core;
        }
        if (!string.IsNullOrWhiteSpace(assemblyVersion))
            return assemblyVersion.Trim();
        return Unknown;
    }
}
