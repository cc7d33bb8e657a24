using MelnoLia.Agent.Abstractions;

namespace MelnoLia.Agent.Hub;

/// <summary>
/// Loopback-only primitive for the skill-owned local engine lane:
/// Core forwards a generic, fail-closed operation to the agent-container control
/// plane and mirrors its byte-identical reply and status. No privilege path: the
/// hub refused the op before this ever runs.
/// </summary>
public interface IEngineRelayHandler
{
    /// <summary>
    /// The token lets the caller abandon a relay that is still in flight.
    /// </summary>
    Task<EngineRelayResponse> RelayAsync(
        EngineRelayRequest request,
        CancellationToken cancellationToken);
}
