using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.Systemd;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using MelnoLia.Agent.Abstractions;
using MelnoLia.Agent.Core.Config;
using MelnoLia.Agent.Core.HostDetection;
using MelnoLia.Agent.Core.Plugins;
using MelnoLia.Agent.Hub.Dispatch;

namespace MelnoLia.Agent.Hub;

/// <summary>
/// Self-contained outbound SignalR client.
/// Loads the agent's TLS client certificate and presents it on the hub connection (mTLS).
/// </summary>
public sealed class AgentHubClient : IHostedService, IAsyncDisposable
{
    private readonly AgentHubOptions _options;
    private readonly AgentClientCertificateProvider _certProvider;
    private readonly CapabilityManifestBuilder _manifestBuilder;
    private readonly HostServiceDetector _serviceDetector;
    private readonly DynamicServiceDetector _dynamicServiceDetector;
    private readonly PanelApiClient _panelApiClient;
    private readonly NetworkReportClient _networkReportClient;
    private readonly JobDispatcher _dispatcher;
    private readonly IEngineRelayHandler _engineRelay;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly IEventBus _eventBus;
    private readonly IConfiguredServiceLoader _configuredServiceLoader;
    private readonly TimeProvider _timeProvider;
    private readonly ISystemdNotifier? _systemdNotifier;
    private readonly ILogger<AgentHubClient> _logger;
    private readonly SystemVitalsSampler _vitals;
    private HubConnection? _connection;
    private DateTimeOffset? _hubConnectedAtUtc;
    /// <summary>
    /// volatile, because hub callbacks, the watchdog and startup write it from different threads.
    /// </summary>
    private volatile string? _lastHubError;
    private Task? _heartbeatLoop;
    private Task? _networkReportLoop;
    private CancellationTokenSource? _runningCts;
    private IDisposable? _capabilitiesSubscription;
    private CapabilityReadvertiser? _readvertiser;
    private StartupAdvertiser? _startupAdvertiser;
    private bool _disposed;
    // Panel-driven self-update + break-glass.
    private readonly AgentUpdateResultReporter _updateResults;
    private readonly MelnoLia.Agent.Core.Hosting.AgentUpdatePaths _updatePaths =
        MelnoLia.Agent.Core.Hosting.AgentUpdatePaths.Default;

    /// <summary>
    /// Watchdog state. Started in <see cref="StartAsync"/> when
    /// <see cref="AgentHubOptions.WatchdogThreshold"/> is positive (0 disables).
    /// </summary>
    private HubConnectionWatchdog? _watchdog;

    /// <summary>Single-flight gate around <see cref="ForceReconnectAsync"/>.</summary>
    private readonly ForceReconnectGate _forceGate = new();

    // Single-flight guard for network report sends, plus the last observed public IP so
    // a change is logged at information level only once.
    private readonly System.Threading.SemaphoreSlim _networkReportSemaphore = new(1, 1);
    /// <summary>
    /// Read and written only while _networkReportSemaphore is held.
    /// </summary>
    private string? _lastReportedPublicIp;

    public AgentHubClient(
        IOptions<AgentHubOptions> options,
        AgentClientCertificateProvider certProvider,
        CapabilityManifestBuilder manifestBuilder,
        HostServiceDetector serviceDetector,
        DynamicServiceDetector dynamicServiceDetector,
        PanelApiClient panelApiClient,
        NetworkReportClient networkReportClient,
        JobDispatcher dispatcher,
        IEngineRelayHandler engineRelay,
        IHostApplicationLifetime lifetime,
        IEventBus eventBus,
        IConfiguredServiceLoader configuredServiceLoader,
        ILogger<AgentHubClient> logger,
        ISystemdNotifier? systemdNotifier = null,
        TimeProvider? timeProvider = null,
        SystemVitalsSampler? vitalsSampler = null,
        AgentUpdateResultReporter? updateResults = null)
    {
        _options = options.Value;
        _certProvider = certProvider;
        _manifestBuilder = manifestBuilder;
        _serviceDetector = serviceDetector;
        _dynamicServiceDetector = dynamicServiceDetector;
        _panelApiClient = panelApiClient;
        _networkReportClient = networkReportClient;
        _dispatcher = dispatcher;
        _engineRelay = engineRelay;
        _lifetime = lifetime;
        _eventBus = eventBus;
        _configuredServiceLoader = configuredServiceLoader;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _logger = logger;
        _systemdNotifier = systemdNotifier;
        _vitals = vitalsSampler ?? new SystemVitalsSampler();
        // The fallback reporter uses the same default update paths as _updatePaths and logs
        // nowhere.
        _updateResults = updateResults
            ?? new AgentUpdateResultReporter(
                MelnoLia.Agent.Core.Hosting.AgentUpdatePaths.Default,
                Microsoft.Extensions.Logging.Abstractions.NullLogger<AgentUpdateResultReporter>.Instance);
    }

    /// <summary>
    /// True when the agent currently holds an active SignalR connection to the hub.
    /// </summary>
    public bool IsHubConnected => _connection is { State: HubConnectionState.Connected };

    /// <summary>UTC instant the hub last reported Connected; null if never yet.</summary>
    public DateTimeOffset? HubConnectedAtUtc => _hubConnectedAtUtc;

    /// <summary>Message of the last hub connect/reconnect failure (cleared on success).</summary>
    public string? LastHubError => _lastHubError;

    public static string Version => AgentBinaryVersion;

    /// <summary>
    /// Drop the current SignalR connection and start it again. Called by
    /// <see cref="HubConnectionWatchdog"/> when the hub connection has been Disconnected
    /// past the configured threshold.
    ///
    /// Behaviour:
    /// - Single-flight gated via <see cref="_forceGate"/>; concurrent callers see the in-flight
    ///   call and return without queuing a second recycle.
    /// - Calls <c>StopAsync()</c> on the current <see cref="HubConnection"/>, then
    ///   <c>StartAsync()</c> on the same object - we keep the connection instance
    ///   so the SignalR client retains its registered <c>On(...)</c>
    ///   handlers and other inbound wiring without re-attaching.
    /// - On StartAsync success, re-advertises capabilities and pushes a network report so the
    ///   panel sees a complete picture for the new session immediately rather than waiting for
    ///   the next periodic heartbeat.
    /// - On StartAsync failure, the error is recorded and the watchdog retries later.
    /// </summary>
    public async Task ForceReconnectAsync(CancellationToken ct = default)
    {
        // The connection is captured once, so the gate works on one instance even if the field
        // changes later. Before StartAsync has built a connection this is a no-op.
        var conn = _connection;
        if (conn is null) return;

        // Gate gives single-flight semantics so two concurrent watchdog ticks (or a watchdog tick
        // racing with an operator-issued force) don't both end up in StopAsync/StartAsync at once.
        var ran = await _forceGate.TryRunAsync(() => ForceReconnectCoreAsync(conn, ct))
            .ConfigureAwait(false);
        // False means another recycle held the gate. This call does not wait for that one or
        // repeat it.
        if (!ran)
        {
            _logger.LogWarning("Forced reconnect already in progress; not starting another");
        }
    }

    private async Task ForceReconnectCoreAsync(HubConnection conn, CancellationToken ct)
    {
        // 1) Tear down the dead transport. StopAsync is allowed to throw if the connection
        //    is already in Disconnected state (or the underlying socket is mid-teardown);
        //    we swallow and proceed to StartAsync regardless of its current state.
        try
        {
            await conn.StopAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Stop errors are expected on a dead or already-stopped connection and must not
            // prevent the restart.
            _logger.LogDebug(ex, "[breakglass] ForceReconnect StopAsync drop");
        }

        // Records the disconnected state in the status file before the restart, which can take a
        // while or fail.
        WriteStatus();

        // 2) Restart the connection. The same HubConnection object keeps its inbound
        //    handlers and Reconnected/Reconnecting/Closed wiring.
        try
        {
            await conn.StartAsync(ct).ConfigureAwait(false);
            _hubConnectedAtUtc = _timeProvider.GetUtcNow();
            _lastHubError = null;
            WriteStatus();
            _logger.LogInformation("Hub reconnected via forced reconnect - re-advertising capabilities");

            // 3) Re-advertise and re-report network so the panel reflects the new
            //    session immediately.
            try
            {
                await AdvertiseCapabilitiesAsync(ct, throwOnFailure: false).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Re-advertise after forced reconnect failed");
            }

            try
            {
                await SendNetworkReportAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Network report after forced reconnect failed");
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _lastHubError = ex.Message;
            WriteStatus();
            _logger.LogWarning(
                ex,
                "ForceReconnect StartAsync failed; the connection is Disconnected until the watchdog retries");
        }
    }

    /// <summary>
    /// Terminate the process so the service manager restarts it with a brand-new TLS
    /// channel. SignalR's WithAutomaticReconnect can't always recover from a dead transport
    /// on its own; a clean process exit forces a new channel on restart.
    /// On Windows the process does not exit and keeps retrying instead.
    /// </summary>
    private void ExitForRestart(int failures)
    {
        // On Windows this returns without stopping anything, and the watchdog keeps calling
        // ForceReconnectAsync.
        if (OperatingSystem.IsWindows())
        {
            // An exited service would NOT be restarted if no SCM recovery actions exist.
            _logger.LogError(
                "Hub unrecoverable after {Failures} forced reconnects; not exiting on Windows (SCM may not restart) - continuing to retry",
                failures);
            return;
        }

        _logger.LogCritical(
            "Hub unrecoverable after {Failures} forced reconnects; exiting with code 70 so systemd restarts the agent",
            failures);
        // Stop is requested first so that hosted services can shut down. The process exits with
        // code 70 about 10 s later whether or not shutdown has finished. The delay task is not
        // awaited.
        try { _lifetime.StopApplication(); } catch { /* best effort - we exit below regardless */ }
        // Give StopApplication a moment to run its shutdown cleanup before exiting.
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
            Environment.Exit(70);
        });
    }

    /// <summary>
    /// Awaits the initial hub connect against an enforced wall-clock budget, retrying with
    /// capped backoff until it connects or the budget is spent. On final failure: throws
    /// when <paramref name="giveUpInsteadOfThrow"/> is false (watchdog disabled, so nothing
    /// can recover and the host must fail fast); returns false when true so the watchdog
    /// keeps owning recovery (panel temporarily down / cert still propagating).
    /// </summary>
    internal static async Task<(bool Connected, int Attempts)> ConnectWithBudgetAsync(
        Func<CancellationToken, Task> start,
        TimeSpan budget,
        bool giveUpInsteadOfThrow,
        ILogger logger,
        Action<string> onError,
        CancellationToken ct,
        Func<int, TimeSpan>? backoff = null)
    {
        // The default backoff is n seconds, capped at 5. Attempts 1, 2 and 3 wait 1 s, 2 s and 3
        // s, and every attempt from the fifth on waits 5 s.
        backoff ??= static n => TimeSpan.FromSeconds(Math.Min(5, n));
        // The deadline is checked only after a failed attempt, so an attempt already in flight can
        // run past the budget. A zero budget means exactly one attempt. This uses the wall clock,
        // not _timeProvider.
        var deadline = DateTime.UtcNow + budget;
        var attempt = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                attempt++;
                await start(ct).ConfigureAwait(false);
                return (true, attempt);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                onError(ex.Message);
                if (DateTime.UtcNow >= deadline)
                {
                    if (giveUpInsteadOfThrow) return (false, attempt);
                    logger.LogError(ex,
                        "Hub connect failed after {Attempts} attempts within {Budget}s budget; exiting non-zero",
                        attempt, budget.TotalSeconds);
                    throw;
                }
                var wait = backoff(attempt);
                logger.LogWarning(ex,
                    "Hub connect attempt {Attempt} failed; retrying in {Delay}s",
                    attempt, wait.TotalSeconds);
                await Task.Delay(wait, ct).ConfigureAwait(false);
            }
        }
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        ValidateOptions();

        // Linked to ApplicationStopping only. It is cancelled on host shutdown, in StopAsync and
        // on operator revocation, and every loop and helper started below uses this token.
        _runningCts = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.ApplicationStopping);
        var clientCert = LoadClientCertificate();
        _logger.LogInformation("Loading agent cert: subject={Subject}, thumbprint={Thumb}, notAfter={NotAfter:O}",
            clientCert.Subject, clientCert.Thumbprint, clientCert.NotAfter.ToUniversalTime());

        _connection = BuildConnection(clientCert);
        WireInboundHandlers(_connection, _runningCts.Token);

        // Outage resilience: the connect must survive a transient hub/panel outage (the
        // panel may be starting/restarting exactly when the agent starts — observed on an
        // installer upgrade). Bounded deadline-driven retry instead of a single attempt.
        var watchdogEnabled = _options.WatchdogThreshold > TimeSpan.Zero;
        // When the watchdog is disabled, a failed budget rethrows the last connect error, so host
        // startup fails. When it is enabled, startup continues disconnected and the watchdog owns
        // recovery.
        var (connected, attempts) = await ConnectWithBudgetAsync(
            ct => _connection.StartAsync(ct),
            _options.ConnectTimeout,
            giveUpInsteadOfThrow: watchdogEnabled,
            _logger,
            onError: err => _lastHubError = err,
            _runningCts.Token).ConfigureAwait(false);

        if (connected)
        {
            _hubConnectedAtUtc = _timeProvider.GetUtcNow();
            _lastHubError = null;
            _logger.LogInformation("Hub connected on attempt {Attempt}", attempts);
        }
        else
        {
            _logger.LogWarning(
                "Hub unreachable after {Attempts} startup attempts; continuing disconnected, the hub watchdog will keep retrying",
                attempts);
        }

        // Advertise until the hub actually stores the manifest, not once with failure
        // swallowed. Must also run when this attempt failed: the agent otherwise stays
        // alive but invisible forever after a transient panel outage.
        _startupAdvertiser = new StartupAdvertiser(
            ct => AdvertiseCapabilitiesAsync(ct, throwOnFailure: true),
            StartupAdvertiseRetryInterval,
            _timeProvider,
            _logger,
            _runningCts.Token);
        _startupAdvertiser.Start();

        // Debounced re-advertise: whenever an in-host plugin's capability state changes
        // (started/stopped/status transition), push an updated manifest so the panel's
        // Security tab doesn't keep showing a stale status. Coalesced through a trailing
        // debounce so a plugin flapping between states doesn't hammer the panel.
        _readvertiser = new CapabilityReadvertiser(
            ct => AdvertiseCapabilitiesAsync(ct, throwOnFailure: false),
            ReadvertiseDebounce,
            _timeProvider,
            _logger,
            _runningCts.Token);
        _capabilitiesSubscription = _eventBus.Subscribe<CapabilitiesChangedMessage>(msg =>
        {
            _logger.LogInformation("Capabilities changed ({Reason}) — scheduling debounced re-advertise", msg.Reason);
            _readvertiser?.Trigger();
        });

        // Start the watchdog only after the connection has been built and started, so its
        // first tick can't fire a ForceReconnect mid-handshake.
        if (_options.WatchdogThreshold > TimeSpan.Zero)
        {
            _watchdog = new HubConnectionWatchdog(
                isConnected: () => IsHubConnected,
                forceReconnect: ForceReconnectAsync,
                threshold: _options.WatchdogThreshold,
                defaultCheckInterval: _options.WatchdogCheckInterval,
                timeProvider: _timeProvider,
                logger: _logger,
                ct: _runningCts.Token,
                maxFailedReconnects: _options.WatchdogMaxFailedReconnects,
                exitForRestart: ExitForRestart);
            _watchdog.Start();
        }

        // Only the heartbeat and network loops are stored, so StopAsync can await them.
        _heartbeatLoop = Task.Run(() => HeartbeatLoopAsync(_runningCts.Token), _runningCts.Token);
        _ = Task.Run(() => PluginAssignmentPollingLoopAsync(_runningCts.Token), _runningCts.Token);
        _networkReportLoop = Task.Run(() => NetworkReportLoopAsync(_runningCts.Token), _runningCts.Token);

        // sd_notify(READY=1) — tells systemd the unit is actually up. Only sent
        // under systemd (no-op elsewhere). Done after the service has fully started.
        if (_systemdNotifier is not null && SystemdHelpers.IsSystemdService())
        {
            _systemdNotifier.Notify(ServiceState.Ready);
            _logger.LogInformation("Sent READY=1 to systemd");
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // The advertisers stop first, so no new advertise is scheduled during teardown.
        try { _capabilitiesSubscription?.Dispose(); }
        catch { /* best-effort */ }
        _capabilitiesSubscription = null;
        _readvertiser?.Dispose();
        _readvertiser = null;
        _startupAdvertiser?.Dispose();
        _startupAdvertiser = null;
        // Watchdog must stop BEFORE we tear down the SignalR connection - otherwise its
        // next tick could observe a Disconnected hub mid-shutdown and call ForceReconnect
        // against a connection we're about to stop.
        _watchdog?.Dispose();
        _watchdog = null;
        // Cancel before awaiting the loops. They exit through OperationCanceledException, which
        // the empty catches absorb.
        if (_runningCts is not null)
        {
            try { _runningCts.Cancel(); }
            catch (ObjectDisposedException) { }
        }
        if (_heartbeatLoop is not null)
        {
            try { await _heartbeatLoop.ConfigureAwait(false); } catch { }
        }
        if (_networkReportLoop is not null)
        {
            try { await _networkReportLoop.ConfigureAwait(false); } catch { }
        }
        if (_connection is not null)
        {
            // The connection stops last, after everything that could invoke on it has stopped.
            try { await _connection.StopAsync(cancellationToken).ConfigureAwait(false); }
            catch (Exception ex) { _logger.LogDebug(ex, "Hub StopAsync drop"); }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Makes a second DisposeAsync a no-op.
        if (_disposed) return;
        _disposed = true;
        try { _capabilitiesSubscription?.Dispose(); }
        catch { /* best-effort */ }
        _readvertiser?.Dispose();
        _startupAdvertiser?.Dispose();
        // Dispose the watchdog in case we are released without going through StopAsync.
        _watchdog?.Dispose();
        if (_connection is not null)
        {
            try { await _connection.DisposeAsync().ConfigureAwait(false); }
            catch { /* best-effort */ }
        }
        _runningCts?.Dispose();
        _networkReportSemaphore.Dispose();
    }

    private void ValidateOptions()
    {
        // A missing URL means the agent is not enrolled, which is a separate exception from a
        // malformed URL.
        if (string.IsNullOrWhiteSpace(_options.ServerUrl))
            throw new AgentNotEnrolledException("Hub.ServerUrl is required");
        if (!Uri.TryCreate(_options.ServerUrl, UriKind.Absolute, out _))
            throw new InvalidOperationException($"Hub.ServerUrl '{_options.ServerUrl}' is not an absolute URI.");
        // An all-zero GUID counts as missing.
        if (_options.AgentId == Guid.Empty)
            throw new InvalidOperationException("Hub.AgentId is required.");
    }

    private X509Certificate2 LoadClientCertificate()
        // The provider owns cert/key-pair resolution.
        => _certProvider.GetClientCertificate();

    private HubConnection BuildConnection(X509Certificate2 clientCert)
    {
        var hubUrl = _options.ServerUrl.TrimEnd('/') + "/hubs/agent";

        // Outage resilience: bounded reconnect horizon (see HubReconnectPolicy) +
        // transport liveness that fails fast (see HubTransportKeepAlive).
        const int ClientWebSocketKeepAliveSeconds = 15;
        // With these settings the WebSocket sends a keep-alive every 15 s and aborts the
        // connection if no reply arrives within 30 s, so a dead link surfaces as a closed or
        // reconnecting hub.
        const int ClientWebSocketKeepAliveTimeoutSeconds = 30;
        return new HubConnectionBuilder()
            .WithUrl(hubUrl, o =>
            {
                // mTLS is preserved via the wrapper handler + WebSocket client cert below.
                o.HttpMessageHandlerFactory =
                    inner => HubTransportKeepAlive.Wrap(inner, clientCert);
                o.WebSocketConfiguration = ws =>
                {
                    // ClientCertificates may be null when this runs, so the collection is created
                    // before adding to it.
                    ws.ClientCertificates ??= new X509CertificateCollection();
                    ws.ClientCertificates.Add(clientCert);
                    // Dead-connection liveness.
                    ws.KeepAliveInterval = TimeSpan.FromSeconds(ClientWebSocketKeepAliveSeconds);
                    ws.KeepAliveTimeout = TimeSpan.FromSeconds(ClientWebSocketKeepAliveTimeoutSeconds);
                };
            })
            .WithAutomaticReconnect(new HubReconnectPolicy())
            .Build();
    }

    private void WireInboundHandlers(HubConnection conn, CancellationToken hostStopping)
    {
        // Handlers are registered before the first StartAsync so no inbound call can arrive
        // unhandled. Jobs and relays get the host-stopping token, not a per-call one.
        conn.On<Guid, string, string>("ExecuteJob", (jobId, capabilityId, payloadJson) =>
            _dispatcher.ExecuteJobAsync(conn, jobId, capabilityId, payloadJson, hostStopping));

        conn.On<EngineRelayRequest, EngineRelayResponse>("RelayEngineRequest", req =>
            _engineRelay.RelayAsync(req, hostStopping));

        // The running token is cancelled before StopApplication so the loops stop at once, without
        // waiting for the host to reach StopAsync.
        conn.On<string>("RevokedByOperator", reason =>
        {
            _logger.LogCritical("Agent revoked by operator: {Reason}. Shutting down.", reason);
            try { _runningCts?.Cancel(); } catch (ObjectDisposedException) { }
            _lifetime.StopApplication();
            return Task.CompletedTask;
        });

        // This mirrors the forced-reconnect path: timestamps are reset, then advertise and network
        // report each run in a separate try so one failing does not skip the other.
        conn.Reconnected += async _ =>
        {
            _hubConnectedAtUtc = _timeProvider.GetUtcNow();
            _lastHubError = null;
            _logger.LogInformation("Hub reconnected — re-advertising capabilities");
            try { await AdvertiseCapabilitiesAsync(hostStopping, throwOnFailure: false).ConfigureAwait(false); }
            catch (Exception ex) { _logger.LogWarning(ex, "Re-advertise after reconnect failed"); }
            try { await SendNetworkReportAsync(hostStopping).ConfigureAwait(false); }
            catch (Exception ex) { _logger.LogWarning(ex, "Network report after reconnect failed"); }
        };

        conn.Reconnecting += ex =>
        {
            // WriteStatus reads only IsHubConnected, so writing it before _lastHubError changes
            // does not affect the file.
            WriteStatus();
            _lastHubError = ex?.Message;
            _logger.LogWarning(ex, "Hub reconnecting…");
            return Task.CompletedTask;
        };
        conn.Closed += ex =>
        {
            WriteStatus();
            _lastHubError = ex?.Message;
            _logger.LogInformation(ex, "Hub closed");
            return Task.CompletedTask;
        };
    }

    private async Task AdvertiseCapabilitiesAsync(CancellationToken ct, bool throwOnFailure = true)
    {
        if (_connection is null) return;
        // Only the non-throwing callers skip while disconnected. With throwOnFailure true,
        // InvokeAsync runs anyway and fails, so the startup advertiser sees the error and retries.
        if (!throwOnFailure && _connection.State != HubConnectionState.Connected)
        {
            // Watchdog / periodic refresh on a momentarily-disconnected hub - skip rather
            // than spam logs. The Reconnected callback will trigger a fresh advertise when
            // the hub comes back.
            _logger.LogDebug("Skipping re-advertise — hub not connected (state {State})", _connection.State);
            return;
        }

        // 1. Dynamic (DB-driven) detection - runs first so detected services are ready
        //    for reporting. Failures are non-fatal.
        IReadOnlyList<DetectedService> dynamicDetections = [];
        try
        {
            // Rules are refreshed before detection so this pass already uses the latest ones.
            await _dynamicServiceDetector.RefreshRulesAsync(ct).ConfigureAwait(false);
            dynamicDetections = await _dynamicServiceDetector.DetectAsync(ct).ConfigureAwait(false);
            _logger.LogDebug("Dynamic detector found {Count} service(s)", dynamicDetections.Count);

            // The panel API is called only when something was detected.
            if (dynamicDetections.Count > 0)
            {
                await _panelApiClient.ReportDetectionsAsync(dynamicDetections, ct).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Dynamic service detection failed; continuing with static detector");
        }

        // 2. Static host scan - catch-all that reports services that don't match
        //    any dynamic rule yet. Failures are non-fatal: we still advertise.
        IReadOnlyList<DetectedHostService> detected;
        // A failed scan is replaced by an empty list so the manifest is still sent.
        try
        {
            detected = await _serviceDetector.DetectAsync(ct).ConfigureAwait(false);
            _logger.LogDebug("Static host scan found {Count} service(s)", detected.Count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Host service detection failed; advertising without detected services");
            detected = [];
        }

        // 2.5. Load user-curated custom services. Failures are non-fatal.
        IReadOnlyList<ConfiguredServiceRow> configuredServices;
        try
        {
            configuredServices = await _configuredServiceLoader.LoadAsync(ct).ConfigureAwait(false);
            _logger.LogDebug("Loaded {Count} configured service(s)", configuredServices.Count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Configured service loader failed; advertising without configured services");
            configuredServices = [];
        }

        // The manifest carries only the static scan and the configured services. Dynamic
        // detections reach the panel separately, through ReportDetectionsAsync above, and appear
        // here only in the log count.
        var json = _manifestBuilder.BuildJson(detected, configuredServices);

        try
        {
            await _connection.InvokeAsync("AdvertiseCapabilitiesAsync", json, ct).ConfigureAwait(false);
            WriteStatus();
            // Update results are delivered only after the hub has accepted the manifest. A failure
            // here is logged inside the call and never fails the advertise.
            await DeliverUpdateResultAsync(ct).ConfigureAwait(false);
            _logger.LogInformation(
                "Advertised capability manifest ({Bytes} bytes, {StaticServices} static, {DynamicServices} dynamic, {Configured} configured service(s))",
                json.Length, detected.Count, dynamicDetections.Count, configuredServices.Count);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { /* shutting down */ }
        catch (Exception ex)
        {
            if (throwOnFailure)
            {
                _logger.LogError(ex, "AdvertiseCapabilitiesAsync failed");
                throw;
            }
            // Watchdog/debounce re-push: the hub may have just bounced - the next
            // Reconnected callback will retry. Log quietly.
            _logger.LogWarning(ex, "Re-advertise failed (non-fatal)");
        }
    }

    /// <summary>Self-update result delivery. Best effort; never fails the caller.</summary>
    private async Task DeliverUpdateResultAsync(CancellationToken ct)
    {
        try
        {
            await _updateResults.TryDeliverAsync(
                receipt => _connection!.InvokeAsync("ReportAgentUpdateResultAsync", receipt, ct),
                ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "[self-update] could not report update result; will retry");
        }
    }

    private void WriteStatus()
        => MelnoLia.Agent.Core.Hosting.AgentStatusFile.Write(
            _updatePaths.StatusFile,
            AgentBinaryVersion,
            IsHubConnected,
            _timeProvider.GetUtcNow());

    private async Task HeartbeatLoopAsync(CancellationToken ct)
    {
        try
        {
            // PeriodicTimer throws unless HeartbeatInterval is positive. The first beat comes one
            // full interval after start, not immediately.
            using var timer = new PeriodicTimer(_options.HeartbeatInterval);
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                // The status file is refreshed on every tick, connected or not, so its timestamp
                // shows the agent is alive.
                WriteStatus();
                if (_connection is { State: HubConnectionState.Connected })
                {
                    try
                    {
                        // Real host vitals so the panel management dashboard can graph
                        // them over time. Gauges only - see SystemVitalsSampler.
                        var vitals = _vitals.Sample();
                        // Report the running version and the panel-facing local address
                        // on every beat.
                        await _connection.InvokeAsync(
                            "HeartbeatAsync",
                            vitals.Cpu,
                            vitals.Memory,
                            vitals.DiskFreeBytes,
                            vitals.ExtraJson,
                            AgentBinaryVersion,
                            PanelLocalAddressResolver.TryResolve(_options.ServerUrl),
                            ct).ConfigureAwait(false);
                        // Rides the always-on outbound channel so a result delivers
                        // even when inbound traffic to the box is blocked.
                        await DeliverUpdateResultAsync(ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                    catch (Exception ex) { _logger.LogDebug(ex, "Heartbeat drop"); }
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task PluginAssignmentPollingLoopAsync(CancellationToken ct)
    {
        // Polls once at start, then every 60 s. Poll errors are swallowed inside, so only
        // cancellation ends the loop. The task is never stored or awaited.
        var timer = new PeriodicTimer(TimeSpan.FromSeconds(60));
        try
        {
            await PollForPluginAssignmentsAsync(ct);
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                await PollForPluginAssignmentsAsync(ct);
            }
        }
        finally
        {
            timer.Dispose();
        }
    }

    private async Task PollForPluginAssignmentsAsync(CancellationToken ct)
    {
        try
        {
            // Request a Technitium plugin if Technitium is detected.
            var detections = await _dynamicServiceDetector.DetectAsync(ct);
            // While Technitium is detected, an assignment is requested on every poll. The result
            // is only logged here.
            if (detections.Any(d => d.PluginName == "technitium" && d.Detected))
            {
                _logger.LogInformation("Technitium detected, requesting plugin assignment");
                var assignment = await _panelApiClient.RequestPluginAssignmentAsync("technitium", ct);
                if (assignment is not null)
                {
                    _logger.LogInformation("Received plugin assignment: {PluginName} v{Version} from {DownloadUrl}",
                        assignment.PluginName, assignment.Version, assignment.DownloadUrl);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Plugin assignment polling failed");
        }
    }

    /// <summary>
    /// Periodic network interface report: once at startup, then every 10 minutes.
    /// </summary>
    private async Task NetworkReportLoopAsync(CancellationToken ct)
    {
        try
        {
            // One initial report at startup so the panel has a public-IP
            // observation within seconds of enrollment.
            await SendNetworkReportAsync(ct);

            using var timer = new PeriodicTimer(TimeSpan.FromMinutes(10));
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                await SendNetworkReportAsync(ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task SendNetworkReportAsync(CancellationToken ct)
    {
        // The NetworkReportClient needs an authenticated mTLS session; on
        // unenrolled or credential-missing startups we skip the report rather
        // than failing loudly.
        if (string.IsNullOrWhiteSpace(_options.ServerUrl) ||
            string.IsNullOrWhiteSpace(_options.CertPath) ||
            string.IsNullOrWhiteSpace(_options.KeyPath) ||
            !File.Exists(_options.CertPath) ||
            !File.Exists(_options.KeyPath))
        {
            _logger.LogDebug("Skipping network report — ServerUrl or certificate paths not configured");
            return;
        }

        // Single-flight guard: if a send is already in progress (e.g. steady-state loop
        // and a reconnect firing at the same moment), skip rather than stack up calls.
        if (!await _networkReportSemaphore.WaitAsync(0, ct).ConfigureAwait(false))
        {
            _logger.LogDebug("Network report send already in flight, skipping");
            return;
        }

        try
        {
            // Resolve the source address the OS would pick for outbound traffic to
            // the panel — that's the address the panel sees on inbound and the one
            // we want to look for among the local interfaces.
            var panelAddress = PanelLocalAddressResolver.TryResolve(_options.ServerUrl);

            // A panel address that IPAddress.Parse rejects throws here and fails only this report,
            // through the catch below.
            var localInterfaces = NetworkInterfaceCollector.Collect(
                panelAddress is not null ? IPAddress.Parse(panelAddress) : null);

            var observedPublicIp = await _networkReportClient.SendAsync(localInterfaces, ct);

            // Log at INFORMATION only when the observed public IP changes.
            if (observedPublicIp is not null && observedPublicIp != _lastReportedPublicIp)
            {
                _logger.LogInformation("Network report: observed public IP {PublicIp}", observedPublicIp);
                _lastReportedPublicIp = observedPublicIp;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Network report send failed");
        }
        finally
        {
            _networkReportSemaphore.Release();
        }
    }

    // The running agent version, reported in heartbeats and the status file.
    private static readonly string AgentBinaryVersion =
        typeof(AgentHubClient).Assembly.GetName().Version?.ToString() ?? "0.0.0";

    // Trailing-edge window for coalescing capability re-advertises when an in-host
    // plugin's lifecycle events arrive in a burst. 750ms is short enough that the
    // panel reflects a real status change almost immediately, but long enough to
    // swallow a plugin's OnStart-then-immediate-OnStopped flap (which we want the
    // panel to see as "end state" anyway).
    private static readonly TimeSpan ReadvertiseDebounce = TimeSpan.FromMilliseconds(750);

    // Retry cadence for the startup advertise until the hub stores the manifest.
    private static readonly TimeSpan StartupAdvertiseRetryInterval = TimeSpan.FromSeconds(15);
}
