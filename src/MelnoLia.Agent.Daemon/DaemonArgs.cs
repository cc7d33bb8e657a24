/*
 * Recognises a lone version or help argument on the daemon command line, reports the build's
 * version string, and supplies the usage text printed for help.
 */
using System.Reflection;

namespace MelnoLia.Agent.Daemon;

/// <summary>
/// Daemon-binary argv helpers used by <c>Program.Main</c>. Accepts
/// <c>--version</c> / <c>-v</c> / <c>version</c> and
/// <c>--help</c> / <c>-h</c> / <c>help</c> as the sole argument.
/// </summary>
public static class DaemonArgs
{
    /// <summary>
    /// Matches only when exactly one argument is given and it equals one spelling exactly,
    /// case-sensitively, so -V, or --version followed by a second argument, returns false.
    /// </summary>
    public static bool IsVersionFlag(string[] args) => args.Length == 1
        && (string.Equals(args[0], "--version", StringComparison.Ordinal)
            || string.Equals(args[0], "-v", StringComparison.Ordinal)
            || string.Equals(args[0], "version", StringComparison.Ordinal));

    /// <summary>
    /// Same exact, single-argument rule as IsVersionFlag.
    /// </summary>
    public static bool IsHelpFlag(string[] args) => args.Length == 1
        && (string.Equals(args[0], "--help", StringComparison.Ordinal)
            || string.Equals(args[0], "-h", StringComparison.Ordinal)
            || string.Equals(args[0], "help", StringComparison.Ordinal));

    /// <summary>
    /// Returns <see cref="AssemblyInformationalVersionAttribute"/> stripped of
    /// the <c>+</c> build-metadata suffix. Falls back to the raw assembly
    /// version when no informational version is present.
    /// </summary>
    public static string GetVersion()
    {
        var asm = typeof(DaemonArgs).Assembly;
        var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
        if (info != null && !string.IsNullOrWhiteSpace(info.InformationalVersion))
        {
            var raw = info.InformationalVersion;
            // For example, 1.4.2+abc123 returns 1.4.2; a value without a plus is returned whole.
            var plus = raw.IndexOf('+');
            return plus < 0 ? raw : raw[..plus];
        }
        // Reached when the attribute is absent or blank; 0.0.0 is used only if the assembly has no
        // version either.
        return asm.GetName().Version?.ToString() ?? "0.0.0";
    }

    /// <summary>
    /// Raw string literal: the indentation before the closing quotes is removed from every line, so
    /// the text prints flush left.
    /// </summary>
    public static string GetUsage() =>
        """
        MelnoLia Agent daemon (long-running host process).

        This is the daemon binary. Operators should not invoke it directly —
        use the melnolia-agent CLI for status / enrolment / diagnostics:

          melnolia-agent status        Show daemon status
          melnolia-agent plugins       List loaded plugins
          melnolia-agent capabilities  List advertised capability ids
          melnolia-agent ping          Liveness probe
          melnolia-agent enrol         Enrol this host against a panel

        Daemon binary flags:
          --version, -v   Print version and exit
          --help, -h      Print this message and exit

        Normal startup is via systemd:
          systemctl status melnolia-agent
          systemctl restart melnolia-agent

        Exit codes: 0 ok · 2 duplicate instance · 3 lock failure · 4 not enrolled.
        """;
}
