/*
 * Turns the assembly that defines a plugin's type into a version string, preferring the
 * informational version cut at "+", then the assembly version, and falling back to "0.0.0" for a
 * null plugin or assembly, blank values, or any exception while reading them.
 */
using System.Reflection;

namespace MelnoLia.Agent.Plugins.Internal;

/// <summary>
/// Resolves a plugin's own package version from the assembly that defines the
/// plugin type, for <see cref="MelnoLia.Agent.Abstractions.IAgentPlugin.Version"/>.
/// </summary>
internal static class PluginPackageVersion
{
    private const string Unknown = "0.0.0";

    internal static string Of(object plugin) => plugin == null
        ? Unknown
        : FromAssembly(plugin.GetType().Assembly);

    internal static string FromAssembly(Assembly? assembly)
    {
        if (assembly == null)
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
            var cut = informationalVersion!.IndexOf('+');
            // Drops build metadata, so "1.4.2+abc" yields "1.4.2"; a value like "+abc" trims to
            // empty and falls through to the assembly version.
            var trimmed = (cut >= 0 ? informationalVersion.Substring(0, cut) : informationalVersion).Trim();
            if (trimmed.Length > 0)
                return trimmed;
        }
        if (!string.IsNullOrWhiteSpace(assemblyVersion))
            return assemblyVersion!.Trim();
        return Unknown;
    }
}
