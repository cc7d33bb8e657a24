/*
 * A named target that relays an engine request asynchronously and returns its response.
 */
namespace MelnoLia.Agent.Abstractions;

public interface IEngineRelayTarget
{
    string Name { get; }
    Task<EngineRelayResponse> RelayAsync(EngineRelayRequest request, CancellationToken cancellationToken);
}
