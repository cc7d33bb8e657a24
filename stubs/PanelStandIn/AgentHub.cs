// Stands in for the control panel's /hubs/agent SignalR hub: the client certificate says which
// agent calls; each call is recorded on that agent's row or on the job it names.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.SignalR;

namespace MelnoLia.Agent.Stubs.PanelStandIn;

/// <summary>The agent hub: records what AgentHubClient, JobDispatcher and the step sink invoke.</summary>
public sealed class AgentHub(StandInState state, ILogger<AgentHub> logger) : Microsoft.AspNetCore.SignalR.Hub
{
    private AgentRecord Me => (AgentRecord)Context.Items["agent"]!;

    public override Task OnConnectedAsync()
    {
        var agent = state.AgentFor(Context.GetHttpContext()?.Connection.ClientCertificate);
        if (agent is null)
        {
            logger.LogWarning("Hub connection refused: no certificate of a known, unrevoked agent");
            Context.Abort();
            return Task.CompletedTask;
        }
        Context.Items["agent"] = agent;
        agent.ConnectionId = Context.ConnectionId;
        logger.LogInformation("Agent {AgentId} connected to the hub", agent.Id);
        return Task.CompletedTask;
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        if (Context.Items.TryGetValue("agent", out var a) && a is AgentRecord agent && agent.ConnectionId == Context.ConnectionId)
            agent.ConnectionId = null;
        return Task.CompletedTask;
    }

    public void AdvertiseCapabilitiesAsync(string manifestJson)
    {
        Me.Manifest = JsonNode.Parse(manifestJson);
        Me.ManifestAt = DateTimeOffset.UtcNow;
    }

    public void HeartbeatAsync(double? cpu, double? memory, long? diskFreeBytes, string? extraJson, string? version, string? localAddress)
    {
        Me.LastHeartbeat = new JsonObject
        {
            ["at"] = DateTimeOffset.UtcNow, ["cpu"] = cpu, ["memory"] = memory, ["diskFreeBytes"] = diskFreeBytes,
            ["extra"] = ParseOrText(extraJson), ["version"] = version, ["localAddress"] = localAddress,
        };
        if (version is not null) Me.Version = version;
    }

    public void JobLogAsync(Guid jobId, Guid? stepId, string stream, string line) =>
        Record(jobId, j => j.Logs.Add(new { at = DateTimeOffset.UtcNow, stepId, stream, line }));

    public void JobProgressAsync(Guid jobId, int percent, string? message) =>
        Record(jobId, j => j.Progress.Add(new { at = DateTimeOffset.UtcNow, percent, message }));

    public void JobStepCompletedAsync(Guid jobId, Guid stepId, int status, string? message) =>
        Record(jobId, j => j.Steps.Add(new { at = DateTimeOffset.UtcNow, stepId, status, statusName = StatusName(status), message }));

    public void JobCompletedAsync(Guid jobId, bool success, string? error) =>
        Record(jobId, j => j.Completed = new { at = DateTimeOffset.UtcNow, success, error });

    public void ReportAgentUpdateResultAsync(string receiptJson)
    {
        lock (Me.UpdateResults) Me.UpdateResults.Add(ParseOrText(receiptJson));
    }

    /// <summary>JobDispatcher's step status numbers.</summary>
    public static string StatusName(int status) => status switch
    {
        2 => "Succeeded", 3 => "Failed", 4 => "Skipped", 5 => "VerifyFailed", _ => $"Unknown({status})",
    };

    private void Record(Guid jobId, Action<JobRecord> change)
    {
        // A job the stand-in did not send (e.g. sent before a restart) still gets a row.
        var job = state.Jobs.GetOrAdd(jobId, id => new JobRecord { Id = id, AgentId = Me.Id });
        if (job.AgentId != Me.Id) throw new HubException($"job {jobId} belongs to another agent");
        lock (job) change(job);
    }

    /// <summary>The JSON in <paramref name="text"/>, or the text itself when it is not JSON.</summary>
    public static JsonNode? ParseOrText(string? text)
    {
        if (text is null) return null;
        try { return JsonNode.Parse(text); }
        catch (System.Text.Json.JsonException) { return JsonValue.Create(text); }
    }
}
