using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using MelnoLia.Agent.Abstractions;
using MelnoLia.Agent.Core.Hosting;
using MelnoLia.Agent.Core.Plugins;
using MelnoLia.Agent.Hub.BreakGlass;

namespace MelnoLia.Agent.Plugins.ModuleLib;

/// <summary>
/// <c>module.install</c>: downloads the module's .nupkg from the panel with the agent's mTLS
/// client, checks its SHA-256 and its Ed25519 signature against the pinned panel key, extracts
/// it under <c>&lt;dynamic plugin dir&gt;/&lt;ModuleId&gt;</c> in place of any earlier install
/// of that id, then hot-loads it; with no <see cref="DynamicPluginManager"/> it asks for a
/// restart instead, which loads it at startup.
/// </summary>
public sealed class ModuleLibInstallJobHandler : IJobHandler
{
    public const string Capability = "module.install";
    private const string SignatureAlgorithm = "Ed25519";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly ILogger<ModuleLibInstallJobHandler> _logger;
    private readonly Func<HttpClient> _httpFactory;
    private readonly PanelPubkeyClient _pubkey;
    private readonly string _panelUrl;
    private readonly string _root;
    private readonly DynamicPluginManager? _manager;
    private readonly IAgentRestartScheduler? _restarter;

    public ModuleLibInstallJobHandler(
        ILogger<ModuleLibInstallJobHandler> logger,
        Func<HttpClient> httpFactory,
        PanelPubkeyClient pubkey,
        string panelUrl,
        string dynamicPluginRoot,
        DynamicPluginManager? manager,
        IAgentRestartScheduler? restarter)
    {
        _logger = logger;
        _httpFactory = httpFactory;
        _pubkey = pubkey;
        _panelUrl = panelUrl;
        _root = dynamicPluginRoot;
        _manager = manager;
        _restarter = restarter;
    }

    public string CapabilityId => Capability;

    public Task<JobResult> ExecuteAsync(JobEnvelope envelope, IProgress<string> progress, CancellationToken cancellationToken) =>
        InstallAsync(envelope, progress, beforeReplace: null, cancellationToken);

    /// <summary>
    /// The pipeline install and upgrade share. <paramref name="beforeReplace"/> gets the module id
    /// once the package has verified, just before the earlier install is removed.
    /// </summary>
    internal async Task<JobResult> InstallAsync(
        JobEnvelope envelope, IProgress<string> progress,
        Func<string, CancellationToken, Task>? beforeReplace, CancellationToken cancellationToken)
    {
        var payload = ReadPayload<ModuleInstallPayload>(envelope.Body);
        var moduleDir = ModuleDirectory(_root, payload?.ModuleId);
        if (payload is null || moduleDir is null || string.IsNullOrWhiteSpace(payload.DownloadUrl))
        {
            return JobResult.Fail("invalid module payload");
        }
        if (!string.Equals(payload.SignatureAlgorithm, SignatureAlgorithm, StringComparison.Ordinal))
        {
            return JobResult.Fail($"unsupported signature algorithm '{payload.SignatureAlgorithm}'");
        }

        try
        {
            // A relative DownloadUrl resolves against the panel URL; an absolute one is used as is.
            var url = new Uri(new Uri(_panelUrl), payload.DownloadUrl);
            progress.Report($"info:downloading {payload.ModuleId} {payload.Version} from {url}");
            byte[] package;
            using (var http = _httpFactory())
            {
                package = await http.GetByteArrayAsync(url, cancellationToken).ConfigureAwait(false);
            }

            var sha256 = Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant();
            if (!string.Equals(sha256, payload.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                return JobResult.Fail($"sha256 mismatch: expected {payload.Sha256}, got {sha256}");
            }
            var key = await _pubkey.GetKeyAsync(cancellationToken).ConfigureAwait(false);
            if (!Ed25519Verifier.Verify(package, Convert.FromBase64String(payload.Signature), key))
            {
                return JobResult.Fail($"signature verification failed for {payload.ModuleId} {payload.Version}");
            }

            if (beforeReplace is not null)
            {
                await beforeReplace(payload.ModuleId, cancellationToken).ConfigureAwait(false);
            }
            if (Directory.Exists(moduleDir))
            {
                Directory.Delete(moduleDir, recursive: true);
            }
            using (var zip = new MemoryStream(package))
            {
                ZipFile.ExtractToDirectory(zip, moduleDir);
            }
            progress.Report($"info:extracted {payload.ModuleId} {payload.Version} to {moduleDir}");

            if (_manager is null)
            {
                _restarter?.RequestRestart($"module {payload.ModuleId} {payload.Version} installed");
                _logger.LogWarning("[modulelib] {Module} {Version} installed; it loads after the agent restarts (restart requested: {Requested})",
                    payload.ModuleId, payload.Version, _restarter is not null);
                return Result(new { moduleId = payload.ModuleId, version = payload.Version, loaded = Array.Empty<string>(), restartRequested = _restarter is not null });
            }

            var load = await _manager.LoadFromDirectoryAsync(moduleDir, payload.ModuleId, cancellationToken).ConfigureAwait(false);
            if (!load.Success)
            {
                return JobResult.Fail($"{payload.ModuleId} {payload.Version} installed but did not load: {load.Error}");
            }
            _logger.LogInformation("[modulelib] {Module} {Version} loaded: {Names}",
                payload.ModuleId, payload.Version, string.Join(", ", load.LoadedPluginNames));
            return Result(new { moduleId = payload.ModuleId, version = payload.Version, loaded = load.LoadedPluginNames, versions = load.Versions });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "[modulelib] install of {Module} {Version} failed", payload.ModuleId, payload.Version);
            return JobResult.Fail(ex.Message);
        }
    }

    /// <summary>The job body as <typeparamref name="T"/>, or null when it is missing or not JSON.</summary>
    internal static T? ReadPayload<T>(string? body) where T : class
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }
        try
        {
            return JsonSerializer.Deserialize<T>(body, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// <c>&lt;root&gt;/&lt;moduleId&gt;</c>, or null when the id is not one plain folder name, so
    /// a module id never names a folder outside the dynamic plugin root.
    /// </summary>
    internal static string? ModuleDirectory(string root, string? moduleId) =>
        string.IsNullOrWhiteSpace(moduleId) || moduleId is "." or ".." || Path.GetFileName(moduleId) != moduleId
            ? null
            : Path.Combine(root, moduleId);

    internal static JobResult Result(object body) => JobResult.Ok(JsonSerializer.Serialize(body, Json));
}
