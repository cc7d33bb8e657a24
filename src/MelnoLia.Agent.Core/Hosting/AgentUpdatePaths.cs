namespace MelnoLia.Agent.Core.Hosting;

/// <summary>
/// The well-known locations shared with the update helper. They are fixed contract
/// values — never derived from config.
/// </summary>
public sealed record AgentUpdatePaths(
    string RequestFile,
    string StatusFile,
    string ResultFile,
    string DeliveredFile,
    string HelperFile)
{
    /// <summary>
    /// Fixed absolute Linux paths. Request and status sit under /run, which is normally cleared at
    /// boot; result files sit under /var/lib and persist.
    /// </summary>
    public static readonly AgentUpdatePaths Default = new(
        RequestFile: "/run/melnolia-agent/update-request.json",
        StatusFile: "/run/melnolia-agent/status.json",
        ResultFile: "/var/lib/melnolia-agent-update/update-result.json",
        DeliveredFile: "/var/lib/melnolia-agent/update-result.delivered",
        HelperFile: "/usr/lib/melnolia-agent/update-helper");
}
