namespace MelnoLia.Agent.Hub;

/// <summary>
/// Thrown at agent startup when the host has no stored agent identity or no
/// persisted panel client certificate. Surfacing this as its own exception
/// type lets Main print a clean remediation message ("run melnolia-agent
/// enrol") instead of dumping a stack trace for a condition that is entirely
/// normal on a host that simply has not been enrolled yet.
/// </summary>
public sealed class AgentNotEnrolledException(string missingWhat)
    : InvalidOperationException(
        $"{missingWhat} — this host does not appear to be enrolled. " +
        "Run: melnolia-agent enrol --server <panel-url> --token <jwt> (mint the token in the panel under NetworkOps → Agents).");
