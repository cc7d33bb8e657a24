/*
 * Drives the enrol, import and status-note commands in-process. FakePanel stands in for the
 * network, StringWriters stand in for the console, and temp folders hold config and data.
 * FakePanel records each request's method, URL and JSON body, then returns a canned response or
 * throws HttpRequestException as an unreachable server would. EnrolledConfigDir writes a
 * self-signed P-256 identity, and optionally a hub.toml with ServerUrl, which the import and
 * status-note tests read. Each test then checks exit code, console text, the requests sent and the
 * files left on disk.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using MelnoLia.Agent.Cli;

namespace MelnoLia.Agent.Tests.Cli;

/// <summary>Answers each request with <c>answer</c> (or throws as a network failure when it is
/// null) and records method, URL and body.</summary>
internal sealed class FakePanel(Func<HttpRequestMessage, HttpResponseMessage>? answer) : HttpMessageHandler
{
    /// <summary>
    /// Requests are kept in send order, so tests can assert both the count and the order of calls.
    /// </summary>
    public List<(string Method, string Url, JsonElement Body)> Requests { get; } = new();

    public static HttpResponseMessage Json(HttpStatusCode code, object body) => new(code) { Content = JsonContent.Create(body) };

    public static HttpResponseMessage Text(HttpStatusCode code, string body) => new(code) { Content = new StringContent(body) };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Every request must carry a body that parses as JSON; otherwise reading or parsing it
        // throws here.
        var body = await request.Content!.ReadAsStringAsync(cancellationToken);
        // Clone detaches the element from the parsed document, so it stays usable after this call.
        Requests.Add((request.Method.Method, request.RequestUri!.ToString(), JsonDocument.Parse(body).RootElement.Clone()));
        // A null handler, or a handler that returns null, raises "connection refused". The
        // commands report this as unreachable, which gives exit 3 in the enrol and import cases.
        return answer?.Invoke(request) ?? throw new HttpRequestException("connection refused");
    }

    /// <summary>A config dir holding an enrolled identity: agent.crt, agent.key and (optionally) hub.toml.</summary>
    public static string EnrolledConfigDir(bool withHubToml = true)
    {
        var dir = Directory.CreateTempSubdirectory("melnolia-cfg-").FullName;
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Validity runs from a day back to thirty days ahead, so the certificate is current when
        // the commands load it.
        using var cert = new CertificateRequest("CN=agent", key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        File.WriteAllText(Path.Combine(dir, "agent.crt"), cert.ExportCertificatePem());
        File.WriteAllText(Path.Combine(dir, "agent.key"), key.ExportPkcs8PrivateKeyPem());
        if (withHubToml) File.WriteAllText(Path.Combine(dir, "hub.toml"), "[Hub]\nServerUrl = \"https://panel.test\"\n");
        return dir;
    }
}

public sealed class EnrolCommandTests
{
    [Fact]
    public async Task Enrol_sends_a_csr_and_persists_the_issued_identity()
    {
        // The "etc" subfolder does not exist yet; the later reads from it pass only if enrol
        // creates it.
        var dir = Path.Combine(Directory.CreateTempSubdirectory("melnolia-cfg-").FullName, "etc");
        var agentId = Guid.NewGuid();
        // The answer carries both caPem and caPemNext; both end up in agent-ca.crt.
        var panel = new FakePanel(_ => FakePanel.Json(HttpStatusCode.OK,
            new { agentId, certPem = "CERT\n", caPem = "CA-1\n", caPemNext = "CA-2\n", certNotAfterUtc = DateTime.UtcNow }));
        var stdout = new StringWriter();

        var exit = await EnrolCommand.RunAsync(["--server", "https://panel.test", "--token", "tok", "--hostname", "web-1"],
            panel, dir, stdout, new StringWriter());

        Assert.Equal(0, exit);
        var (method, url, body) = Assert.Single(panel.Requests);
        Assert.Equal(("POST", "https://panel.test/api/networkops/agents/enrol"), (method, url));
        Assert.Equal(("tok", "web-1"), (body.GetProperty("token").GetString(), body.GetProperty("hostname").GetString()));
        // The CSR names CN=agent and carries the public half of the key written to agent.key.
        var csr = CertificateRequest.LoadSigningRequestPem(body.GetProperty("csrPem").GetString()!, HashAlgorithmName.SHA256);
        Assert.Equal("CN=agent", csr.SubjectName.Name);
        using var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(Path.Combine(dir, "agent.key")));
        Assert.Equal(key.ExportSubjectPublicKeyInfo(), csr.PublicKey.GetECDsaPublicKey()!.ExportSubjectPublicKeyInfo());
        // The private key must be readable and writable by its owner only.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(Path.Combine(dir, "agent.key")));

        Assert.Equal("CERT\n", File.ReadAllText(Path.Combine(dir, "agent.crt")));
        // "CA-1\n" and "CA-2\n" are stored as "CA-1\nCA-2": the two CA certificates are joined by
        // one newline and the final newline is dropped.
        Assert.Equal("CA-1\nCA-2", File.ReadAllText(Path.Combine(dir, "agent-ca.crt")));
        var toml = File.ReadAllText(Path.Combine(dir, "hub.toml"));
        Assert.Contains("ServerUrl = \"https://panel.test\"", toml);
        // The spacing in the expected text pins the exact column layout written to hub.toml.
        Assert.Contains($"AgentId   = \"{agentId}\"", toml);
        Assert.Contains($"Enrolled as agent {agentId}.", stdout.ToString());
    }

    /// <summary>
    /// 403 and an incomplete body exit 2, a network failure exits 3, an unwritable key exits 4, and
    /// an existing enrolment exits 5.
    /// </summary>
    [Theory]
    [InlineData("refused", 2, "HTTP 403")]
    [InlineData("incomplete", 2, "missing required fields")]
    [InlineData("unreachable", 3, "Could not reach https://panel.test/api/networkops/agents/enrol")]
    [InlineData("enrolled", 5, "Existing enrolment present")]
    [InlineData("unwritable", 4, "Failed to persist enrolment files")]
    public async Task Enrol_failures_leave_no_new_identity(string kind, int exitCode, string error)
    {
        var dir = Directory.CreateTempSubdirectory("melnolia-cfg-").FullName;
        // This case has no answer, so any request would end in exit 3. Getting exit 5 instead
        // shows the existing agent.crt is caught first.
        if (kind == "enrolled") File.WriteAllText(Path.Combine(dir, "agent.crt"), "OLD");
        // A folder where agent.key belongs makes the key's final move fail.
        if (kind == "unwritable") Directory.CreateDirectory(Path.Combine(dir, "agent.key", "x"));
        var panel = new FakePanel(kind switch
        {
            "refused" => _ => FakePanel.Text(HttpStatusCode.Forbidden, "token_invalid"),
            "incomplete" => _ => FakePanel.Json(HttpStatusCode.OK, new { agentId = Guid.NewGuid() }),
            "unwritable" => _ => FakePanel.Json(HttpStatusCode.OK, new { agentId = Guid.NewGuid(), certPem = "CERT\n", caPem = "CA\n" }),
            _ => null,
        });
        var stderr = new StringWriter();

        var exit = await EnrolCommand.RunAsync(["--server", "https://panel.test", "--token", "tok"], panel, dir, new StringWriter(), stderr);

        Assert.Equal(exitCode, exit);
        Assert.Contains(error, stderr.ToString());
        // None of the failures writes hub.toml, so the host is not left half enrolled.
        Assert.False(File.Exists(Path.Combine(dir, "hub.toml")));
        // The key is first written to a hidden temp file and then moved. Each failure path must
        // remove that temp file.
        Assert.Empty(Directory.GetFiles(dir, ".*.tmp-*")); // no temp copy of the key is left behind
    }

    /// <summary>
    /// Each argument error exits 1. Any request would be recorded by the fake, so the empty list
    /// below proves validation runs before the network.
    /// </summary>
    [Theory]
    [InlineData("--token is required", "--server", "https://panel.test")]
    [InlineData("is not an absolute URI", "--server", "panel.test", "--token", "t")]
    [InlineData("--server requires a value", "--server")]
    [InlineData("Unknown arg: --bogus", "--bogus")]
    public async Task Enrol_argument_errors_exit_1_before_any_request(string error, params string[] args)
    {
        var panel = new FakePanel(null);
        var stderr = new StringWriter();

        // The config dir is the shared temp root, which these early failures never write to.
        Assert.Equal(1, await EnrolCommand.RunAsync(args, panel, Path.GetTempPath(), new StringWriter(), stderr));
        Assert.Contains(error, stderr.ToString());
        Assert.Empty(panel.Requests);
    }
}

public sealed class ImportCommandTests
{
    [Fact]
    public async Task Import_presents_the_existing_certificate_to_the_server_from_hub_toml()
    {
        var dir = FakePanel.EnrolledConfigDir();
        var (agentId, serverId) = (Guid.NewGuid(), Guid.NewGuid());
        // created=true gives "row rebuilt". envelopeEncryptionRestored=false adds a warning line.
        var panel = new FakePanel(_ => FakePanel.Json(HttpStatusCode.OK,
            new { agentId, created = true, serverId, envelopeEncryptionRestored = false }));
        var stdout = new StringWriter();

        // No --server is passed, so the URL comes from hub.toml.
        var exit = await ImportCommand.RunAsync(["--server-id", serverId.ToString(), "--hostname", "web-1"], panel, dir, stdout, new StringWriter());

        Assert.Equal(0, exit);
        var (method, url, body) = Assert.Single(panel.Requests);
        Assert.Equal(("POST", "https://panel.test/api/networkops/agents/import"), (method, url));
        Assert.Equal("web-1", body.GetProperty("hostname").GetString());
        Assert.Equal(serverId, body.GetProperty("serverId").GetGuid());
        // The request carries agent.crt's content unchanged as certPem.
        Assert.Equal(File.ReadAllText(Path.Combine(dir, "agent.crt")), body.GetProperty("certPem").GetString());
        var text = stdout.ToString();
        Assert.Contains($"Imported agent {agentId} (row rebuilt).", text);
        Assert.Contains($"Bound to server {serverId}.", text);
        Assert.Contains("envelope encryption was not restored", text);
    }

    /// <summary>
    /// Missing identity exits 5. Bad arguments or no server URL exit 1. An unloadable key exits 4,
    /// a refusal or unparsable answer exits 2, and a network failure exits 3.
    /// </summary>
    [Theory]
    [InlineData("unenrolled", 5, "No existing enrolment found")]
    [InlineData("no-server", 1, "--server not given and no ServerUrl found")]
    [InlineData("bad-guid", 1, "--server-id must be a GUID")]
    [InlineData("bad-key", 4, "Could not load the client certificate")]
    [InlineData("unauthorized", 2, "did not accept this host's certificate")]
    [InlineData("unreachable", 3, "Could not reach https://panel.test/api/networkops/agents/import")]
    [InlineData("bad-url", 1, "Server URL 'panel.test' is not an absolute URI")]
    [InlineData("not-json", 2, "Import succeeded but the response could not be parsed.")]
    public async Task Import_failures_exit_with_their_codes(string kind, int exitCode, string error)
    {
        // "unenrolled" gets an empty folder. "no-server" gets an identity without hub.toml, so no
        // server URL is known.
        var dir = kind == "unenrolled" ? Directory.CreateTempSubdirectory("melnolia-cfg-").FullName
            : FakePanel.EnrolledConfigDir(withHubToml: kind != "no-server");
        // The garbage key would fail any request with exit 3, so exit 4 shows the key is loaded
        // before anything is sent.
        if (kind == "bad-key") File.WriteAllText(Path.Combine(dir, "agent.key"), "not a key");
        var panel = new FakePanel(kind switch
        {
            "unauthorized" => _ => FakePanel.Text(HttpStatusCode.Unauthorized, "no cert"),
            "not-json" => _ => FakePanel.Text(HttpStatusCode.OK, "<html>proxy login</html>"),
            _ => null,
        });
        var stderr = new StringWriter();

        // Only these two cases pass arguments; all others rely on hub.toml for the server.
        string[] args = kind switch { "bad-guid" => ["--server-id", "nope"], "bad-url" => ["--server", "panel.test"], _ => [] };
        var exit = await ImportCommand.RunAsync(args, panel, dir, new StringWriter(), stderr);

        Assert.Equal(exitCode, exit);
        Assert.Contains(error, stderr.ToString());
    }
}

public sealed class StatusNoteCommandTests
{
    /// <summary>
    /// Writes the monitor plugin's cached checks file, whose aggregatorUrls array is taken as
    /// objects so non-string entries can be included.
    /// </summary>
    private static string DataDirWithAggregators(params object[] urls)
    {
        var dir = Directory.CreateTempSubdirectory("melnolia-data-").FullName;
        var cache = Path.Combine(dir, "plugins", "networkops-monitor");
        Directory.CreateDirectory(cache);
        File.WriteAllText(Path.Combine(cache, "networkops-checks.json"), JsonSerializer.Serialize(new { aggregatorUrls = urls }));
        return dir;
    }

    [Fact]
    public async Task Status_note_goes_to_each_distinct_aggregator_and_succeeds_if_one_accepts()
    {
        var data = DataDirWithAggregators("https://agg-a.test/", "https://AGG-A.test:443", 5, "", "https://agg-b.test");
        // agg-b answers 500; every other host accepts and returns an externalId.
        var panel = new FakePanel(r => r.RequestUri!.Host == "agg-b.test"
            ? FakePanel.Text(HttpStatusCode.InternalServerError, "down")
            : FakePanel.Json(HttpStatusCode.OK, new { externalId = "n-1" }));
        var (stdout, stderr) = (new StringWriter(), new StringWriter());

        // The --aggregator URL is added after the cached ones, which makes agg-c the third
        // request.
        var exit = await StatusNoteCommand.RunAsync(["--page", "web-1", "disk full", "--aggregator", "https://agg-c.test"],
            FakePanel.EnrolledConfigDir(), data, panel, stdout, stderr);

        // Exit is 0 although agg-b refused, because at least one aggregator accepted.
        Assert.Equal(0, exit);
        // Each aggregator gets exactly one POST, to its base URL with /notes appended.
        Assert.Equal(["https://agg-a.test/notes", "https://agg-b.test/notes", "https://agg-c.test/notes"], panel.Requests.Select(r => r.Url));
        var body = panel.Requests[0].Body;
        Assert.Equal(("web-1", "disk full"), (body.GetProperty("page").GetString(), body.GetProperty("text").GetString()));
        Assert.Contains("accepted by https://agg-a.test/notes (n-1)", stdout.ToString());
        // A refusal is reported on stderr with the HTTP status code.
        Assert.Contains("refused by https://agg-b.test/notes: 500", stderr.ToString());
    }

    /// <summary>
    /// Missing identity exits 2 and no known URLs exits 3. All aggregators refusing exits 4. Bad
    /// arguments exit 1, and text longer than 2000 characters counts as a bad argument.
    /// </summary>
    [Theory]
    [InlineData("unenrolled", 2, "Not enrolled")]
    [InlineData("no-urls", 3, "No aggregator URLs known")]
    [InlineData("all-refused", 4, "refused by https://agg-a.test/notes")]
    [InlineData("no-page", 1, "--page <host> is required")]
    [InlineData("too-long", 1, "must be 1-2000 characters (got 2001)")]
    public async Task Status_note_failures_exit_with_their_codes(string kind, int exitCode, string error)
    {
        var config = kind == "unenrolled" ? Directory.CreateTempSubdirectory("melnolia-cfg-").FullName : FakePanel.EnrolledConfigDir();
        // "no-urls" writes an empty aggregatorUrls array; every other case has one aggregator.
        var data = kind == "no-urls" ? DataDirWithAggregators() : DataDirWithAggregators("https://agg-a.test");
        string[] args = kind switch
        {
            "no-page" => ["disk full"],
            "too-long" => ["--page", "web-1", new string('x', 2001)],
            _ => ["--page", "web-1", "disk full"],
        };
        var stderr = new StringWriter();

        // No handler is given, so in "all-refused" the one request fails as "connection refused".
        // The test expects that failure to be reported as "refused by" with exit 4.
        var exit = await StatusNoteCommand.RunAsync(args, config, data, new FakePanel(null), new StringWriter(), stderr);

        Assert.Equal(exitCode, exit);
        Assert.Contains(error, stderr.ToString());
    }
}
