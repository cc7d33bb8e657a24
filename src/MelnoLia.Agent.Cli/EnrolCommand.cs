using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Serialization;
using MelnoLia.Agent.Core;

namespace MelnoLia.Agent.Cli;

/// <summary>
/// Implements <c>melnolia-agent enrol --server &lt;url&gt; --token &lt;X&gt;</c>.
///
/// Two-phase enrolment:
///   1. Generate a P-256 keypair locally + a CSR with <c>CN=agent</c>.
///   2. POST <c>{ token, csrPem, hostname, platform, version }</c> to
///      <c>&lt;serverUrl&gt;/api/networkops/agents/enrol</c> (anonymous endpoint;
///      token in body is the entire credential).
///   3. Server signs the CSR with its TLS intermediate, records the
///      agent + cert SHA-256 in <c>ss_agents</c> / <c>ss_agent_certs</c>,
///      consumes the token, and returns <c>{ agentId, certPem, caPem }</c>.
///   4. Persist the <c>cert + key + chain</c> under
///      <c>%ProgramData%\MelnoLia\agent\</c> on Windows or
///      <c>/etc/melnolia-agent</c> on Linux; ACL the key file so only the
///      service account can read it.
///   5. Print the agentId so the operator can paste it into the MelnoLia UI
///      verification step (Settings → Approved agents → Verify identity).
/// </summary>
public static class EnrolCommand
{
    // ── Wire types — match MelnoLia.Server's EnrolController. The JSON
    //    keys on the wire are camelCase.

    private sealed record EnrolRequest(
        [property: JsonPropertyName("token")]    string Token,
        [property: JsonPropertyName("csrPem")]   string CsrPem,
        [property: JsonPropertyName("hostname")] string Hostname,
        [property: JsonPropertyName("platform")] string Platform,
        [property: JsonPropertyName("version")]  string Version);

    /// <summary>
    /// CertNotAfterUtc is not nullable. If the field is absent it deserializes to DateTime's
    /// default and is printed as such, because it is not validated below.
    /// </summary>
    private sealed record EnrolResponse(
        [property: JsonPropertyName("agentId")]         Guid     AgentId,
        [property: JsonPropertyName("certPem")]         string   CertPem,
        [property: JsonPropertyName("caPem")]           string   CaPem,
        [property: JsonPropertyName("caPemNext")]       string?  CaPemNext,
        [property: JsonPropertyName("certNotAfterUtc")] DateTime CertNotAfterUtc);

    /// <summary>
    /// Exit codes: 0 enrolled, 1 bad arguments, 2 server refused or sent a bad response, 3 server
    /// unreachable, 4 filesystem failure, 5 already enrolled without --force.
    /// </summary>
    public static async Task<int> RunAsync(
        string[] args,
        HttpMessageHandler? handler     = null,
        string? configDirOverride       = null,
        TextWriter? stdout              = null,
        TextWriter? stderr              = null)
    {
        // Callers can pass a handler to test the network path (the unit
        // tests do). Other callers (Cli Program.cs) leave it null and we
        // create a normal HttpClientHandler.
        var outw = stdout ?? Console.Out;
        var errw = stderr ?? Console.Error;

        var parsed = ParseArgs(args, errw);
        if (parsed is null) return 1;

        // Precedence: the parameter override, then --config-dir, then the platform default.
        var configDir = configDirOverride ?? parsed.ConfigDir ?? AgentPaths.ConfigDirectory;
        var certPath = Path.Combine(configDir, "agent.crt");
        var keyPath  = Path.Combine(configDir, "agent.key");
        var caPath   = Path.Combine(configDir, "agent-ca.crt");
        var tomlPath = Path.Combine(configDir, "hub.toml");

        // Only agent.crt is checked. A leftover agent.key, agent-ca.crt or hub.toml alone does not
        // block enrolment and is overwritten.
        if (File.Exists(certPath) && !parsed.Force)
        {
            errw.WriteLine($"Existing enrolment present at {certPath}. Pass --force to overwrite, "
                + "or revoke + remove the existing files first.");
            return 5;
        }

        // Ensure the config dir exists. install.ps1 / install.sh run as
        // SYSTEM / root so this should succeed; if it doesn't, surface
        // the underlying error rather than swallowing it.
        try                                  { Directory.CreateDirectory(configDir); }
        catch (Exception ex)                 { errw.WriteLine($"Failed to create config directory {configDir}: {ex.Message}"); return 4; }

        // Generate the keypair + CSR locally. NIST-P-256, subject CN=agent.
        // Server-side TlsEnrolmentService validates that the CN matches the
        // special identifier the agentId was minted with on the matching
        // token, so the literal "agent" string is fixed.
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var csr = new CertificateRequest("CN=agent", ecdsa, HashAlgorithmName.SHA256);
        var csrDer = csr.CreateSigningRequest();
        var csrPem = PemEncode("CERTIFICATE REQUEST", csrDer);
        // The private key never goes into the request body. Only the CSR leaves the machine, and
        // the key stays in memory until it is written last.
        var keyPem = PemEncode("PRIVATE KEY",          ecdsa.ExportPkcs8PrivateKey());

        // If MachineName throws, the hostname sent is "unknown".
        var hostname = parsed.HostnameOverride ?? DetectHostname();
        var platform = RuntimeInformation.OSDescription;
        // An assembly with no version reports "0.0.0".
        var version  = typeof(EnrolCommand).Assembly.GetName().Version?.ToString() ?? "0.0.0";

        var body = new EnrolRequest(parsed.Token, csrPem, hostname, platform, version);

        // The handler is disposed only when it is created here, so a caller-supplied handler stays
        // usable after this method returns.
        using var http = new HttpClient(handler ?? new HttpClientHandler(), disposeHandler: handler is null)
        {
            BaseAddress = new Uri(parsed.ServerUrl),
            Timeout     = TimeSpan.FromSeconds(30),
        };

        HttpResponseMessage resp;
        try
        {
            resp = await http.PostAsJsonAsync("/api/networkops/agents/enrol", body).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            errw.WriteLine($"Could not reach {parsed.ServerUrl}/api/networkops/agents/enrol: {ex.Message}");
            return 3;
        }

        // On a non-success status the body is read as text and never parsed as an EnrolResponse.
        if (!resp.IsSuccessStatusCode)
        {
            // Surface the server's body for diagnostic purposes — typical
            // shapes are { token_invalid }, { agentId_required }, etc.
            var bodyText = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            errw.WriteLine($"Server refused enrolment: HTTP {(int)resp.StatusCode}");
            if (!string.IsNullOrWhiteSpace(bodyText)) errw.WriteLine($"  detail: {bodyText.Trim()}");
            return 2;
        }

        EnrolResponse? enrolResponse;
        try { enrolResponse = await resp.Content.ReadFromJsonAsync<EnrolResponse>().ConfigureAwait(false); }
        catch (Exception ex) { errw.WriteLine($"Server response was not a valid EnrolResponse: {ex.Message}"); return 2; }
        // Guid.Empty is rejected as well as null, because an empty agentId would be written to
        // hub.toml as a real identity.
        if (enrolResponse is null || enrolResponse.AgentId == Guid.Empty || string.IsNullOrWhiteSpace(enrolResponse.CertPem) || string.IsNullOrWhiteSpace(enrolResponse.CaPem))
        {
            errw.WriteLine("Server response missing required fields (agentId, certPem, caPem).");
            return 2;
        }

        // Persist. agent.crt 0644 (public), agent.key 0600 + chown melnolia-agent
        // (private key — only the service account should read it), agent-ca.crt 0644
        // (public).
        try
        {
            // Persist the signing CA + the next CA (if any). Both land in
            // agent-ca.crt so the daemon's normal chain unioning sees both
            // trust anchors before AND after a CA rotation. Without the
            // next CA, during the 30-day overlap window before flipping
            // melnolia.ca.previous → melnolia.ca, the agent would
            // reject its newly-rotated cert (signed by next CA) at the first
            // mTLS hand-shake. caPemNext is null when no rotation is
            // pending; we just persist the signing CA in that case.
            var caChain = enrolResponse.CaPem.TrimEnd('\n', '\r', ' ');
            // Each PEM has its trailing whitespace trimmed and the two are joined with one
            // newline. For example, "A\n" and "B\n" become "A\nB", with no final newline.
            if (!string.IsNullOrWhiteSpace(enrolResponse.CaPemNext))
            {
                caChain = caChain + "\n" + enrolResponse.CaPemNext!.TrimEnd('\n', '\r', ' ');
            }

            // The cert is written first and the key last, and the check above looks only at
            // agent.crt. If a later write fails, agent.crt still exists, so the next run stops
            // with exit 5 unless --force is passed.
            WriteAtomic(certPath,  enrolResponse.CertPem, mode: 0x1A4); // 0644
            WriteAtomic(caPath,    caChain,   mode: 0x1A4); // 0644
            WriteAtomic(keyPath,   keyPem,    mode: 0x180); // 0600

            // Emit a minimal hub.toml so a fresh install can start the
            // service and have the daemon find the right
            // ServerUrl + AgentId. The operator owns the file and can
            // hand-edit it later — re-running
            // `enrol --force` overwrites it, which is intentional: enrolment
            // is the canonical source of the agent's identity.
            var toml = new StringBuilder();
            toml.AppendLine("# Generated by `melnolia-agent enrol`.");
            toml.AppendLine("# The [Hub].AgentId and cert paths must match what's in the");
            toml.AppendLine("# leaf cert at CertPath or the daemon will fail to start.");
            toml.AppendLine("# Lives alongside agent.toml — daemon loads both.");
            toml.AppendLine();
            toml.AppendLine("[Hub]");
            // TomlString escapes only backslash and double quote. A Windows path C:\ProgramData is
            // written as "C:\\ProgramData".
            toml.AppendLine($"ServerUrl = {TomlString(parsed.ServerUrl)}");
            // The invariant culture keeps the interpolation culture-independent. Guid.ToString()
            // gives the hyphenated 36-character form.
            toml.AppendLine(CultureInfo.InvariantCulture, $"AgentId   = {TomlString(enrolResponse.AgentId.ToString())}");
            toml.AppendLine($"CertPath  = {TomlString(certPath)}");
            toml.AppendLine($"KeyPath   = {TomlString(keyPath)}");
            toml.AppendLine($"CaPath    = {TomlString(caPath)}");
            // The job limit is always 1 in a generated file. Since --force regenerates the file,
            // hand edits to it are lost on re-enrolment.
            toml.AppendLine("MaxParallelJobs = 1");
            WriteAtomic(tomlPath, toml.ToString(), mode: 0x1A4); // 0644
        }
        catch (Exception ex)
        {
            errw.WriteLine($"Failed to persist enrolment files: {ex.Message}");
            return 4;
        }

        outw.WriteLine($"Enrolled as agent {enrolResponse.AgentId}.");
        outw.WriteLine($"  cert valid until: {enrolResponse.CertNotAfterUtc:O}");
        outw.WriteLine($"  config written to: {configDir}");
        outw.WriteLine();
        // The next-step line depends on the OS. Windows runs the agent as a
        // service; Linux enables it through systemd.
        foreach (var line in NextStepLines(OperatingSystem.IsWindows()))
            outw.WriteLine(line);

        return 0;
    }

    /// <summary>
    /// Post-enrolment "what to do next" lines, split out as a pure function so
    /// the Windows/Linux divergence is unit-testable.
    /// </summary>
    internal static IReadOnlyList<string> NextStepLines(bool isWindows) => isWindows
        ? new[]
        {
            "Next: Start-Service melnolia-agent   (or re-run install.ps1, which starts it)",
            "Then: melnolia-agent status          (talks to the service over its named pipe)",
        }
        : new[]
        {
            "Next: systemctl enable --now melnolia-agent",
            "Then: journalctl -u melnolia-agent -f   (look for READY=1)",
        };

    // ── Privates ─────────────────────────────────────────────────────────

    private sealed record ParsedArgs(string ServerUrl, string Token, string? HostnameOverride, string? ConfigDir, bool Force);

    private static ParsedArgs? ParseArgs(string[] args, TextWriter errw)
    {
        string? server = null, token = null, hostname = null, configDir = null;
        var force = false;

        for (var i = 0; i < args.Length; i++)
        {
            // Only the switch name is lower-cased, so "--Server" matches. The following value is
            // taken from args[i] unchanged.
            switch (args[i].ToLowerInvariant())
            {
                case "--server":
                case "-s":
                    // ++i consumes the next argument as the value whatever it looks like. For
                    // example, "--token --force" sets the token to "--force" and leaves Force
                    // false.
                    if (++i >= args.Length) { errw.WriteLine("--server requires a value"); return null; }
                    server = args[i]; break;
                case "--token":
                case "-t":
                    if (++i >= args.Length) { errw.WriteLine("--token requires a value"); return null; }
                    token = args[i]; break;
                case "--hostname":
                    if (++i >= args.Length) { errw.WriteLine("--hostname requires a value"); return null; }
                    hostname = args[i]; break;
                case "--config-dir":
                    if (++i >= args.Length) { errw.WriteLine("--config-dir requires a value"); return null; }
                    configDir = args[i]; break;
                case "--force":
                    force = true; break;
                default:
                    errw.WriteLine($"Unknown arg: {args[i]}"); return null;
            }
        }

        // The required-value checks run after the whole loop, so options may come in any order.
        // The later of two repeats wins.
        if (string.IsNullOrWhiteSpace(server))
        {
            errw.WriteLine("--server is required");
            return null;
        }
        if (string.IsNullOrWhiteSpace(token))
        {
            errw.WriteLine("--token is required");
            return null;
        }
        // Validate the URL is well-formed; otherwise we fail with a confusing
        // HttpClient error 30 seconds in. Cheap upfront check.
        if (!Uri.TryCreate(server!, UriKind.Absolute, out _))
        {
            errw.WriteLine($"--server '{server}' is not an absolute URI");
            return null;
        }

        return new(server!, token!, hostname, configDir, force);
    }

    private static string DetectHostname()
    {
        // Environment.MachineName can throw InvalidOperationException when the name cannot be
        // read, which is why it is wrapped.
        try { return Environment.MachineName; }
        catch { return "unknown"; }
    }

    /// <summary>Minimal TOML string escape — handles backslash + double quote.</summary>
    private static string TomlString(string value) =>
        "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    /// <summary>
    /// PEM-encode a DER payload with the given label (e.g. "CERTIFICATE REQUEST",
    /// "PRIVATE KEY"). 64-character line wrap is the PEM standard.
    /// </summary>
    private static string PemEncode(string label, byte[] der)
    {
        var b64 = Convert.ToBase64String(der);
        var sb  = new StringBuilder();
        sb.Append("-----BEGIN ").Append(label).Append("-----").Append('\n');
        // The base64 text is wrapped every 64 characters. For example, 100 characters become lines
        // of 64 and 36, each ending in '\n'.
        for (var i = 0; i < b64.Length; i += 64)
        {
            sb.Append(b64.AsSpan(i, Math.Min(64, b64.Length - i))).Append('\n');
        }
        sb.Append("-----END ").Append(label).Append("-----").Append('\n');
        return sb.ToString();
    }

    /// <summary>
    /// Same-volume write with optional explicit Unix file mode + chown.
    /// All file writes are tmp + rename on the same volume so the daemon
    /// never sees a half-written cert.
    /// On Unix we apply the mode via File.SetUnixFileMode and a best-effort
    /// chown to melnolia-agent (Windows uses ACLs from install.ps1
    /// instead — neither call applies on Windows).
    /// </summary>
    private static void WriteAtomic(string targetPath, string contents, int mode)
    {
        var dir = Path.GetDirectoryName(targetPath) ?? ".";
        // The directory is created again here so WriteAtomic does not depend on the caller having
        // created it.
        Directory.CreateDirectory(dir);
        // The temp file sits in the target's own directory, so the move below is a rename on one
        // volume. The leading dot hides it, and the Guid suffix keeps two runs writing the same
        // file from colliding.
        var tmp = Path.Combine(dir, $".{Path.GetFileName(targetPath)}.tmp-{Guid.NewGuid():N}");
        // Off Windows the temp file is created with the mode already set, so the key is never
        // readable by others, not even for a moment.
        var create = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows()) create.UnixCreateMode = ModeFromBits(mode);
        try
        {
            using (var writer = new StreamWriter(tmp, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false), create))
            {
                writer.Write(contents);
            }

            // Platform-specific permissions. The mode is set with the .NET File
            // API rather than shelling out to chmod.
            if (!OperatingSystem.IsWindows())
            {
                // The mode is applied to the temp file before the move, so the final path never
                // appears with the default permissions. For example, 0x180 is decimal 384, which
                // is octal 0600.
                File.SetUnixFileMode(tmp, ModeFromBits(mode));
                // Best-effort chown to the service account. If it doesn't exist
                // (operator overrode the systemd unit's User=), continue as
                // the current user; the file's permissive for root regardless.
                TryChownToMelnolia(tmp);
            }

            // overwrite: true is what lets --force replace existing files in place.
            File.Move(tmp, targetPath, overwrite: true);
        }
        catch
        {
            // A failed write leaves no temp copy of the contents behind.
            File.Delete(tmp);
            throw;
        }
    }

    private static UnixFileMode ModeFromBits(int bits)
    {
        UnixFileMode m = UnixFileMode.None;
        // The bits are read as an octal mode. 0x1A4 (octal 0644) gives UserRead, UserWrite,
        // GroupRead and OtherRead.
        if ((bits & 0x100) != 0) m |= UnixFileMode.UserRead;
        if ((bits & 0x080) != 0) m |= UnixFileMode.UserWrite;
        if ((bits & 0x040) != 0) m |= UnixFileMode.UserExecute;
        if ((bits & 0x020) != 0) m |= UnixFileMode.GroupRead;
        if ((bits & 0x010) != 0) m |= UnixFileMode.GroupWrite;
        if ((bits & 0x008) != 0) m |= UnixFileMode.GroupExecute;
        if ((bits & 0x004) != 0) m |= UnixFileMode.OtherRead;
        if ((bits & 0x002) != 0) m |= UnixFileMode.OtherWrite;
        if ((bits & 0x001) != 0) m |= UnixFileMode.OtherExecute;
        return m;
    }

    /// <summary>
    /// Best-effort chown to melnolia-agent so the service account can
    /// read its own key. Skipped if the user/group doesn't exist; on Linux
    /// the systemd unit installs the user via the .deb postinst anyway.
    /// </summary>
    private static void TryChownToMelnolia(string path)
    {
        try
        {
            // P/Invoke would be cleaner; the Process is simpler and only
            // runs once per enrolment. If `chown` isn't on PATH (very
            // unlikely on a system that can run melnolia-agent) the
            // exception below is swallowed.
            if (Environment.UserName != "root") return;

            var psi = new ProcessStartInfo("chown")
            {
                ArgumentList           = { "melnolia-agent:melnolia-agent", path },
                RedirectStandardError  = true,
                RedirectStandardOutput = true,
                UseShellExecute        = false,
            };
            using var p = Process.Start(psi);
            // This waits at most 2 seconds. Neither the exit code nor a timeout is checked, so if
            // chown does not succeed the file stays owned by the current user.
            p?.WaitForExit(2000);
        }
        catch { /* best-effort */ }
    }

}
