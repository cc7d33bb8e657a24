// Stands in for the control panel's REST side as EnrolCommand, ImportCommand, PanelApiClient,
// NetworkReportClient and ModuleLib (signing key, package download) call it.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace MelnoLia.Agent.Stubs.PanelStandIn;

/// <summary>EnrolCommand's request.</summary>
public sealed record EnrolBody(string? Token, string? CsrPem, string? Hostname, string? Platform, string? Version);

/// <summary>ImportCommand's request.</summary>
public sealed record ImportBody(string? Hostname, string? Platform, string? Version, Guid? ServerId, string? CertPem);

/// <summary>Maps the panel's endpoints (HTTPS port).</summary>
public static class PanelEndpoints
{
    public static void MapPanel(this IEndpointRouteBuilder panel, StandInState state)
    {
        panel.MapPost("/api/networkops/agents/enrol", (EnrolBody body) =>
        {
            if (body.Token is null || !CryptographicOperations.FixedTimeEquals(
                    Encoding.UTF8.GetBytes(body.Token), Encoding.UTF8.GetBytes(state.Pki.EnrolmentToken)))
                return Results.Json(new { error = "token_invalid" }, statusCode: 401);
            if (string.IsNullOrWhiteSpace(body.CsrPem)) return Results.BadRequest(new { error = "csrPem_required" });
            var id = Guid.NewGuid();
            X509Certificate2 cert;
            try { cert = state.Pki.SignCsr(body.CsrPem, id); }
            catch (Exception ex) when (ex is CryptographicException or ArgumentException)
            { return Results.BadRequest(new { error = "csr_invalid", detail = ex.Message }); }
            state.Agents[id] = new AgentRecord(id, cert) { Hostname = body.Hostname, Platform = body.Platform, Version = body.Version };
            return Results.Json(new
            {
                agentId = id, certPem = cert.ExportCertificatePem() + "\n", caPem = state.Pki.CaPem + "\n",
                caPemNext = (string?)null, certNotAfterUtc = cert.NotAfter.ToUniversalTime(),
            });
        });

        panel.MapPost("/api/networkops/agents/import", (HttpContext ctx, ImportBody body) =>
        {
            if (ctx.Connection.ClientCertificate is not { } cert)
                return Results.Json(new { error = "client_certificate_required" }, statusCode: 401);
            if (Pki.AgentIdOf(cert) is not { } id) return Results.BadRequest(new { error = "certificate_names_no_agent" });
            var known = state.Agents.TryGetValue(id, out var agent);
            if (known && agent!.Revoked) return Results.Json(new { error = "agent_revoked" }, statusCode: 403);
            agent = state.Agents.GetOrAdd(id, _ => new AgentRecord(id, cert));
            agent.Certificate = cert;
            agent.Hostname = body.Hostname ?? agent.Hostname;
            agent.Platform = body.Platform ?? agent.Platform;
            agent.Version = body.Version ?? agent.Version;
            agent.ServerId = body.ServerId ?? agent.ServerId;
            // The stand-in keeps no envelope-encryption keys, so none is ever restored.
            return Results.Json(new
            { agentId = id, created = !known, serverId = agent.ServerId, envelopeEncryptionRestored = false });
        });

        panel.MapGet("/api/modules/signing-key", () => Results.Json(state.Pki.Pin));

        // Everything below needs the client certificate of a known, unrevoked agent.
        var api = panel.MapGroup("/api").AddEndpointFilter(async (ctx, next) =>
        {
            if (state.AgentFor(ctx.HttpContext.Connection.ClientCertificate) is not { } agent)
                return Results.Json(new { error = "unknown_agent_certificate" }, statusCode: 401);
            ctx.HttpContext.Items["agent"] = agent;
            return await next(ctx);
        });
        static AgentRecord Caller(HttpContext ctx) => (AgentRecord)ctx.Items["agent"]!;

        api.MapGet("/modules/plugins/detection-rules", () => Results.Json(state.DetectionRules));

        api.MapPost("/modules/plugins/detected", (HttpContext ctx, JsonObject report) =>
        {
            Caller(ctx).Detections = report;
            return Results.Ok(new { accepted = (report["detections"] as JsonObject)?.Count ?? 0 });
        });

        api.MapPost("/modules/plugins/assign", (JsonObject request) =>
        {
            var name = (string?)request["pluginName"];
            var pkg = state.Modules.Values.Where(m => m.ModuleId == name)
                .MaxBy(m => Version.TryParse(m.Version, out var v) ? v : new Version());
            if (pkg is null) return Results.NotFound(new { success = false, message = $"no module published for '{name}'" });
            return Results.Json(new
            {
                success = true,
                assignment = new
                {
                    pluginName = pkg.ModuleId, version = pkg.Version, downloadUrl = pkg.DownloadPath, hash = pkg.Sha256,
                    configuration = request["configuration"] ?? new JsonObject(),
                },
            });
        });

        api.MapPost("/networkops/agents/me/network-report", (HttpContext ctx, JsonObject report) =>
        {
            Caller(ctx).NetworkReport = new JsonObject { ["at"] = DateTimeOffset.UtcNow, ["report"] = report };
            return Results.Json(new { publicIp = ctx.Connection.RemoteIpAddress?.ToString() });
        });

        api.MapGet("/modules/packages/{moduleId}/{version}", (string moduleId, string version) =>
            state.Modules.TryGetValue((moduleId, version), out var pkg)
                ? Results.File(pkg.Bytes, "application/octet-stream", $"{moduleId}.{version}.nupkg")
                : Results.NotFound(new { error = "no_such_package" }));
    }
}
