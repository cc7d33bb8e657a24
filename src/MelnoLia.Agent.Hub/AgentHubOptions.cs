namespace MelnoLia.Agent.Hub;

/// <summary>
/// Connection settings for the hub link. Every property has a default, so a key missing from
/// configuration leaves the value shown here.
/// </summary>
public sealed class AgentHubOptions
{
    /// <summary>
    /// Name of the configuration section holding these settings, so keys read as Hub:ServerUrl,
    /// Hub:CertPath and so on.
    /// </summary>
    public const string SectionName = "Hub";

    /// <summary>MelnoLia.Panel base URL, e.g. https://panel.example.com.</summary>
    public string ServerUrl { get; set; } = string.Empty;
    /// <summary>x509 paths used for the AgentHub.</summary>
    public string CertPath { get; set; } = string.Empty;
    public string KeyPath { get; set; } = string.Empty;
    public Guid AgentId { get; set; }
    /// <summary>Custom CA bundle (PEM); leave empty to use the OS trust store.</summary>
    public string? CaPath { get; set; }
    public int MaxParallelJobs { get; set; } = 1;
    /// <summary>
    /// TimeSpan settings bind from strings such as "00:00:30". Values omitted from configuration
    /// keep the 30- or 60-second defaults.
    /// </summary>
    public TimeSpan HeartbeatInterval { get; set; } = TimeSpan.FromSeconds(30);
    public TimeSpan StepKeepaliveInterval { get; set; } = TimeSpan.FromSeconds(30);
    public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>Watchdog: how long the SignalR runner may go without reporting
    /// a Connected or Reconnected event (zero completed handshakes) before
    /// the agent treats the connection as wedged and exits, letting systemd
    /// restart it on a fresh connection. 0 disables the watchdog.</summary>
    public TimeSpan WatchdogThreshold { get; set; } = TimeSpan.FromMinutes(2);

    /// <summary>How often the watchdog evaluates its threshold. It must run on
    /// its own timer (SignalR's keep-alive never completes a stalled
    /// handshake); this is the latency floor between arming a stall and
    /// tripping it.</summary>
    public TimeSpan WatchdogCheckInterval { get; set; } = TimeSpan.FromSeconds(15);

    /// <summary>Watchdog: consecutive reconnect failures tolerated after the
    /// runner actually connected before the agent treats the link as wedged.
    /// Lower than the connect-stall threshold on purpose: SignalR's keep-alive
    /// already declared this connection dead, so the situation is known, and
    /// the quicker exit lets systemd rebuild the host stack sooner. 0
    /// disables the consecutive-failure check (the connect-stall check still
    /// applies).</summary>
    public int WatchdogMaxFailedReconnects { get; set; } = 5;
}
