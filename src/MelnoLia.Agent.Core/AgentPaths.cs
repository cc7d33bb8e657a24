using System.Runtime.InteropServices;

namespace MelnoLia.Agent.Core;

/// <summary>
/// Well-known filesystem locations the Agent uses on the host. All of these are
/// overridable through env vars so CI, unit tests, and developer workstations can
/// aim the Agent anywhere without touching production-system paths.
/// </summary>
public static class AgentPaths
{
    /// <summary>
    /// Directory that holds <c>appsettings.yml</c>.
    /// Override with <c>MELNOLIA_AGENT_CONFIG_DIR</c>.
    /// </summary>
    public static string ConfigDirectory =>
        OverrideOr("MELNOLIA_AGENT_CONFIG_DIR", DefaultConfigDirectory());

    /// <summary>
    /// Writeable data directory (under <c>ProgramData</c> on Windows, under <c>/var/lib</c> on
    /// Linux). Override with <c>MELNOLIA_AGENT_DATA_DIR</c>.
    /// </summary>
    public static string DataDirectory =>
        OverrideOr("MELNOLIA_AGENT_DATA_DIR", DefaultDataDirectory());

    /// <summary>
    /// Log root directory. Override with <c>MELNOLIA_AGENT_LOG_DIR</c>.
    /// </summary>
    public static string LogDirectory =>
        OverrideOr("MELNOLIA_AGENT_LOG_DIR", DefaultLogDirectory());

    /// <summary>
    /// Directory that is scanned for compiled plugin assemblies. Defaults to a
    /// <c>plugins</c> folder next to the agent executable on platforms other than
    /// Windows and Linux. Override with <c>MELNOLIA_AGENT_PLUGIN_DIR</c>.
    /// </summary>
    public static string PluginDirectory =>
        OverrideOr("MELNOLIA_AGENT_PLUGIN_DIR", DefaultPluginDirectory());

    /// <summary>
    /// Directory holding dynamically installed plugins, under the data directory by
    /// default. Override with <c>MELNOLIA_AGENT_DYNAMIC_PLUGIN_DIR</c>.
    /// </summary>
    public static string DynamicPluginDirectory =>
        OverrideOr(
            "MELNOLIA_AGENT_DYNAMIC_PLUGIN_DIR",
            System.IO.Path.Combine(DataDirectory, "plugins"));

    /// <summary>
    /// Directory for the control-plane keyring. Override with
    /// <c>MELNOLIA_AGENT_KEYRING_DIR</c>.
    /// </summary>
    public static string KeyRingDirectory =>
        OverrideOr("MELNOLIA_AGENT_KEYRING_DIR",
                   System.IO.Path.Combine(DataDirectory, "keys"));

    /// <summary>
    /// Local admin channel endpoint. On Windows this is a named-pipe PATH
    /// (prefixed with <c>\\.\pipe\</c>), on POSIX it's an absolute file path the
    /// Agent binds a Unix domain socket to. Override with
    /// <c>MELNOLIA_AGENT_ADMIN_SOCKET</c>.
    /// </summary>
    public static string AdminSocketPath =>
        OverrideOr("MELNOLIA_AGENT_ADMIN_SOCKET", DefaultAdminSocket());

    /// <summary>
    /// Each access re-reads the environment, so nothing is cached. Derived locations such as the
    /// keyring and dynamic plugins follow a DataDirectory override unless their own variable is
    /// set.
    /// </summary>
    private static string OverrideOr(string env, string fallback)
    {
        var value = System.Environment.GetEnvironmentVariable(env);
        // An empty variable counts as unset and falls back to the default. The value is not
        // trimmed, so a whitespace-only value is returned as is.
        return string.IsNullOrEmpty(value) ? fallback : value!;
    }

    private static string DefaultConfigDirectory()
    {
        // Windows is tested first, then Linux. Any other OS, such as macOS, falls through to a
        // per-user folder, e.g. <UserProfile>/.melnolia-agent/config.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                "MelnoLiaAgent");
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            return "/etc/melnolia-agent";
        return System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),
            ".melnolia-agent", "config");
    }

    private static string DefaultDataDirectory()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                "MelnoLiaAgent", "data");
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            return "/var/lib/melnolia-agent";
        return System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),
            ".melnolia-agent", "data");
    }

    private static string DefaultLogDirectory()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                "MelnoLiaAgent", "logs");
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            return "/var/log/melnolia-agent";
        return System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),
            ".melnolia-agent", "logs");
    }

    private static string DefaultPluginDirectory()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                "MelnoLiaAgent", "plugins");
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            return "/usr/lib/melnolia-agent/plugins";
        // On non-Windows, non-Linux hosts this fallback sits next to the executable, e.g.
        // <BaseDirectory>/plugins, rather than under the user profile like the other defaults.
        return System.IO.Path.Combine(
            System.AppContext.BaseDirectory, "plugins");
    }

    private static string DefaultAdminSocket()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return @"\\.\pipe\melnolia-agent";
        // Every non-Windows platform gets this path, including those whose other defaults fall
        // back to the user profile.
        return "/run/melnolia-agent/admin.sock";
    }
}
