using Microsoft.Extensions.Logging;
using MelnoLia.Agent.Core.Hosting;

namespace MelnoLia.Agent.Hub;

/// <summary>
/// Reports the outcome of a panel-pushed self-update once the agent is back on
/// a fresh process and has session.hello-ed against the panel.
/// </summary>
public sealed class AgentUpdateResultReporter(AgentUpdatePaths paths, ILogger<AgentUpdateResultReporter> logger)
{
    /// <summary>
    /// Delivers the staged result exactly once: returns true when
    /// <paramref name="send"/> was invoked and completed, false when there is
    /// nothing new to report. The requestId marker makes every boot after the
    /// first a no-op, and the HELLO / can-we-deliver-yet guard stays with the
    /// caller because only it knows whether the panel is currently reachable.
    ///
    /// The frame is sent before the marker is written: a crash in between
    /// re-reports on the next boot instead of losing the outcome forever.
    /// </summary>
    public async Task<bool> TryDeliverAsync(Func<string, Task> send, CancellationToken ct)
    {
        if (!File.Exists(paths.ResultFile)) return false;

        string json;
        string? requestId;
        try
        {
            // Parsed once: validates the file and hands back the requestId the
            // marker is compared against, without a second read pass.
            json = await File.ReadAllTextAsync(paths.ResultFile, ct).ConfigureAwait(false);
            using var document = System.Text.Json.JsonDocument.Parse(json);
            // A missing property and a JSON null both give a null requestId.
            requestId = document.RootElement.TryGetProperty("requestId", out var id) ? id.GetString() : null;
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException)
        {
            // A torn or unparsable result is left in place: there is nothing
            // meaningful to report from it.
            logger.LogWarning(ex, "[self-update] unreadable update result at {Path}", paths.ResultFile);
            return false;
        }

        // Without a requestId there is nothing to record as delivered, so the result is never
        // sent.
        if (string.IsNullOrEmpty(requestId)) return false;

        // Trimmed so a trailing newline in the marker file still compares equal.
        var delivered = File.Exists(paths.DeliveredFile)
            ? (await File.ReadAllTextAsync(paths.DeliveredFile, ct).ConfigureAwait(false)).Trim()
            : null;
        // The same id was already reported on an earlier boot. A new pushed update carries a new
        // requestId and passes this check.
        if (delivered == requestId) return false;

        // If send throws, the marker is not written, and the next call sends the same result
        // again.
        await send(json).ConfigureAwait(false);
        await File.WriteAllTextAsync(paths.DeliveredFile, requestId, ct).ConfigureAwait(false);
        logger.LogInformation("[self-update] reported update result {RequestId} to the panel", requestId);
        return true;
    }
}
