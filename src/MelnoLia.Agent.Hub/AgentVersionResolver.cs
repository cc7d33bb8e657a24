using System.Reflection;
using System.Text.RegularExpressions;

namespace MelnoLia.Agent.Hub;

/// <summary>
/// Single source for the agent version carried in HELLO.
/// </summary>
public static class AgentVersionResolver
{
    /// <summary>
    /// Numeric major.minor.patch prefix.
    /// </summary>
    private static readonly Regex Numeric = new(@"^\d+\.\d+\.\d+", RegexOptions.Compiled);

    /// <summary>
    /// Precedence: an explicit Hub:AgentVersion override, then the
    /// informational version the build pipeline bakes in, then the assembly
    /// version. Strings without a numeric release prefix normalize to null and
    /// fall through; anything with no usable value reports 0.0.0.
    /// </summary>
    public static string Resolve(string? configured, Assembly assembly)
    {
        // The override is only trimmed, not normalized, so "1.2.3-beta" is reported as written.
        if (!string.IsNullOrWhiteSpace(configured)) return configured.Trim();

        return Normalize(assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                             ?.InformationalVersion)
               ?? Normalize(assembly.GetName().Version?.ToString())
               ?? "0.0.0";
    }

    /// <summary>
    /// Keeps only the leading numeric major.minor.patch part, dropping any
    /// tail after it (pre-release, +commit, fourth component); strings without
    /// such a prefix yield null.
    /// </summary>
    public static string? Normalize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Anchored at the start, so "v1.2.3" and the two-part "1.2" yield null.
        var m = Numeric.Match(raw.Trim());
        return m.Success ? m.Value : null;
    }
}
