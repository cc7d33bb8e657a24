/*
 * Sends one status note to every known aggregator over mutual TLS and turns the outcome into an
 * exit code. RunAsync parses the arguments and checks that the enrolment certificate and key files
 * exist. It then builds the aggregator list from the monitor plugin's cached JSON plus an optional
 * --aggregator value, and removes duplicate URLs. One client certificate is loaded and shared by
 * every request. PostNoteAsync posts the same body to each aggregator's /notes endpoint and
 * reports the reply, and the run succeeds if at least one aggregator accepted the note.
 */
using System.Net.Http.Json;
using MelnoLia.Agent.Core;

namespace MelnoLia.Agent.Cli;

/// <summary>
/// Handles the <c>status-note</c> sub-command:
/// POST a status note to an aggregator's POST /notes endpoint.
/// </summary>
public static class StatusNoteCommand
{
    /// <summary>
    /// Entry point invoked from <see cref="Program.Main"/>.
    /// Returns an exit code: 0 = accepted, 1 = usage error, 2 = not enrolled, 3 = no aggregator URLs, 4 = refused.
    /// </summary>
    public static async Task<int> RunAsync(
        string[] args,
        string? configDirOverride = null,
        string? dataDirOverride = null,
        HttpMessageHandler? handler = null,
        TextWriter? stdout = null,
        TextWriter? stderr = null)
    {
        // Callers may pass their own writers to capture output; otherwise the console streams are
        // used.
        var outw = stdout ?? Console.Out;
        var errw = stderr ?? Console.Error;

        // ParseArgs has already printed the reason when it returns null, so only the exit code is
        // set here.
        var parsed = ParseArgs(args, errw);
        if (parsed is null)
            return 1;

        var configDir = configDirOverride ?? AgentPaths.ConfigDirectory;
        var certPath = Path.Combine(configDir, "agent.crt");
        var keyPath = Path.Combine(configDir, "agent.key");

        // This checks only that both files exist; their contents are first read in
        // LoadClientCertificate, which can throw on unreadable PEM.
        if (!File.Exists(certPath) || !File.Exists(keyPath))
        {
            errw.WriteLine("Not enrolled: agent.crt/agent.key not found. Run 'melnolia-agent enrol' first.");
            return 2;
        }

        // Load cached aggregator URLs
        var dataDir = dataDirOverride ?? AgentPaths.DataDirectory;
        var reachabilityPath = Path.Combine(dataDir, "plugins", "networkops-monitor", "networkops-checks.json");
        var aggregatorUrls = new List<string>();

        if (File.Exists(reachabilityPath))
        {
            try
            {
                // Any exception while reading or parsing falls into the empty catch below, so a
                // corrupt cache behaves like a missing one. Array entries that are not non-blank
                // strings are skipped one by one.
                var json = await File.ReadAllTextAsync(reachabilityPath);
                using var doc = System.Text.Json.JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("aggregatorUrls", out var urlsEl) &&
                    urlsEl.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    foreach (var el in urlsEl.EnumerateArray())
                    {
                        if (el.ValueKind == System.Text.Json.JsonValueKind.String && !string.IsNullOrWhiteSpace(el.GetString()))
                            aggregatorUrls.Add(el.GetString()!);
                    }
                }
            }
            catch { /* malformed cache — ignore, fall back to empty list */ }
        }

        // --aggregator override adds a single entry to the list
        if (!string.IsNullOrWhiteSpace(parsed.AggregatorOverride))
            aggregatorUrls.Add(parsed.AggregatorOverride!);

        // The override is appended last, so if it matches a cached URL after normalisation, the
        // cached spelling is kept and only one request goes out.
        aggregatorUrls = DeduplicateAggregatorUrls(aggregatorUrls);

        if (aggregatorUrls.Count == 0)
        {
            errw.WriteLine("No aggregator URLs known. Pass --aggregator <url> or ensure the monitor plugin has cached URLs.");
            return 3;
        }

        // Load client certificate
        var cert = LoadClientCertificate(certPath, keyPath);

        // The certificate is disposed only after every aggregator has been tried.
        using (cert)
        {
            var noteBody = new { page = parsed.Page, text = parsed.Text };
            var anyAccepted = false;

            foreach (var aggregatorUrl in aggregatorUrls)
            {
                // TrimEnd keeps a base URL that ends in a slash from producing a double slash
                // before notes.
                var notesUrl = aggregatorUrl.TrimEnd('/') + "/notes";

                // With no injected handler, each aggregator gets a fresh certificate handler that
                // is disposed with its client. An injected handler is reused and not disposed, so
                // the caller keeps ownership of it.
                var handlerToUse = handler ?? CreateCertHandler(cert);
                using var http = new HttpClient(handlerToUse, disposeHandler: handler is null);
                http.Timeout = TimeSpan.FromSeconds(15);
                http.DefaultRequestHeaders.Accept.Add(
                    new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                // A refusal does not stop the loop, so every aggregator in the list is tried.
                if (await PostNoteAsync(http, notesUrl, noteBody, outw, errw))
                    anyAccepted = true;
            }

            // Returns 0 if any single aggregator accepted, even when others refused or failed.
            // Returns 4 only when none accepted.
            return anyAccepted ? 0 : 4;
        }
    }

    // ------------------------------------------------------------------
    // POST to a single aggregator
    // ------------------------------------------------------------------

    private static async Task<bool> PostNoteAsync(
        HttpClient http,
        string notesUrl,
        object noteBody,
        TextWriter outw,
        TextWriter errw)
    {
        try
        {
            // PostAsJsonAsync serialises the anonymous object as a JSON object with page and text
            // properties.
            var resp = await http.PostAsJsonAsync(notesUrl, noteBody).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode)
            {
                // A success response whose body is not JSON, or not a JSON object, throws here or
                // in TryGetProperty and ends in the catch, so it is reported as refused.
                var result = await resp.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>().ConfigureAwait(false);
                var externalId = result.TryGetProperty("externalId", out var idEl) && idEl.ValueKind == System.Text.Json.JsonValueKind.String
                    ? idEl.GetString()
                    : "unknown";
                outw.WriteLine($"accepted by {notesUrl} ({externalId}){Environment.NewLine}");
                return true;
            }

            // On a non-success status, the raw body is read so it can be printed as detail under
            // the status line.
            var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            errw.WriteLine($"refused by {notesUrl}: {(int)resp.StatusCode} {resp.ReasonPhrase}{Environment.NewLine}");
            if (!string.IsNullOrWhiteSpace(body))
                errw.WriteLine("  detail: " + body.Trim() + Environment.NewLine);
            return false;
        }
        catch (Exception ex)
        {
            // Timeouts (15 seconds), connection errors and TLS handshake failures are reported
            // here in the same format as a refusal.
            errw.WriteLine($"refused by {notesUrl}: {ex.Message}{Environment.NewLine}");
            return false;
        }
    }

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------

    internal static List<string> DeduplicateAggregatorUrls(IEnumerable<string> urls)
    {
        // Keeps the first original spelling of each normalised URL, in input order; later
        // duplicates are dropped.
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var url in urls)
        {
            var normalised = NormalizeAggregatorUrl(url);
            if (seen.Add(normalised))
                result.Add(url);
        }
        return result;
    }

    private static string NormalizeAggregatorUrl(string url)
    {
        var trimmed = url.Trim();
        if (Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
        {
            var portPart = uri.IsDefaultPort ? string.Empty : $":{uri.Port}";
            var path = uri.AbsolutePath.TrimEnd('/');
            return $"{uri.Scheme.ToLowerInvariant()}://{uri.Host.ToLowerInvariant()}{portPart}{path}";
        }
        return trimmed.TrimEnd('/').ToLowerInvariant();
    }

    /// <summary>
    /// The PEM pair is exported to PFX and re-imported so that the key is loaded through the
    /// PKCS#12 path. Windows uses the default key set; other platforms keep the key ephemeral, in
    /// memory only.
    /// </summary>
    internal static System.Security.Cryptography.X509Certificates.X509Certificate2 LoadClientCertificate(string certPath, string keyPath)
    {
        using var pemCert = System.Security.Cryptography.X509Certificates.X509Certificate2.CreateFromPemFile(certPath, keyPath);
        var pfxBytes = pemCert.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Pfx);
        var storageFlags = OperatingSystem.IsWindows()
            ? System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.DefaultKeySet
            : System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.EphemeralKeySet;
        return System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12(pfxBytes, null, storageFlags);
    }

    /// <summary>
    /// Manual mode makes the handler present exactly the supplied certificate rather than choosing
    /// one automatically.
    /// </summary>
    internal static HttpClientHandler CreateCertHandler(System.Security.Cryptography.X509Certificates.X509Certificate2 cert) =>
        new HttpClientHandler { ClientCertificateOptions = ClientCertificateOption.Manual, ClientCertificates = { cert } };

    // ------------------------------------------------------------------
    // Argument parsing
    // ------------------------------------------------------------------

    private sealed record ParsedArgs(string Page, string Text, string? AggregatorOverride);

    /// <summary>
    /// Flags are matched case-insensitively, and a repeated flag overwrites its earlier value. Any
    /// other token, including an unrecognised --flag, becomes the note text if none has been set
    /// yet. A second such token is rejected, so multi-word text must be passed as a single quoted
    /// argument.
    /// </summary>
    private static ParsedArgs? ParseArgs(string[] args, TextWriter errw)
    {
        string? page        = null;
        string? text        = null;
        string? aggregator  = null;

        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i].ToLowerInvariant())
            {
                case "--page":
                    if (++i >= args.Length) { errw.WriteLine("--page requires a value"); return null; }
                    page = args[i];
                    break;

                case "--aggregator":
                    if (++i >= args.Length) { errw.WriteLine("--aggregator requires a value"); return null; }
                    aggregator = args[i];
                    break;

                default:
                    // Positional arg — treat as <text> (first non-flag positional)
                    if (text is null)
                    {
                        text = args[i];
                    }
                    else
                    {
                        errw.WriteLine("Unknown argument: " + args[i]);
                        return null;
                    }
                    break;
            }
        }

        if (string.IsNullOrWhiteSpace(page))
        {
            errw.WriteLine("--page <host> is required");
            return null;
        }

        if (string.IsNullOrWhiteSpace(text))
        {
            errw.WriteLine("<text> is required");
            return null;
        }

        // Length counts UTF-16 code units, so text of 2001 units is rejected even if it displays
        // as fewer characters.
        if (text.Length < 1 || text.Length > 2000)
        {
            errw.WriteLine($"<text> must be 1-2000 characters (got {text.Length})");
            return null;
        }

        return new ParsedArgs(page, text, aggregator);
    }
}
