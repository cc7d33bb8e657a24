using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MelnoLia.Agent.Abstractions;
using MelnoLia.Agent.Core.Plugins;
using MelnoLia.Agent.Plugins.Internal;

namespace MelnoLia.Agent.Plugins.NpmNet;

/// <summary>
/// Agent-side plugin that exposes the npm-net reverse-proxy engine to platform
/// jobs.
///
/// * Config  — <c>plugins:npmnet:engine_url</c>/<c>engine_token</c>/
///   <c>engine_email</c>/<c>engine_password</c>.
///
///   When <c>engine_url</c> is unset the plugin AUTO-DETECTS the local engine by
///   probing <see cref="DefaultEngineUrls"/> for npm-net's health signature
///   (<c>{instance, configSerial, …}</c>) and keeps re-probing every
///   <see cref="ProbeInterval"/>. Whichever candidate looks like npm-net is used.
///
/// * Capability lifecycle: the capabilities are advertised ONLY while the
///   engine actually answers its health probe, and that is RE-EVALUATED for
///   the whole life of the process. The probe loop fires
///   <c>CapabilitiesChangedMessage</c> each time reachability flips.
///
/// * Credentials: <c>NpmNetApiClient</c> logs in (POST <c>/api/auth/login</c>)
///   with the configured email+password and caches the token, refreshing
///   + retrying once on a 401. Proxy hosts are created without certificates.
///
/// * Capabilities — <c>npmnet.engine</c> plus the four <c>npmnet.proxy.*</c>
///   capabilities, withheld while the engine is unreachable.
///
/// * ShutdownAsync — only stops the probe loop.
/// </summary>
public sealed class NpmNetAgentPlugin : IAgentPlugin, IDisposable
{
    /// <summary>Capability ids advertised by this plugin.</summary>
    public const string EngineCapability     = "npmnet.engine";
    public const string ProxyUpsertCapability = "npmnet.proxy.upsert";
    public const string ProxyVerifyCapability = "npmnet.proxy.verify";
    public const string ProxyDeleteCapability = "npmnet.proxy.delete";
    public const string ProxyProbeCapability  = "npmnet.proxy.probe";

    /// <summary>
    /// One shared array, returned by reference from Capabilities whenever the engine is reachable.
    /// </summary>
    private static readonly ICapability[] EngineCapabilities =
    {
        new Capability(EngineCapability,
            "Manages the local npm-net reverse-proxy engine", new Dictionary<string, string>
                { ["engine_kind"] = "npm-net", ["supports_health"] = "true" }),
        new Capability(ProxyUpsertCapability,
            "Create or update a proxy host for a domain (HTTP-only; the platform edge terminates TLS).", null),
        new Capability(ProxyVerifyCapability,
            "Verify a domain's proxy host is enabled and forwards to the expected container.", null),
        new Capability(ProxyDeleteCapability,
            "Delete a domain's proxy host; absent counts as deleted.", null),
        new Capability(ProxyProbeCapability,
            "Probe a package's public URL and assert 2xx/3xx.", null),
    };

    /// <summary>
    /// Candidate engine base URLs probed (in this order) when
    /// <c>plugins:npmnet:engine_url</c> is NOT pinned. A pinned URL skips
    /// this list entirely.
    /// </summary>
    internal static readonly string[] DefaultEngineUrls =
    {
        "http://localhost:81",
        "http://localhost:5000",
    };

    /// <summary>
    /// How often the engine is re-probed for the life of the process.
    /// </summary>
    private static readonly TimeSpan ProbeInterval = TimeSpan.FromSeconds(30);

    /// <summary>Short per-probe timeout: a probe result should reflect
    /// reachability right now, and a dark engine must not stall the loop.</summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(4);

    private readonly ILogger<NpmNetAgentPlugin> _logger;
    private readonly HttpClient _probeClient;
    private readonly IReadOnlyList<string> _autoDetectUrls;

    // The engine HttpClient + target URL are re-pointed when a probe finds the
    // engine under a URL other than the one currently in use (replaced by
    // reference; old clients stay alive for in-flight calls and are disposed
    // at Dispose).
    private volatile HttpClient _engineHttp = new();
    private readonly List<HttpClient> _retiredEngineHttp = new();
    private readonly HttpClient _proxyProbeHttp = new();

    private IReadOnlyList<string> _candidateUrls = Array.Empty<string>();
    private IReadOnlyCollection<IJobHandler> _handlers = Array.Empty<IJobHandler>();

    /// <summary>
    /// Placeholder until InitializeAsync replaces it with the first candidate.
    /// </summary>
    private volatile string _engineUrl = DefaultEngineUrls[0];
    private string _engineEmail = string.Empty;
    private string _enginePassword = string.Empty;
    // Read by Capabilities and updated by the probe loop, so it is volatile.
    private volatile bool _engineReachable;

    private IEventBus? _eventBus;
    private CancellationTokenSource? _probeCts;
    private Task? _probeLoop;

    public IReadOnlyCollection<OSPlatform> SupportedPlatforms { get; } =
        new[] { OSPlatform.Linux };

    public NpmNetAgentPlugin(ILogger<NpmNetAgentPlugin> logger)
        : this(logger, DefaultEngineUrls)
    {
    }

    internal NpmNetAgentPlugin(ILogger<NpmNetAgentPlugin> logger,
        IReadOnlyList<string> autoDetectUrls)
    {
        _logger = logger;
        // Trailing slashes are trimmed so candidate + "/api/..." has a single slash, and so
        // ordinal comparisons against _engineUrl match.
        _autoDetectUrls = autoDetectUrls
            .Select(u => u.TrimEnd('/'))
            .ToArray();
        _probeClient = new HttpClient { Timeout = ProbeTimeout };
    }

    /// <summary>Engine URL currently in use (configured, or the latest
    /// auto-detected one). For tests.</summary>
    internal string EngineUrl => _engineUrl;

    public string Name => "npmnet";
    public string Version => PluginPackageVersion.Of(this);

    /// <summary>
    /// The capabilities are advertised only while the latest probe found a
    /// healthy engine; the probe loop flips the set at runtime in both
    /// directions.
    /// </summary>
    public IReadOnlyCollection<ICapability> Capabilities =>
        _engineReachable ? EngineCapabilities : Array.Empty<ICapability>();
    public IReadOnlyCollection<IQuotaDimension> Quotas => Array.Empty<IQuotaDimension>();
    public IReadOnlyCollection<IJobHandler> JobHandlers => _handlers;

    public async Task InitializeAsync(IPluginContext context, CancellationToken cancellationToken)
    {
        _eventBus = context.EventBus;
        var section = context.Configuration.GetSection("plugins:npmnet");

        // When engine_url is NOT pinned, probe the candidate surfaces instead
        // of taking the first one on faith (a pinned administrator value is
        // always the whole candidate list).
        var pinned = section["engine_url"] is { Length: > 0 } pinnedUrl
            ? pinnedUrl.TrimEnd('/')
            : null;
        // A pinned URL is the only candidate. An empty auto-detect list would make the [0] index
        // below throw.
        _candidateUrls = pinned != null ? new[] { pinned } : _autoDetectUrls;
        _engineUrl = _candidateUrls[0];

        var token = section["engine_token"] ?? string.Empty;
        _engineEmail = section["engine_email"] ?? string.Empty;
        _enginePassword = section["engine_password"] ?? string.Empty;

        // The trailing "/" makes relative paths such as "api/proxyhosts" resolve beneath any path
        // in the base URL instead of replacing its last segment. HttpClient rejects a BaseAddress
        // change after its first request, so this must happen before any handler sends.
        _engineHttp.BaseAddress = new Uri(_engineUrl + "/");

        // Handlers receive factories rather than instances, so each call sees whichever client and
        // URL the probe loop last installed.
        _handlers = new IJobHandler[]
        {
            new NpmNetEngineStatusHandler(() => _engineUrl, token),
            new NpmNetProxyUpsertHandler(CreateApiClient),
            new NpmNetProxyVerifyHandler(CreateApiClient),
            new NpmNetProxyDeleteHandler(CreateApiClient),
            new NpmNetProxyProbeHandler(() => _proxyProbeHttp),
        };

        // The first probe runs before the loop starts, so Capabilities is accurate as soon as
        // initialisation returns.
        var detected = await ProbeEngineAsync(cancellationToken).ConfigureAwait(false);
        if (detected != null)
            UseEngineUrl(detected);
        _engineReachable = detected != null;

        var hasCreds = !string.IsNullOrEmpty(_engineEmail) && !string.IsNullOrEmpty(_enginePassword);
        _logger.LogInformation(
            "npm-net plugin ready (v{Version}, engine_url={EngineUrl} ({UrlMode}), credentials={CredState}, "
            + "engine_reachable={Reachable} → {Count} capabilities {Advertised})",
            Version, _engineUrl,
            pinned != null ? "configured" : (detected != null ? "auto-detected" : "auto-detect, none found"),
            hasCreds ? "present" : "absent",
            _engineReachable,
            _engineReachable ? EngineCapabilities.Length : 0,
            _engineReachable ? "ADVERTISED" : "withheld (phantom-gated)");

        // Linked to the host token, so either that token or ShutdownAsync stops the loop.
        _probeCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _probeLoop = Task.Run(() => ProbeLoopAsync(_probeCts.Token), CancellationToken.None);
    }

    /// <summary>
    /// Re-resolve the engine for the life of the process: adopt a newly
    /// detected URL, and publish an availability change when reachability
    /// flips so the advertised capability set tracks reality in both
    /// directions.
    /// </summary>
    private async Task ProbeLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Delay first, because InitializeAsync has just probed.
            try { await Task.Delay(ProbeInterval, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }

            var detected = await ProbeEngineAsync(ct).ConfigureAwait(false);

            // Ordinal comparison is enough because every candidate was trimmed the same way.
            if (detected != null && !string.Equals(detected, _engineUrl, StringComparison.Ordinal))
            {
                _logger.LogInformation(
                    "npm-net engine auto-detected at {EngineUrl} (was {Previous})", detected, _engineUrl);
                UseEngineUrl(detected);
            }

            var reachable = detected != null;
            // Events are published only when reachability flips; a steady state publishes nothing.
            if (reachable == _engineReachable)
                continue;

            // The flag flips before publishing, so a failed publish is not retried. The next event
            // comes only on the next flip.
            _engineReachable = reachable;
            _logger.LogInformation(
                "npm-net engine became {State} — re-advertising (npmnet.engine {Action})",
                reachable ? "reachable" : "unreachable",
                reachable ? "added" : "removed");

            // A publish failure must not end the loop, or reachability would stop being tracked.
            try
            {
                _eventBus?.Publish(new CapabilitiesChangedMessage(
                    "npmnet.engine " + (reachable ? "up" : "down")));
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to publish npmnet capability change (non-fatal)");
            }
        }
    }

    /// <summary>Probe the candidates in order; first npm-net signature wins.</summary>
    private async Task<string?> ProbeEngineAsync(CancellationToken ct)
    {
        foreach (var candidate in _candidateUrls)
        {
            try
            {
                // An absolute URL is needed because _probeClient has no BaseAddress.
                using var req = new HttpRequestMessage(HttpMethod.Get, candidate + "/api/cluster/health");
                using var resp = await _probeClient.SendAsync(req, ct).ConfigureAwait(false);
                // The status code is not checked; only the body signature decides. Timeouts from
                // ProbeTimeout land in the generic catch below.
                var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                if (IsNpmNetHealthSignature(body))
                    return candidate;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // On cancellation the current state is returned unchanged, so shutdown never
                // publishes a spurious "down" event.
                return _engineReachable ? _engineUrl : null;
            }
            catch
            {
                // Not reachable / not npm-net at this candidate — try the next.
            }
        }
        return null;
    }

    private void UseEngineUrl(string url)
    {
        // A same-URL call keeps the current client instead of retiring it.
        if (string.Equals(url, _engineUrl, StringComparison.Ordinal))
            return;

        var old = _engineHttp;
        var fresh = new HttpClient { BaseAddress = new Uri(url + "/") };
        // In-flight handler calls may still hold `old`; retire it instead of
        // disposing it.
        lock (_retiredEngineHttp) _retiredEngineHttp.Add(old);
        // The client and the URL are two separate volatile writes. A reader can briefly see one
        // updated without the other.
        _engineHttp = fresh;
        _engineUrl = url;
    }

    /// <summary>
    /// npm-net identifies itself on <c>GET /api/cluster/health</c> with
    /// <c>{ instance, configSerial, … }</c>.
    /// </summary>
    private static bool IsNpmNetHealthSignature(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Both properties must be present; their values and types are not checked. An empty or
            // non-JSON body throws JsonException and counts as no match.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                   && doc.RootElement.TryGetProperty("instance", out _)
                   && doc.RootElement.TryGetProperty("configSerial", out _);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public async Task ShutdownAsync(CancellationToken cancellationToken)
    {
        // Dispose may already have disposed the source.
        try { _probeCts?.Cancel(); }
        catch (ObjectDisposedException) { }
        if (_probeLoop != null)
        {
            // Any loop fault is swallowed; shutdown only needs the loop to have ended.
            try { await _probeLoop.ConfigureAwait(false); }
            catch { }
        }
    }

    public void Dispose()
    {
        try { _probeCts?.Cancel(); }
        catch (ObjectDisposedException) { }
        // Dispose cancels but does not await the loop, so a probe already in flight can hit a
        // disposed _probeClient.
        _probeCts?.Dispose();
        _probeClient.Dispose();
        _engineHttp.Dispose();
        lock (_retiredEngineHttp)
        {
            foreach (var client in _retiredEngineHttp)
                client.Dispose();
            _retiredEngineHttp.Clear();
        }
        _proxyProbeHttp.Dispose();
    }

    /// <summary>
    /// Each call builds a new NpmNetApiClient bound to the client current at that moment. Its
    /// cached token lives only as long as that instance.
    /// </summary>
    private NpmNetApiClient CreateApiClient() =>
        new(_engineHttp, _engineEmail, _enginePassword);
}
