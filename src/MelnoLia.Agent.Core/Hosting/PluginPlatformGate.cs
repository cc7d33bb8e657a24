using System.Runtime.InteropServices;
using MelnoLia.Agent.Abstractions;

namespace MelnoLia.Agent.Core.Hosting;

/// <summary>
/// Decides whether a loaded plugin runs on the current host OS, from its
/// <see cref="IAgentPlugin.SupportedPlatforms"/>. A plugin is supported iff its
/// declaration is empty (unscoped) or it names a platform the agent is running on.
/// </summary>
public static class PluginPlatformGate
{
    /// <summary>True when <paramref name="plugin"/> declares no platform limit, or one the
    /// current host satisfies.</summary>
    public static bool IsSupported(IAgentPlugin plugin)
        => IsSupported(plugin.SupportedPlatforms, RuntimeInformation.IsOSPlatform);

    /// <summary>Seam for tests: <paramref name="isCurrentPlatform"/> stands in for
    /// <see cref="RuntimeInformation.IsOSPlatform"/>.</summary>
    public static bool IsSupported(
        IReadOnlyCollection<OSPlatform> supported, Func<OSPlatform, bool> isCurrentPlatform)
        => supported.Count == 0 || supported.Any(isCurrentPlatform);
}
