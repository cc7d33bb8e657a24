namespace MelnoLia.Agent.Core.HostDetection;

/// <summary>
/// One plugin's service found on the host by <see cref="DynamicServiceDetector"/>: which matcher
/// of which panel detection rule matched, and on what value.
/// </summary>
/// <param name="PluginName">The rule's owning plugin module, e.g. "technitium".</param>
/// <param name="Detected">True when a rule for the plugin matched.</param>
/// <param name="MatchMethod">The matcher that hit: package, systemdUnit, port, processName or
/// containerImage.</param>
/// <param name="MatchValue">The value it hit on, e.g. a package name or "53/udp".</param>
/// <param name="Metadata">Extra facts about the match (the rule id).</param>
public sealed record DetectedService(
    string PluginName,
    bool Detected,
    string MatchMethod,
    string MatchValue,
    Dictionary<string, string> Metadata);
