namespace MelnoLia.Agent.Core.Hosting;

/// <summary>
/// Carries the absolute paths the agent core hands to the privileged role
/// helper when it runs a role action.
/// </summary>
/// <remarks>
/// Tests can substitute their own <see cref="RoleHelperPaths"/> instance;
/// <see cref="Default"/> holds the production paths.
/// </remarks>
public sealed record RoleHelperPaths(
    string RequestFile,
    string StateDir,
    string ResultFile,
    string LogFile,
    string HelperFile)
{
    /// <summary>
    /// Production defaults.
    /// </summary>
    public static readonly RoleHelperPaths Default = new(
        RequestFile: "/run/melnolia-agent/role-request.json",
        StateDir: "/var/lib/melnolia-agent-role",
        ResultFile: "/var/lib/melnolia-agent-role/role-result.json",
        LogFile: "/var/lib/melnolia-agent-role/role.log",
        HelperFile: "/usr/lib/melnolia-agent/role-helper");
}
