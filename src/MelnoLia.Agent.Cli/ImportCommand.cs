using System.Net;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelnoLia.Agent.Cli;

/// <summary>
/// <para>
/// Re-registers a host with the panel using the client certificate already
/// stored in the agent's configuration directory.
/// </para>
///
/// <para>
/// <c>ss-agent import</c> covers the case where the <i>panel</i> lost the
/// <b>agent's</b> record, for example after a panel database restore, or because
/// the agent row was deleted. The certificate is still valid, so presenting it is
/// the host's proof of identity.
/// </para>
///
/// <para>
/// It mints no certificate. Only a host that can already authenticate can
/// re-register.
/// </para>
///
/// <para><b>Exit codes</b>:</para>
/// <list type="bullet">
///   <item><c>0</c> — imported, or already registered.</item>
///   <item><c>1</c> — usage, or no server reference.</item>
///   <item><c>2</c> — panel rejected the request (non-2xx), or the response could not be parsed.</item>
///   <item><c>3</c> — could not reach the panel (network, timeout, DNS, TLS).</item>
///   <item><c>4</c> — the machine certificate could not be loaded.</item>
///   <item><c>5</c> — no existing enrolment: certificate or key missing.</item>
/// </list>
///
/// <para>
/// <b>Automation contract.</b> Only the outcome and the reported agent id go to
/// stdout; errors go to stderr. Because the action is idempotent, provisioning
/// can simply call it at every boot.
/// </para>
/// </summary>
public static class ImportCommand
{
    /// <param name="args">CLI args after the verb.</param>
    /// <param name="handler">Test seam: a canned handler. A supplied handler is not disposed.</param>
    /// <param name="configDirOverride">Test seam: skip touching the real configuration directory.</param>
    /// <param name="stdout">Test seam: capture outcome text.</param>
    /// <param name="stderr">Test seam: capture error text.</param>
    public static async Task<int> RunAsync(
        string[] args,
        HttpMessageHandler? handler = null,
        string? configDirOverride = null,
        TextWriter? stdout = null,
        TextWriter? stderr = null)
    {
        var outw = stdout ?? Console.Out;
        var errw = stderr ?? Console.Error;

        var parsed = ParseArgs(args, errw);
        if (parsed is null) return 1;

        // Precedence runs from the test override, to --config-dir, to the platform default.
        var configDir = configDirOverride ?? parsed.ConfigDir ?? Core.AgentPaths.ConfigDirectory;
        var certPath  = Path.Combine(configDir, "agent.crt");
        var keyPath   = Path.Combine(configDir, "agent.key");
        var tomlPath  = Path.Combine(configDir, "hub.toml");

        // import re-registers an EXISTING agent. With no cert there is nothing to
        // present and nothing to re-register — that is `enrol`, a different job.
        if (!File.Exists(certPath) || !File.Exists(keyPath))
        {
            // The verb shown to the user is taken from the type name, so "ImportCommand" becomes
            // "import".
            errw.WriteLine($"No existing enrolment found at {certPath}. `{nameof(ImportCommand).Replace("Command", "", StringComparison.Ordinal).ToLowerInvariant()}` re-registers a host that already holds a certificate; use `enrol` for a first-time enrolment.");
            return 5;
        }

        // An explicit --server always wins over hub.toml. A blank value from either source ends up
        // as exit 1.
        var serverUrl = parsed.ServerUrl ?? ReadHubValue(tomlPath, "ServerUrl");
        if (string.IsNullOrWhiteSpace(serverUrl))
        {
            errw.WriteLine($"--server not given and no ServerUrl found in {tomlPath}. Pass --server https://panel.example.");
            return 1;
        }
        if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out var serverUri))
        {
            errw.WriteLine($"Server URL '{serverUrl}' is not an absolute URI. Pass --server https://panel.example.");
            return 1;
        }

        X509Certificate2 clientCert;
        try
        {
            // The PEM-loaded instance is disposed at the end of this block. Only the PKCS#12 copy
            // in clientCert is used afterwards.
            using var pem = X509Certificate2.CreateFromPemFile(certPath, keyPath);

            // Re-wrap through PKCS#12 so the handler can present the certificate
            // with its private key; off Windows the key set is ephemeral.
            clientCert = X509CertificateLoader.LoadPkcs12(
                pem.Export(X509ContentType.Pfx),
                password: null,
                keyStorageFlags: OperatingSystem.IsWindows()
                    ? X509KeyStorageFlags.DefaultKeySet
                    : X509KeyStorageFlags.EphemeralKeySet);
        }
        catch (Exception ex)
        {
            errw.WriteLine($"Could not load the client certificate from {certPath}: {ex.Message}");
            return 4;
        }

        // A test-supplied handler wins outright; otherwise present the machine
        // certificate over mTLS.
        HttpMessageHandler innerHandler;
        // A supplied handler never receives clientCert, but the certificate is still loaded above,
        // so exit 4 can be reached in tests too.
        if (handler is not null)
        {
            innerHandler = handler;
        }
        else
        {
            // ClientCertificates is only used when the option is Manual. Without it, no
            // certificate would be presented.
            innerHandler = new HttpClientHandler
            {
                ClientCertificateOptions = ClientCertificateOption.Manual,
                ClientCertificates = { clientCert },
            };
        }

        // The client disposes only a handler it created here. A supplied handler stays with the
        // caller, as the handler parameter documents.
        using var http = new HttpClient(innerHandler, disposeHandler: handler is null)
        {
            BaseAddress = serverUri,
            Timeout = TimeSpan.FromSeconds(30),
        };

        // Version falls back to "0.0.0" when the assembly carries no version. CertPem is null if
        // the file became unreadable after the existence check.
        var body = new ImportBody(
            Hostname: parsed.HostnameOverride ?? Environment.MachineName,
            Platform: RuntimeInformation.OSDescription,
            Version:  typeof(ImportCommand).Assembly.GetName().Version?.ToString() ?? "0.0.0",
            ServerId: parsed.ServerId,
            CertPem:  SafeReadAllText(certPath));

        HttpResponseMessage resp;
        try
        {
            resp = await http.PostAsJsonAsync("/api/networkops/agents/import", body)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            errw.WriteLine($"Could not reach {serverUrl}/api/networkops/agents/import: {ex.Message}");
            return 3;
        }

        if (!resp.IsSuccessStatusCode)
        {
            var detail = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            // The panel's response body goes to stderr as it is, which keeps stdout limited to the
            // outcome.
            errw.WriteLine($"Import rejected ({(int)resp.StatusCode}): {detail}");
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                // 401 here usually means the panel saw no client certificate at all,
                // e.g. a proxy that dropped client-cert forwarding.
                errw.WriteLine("The panel did not accept this host's certificate. Check that the reverse proxy forwards the client certificate (X-Client-Verify / X-Client-Cert) and that this agent's CA is still trusted by the panel.");
            }
            return 2;
        }

        ImportResult? result;
        try { result = await resp.Content.ReadFromJsonAsync<ImportResult>().ConfigureAwait(false); }
        catch (JsonException) { result = null; }

        // A body that is the literal JSON null, or no JSON at all, leaves null here.
        if (result is null)
        {
            errw.WriteLine("Import succeeded but the response could not be parsed.");
            return 2;
        }

        // Both outcomes are success: re-running import is the operator's standard
        // move when they are not sure whether a host re-registered.
        outw.WriteLine(result.Created
            ? $"Imported agent {result.AgentId} (row rebuilt)."
            : $"Agent {result.AgentId} already registered — nothing to do.");

        // Echo the binding so a provisioning script or a human can confirm which
        // server the panel bound this host to.
        if (result.ServerId is { } echoed)
        {
            outw.WriteLine($"Bound to server {echoed}.");
        }

        // The panel reports whether envelope encryption was restored for a rebuilt
        // row; surface it instead of leaving the operator to infer it later.
        if (result.Created && !result.EnvelopeEncryptionRestored)
        {
            outw.WriteLine("Note: envelope encryption was not restored — this agent will not be eligible for credential-carrying jobs until it re-enrols.");
        }

        // Restart nudge: the running daemon has to reconnect to pick up the row.
        outw.WriteLine("Restart the daemon to reconnect: systemctl restart melnolia-agent");
        // Both "created" and "already registered" exit 0, so it is safe to call this on every
        // boot.
        return 0;
    }

    // Nothing is printed on failure to read — the caller checks File.Exists first,
    // and an unreadable file simply sends no certificate text.
    private static string? SafeReadAllText(string path)
    {
        try { return File.ReadAllText(path); }
        catch { return null; }
    }

    // Reads a single scalar out of `hub.toml` from flat `Key = "value"` lines.
    // Deliberately not a general TOML parser.
    private static string? ReadHubValue(string tomlPath, string key)
    {
        if (!File.Exists(tomlPath)) return null;
        try
        {
            foreach (var line in File.ReadAllLines(tomlPath))
            {
                var trimmed = line.Trim();
                if (!trimmed.StartsWith(key, StringComparison.OrdinalIgnoreCase)) continue;
                var eq = trimmed.IndexOf('=');
                if (eq < 0) continue;
                return trimmed[(eq + 1)..].Trim().Trim('"');
            }
        }
        catch { /* treat an unreadable file as absent; the caller's check will fire */ }
        return null;
    }

    private static ParsedArgs? ParseArgs(string[] args, TextWriter errw)
    {
        // Only `--flag value` pairs; -s is the one short form, for --server.
        string? serverUrl = null, hostnameOverride = null, configDir = null;
        Guid? serverId = null;
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--server" or "-s":
                    // The pre-increment consumes the value. A flag given as the last argument runs
                    // past the end and is a usage error.
                    if (++i >= args.Length) { errw.WriteLine("--server needs a value"); return null; }
                    serverUrl = args[i];
                    break;
                case "--hostname":
                    if (++i >= args.Length) { errw.WriteLine("--hostname needs a value"); return null; }
                    hostnameOverride = args[i];
                    break;
                case "--config-dir":
                    if (++i >= args.Length) { errw.WriteLine("--config-dir needs a value"); return null; }
                    configDir = args[i];
                    break;
                case "--server-id":
                    if (++i >= args.Length) { errw.WriteLine("--server-id needs a value"); return null; }
                    // An early UX check (exit 1) so a typo fails here rather than
                    // at the panel.
                    if (!Guid.TryParse(args[i], out var parsedServerId))
                    {
                        errw.WriteLine("--server-id must be a GUID");
                        return null;
                    }
                    serverId = parsedServerId;
                    break;
                default:
                    errw.WriteLine($"Unknown arg: {args[i]}");
                    return null;
            }
        }
        // No flag is required, so an empty argument list produces a record with every field null.
        return new ParsedArgs(serverUrl, hostnameOverride, configDir, serverId);
    }

    private sealed record ParsedArgs(
        string? ServerUrl,
        string? HostnameOverride,
        string? ConfigDir,
        Guid? ServerId);

    /// <summary>
    /// These JSON names are the request contract with the panel, so renaming a property here would
    /// not change what is sent.
    /// </summary>
    private sealed record ImportBody(
        [property: JsonPropertyName("hostname")] string Hostname,
        [property: JsonPropertyName("platform")] string Platform,
        [property: JsonPropertyName("version")]  string Version,
        [property: JsonPropertyName("serverId")] Guid? ServerId,
        [property: JsonPropertyName("certPem")]  string? CertPem);

    /// <summary>
    /// If "created" or "envelopeEncryptionRestored" is missing from the response, it defaults to
    /// false.
    /// </summary>
    private sealed record ImportResult(
        [property: JsonPropertyName("agentId")] Guid AgentId,
        [property: JsonPropertyName("created")] bool Created,
        [property: JsonPropertyName("serverId")] Guid? ServerId,
        [property: JsonPropertyName("envelopeEncryptionRestored")] bool EnvelopeEncryptionRestored);
}
