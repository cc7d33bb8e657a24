/*
 * Turns a plugin's assembly metadata into a version string. It prefers the informational version
 * with any "+" suffix removed, then the assembly version, and returns "0.0.0" when neither is
 * usable or when reading the attributes throws.
 */
using System.Reflection;

namespace MelnoLia.Agent.Plugins.Internal;

/// <summary>
/// Resolves the running plugin's semantic version for
/// <see cref="MelnoLia.Agent.Abstractions.IAgentPlugin.Version"/> from the assembly's
/// <see cref="AssemblyInformationalVersionAttribute"/>, falling back to the assembly version.
/// </summary>
internal static class PluginPackageVersion
{
    private const string Unknown = "0.0.0";

    internal static string Of(object plugin) =>
        plugin is null ? Unknown : FromAssembly(plugin.GetType().Assembly);

    internal static string FromAssembly(Assembly assembly)
    {
        if (assembly is null)
        {
            return Unknown;
        }

        try
        {
            var attribute = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            return Normalise(attribute?.InformationalVersion, assembly.GetName().Version?.ToString());
        }
        catch
        {
            // Any exception from reading the metadata gives "0.0.0" instead of reaching the
            // caller.
            return Unknown;
        }
    }

    internal static string Normalise(string? informationalVersion, string? assemblyVersion)
    {
        if (!string.IsNullOrWhiteSpace(informationalVersion))
        {
            // For example, "1.4.2+abc123" becomes "1.4.2". A value such as "+abc" trims to empty
            // and falls through to the assembly version.
            var plus = informationalVersion.IndexOf('+');
            var trimmed = (plus >= 0 ? informationalVersion[..plus] : informationalVersion).Trim();
            if (trimmed.Length > 0)
            {
                return trimmed;
            }
        }

        return string.IsNullOrWhiteSpace(assemblyVersion) ? Unknown : assemblyVersion.Trim();
    }
}
