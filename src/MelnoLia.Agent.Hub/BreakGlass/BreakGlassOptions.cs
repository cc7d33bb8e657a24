namespace MelnoLia.Agent.Hub.BreakGlass;

/// <summary>Break-glass configuration, bound from the "BreakGlass" config section.</summary>
public sealed class BreakGlassOptions
{
    /// <summary>
    /// Must match the configuration section; if it does not, every option keeps its default, so
    /// Enabled stays false and the channel never starts.
    /// </summary>
    public const string SectionName = "BreakGlass";

    /// <summary>Opt-in master switch. Off by default.</summary>
    public bool Enabled { get; set; }

    /// <summary>meshtasticd HTTP API base URL, e.g. http://127.0.0.1:4040 (the bridge listener, Enabled_bridge).</summary>
    public string BridgeUrl { get; set; } = "http://127.0.0.1:4040";

    /// <summary>Pinned panel key file; defaults to &lt;DataDirectory&gt;/break-glass-pubkey.json.</summary>
    public string? PinnedKeyPath { get; set; }

    /// <summary>Inbox poll cadence. The exchange is command-rate (event), so a modest poll is fine.</summary>
    public int PollIntervalSeconds { get; set; } = 15;

    /// <summary>Accepted issuedAt skew window, ±seconds.</summary>
    public int ClockSkewSeconds { get; set; } = 300;
}
