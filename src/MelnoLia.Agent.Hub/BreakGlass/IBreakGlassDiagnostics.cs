namespace MelnoLia.Agent.Hub.BreakGlass;

/// <summary>The diagnostics snapshot a `status`/`diagnostics` command returns.</summary>
public sealed record BreakGlassStatus(
    bool HubConnected,
    string? LastHubError,
    long UptimeSeconds,
    string Version,
    Guid AgentId);

/// <summary>
/// Read-only diagnostics sources for break-glass `status`/`diagnostics` commands.
/// No execution surface — every source here is observe-only.
/// </summary>
public interface IBreakGlassDiagnostics
{
    /// <summary>Quick health snapshot (hub link, uptime, version, identity).</summary>
    BreakGlassStatus CollectStatus();

    /// <summary>Tail of the newest local agent log file, capped at <paramref name="maxLines"/>.</summary>
    IReadOnlyList<string> CollectLogTail(int maxLines);
}
