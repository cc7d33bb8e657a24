using System.Reflection;

namespace MelnoLia.Agent.Plugins.Internal;

/// <summary>
/// Resolves the semantic version an <see cref="Abstractions.IAgentPlugin"/> should report
/// from its own assembly metadata. Prefers <see cref="AssemblyInformationalVersionAttribute"/>
/// (which preserves pre-release suffixes that <see cref="Version"/> drops); strips any
/// build-metadata after a <c>+</c>. Falls back to the CLR assembly version, then "0.0.0".
/// </summary>
internal static class PluginPackageVersion
{
    private const string Unknown = "0.0.0";

    internal static string Of(object plugin)
        => plugin is null ? Unknown : FromAssembly(plugin.GetType().Assembly);

    internal static string FromAssembly(Assembly assembly)
    {
        if (assembly is null) return Unknown;
        try
        {
            var info = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                           ?.InformationalVersion;
            return Normalise(info, assembly.GetName().Version?.ToString());
        }
        catch
        {
            // Any reflection failure reports "0.0.0", so the Version getter never throws.
            return Unknown;
        }
    }

    internal static string Normalise(string? informationalVersion, string? assemblyVersion)
    {
        if (!string.IsNullOrWhiteSpace(informationalVersion))
        {
            var trimmed = informationalVersion!.Trim();
            // Example: "1.4.0-beta.2+abc123" becomes "1.4.0-beta.2". The pre-release tag is kept
            // and the build metadata is dropped.
            var plus = trimmed.IndexOf('+');
            if (plus >= 0) trimmed = trimmed.Substring(0, plus);
            trimmed = trimmed.Trim();
            // A value such as "+abc123" trims to empty. It then falls through to the assembly
            // version instead of returning "".
            if (trimmed.Length > 0) return trimmed;
        }
        if (!string.IsNullOrWhiteSpace(assemblyVersion))
            return assemblyVersion!.Trim();
        return Unknown;
    }
}
