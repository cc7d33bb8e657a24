using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using MelnoLia.Agent.Abstractions;

namespace MelnoLia.Agent.Hub;

/// <summary>
/// Computes a stable hash for a plugin's identity. When the assembly's image
/// path is on disk we hash the bytes (catches in-place upgrades where the
/// version string is the same but the DLL changed); when the assembly was
/// loaded from memory we fall back to the plugin name + version and the
/// assembly identity.
/// </summary>
internal static class PluginHasher
{
    private const string Sha256Prefix = "sha256:";

    public static string ComputeHash(IAgentPlugin plugin)
    {
        ArgumentNullException.ThrowIfNull(plugin);
        var assembly = plugin.GetType().Assembly;
        var location = assembly.Location;
        // Location is empty for assemblies loaded from memory. File.Exists also covers a path
        // whose file has since been removed.
        if (!string.IsNullOrEmpty(location) && File.Exists(location))
        {
            return HashFile(location);
        }

        return HashIdentity(plugin.Name, plugin.Version, assembly);
    }

    internal static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        var digest = SHA256.HashData(stream);
        // Format is "sha256:" followed by 64 lowercase hex digits. File and identity hashes share
        // this prefix, so the prefix does not show which mode produced a hash.
        return Sha256Prefix + Convert.ToHexString(digest).ToLowerInvariant();
    }

    internal static string HashIdentity(string name, string version, Assembly asm)
    {
        // Fields are joined with '|'. Without a file, the hash changes only when the name, version
        // or assembly identity changes.
        var identity = $"{name}|{version}|{asm.FullName}|{asm.ImageRuntimeVersion}";
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(identity));
        return Sha256Prefix + Convert.ToHexString(digest).ToLowerInvariant();
    }
}
