// Stands in for the operator's side of the control panel: /stub/ calls that send the agent jobs,
// cancels, relay requests, revocations, rules, modules and break-glass commands, and read back.
using System.IO.Compression;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelnoLia.Agent.Abstractions;
using MelnoLia.Agent.Core.HostDetection;
using MelnoLia.Agent.Hub.BreakGlass;
using Microsoft.AspNetCore.SignalR;

namespace MelnoLia.Agent.Stubs.PanelStandIn;

/// <summary>A /stub/jobs step; Args may be a JSON object or a JSON string.</summary>
public sealed record StubStep(string? Title, string? CapabilityId, JsonElement? Args, Dictionary<string, string>? Headers, bool IsVerifyStep);

/// <summary>A /stub/jobs request in DispatchPayload's shape; CapabilityId is ExecuteJob's outer id.</summary>
public sealed record StubJob(string? CapabilityId, string? JobType, List<StubStep>? Steps);

/// <summary>A /stub/modules request.</summary>
public sealed record StubModule(string? ModuleId, string? Version, string? Folder);

/// <summary>A /stub/breakglass request; Sig, when given, replaces the stand-in's own signature.</summary>
public sealed record StubBreakGlass(string? Command, string? Args, string? Sig = null);

/// <summary>Maps the /stub/ control calls (plain HTTP port).</summary>
public static class StubControls
{
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web) { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private static readonly JsonSerializerOptions AsDeclared = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static void MapStubControls(this IEndpointRouteBuilder stub, StandInState state, IHubContext<AgentHub> hub)
    {
        stub.MapGet("/stub/agents", () => state.Agents.Values);

        stub.MapPost("/stub/jobs", async (Guid? agent, StubJob job) =>
        {
            if (Pick(state, agent) is not { ConnectionId: { } conn } target) return NoAgent(agent, "connected");
            var steps = job.Steps ?? [];
            if (steps.Any(s => string.IsNullOrWhiteSpace(s.CapabilityId)))
                return Results.BadRequest(new { error = "every step needs a capabilityId" });
            var payload = new JsonObject
            {
                ["jobType"] = job.JobType ?? "stub",
                ["steps"] = new JsonArray(steps.Select((s, i) => (JsonNode)new JsonObject
                {
                    ["stepId"] = Guid.NewGuid(), ["order"] = i, ["title"] = s.Title ?? s.CapabilityId,
                    ["capabilityId"] = s.CapabilityId,
                    // DispatchStep.Args is the handler's JSON body as a string.
                    ["args"] = s.Args is not { ValueKind: not JsonValueKind.Null } a ? null
                        : a.ValueKind == JsonValueKind.String ? a.GetString() : a.GetRawText(),
                    ["headers"] = JsonSerializer.SerializeToNode(s.Headers), ["isVerifyStep"] = s.IsVerifyStep,
                }).ToArray()),
            };
            var record = new JobRecord
            {
                Id = Guid.NewGuid(), AgentId = target.Id, Payload = payload,
                CapabilityId = job.CapabilityId ?? steps.FirstOrDefault()?.CapabilityId ?? "job",
            };
            state.Jobs[record.Id] = record;
            await hub.Clients.Client(conn).SendAsync("ExecuteJob", record.Id, record.CapabilityId, payload.ToJsonString());
            return Results.Json(new { jobId = record.Id, agentId = target.Id, payload });
        });

        stub.MapGet("/stub/jobs/{jobId:guid}", (Guid jobId) =>
        {
            if (!state.Jobs.TryGetValue(jobId, out var j)) return NoJob;
            lock (j) return Results.Text(JsonSerializer.Serialize(j, Web), "application/json");
        });

        stub.MapPost("/stub/jobs/{jobId:guid}/cancel", async (Guid jobId) =>
        {
            if (!state.Jobs.TryGetValue(jobId, out var j)) return NoJob;
            if (state.Agents.GetValueOrDefault(j.AgentId)?.ConnectionId is not { } conn) return NoAgent(j.AgentId, "connected");
            await hub.Clients.Client(conn).SendAsync("ExecuteJob", jobId, "control.cancel", "{}");
            return Results.Json(new { jobId, cancelSent = true });
        });

        stub.MapPost("/stub/relay", async (Guid? agent, EngineRelayRequest request, CancellationToken ct) =>
            Pick(state, agent) is not { ConnectionId: { } conn } ? NoAgent(agent, "connected")
                : Results.Json(await hub.Clients.Client(conn).InvokeAsync<EngineRelayResponse>("RelayEngineRequest", request, ct)));

        stub.MapPost("/stub/revoke", async (Guid? agent, string? reason) =>
        {
            if (Pick(state, agent) is not { } target) return NoAgent(agent, "known");
            target.Revoked = true;
            var conn = target.ConnectionId;
            if (conn is not null) await hub.Clients.Client(conn).SendAsync("RevokedByOperator", reason ?? "revoked by operator");
            return Results.Json(new { agentId = target.Id, revoked = true, notified = conn is not null });
        });

        stub.MapPut("/stub/detection-rules", (AgentDetectionRule[] rules) => state.DetectionRules = rules);

        stub.MapPost("/stub/modules", (StubModule m) =>
        {
            if (string.IsNullOrWhiteSpace(m.ModuleId) || string.IsNullOrWhiteSpace(m.Version) || !Directory.Exists(m.Folder))
                return Results.BadRequest(new { error = "moduleId, version and an existing folder are required" });
            var bytes = Pack(m.ModuleId, m.Version, m.Folder);
            var pkg = new ModulePackage(m.ModuleId, m.Version, bytes,
                Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), Convert.ToBase64String(state.Pki.Sign(bytes)));
            state.Modules[(pkg.ModuleId, pkg.Version)] = pkg;
            // ModuleInstallPayload's own (PascalCase) shape, ready to be a module.install step's args.
            return Results.Json(new
            {
                pkg.ModuleId, pkg.Version, DownloadUrl = pkg.DownloadPath, pkg.Sha256, pkg.Signature, SignatureAlgorithm = "Ed25519",
            }, AsDeclared);
        });

        stub.MapPost("/stub/breakglass", (Guid? agent, StubBreakGlass b) =>
        {
            if (Pick(state, agent) is not { } target) return NoAgent(agent, "known");
            if (string.IsNullOrWhiteSpace(b.Command)) return Results.BadRequest(new { error = "command is required" });
            var cmd = new BreakGlassCommand
            {
                AgentId = target.Id, Command = b.Command, Args = b.Args, IssuedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                Nonce = StandInState.Hex(RandomNumberGenerator.GetBytes(16)),
            };
            cmd.Sig = b.Sig ?? Convert.ToBase64String(state.Pki.Sign(BreakGlassEnvelope.CommandCanonicalBytes(cmd)));
            var m = state.Bridge.Add(state.Bridge.Inbox, "in", state.Bridge.PanelNode,
                JsonSerializer.SerializeToUtf8Bytes(cmd, BreakGlassEnvelope.Json));
            return Results.Json(new { inboxId = m.Id, command = cmd });
        });

        stub.MapGet("/stub/breakglass/replies", () =>
        {
            MeshMessage[] sent;
            lock (state.Bridge) sent = state.Bridge.Sent.ToArray();
            return sent.Select(m => new
            {
                id = m.Id, destination = m.Peer, toPanel = m.Peer == state.Bridge.PanelNode, sentAt = m.At,
                reply = AgentHub.ParseOrText(System.Text.Encoding.UTF8.GetString(m.Content)),
                agentSigValid = ReplySignatureValid(state, m.Content),
            });
        });
    }

    /// <summary>The named agent, else the one connected agent, else the one known agent.</summary>
    private static AgentRecord? Pick(StandInState state, Guid? agent)
    {
        if (agent is { } id) return state.Agents.GetValueOrDefault(id);
        var live = state.Agents.Values.Where(a => !a.Revoked).ToList();
        return live.Where(a => a.ConnectionId is not null).ToList() is [var connected] ? connected
            : live is [var only] ? only : null;
    }

    private static readonly IResult NoJob = Results.NotFound(new { error = "no_such_job" });

    private static IResult NoAgent(Guid? agent, string what) => Results.Json(new
    {
        error = agent is null ? $"name the agent (?agent=<id>): not exactly one is {what}" : $"agent {agent} is not {what}",
    }, statusCode: 409);

    /// <summary>A .nupkg: a minimal nuspec plus the folder's files under lib/net10.0/.</summary>
    private static byte[] Pack(string id, string version, string folder)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            using (var w = new StreamWriter(zip.CreateEntry($"{id}.nuspec").Open()))
                w.Write($"<package><metadata><id>{SecurityElement.Escape(id)}</id><version>{SecurityElement.Escape(version)}</version>"
                    + "<authors>stand-in</authors><description>stand-in</description></metadata></package>");
            foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
                zip.CreateEntryFromFile(file, "lib/net10.0/" + Path.GetRelativePath(folder, file).Replace('\\', '/'));
        }
        return ms.ToArray();
    }

    /// <summary>Checks a reply's agentSig (ECDSA P-256, P1363) against the agent's enrolled certificate.</summary>
    private static bool? ReplySignatureValid(StandInState state, byte[] content)
    {
        try
        {
            var reply = JsonSerializer.Deserialize<BreakGlassReply>(content, BreakGlassEnvelope.Json);
            if (reply is null || !state.Agents.TryGetValue(reply.AgentId, out var agent)) return null;
            using var key = agent.Certificate.GetECDsaPublicKey();
            return key is not null && key.VerifyData(
                BreakGlassEnvelope.ReplyCanonicalBytes(reply.AgentId, reply.Nonce, reply.Result.GetRawText()),
                Convert.FromBase64String(reply.AgentSig), HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException)
        {
            return false;
        }
    }
}
