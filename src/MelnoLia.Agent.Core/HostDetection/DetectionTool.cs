using Microsoft.Extensions.Logging;
using MelnoLia.Agent.Core.Processes;

namespace MelnoLia.Agent.Core.HostDetection;

/// <summary>Runs the host tools that service detection reads (dpkg-query, systemctl, docker, podman).</summary>
internal static class DetectionTool
{
    private static readonly TimeSpan ToolTimeout = TimeSpan.FromSeconds(10);

    /// <summary>The tool's result, or null when it is missing or cannot start; a cancellation still throws.</summary>
    public static async Task<ProcessRunResult?> TryRunAsync(
        this IProcessRunner runner, string file, IReadOnlyList<string> args, ILogger? logger, CancellationToken ct)
    {
        try
        {
            return await runner.RunAsync(new ProcessRunRequest(file, args, Timeout: ToolTimeout), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger?.LogDebug(ex, "{Tool} unavailable for service detection", file);
            return null;
        }
    }
}
