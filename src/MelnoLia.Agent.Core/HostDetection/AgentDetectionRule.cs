namespace MelnoLia.Agent.Core.HostDetection;

/// <summary>
/// One signal the agent can recognise as "this connection is an <c>X</c> server"
/// without any per-connection configuration. Matchers left empty are skipped:
///  • package — installed package names
///  • systemdUnit — systemd units
///  • port — local listener ports
///  • processName — process names
///  • containerImage — container image names
/// </summary>
public sealed class AgentDetectionRule
{
    /// <summary>Rule identifier.</summary>
    public Guid Id { get; init; }
    /// <summary>Human-readable name.</summary>
    public string DisplayName { get; init; }
    /// <summary>Free-text description.</summary>
    public string? Description { get; init; }
    /// <summary>Owning plugin module.</summary>
    public string PluginName { get; init; } = string.Empty;
    /// <summary>Disable a rule without deleting it.</summary>
    public bool IsEnabled { get; init; }
    /// <summary>Optional minimum agent version gate.</summary>
    public string? MinAgentVersion { get; init; }
    /// <summary>Package names whose presence matches the rule. Empty = package matcher unused.</summary>
    public string[]? PackageNames { get; init; } = Array.Empty<string>();
    /// <summary>systemd units to check (e.g. `ssh.service`). Empty = unused.</summary>
    public string[]? SystemdUnits { get; init; } = Array.Empty<string>();
    /// <summary>Local listener ports. Empty = unused.</summary>
    public PortRule[]? Ports { get; init; } = Array.Empty<PortRule>();
    /// <summary>Binary/process names to match (e.g. `sshd`, `nginx`). Empty = unused.</summary>
    public string[]? ProcessNames { get; init; } = Array.Empty<string>();
    /// <summary>Container-image name substrings. Empty = unused.</summary>
    public string[]? ContainerImages { get; init; } = Array.Empty<string>();
}

/// <summary>
/// One listener-port matcher. <see cref="Protocol"/> defaults to <c>tcp</c>.
/// </summary>
public sealed class PortRule
{
    /// <summary>
    /// This is 0 when not set. No range check is made here, so values outside 1–65535 pass through
    /// unchanged.
    /// </summary>
    public int Port { get; init; }
    /// <summary>
    /// The default applies only when the value is omitted. Nullable annotations are not enforced at
    /// runtime, so a deserializer setting an explicit null replaces it with null.
    /// </summary>
    public string Protocol { get; init; } = "tcp";
}
