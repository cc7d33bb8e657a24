/*
 * Publish/subscribe contract for IAgentMessage types, where Subscribe returns an IDisposable for
 * each handler.
 */
namespace MelnoLia.Agent.Abstractions;

public interface IEventBus
{
    void Publish<TMessage>(TMessage message) where TMessage : IAgentMessage;

    IDisposable Subscribe<TMessage>(Action<TMessage> handler) where TMessage : IAgentMessage;
}
