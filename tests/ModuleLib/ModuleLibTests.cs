/*
 * Runs the module jobs end to end. StartAsync initializes a ModuleLibAgentPlugin whose
 * Hub:ServerUrl points at the loopback panel. Publish zips a one-dll package, serves it from the
 * panel, and returns an install body carrying its SHA-256 and an Ed25519 signature made with the
 * current _key. Tests then spoil the hash, signature or algorithm, rotate the key, or drop the
 * manager, and check results, files under DynDir and the FakeManager's load/unload log. The
 * agent.update tests cover version validation and the request file the update handler writes.
 * Dispose removes the environment override, the panel and the whole temp tree.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using MelnoLia.Agent.Abstractions;
using MelnoLia.Agent.Core;
using MelnoLia.Agent.Core.Hosting;
using MelnoLia.Agent.Core.Plugins;
using MelnoLia.Agent.Plugins.ModuleLib;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace MelnoLia.Agent.Tests.ModuleLib;

/// <summary>
/// The modulelib jobs through ModuleLibAgentPlugin.InitializeAsync and its JobHandlers, against a
/// loopback panel serving the signing key and the packages. One class, because the dynamic
/// plugin dir comes from a process-wide env override.
/// </summary>
public sealed class ModuleLibTests : IDisposable
{
    private const string DynDirEnv = "MELNOLIA_AGENT_DYNAMIC_PLUGIN_DIR";
    private readonly string _tmp = Directory.CreateTempSubdirectory("modulelib-").FullName;
    private readonly LoopbackPanel _panel = new();
    private readonly FakeManager _manager = new();
    /// <summary>
    /// Not readonly: one test replaces the key mid-test, and both Sign and PinJson read whichever
    /// key is current.
    /// </summary>
    private Ed25519PrivateKeyParameters _key = new(new SecureRandom());

    public ModuleLibTests()
    {
        // xUnit makes a new instance per test, so each test gets its own temp tree and points the
        // override at it before any plugin starts.
        Environment.SetEnvironmentVariable(DynDirEnv, DynDir);
        // The panel answers the key request with this key's public half, so packages signed with
        // _key verify.
        _panel.SigningKey = PinJson(_key);
    }

    private string DynDir => Path.Combine(_tmp, "dyn");

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(DynDirEnv, null);
        _panel.Dispose();
        // Removes the dyn, data and update-request files together.
        Directory.Delete(_tmp, recursive: true);
    }

    [Fact]
    public async Task Install_VerifiesExtractsOverTheEarlierInstallAndHotLoads()
    {
        Directory.CreateDirectory(Path.Combine(DynDir, "demo"));
        // A leftover file in the module dir lets the test prove that install replaces the
        // directory instead of merging into it.
        File.WriteAllText(Path.Combine(DynDir, "demo", "Stale.dll"), "old");
        var plugin = await StartAsync(_manager);

        var result = await RunAsync(plugin, "module.install", Publish("demo", "1.0.0", "Demo.dll"));

        Assert.True(result.Success, result.ErrorMessage);
        // "loaded" echoes the names FakeManager returned: each extracted dll's file name without
        // extension.
        Assert.Equal(["Demo"], JsonDocument.Parse(result.Body).RootElement.GetProperty("loaded").EnumerateArray().Select(e => e.GetString()));
        Assert.True(File.Exists(Path.Combine(DynDir, "demo", "lib", "net10.0", "Demo.dll")));
        Assert.False(File.Exists(Path.Combine(DynDir, "demo", "Stale.dll")));
        Assert.Equal([$"load demo {Path.Combine(DynDir, "demo")}"], _manager.Calls);
        // The first install fetches the panel key and stores it under the plugin data dir.
        Assert.True(File.Exists(Path.Combine(_tmp, "data", "panel-pubkey.json")));
    }

    [Theory]
    [InlineData("hash", "sha256 mismatch")]
    [InlineData("signature", "signature verification failed")]
    [InlineData("algorithm", "unsupported signature algorithm")]
    public async Task Install_RefusesAPackageThatDoesNotVerify(string fault, string error)
    {
        var plugin = await StartAsync(_manager);
        // Hash and signature are computed over these bytes, not the served package, so each fault
        // case breaks just one check. The algorithm case keeps both valid but names RSA.
        var other = Encoding.UTF8.GetBytes("another package");

        var body = fault switch
        {
            "hash" => Publish("demo", "1.0.0", "Demo.dll", sha256: Hex(SHA256.HashData(other))),
            "signature" => Publish("demo", "1.0.0", "Demo.dll", signature: Sign(_key, other)),
            _ => Publish("demo", "1.0.0", "Demo.dll", algorithm: "RSA"),
        };
        var result = await RunAsync(plugin, "module.install", body);

        Assert.False(result.Success);
        Assert.StartsWith(error, result.ErrorMessage);
        // A refused package leaves no module directory and never reaches the manager.
        Assert.False(Directory.Exists(Path.Combine(DynDir, "demo")));
        Assert.Empty(_manager.Calls);
    }

    [Fact]
    public async Task Install_KeepsThePinnedKeyWhenThePanelKeyChanges()
    {
        var plugin = await StartAsync(_manager);
        Assert.True((await RunAsync(plugin, "module.install", Publish("demo", "1.0.0", "Demo.dll"))).Success);

        // From here the panel serves the new key and Publish signs with it. The package is
        // consistent with the panel but not with the key pinned by the first install.
        _key = new Ed25519PrivateKeyParameters(new SecureRandom());
        _panel.SigningKey = PinJson(_key);
        var result = await RunAsync(plugin, "module.install", Publish("demo", "1.0.1", "Demo.dll"));

        Assert.False(result.Success);
        Assert.StartsWith("signature verification failed", result.ErrorMessage);
        // One key request in total: the second install uses the pinned key rather than fetching
        // again.
        Assert.Equal(1, _panel.KeyRequests);
    }

    [Fact]
    public async Task Install_WithoutAManagerRequestsARestart()
    {
        var restarter = new FakeRestarter();
        // Only a restarter is registered, so the plugin has no manager to hot-load with.
        var plugin = await StartAsync(restarter: restarter);

        var result = await RunAsync(plugin, "module.install", Publish("demo", "1.0.0", "Demo.dll"));

        Assert.True(result.Success, result.ErrorMessage);
        Assert.True(JsonDocument.Parse(result.Body).RootElement.GetProperty("restartRequested").GetBoolean());
        Assert.Single(restarter.Reasons);
        // Files are still extracted even though loading waits for the restart.
        Assert.True(File.Exists(Path.Combine(DynDir, "demo", "lib", "net10.0", "Demo.dll")));
    }

    [Fact]
    public async Task Upgrade_UnloadsOnlyAVerifiedPackageThenReplacesAndLoadsIt()
    {
        var plugin = await StartAsync(_manager);
        Assert.True((await RunAsync(plugin, "module.install", Publish("demo", "1.0.0", "Demo.dll"))).Success);

        // A 64-byte signature that _key did not produce, so this upgrade must fail verification.
        var bad = await RunAsync(plugin, "module.upgrade", Publish("demo", "2.0.0", "Demo2.dll", signature: new byte[64]));
        Assert.False(bad.Success);
        // Still only the first install's load: the bad upgrade never unloaded the running module.
        Assert.Single(_manager.Calls);

        var result = await RunAsync(plugin, "module.upgrade", Publish("demo", "2.0.0", "Demo2.dll"));

        Assert.True(result.Success, result.ErrorMessage);
        var dir = Path.Combine(DynDir, "demo");
        // The expected call order is load for the install, then unload, then load of the new
        // version from the same directory.
        Assert.Equal([$"load demo {dir}", "unload demo", $"load demo {dir}"], _manager.Calls);
        // The old dll is gone, so the upgrade replaces the directory contents rather than adding
        // to them.
        Assert.False(File.Exists(Path.Combine(dir, "lib", "net10.0", "Demo.dll")));
        Assert.True(File.Exists(Path.Combine(dir, "lib", "net10.0", "Demo2.dll")));
    }

    [Fact]
    public async Task Uninstall_UnloadsAndRemovesOnlyThatModule()
    {
        Directory.CreateDirectory(Path.Combine(DynDir, "demo", "lib"));
        Directory.CreateDirectory(Path.Combine(DynDir, "other"));
        var plugin = await StartAsync(_manager);

        // ".." would name DynDir's parent. The test expects it refused, with no unload recorded,
        // since the calls below hold only the "demo" unload.
        Assert.False((await RunAsync(plugin, "module.uninstall", """{"ModuleId":".."}""")).Success);
        var result = await RunAsync(plugin, "module.uninstall", """{"ModuleId":"demo"}""");

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(["unload demo"], _manager.Calls);
        Assert.False(Directory.Exists(Path.Combine(DynDir, "demo")));
        Assert.True(Directory.Exists(Path.Combine(DynDir, "other")));
    }

    [Theory]
    [InlineData("""{"version":"v1.2.3"}""")]
    [InlineData("""{"version":12}""")]
    [InlineData("""{}""")]
    [InlineData("""{"version":""")]
    public async Task AgentUpdate_RefusesAnythingButAnExactVersion(string body)
    {
        var plugin = await StartAsync();

        var result = await RunAsync(plugin, "agent.update", body);

        Assert.False(result.Success);
        Assert.StartsWith("invalid version", result.ErrorMessage);
    }

    [Fact]
    public async Task AgentUpdate_TheRunningVersionIsANoOp()
    {
        var plugin = await StartAsync();
        var running = typeof(AgentRestartScheduler).Assembly.GetName().Version!.ToString(3);

        // The $$ raw string makes {{running}} the interpolation hole while single braces stay
        // literal JSON.
        var result = await RunAsync(plugin, "agent.update", $$"""{"version":"{{running}}"}""");

        Assert.True(result.Success);
        Assert.StartsWith("already running", result.Body);
    }

    [Fact]
    public async Task AgentUpdate_WritesTheHelperRequestFile()
    {
        // The plugin builds this handler on the fixed /run paths, so it is built here on temp ones.
        var paths = new AgentUpdatePaths(
            Path.Combine(_tmp, "update-request.json"), Path.Combine(_tmp, "status.json"),
            Path.Combine(_tmp, "result.json"), Path.Combine(_tmp, "delivered"), Path.Combine(_tmp, "helper"));
        // The running version is fixed at 1.0.0, unlike the requested 1.2.3, so the request is not
        // a no-op.
        var handler = new AgentUpdateJobHandler(paths, () => "1.0.0", null, TimeProvider.System, NullLogger<AgentUpdateJobHandler>.Instance);
        var envelope = new JobEnvelope(Guid.NewGuid(), "agent.update", """{"version":"1.2.3"}""", null);

        var result = await handler.ExecuteAsync(envelope, new Progress<string>(), default);
        // Awaited before reading so the write that ExecuteAsync started has finished.
        await handler.PendingWrite;

        Assert.True(result.Success);
        var request = JsonDocument.Parse(File.ReadAllText(paths.RequestFile)).RootElement;
        Assert.Equal("1.2.3", request.GetProperty("version").GetString());
        Assert.Equal(envelope.JobId, request.GetProperty("requestId").GetGuid());
        Assert.True(DateTimeOffset.TryParse(request.GetProperty("requestedAt").GetString(), out _));
        Assert.False(File.Exists(paths.RequestFile + ".tmp"));
    }

    private async Task<ModuleLibAgentPlugin> StartAsync(DynamicPluginManager? manager = null, IAgentRestartScheduler? restarter = null)
    {
        // Manager and restarter are registered only when passed, so tests choose hot-load, restart
        // or neither.
        var services = new ServiceCollection();
        if (manager is not null) services.AddSingleton(manager);
        if (restarter is not null) services.AddSingleton(restarter);
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Hub:ServerUrl"] = _panel.Url })
            .Build();
        var plugin = new ModuleLibAgentPlugin(NullLogger<ModuleLibAgentPlugin>.Instance, NullLoggerFactory.Instance);
        await plugin.InitializeAsync(
            new PluginContext(new EventBus(), NullLogger.Instance, Path.Combine(_tmp, "data"), configuration, services.BuildServiceProvider()),
            default);
        return plugin;
    }

    private static Task<JobResult> RunAsync(ModuleLibAgentPlugin plugin, string capability, string body) =>
        plugin.JobHandlers.Single(h => h.CapabilityId == capability)
            .ExecuteAsync(new JobEnvelope(Guid.NewGuid(), capability, body, null), new Progress<string>(), default);

    /// <summary>Serves a one-dll .nupkg on the panel and returns the install body naming it.</summary>
    private string Publish(string id, string version, string dll, string? sha256 = null, byte[]? signature = null, string algorithm = "Ed25519")
    {
        using var zipped = new MemoryStream();
        using (var zip = new ZipArchive(zipped, ZipArchiveMode.Create, leaveOpen: true))
        using (var entry = new StreamWriter(zip.CreateEntry("lib/net10.0/" + dll).Open()))
        {
            // The entry's content is its own name, so packages with different dll names have
            // different bytes and hashes.
            entry.Write(dll);
        }
        var package = zipped.ToArray();
        var path = $"/api/modules/packages/{id}/{version}";
        // The path includes id and version, so publishing 2.0.0 leaves 1.0.0 servable.
        _panel.Packages[path] = package;
        return JsonSerializer.Serialize(new ModuleInstallPayload(id, version, path,
            sha256 ?? Hex(SHA256.HashData(package)), Convert.ToBase64String(signature ?? Sign(_key, package)), algorithm));
    }

    private static byte[] Sign(Ed25519PrivateKeyParameters key, byte[] message)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, key);
        signer.BlockUpdate(message, 0, message.Length);
        return signer.GenerateSignature();
    }

    private static string PinJson(Ed25519PrivateKeyParameters key)
    {
        // Raw Ed25519 public key bytes; the fingerprint is the lowercase hex SHA-256 of these
        // bytes.
        var pub = key.GeneratePublicKey().GetEncoded();
        return JsonSerializer.Serialize(new { algorithm = "Ed25519", publicKey = Convert.ToBase64String(pub), fingerprint = Hex(SHA256.HashData(pub)) });
    }

    /// <summary>
    /// E.g. bytes 0xAB, 0x01 become "ab01".
    /// </summary>
    private static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();

    /// <summary>Records loads and unloads; a load "registers" one plugin per extracted dll.</summary>
    private sealed class FakeManager : DynamicPluginManager
    {
        public List<string> Calls { get; } = new();

        public override Task<DynamicLoadResult> LoadFromDirectoryAsync(string installDir, string moduleId, CancellationToken ct)
        {
            Calls.Add($"load {moduleId} {installDir}");
            // Every dll anywhere under the install dir, e.g. lib/net10.0/Demo.dll gives "Demo",
            // each reported as version 1.0.0.
            var names = Directory.GetFiles(installDir, "*.dll", SearchOption.AllDirectories).Select(Path.GetFileNameWithoutExtension).ToArray();
            return Task.FromResult(new DynamicLoadResult(true, names!, names.ToDictionary(n => n!, _ => "1.0.0"), null));
        }

        public override Task<bool> UnloadAsync(string nameOrModuleId, CancellationToken ct)
        {
            Calls.Add($"unload {nameOrModuleId}");
            return Task.FromResult(true);
        }
    }

    private sealed class FakeRestarter : IAgentRestartScheduler
    {
        public List<string> Reasons { get; } = new();

        public bool RequestRestart(string reason)
        {
            Reasons.Add(reason);
            // Always accepts, so the plugin sees the restart as scheduled.
            return true;
        }
    }

    /// <summary>The panel's module endpoints on a loopback port: the signing key and the packages.</summary>
    private sealed class LoopbackPanel : IDisposable
    {
        private readonly HttpListener _listener = new();

        public LoopbackPanel()
        {
            // Port 0 lets the OS pick a free loopback port; the probe releases it so HttpListener
            // can bind the same one.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // Serves in the background until Dispose closes the listener.
            _ = Task.Run(ServeAsync);
        }

        public string Url { get; }

        /// <summary>
        /// Empty until the test constructor sets it from _key.
        /// </summary>
        public string SigningKey { get; set; } = "";

        public Dictionary<string, byte[]> Packages { get; } = new();

        public int KeyRequests { get; private set; }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch { return; }
                var path = context.Request.Url!.AbsolutePath;
                byte[]? answer = null;
                // Key requests are counted for the pinning test; any other path is looked up in
                // Packages.
                if (path == "/api/modules/signing-key")
                {
                    KeyRequests++;
                    answer = Encoding.UTF8.GetBytes(SigningKey);
                }
                else
                {
                    Packages.TryGetValue(path, out answer);
                }
                // Unknown paths get 404 with no body.
                context.Response.StatusCode = answer is null ? 404 : 200;
                if (answer is not null) await context.Response.OutputStream.WriteAsync(answer);
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
