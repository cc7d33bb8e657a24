/*
 * Tests NpmNetAgentPlugin against FakeEngine, an HttpListener on a free loopback port.
 * StartPluginAsync feeds the engine URL, token and login credentials through in-memory
 * configuration and a temp data dir. RunAsync serializes an anonymous body and runs the handler
 * with the given capability id. FakeEngine records each request as "METHOD path authorization" and
 * issues a new token per login. It serves proxy hosts from an id-keyed dictionary and can answer a
 * set number of authorized calls with 401. Tests check results against its recorded requests,
 * logins and stored hosts. DisposeAsync shuts the plugin down before stopping the engine and
 * deleting the data dir.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelnoLia.Agent.Abstractions;
using MelnoLia.Agent.Core;
using MelnoLia.Agent.Core.Plugins;
using MelnoLia.Agent.Plugins.NpmNet;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace MelnoLia.Agent.Tests.NpmNet;

/// <summary>
/// The npmnet plugin as the daemon builds it (public constructor, InitializeAsync with a Core
/// PluginContext, engine_url pinned to a loopback fake engine), driven through its JobHandlers.
/// </summary>
public sealed class NpmNetAgentPluginTests : IAsyncLifetime
{
    private readonly FakeEngine _engine = new();
    /// <summary>
    /// A GUID in "N" form, 32 hex digits without dashes, gives each test instance its own data dir.
    /// </summary>
    private readonly string _dataDir = Path.Combine(Path.GetTempPath(), "npmnet-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Set by StartPluginAsync; DisposeAsync shuts it down only when set.
    /// </summary>
    private NpmNetAgentPlugin? _plugin;

    /// <summary>
    /// Nothing async to prepare: the engine starts listening in its constructor.
    /// </summary>
    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        if (_plugin != null)
        {
            await _plugin.ShutdownAsync(CancellationToken.None);
            _plugin.Dispose();
        }
        _engine.Dispose();
        if (Directory.Exists(_dataDir))
            Directory.Delete(_dataDir, recursive: true);
    }

    private async Task<NpmNetAgentPlugin> StartPluginAsync(string engineUrl)
    {
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["plugins:npmnet:engine_url"] = engineUrl,
            ["plugins:npmnet:engine_token"] = "health-token",
            ["plugins:npmnet:engine_email"] = FakeEngine.Email,
            ["plugins:npmnet:engine_password"] = FakeEngine.Password,
        }).Build();
        var context = new PluginContext(new EventBus(), NullLogger.Instance, _dataDir, config,
            new ServiceCollection().BuildServiceProvider());
        _plugin = new NpmNetAgentPlugin(NullLogger<NpmNetAgentPlugin>.Instance);
        await _plugin.InitializeAsync(context, CancellationToken.None);
        return _plugin;
    }

    private static Task<JobResult> RunAsync(NpmNetAgentPlugin plugin, string capability, object body) =>
        plugin.JobHandlers.Single(h => h.CapabilityId == capability).ExecuteAsync(
            new JobEnvelope(Guid.NewGuid(), capability, JsonSerializer.Serialize(body), null),
            new Progress<string>(), CancellationToken.None);

    [Theory]
    [InlineData(null, 0)]                                    // nothing listens at engine_url
    [InlineData("{\"status\":\"ok\"}", 0)]                    // something answers, but not npm-net
    [InlineData("{\"instance\":\"a\",\"configSerial\":7}", 5)] // npm-net's health signature
    public async Task Capabilities_are_advertised_only_when_the_engine_answers_its_signature(string? health, int expected)
    {
        string url;
        if (health == null)
            url = FakeEngine.ClosedLoopbackUrl();
        else
        {
            _engine.HealthBody = health;
            url = _engine.Url;
        }

        // The trailing slash is passed here, while the other tests pass the URL bare.
        var plugin = await StartPluginAsync(url + "/");

        Assert.Equal(expected, plugin.Capabilities.Count);
    }

    [Fact]
    public async Task Engine_job_returns_the_health_and_sends_the_engine_token()
    {
        var plugin = await StartPluginAsync(_engine.Url);

        var result = await RunAsync(plugin, "npmnet.engine", new { });

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Contains("configSerial", result.Body);
        // The recorded form is method, path and Authorization header, separated by spaces.
        Assert.Contains("GET /api/cluster/health Bearer health-token", _engine.Requests);
    }

    [Fact]
    public async Task Upsert_creates_then_updates_the_domain_proxy_host()
    {
        var plugin = await StartPluginAsync(_engine.Url);

        var created = await RunAsync(plugin, "npmnet.proxy.upsert",
            new { domain = "app.example.test", forwardHost = "web", forwardPort = 8080 });
        // Upper-case domain: the test expects it to match the created host and update it via PUT
        // on id 1 rather than create a second host.
        var updated = await RunAsync(plugin, "npmnet.proxy.upsert",
            new { domain = "APP.example.test", forwardHost = "web2", forwardPort = 9090 });

        Assert.True(created.Success, created.ErrorMessage);
        Assert.Contains("\"action\":\"created\"", created.Body);
        Assert.True(updated.Success, updated.ErrorMessage);
        Assert.Contains("\"action\":\"updated\"", updated.Body);
        // One host remains, holding the second call's forward target.
        var host = Assert.Single(_engine.Hosts.Values);
        Assert.Equal("web2", (string?)host["forward_host"]);
        Assert.Equal(9090, (int?)host["forward_port"]);
        Assert.Contains(_engine.Requests, r => r.StartsWith("PUT /api/proxyhosts/1 Bearer", StringComparison.Ordinal));
    }

    [Theory]
    [InlineData(true, true, 8080, true)]    // present, enabled, forwards as expected
    [InlineData(false, true, 8080, false)]  // no proxy host for the domain
    [InlineData(true, false, 8080, false)]  // disabled
    [InlineData(true, true, 9090, false)]   // forwards to another port
    public async Task Verify_passes_only_for_an_enabled_host_forwarding_as_expected(bool present, bool enabled, int port, bool ok)
    {
        if (present)
            _engine.Seed("app.example.test", "web", port, enabled);
        var plugin = await StartPluginAsync(_engine.Url);

        var result = await RunAsync(plugin, "npmnet.proxy.verify",
            new { domain = "app.example.test", forwardHost = "web", forwardPort = 8080 });

        Assert.Equal(ok, result.Success);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Delete_removes_a_present_host_and_treats_an_absent_one_as_deleted(bool present)
    {
        // Seeded first, so it gets id 1 and the domain host, when present, gets id 2.
        _engine.Seed("other.example.test", "x", 1, true);
        if (present)
            _engine.Seed("app.example.test", "web", 8080, true);
        var plugin = await StartPluginAsync(_engine.Url);

        var result = await RunAsync(plugin, "npmnet.proxy.delete", new { domain = "app.example.test" });

        Assert.True(result.Success, result.ErrorMessage);
        // DELETE on id 2 is sent only when the host exists, and the other host always survives.
        Assert.Equal(present, _engine.Requests.Any(r => r.StartsWith("DELETE /api/proxyhosts/2 ", StringComparison.Ordinal)));
        Assert.Single(_engine.Hosts);
    }

    [Theory]
    [InlineData(1, true)]   // token refused once: log in again and retry
    [InlineData(2, false)]  // refused again after the retry: the job fails, no third try
    public async Task A_401_logs_in_again_and_retries_once(int refusals, bool ok)
    {
        var plugin = await StartPluginAsync(_engine.Url);
        // Set after start, so only proxy-host calls are refused. With 1, the first GET
        // /api/proxyhosts gets 401, a new login issues tok-2, and the retried GET succeeds. With
        // 2, the retry also gets 401 and no third GET follows. Both cases end with 2 logins and 2
        // GETs.
        _engine.RefuseNext = refusals;

        var result = await RunAsync(plugin, "npmnet.proxy.delete", new { domain = "app.example.test" });

        Assert.Equal(ok, result.Success);
        Assert.Equal(2, _engine.Logins);
        Assert.Equal(2, _engine.Requests.Count(r => r.StartsWith("GET /api/proxyhosts ", StringComparison.Ordinal)));
    }

    [Theory]
    [InlineData(200, true)]
    [InlineData(503, false)]
    public async Task Probe_succeeds_on_2xx_and_fails_on_5xx(int status, bool ok)
    {
        var plugin = await StartPluginAsync(_engine.Url);

        // The engine answers /status/{code} with that code and an empty body.
        var result = await RunAsync(plugin, "npmnet.proxy.probe", new { url = $"{_engine.Url}/status/{status}" });

        Assert.Equal(ok, result.Success);
    }

    /// <summary>
    /// A loopback npm-net engine: health, login, proxy hosts, plus <c>/status/{code}</c> for the
    /// probe. Proxy-host calls need the bearer token the last login issued.
    /// </summary>
    private sealed class FakeEngine : IDisposable
    {
        public const string Email = "admin@example.test";
        public const string Password = "secret";

        private readonly HttpListener _listener = new();
        private readonly Task _loop;
        /// <summary>
        /// Shared by Seed and POST, so ids run 1, 2, 3… across both.
        /// </summary>
        private int _nextId = 1;
        /// <summary>
        /// The token from the most recent login; an earlier token stops matching once a new login
        /// replaces it.
        /// </summary>
        private string? _token;

        public FakeEngine()
        {
            Url = ClosedLoopbackUrl();
            // HttpListener prefixes must end in "/", so one is added to the bare Url.
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            _loop = Task.Run(LoopAsync);
        }

        public string Url { get; }
        /// <summary>
        /// Has both instance and configSerial, so a plugin started on this engine advertises its
        /// capabilities.
        /// </summary>
        public string HealthBody { get; set; } = "{\"instance\":\"test\",\"configSerial\":1}";
        public Dictionary<int, JsonObject> Hosts { get; } = new();
        public List<string> Requests { get; } = new();
        public int Logins { get; private set; }
        /// <summary>
        /// Number of calls carrying the current token that get answered 401 instead of handled.
        /// </summary>
        public int RefuseNext { get; set; }

        /// <summary>A loopback URL on a port nothing listens on (just freed).</summary>
        public static string ClosedLoopbackUrl()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return $"http://127.0.0.1:{port}";
        }

        public void Seed(string domain, string forwardHost, int forwardPort, bool enabled)
        {
            var id = _nextId++;
            Hosts[id] = new JsonObject
            {
                ["id"] = id, ["domain_names"] = new JsonArray(domain),
                ["forward_host"] = forwardHost, ["forward_port"] = forwardPort, ["enabled"] = enabled,
            };
        }

        private async Task LoopAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch { return; }
                var (status, body) = Handle(ctx.Request);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json";
                var bytes = Encoding.UTF8.GetBytes(body);
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
        }

        private (int, string) Handle(HttpListenerRequest req)
        {
            var path = req.Url!.AbsolutePath;
            var auth = req.Headers["Authorization"];
            // The body is read before routing because login, POST and PUT parse it.
            var body = new StreamReader(req.InputStream).ReadToEnd();
            lock (Requests) Requests.Add($"{req.HttpMethod} {path} {auth}");

            if (path.StartsWith("/status/", StringComparison.Ordinal))
                return (int.Parse(path["/status/".Length..]), "");
            if (path == "/api/cluster/health")
                return (200, HealthBody);
            if (path == "/api/auth/login")
            {
                var login = JsonNode.Parse(body)!;
                if ((string?)login["email"] != Email || (string?)login["password"] != Password)
                    return (401, "{\"error\":\"bad credentials\"}");
                _token = "tok-" + ++Logins;
                return (200, $"{{\"user\":{{\"email\":\"{Email}\"}},\"token\":\"{_token}\"}}");
            }
            // The token check comes first, so only a request carrying the current token uses up a
            // refusal.
            if (auth != "Bearer " + _token || RefuseNext-- > 0)
                return (401, "{\"error\":\"token expired\"}");

            // E.g. "/api/proxyhosts/2" splits to api, proxyhosts, 2. Any two-segment path lands in
            // the list or create branches.
            var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries); // api, proxyhosts, {id}
            if (segments.Length == 2 && req.HttpMethod == "GET")
                return (200, new JsonArray(Hosts.Values.Select(h => (JsonNode)h.DeepClone()).ToArray()).ToJsonString());
            if (segments.Length == 2 && req.HttpMethod == "POST")
            {
                var host = JsonNode.Parse(body)!.AsObject();
                var id = _nextId++;
                host["id"] = id;
                // A created host gets the next id, is enabled and answers 201.
                host["enabled"] = true;
                Hosts[id] = host;
                return (201, host.ToJsonString());
            }
            // The third segment is the host id.
            var key = int.Parse(segments[2]);
            if (!Hosts.TryGetValue(key, out var found))
                return (404, "{\"error\":\"not found\"}");
            switch (req.HttpMethod)
            {
                case "GET":
                    return (200, found.ToJsonString());
                case "PUT":
                    var update = JsonNode.Parse(body)!.AsObject();
                    // The id comes from the path and the enabled flag from the stored host, so a
                    // PUT body cannot change either.
                    update["id"] = key;
                    update["enabled"] = found["enabled"]!.GetValue<bool>();
                    Hosts[key] = update;
                    return (200, update.ToJsonString());
                default:
                    // Any method other than GET or PUT, such as DELETE, removes the host.
                    Hosts.Remove(key);
                    return (200, "{}");
            }
        }

        public void Dispose()
        {
            // Closing the listener makes GetContextAsync throw, so the loop returns. Waiting for
            // it is capped at 2 seconds and its errors are ignored.
            _listener.Stop();
            _listener.Close();
            try { _loop.Wait(TimeSpan.FromSeconds(2)); } catch { }
        }
    }
}
