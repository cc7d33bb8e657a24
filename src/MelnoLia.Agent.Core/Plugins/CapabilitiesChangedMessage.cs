using MelnoLia.Agent.Abstractions;

namespace MelnoLia.Agent.Core.Plugins;

/// <summary>
/// Published whenever the set of advertised capabilities may have changed, so the hub link
/// re-advertises the manifest.
/// </summary>
public sealed record CapabilitiesChangedMessage(string Reason) : IAgentMessage
{
    public string Source => "agent";

    public string Tag => "capabilities.changed";
}
