// Stands in for the agent's plain-HTTP peers: the status aggregator (StatusNoteCommand), the mesh
// bridge daemon (BreakGlassBridgeClient) and the npm-net engine (NpmNetAgentPlugin, NpmNetApiClient).
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MelnoLia.Agent.Stubs.PanelStandIn;

/// <summary>A status note.</summary>
public sealed record NoteBody(string? Page, string? Text);

/// <summary>BreakGlassBridgeClient's /send body.</summary>
public sealed record SendBody(string? Destination, string? Content);

/// <summary>NpmNetApiClient's login body.</summary>
public sealed record LoginBody(string? Email, string? Password);

/// <summary>Maps the aggregator, mesh bridge and npm-net engine endpoints (plain HTTP port).</summary>
public static class PeerEndpoints
{
    public static void MapPeers(this IEndpointRouteBuilder peers, StandInState state)
    {
        // ── Status aggregator ──
        peers.MapPost("/notes", (NoteBody note) =>
        {
            if (string.IsNullOrWhiteSpace(note.Page) || string.IsNullOrWhiteSpace(note.Text))
                return Results.BadRequest(new { error = "page and text are both required" });
            lock (state.Notes)
            {
                var externalId = $"note-{state.Notes.Count + 1}";
                state.Notes.Add(new { externalId, page = note.Page, text = note.Text, at = DateTimeOffset.UtcNow });
                return Results.Json(new { externalId }, statusCode: 201);
            }
        });
        peers.MapGet("/notes", () => { lock (state.Notes) return state.Notes.ToArray(); });

        // ── Mesh bridge ──
        var bridge = state.Bridge;
        peers.MapGet("/identity", () => new { destinationHash = bridge.Identity });
        peers.MapGet("/inbox", (long? since) =>
        {
            lock (bridge)
            {
                var fresh = bridge.Inbox.Where(m => m.Seq > (since ?? 0)).ToArray();
                return new
                {
                    messages = fresh.Select(m =>
                        new { id = m.Id, source = m.Peer, content = Convert.ToBase64String(m.Content), received = m.At }),
                    cursor = fresh.Length > 0 ? fresh[^1].Seq : since ?? 0,
                };
            }
        });
        peers.MapPost("/send", (SendBody send) =>
        {
            byte[] content;
            try { content = Convert.FromBase64String(send.Content ?? ""); }
            catch (FormatException) { return Results.BadRequest(new { error = "content must be base64" }); }
            if (string.IsNullOrWhiteSpace(send.Destination) || content.Length == 0)
                return Results.BadRequest(new { error = "destination and content are required" });
            return Results.Json(new { id = bridge.Add(bridge.Sent, "out", send.Destination, content).Id });
        });

        // ── npm-net engine ──
        var npm = state.Npm;
        peers.MapGet("/api/cluster/health", () =>
        {
            lock (npm) return new { instance = npm.Instance, configSerial = npm.ConfigSerial, status = "ok" };
        });
        peers.MapPost("/api/auth/login", (LoginBody login) =>
        {
            if (login.Email != npm.Email || login.Password != npm.Password)
                return Error(401, "Invalid email or password");
            var token = StandInState.Hex(RandomNumberGenerator.GetBytes(24));
            lock (npm) npm.Tokens.Add(token);
            return Results.Json(new { token, expires = DateTimeOffset.UtcNow.AddHours(1) });
        });

        var hosts = peers.MapGroup("/api/proxyhosts").AddEndpointFilter(async (ctx, next) =>
        {
            var auth = ctx.HttpContext.Request.Headers.Authorization.ToString();
            bool ok;
            lock (npm) ok = auth.StartsWith("Bearer ", StringComparison.Ordinal) && npm.Tokens.Contains(auth[7..]);
            return ok ? await next(ctx) : Error(401, "Unauthorized");
        });
        hosts.MapGet("", () => { lock (npm) return Results.Json(npm.Hosts.Values.ToArray()); });
        hosts.MapGet("/{id:int}", (int id) => { lock (npm) return npm.Hosts.TryGetValue(id, out var h) ? Results.Json(h) : NotFound(id); });
        hosts.MapPost("", (JsonObject body) => Save(npm, null, body));
        hosts.MapPut("/{id:int}", (int id, JsonObject body) => Save(npm, id, body));
        hosts.MapDelete("/{id:int}", (int id) =>
        {
            lock (npm)
            {
                if (!npm.Hosts.Remove(id)) return NotFound(id);
                npm.ConfigSerial++;
                return Results.Json(true);
            }
        });
    }

    private static IResult Error(int status, string message) => Results.Json(new { error = new { message } }, statusCode: status);

    private static IResult NotFound(int id) => Error(404, $"proxy host {id} not found");

    /// <summary>Creates (id null) or updates (fields merged) a proxy host.</summary>
    private static IResult Save(NpmEngine npm, int? id, JsonObject body)
    {
        lock (npm)
        {
            JsonObject? old = null;
            if (id is { } existing && !npm.Hosts.TryGetValue(existing, out old)) return NotFound(existing);
            var host = old?.DeepClone().AsObject() ?? [];
            foreach (var (key, value) in body) host[key] = value?.DeepClone();
            if (host["domain_names"] is not JsonArray { Count: > 0 } domains
                || domains.Any(d => d?.GetValueKind() != JsonValueKind.String || string.IsNullOrWhiteSpace((string?)d)))
                return Error(400, "domain_names must be a non-empty list of names");
            var now = DateTimeOffset.UtcNow.ToString("O");
            host["id"] = id ??= npm.NextId();
            host["created_on"] ??= now;
            host["modified_on"] = now;
            host["enabled"] ??= true;
            npm.Hosts[id.Value] = host;
            npm.ConfigSerial++;
            return Results.Json(host, statusCode: old is null ? 201 : 200);
        }
    }
}
