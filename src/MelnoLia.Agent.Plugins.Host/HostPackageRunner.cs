using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MelnoLia.Agent.Core.Processes;

namespace MelnoLia.Agent.Plugins.Host;

/// <summary>
/// Shared helpers for the host.pkg.* handlers.
/// </summary>
internal static class HostPackageRunner
{
    /// <summary>
    /// Passed to every apt-get call so that apt does not stop at interactive prompts.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> NoninteractiveEnv = new Dictionary<string, string>
    {
        ["DEBIAN_FRONTEND"] = "noninteractive",
    };

    public static async Task<bool> IsInstalledAsync(IProcessRunner runner, string package, CancellationToken cancellationToken)
    {
        var result = await runner.RunAsync(new ProcessRunRequest(
            FileName: "dpkg-query",
            Arguments: new[] { "-W", "-f=${Status}", "--", package },
            WorkingDirectory: null,
            Environment: null,
            StandardInput: null,
            Timeout: null,
            OnStdout: null,
            OnStderr: null), cancellationToken).ConfigureAwait(false);
        // An unknown package makes dpkg-query fail, giving false. A package that was removed but
        // left its config files behind has a different status and also counts as not installed; one
        // on hold ("hold ok installed") is installed.
        return result.Success && result.Stdout.Contains("ok installed", StringComparison.Ordinal);
    }
}
