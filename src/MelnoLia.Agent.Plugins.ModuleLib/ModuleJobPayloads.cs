namespace MelnoLia.Agent.Plugins.ModuleLib;

/// <summary>
/// Install-shape payload of a module install job.
/// </summary>
public sealed record ModuleInstallPayload(
    string ModuleId,
    string Version,
    string DownloadUrl,
    string Sha256,
    string Signature,
    string SignatureAlgorithm);

/// <summary>Uninstall payload — JSON shape <c>{"ModuleId":"..."}</c>.</summary>
public sealed record ModuleUninstallPayload(string ModuleId);
