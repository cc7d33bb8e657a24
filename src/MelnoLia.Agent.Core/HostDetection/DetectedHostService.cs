namespace MelnoLia.Agent.Core.HostDetection;

/// <summary>
/// One detected host-resident service. Plain data contract: which known host
/// services are present on the machine, with their systemd unit and active state.
/// </summary>
/// <param name="PackageName">Known host-service package name, e.g. "openssh-server",
/// "nginx".</param>
/// <param name="IsInstalled">True when the package appears installed.</param>
/// <param name="SystemdUnit">Associated systemd unit name (e.g. "ssh.service"), or null when
/// the package has no systemd unit on this host.</param>
/// <param name="IsUnitActive">True when <see cref="SystemdUnit"/> is currently active.</param>
public sealed record DetectedHostService(
    string PackageName,
    bool IsInstalled,
    string? SystemdUnit,
    bool IsUnitActive);
