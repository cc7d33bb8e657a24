using System.Collections.Concurrent;
using MelnoLia.Agent.Abstractions;

namespace MelnoLia.Agent.Core;

/// <summary>
/// Thread-safe in-process event bus. Handlers are invoked synchronously on the
/// publishing thread. Subscription cleanup is done by disposing the returned
/// <see cref="IDisposable"/>.
///
/// <para>
/// This implementation intentionally stays minimal: no filtering, no ordering
/// guarantees, no buffering. Messages published to a bus with no subscribers are
/// dropped silently (no exception). If a handler throws, other subscribers still
/// receive the message — exceptions are swallowed so one misbehaving plugin
/// cannot break the agent.
/// </para>
/// </summary>
public sealed class EventBus : IEventBus
{
    /// <summary>
    /// Handlers are keyed by the compile-time TMessage. A message published as a derived type does
    /// not reach subscribers of its base type or interface.
    /// </summary>
    private readonly ConcurrentDictionary<Type, List<Delegate>> _handlers = new();
    private readonly object _gate = new();

    public IDisposable Subscribe<TMessage>(Action<TMessage> handler) where TMessage : IAgentMessage
    {
        if (handler is null) throw new ArgumentNullException(nameof(handler));
        // The inner lists are plain List instances, so every read and write goes through _gate.
        // The concurrent dictionary alone does not protect them.
        lock (_gate)
        {
            _handlers
                .GetOrAdd(typeof(TMessage), _ => new List<Delegate>())
                .Add(handler);
        }
        // Subscribing the same delegate twice adds two entries, and each disposal removes one.
        return new Subscription(() => Unsubscribe(handler));
    }

    public void Publish<TMessage>(TMessage message) where TMessage : IAgentMessage
    {
        if (message is null) return;

        Delegate[]? snapshot = null;
        lock (_gate)
        {
            if (_handlers.TryGetValue(typeof(TMessage), out var list))
            {
                // Handlers run on a copy taken outside the lock. They can subscribe or dispose
                // during a publish without deadlocking or changing the list being enumerated.
                snapshot = list.ToArray();
            }
        }
        if (snapshot is null) return;

        foreach (var del in snapshot)
        {
            try
            {
                ((Action<TMessage>)del)(message);
            }
            catch
            {
                // A misbehaving handler must not cascade; the exception is swallowed.
            }
        }
    }

    private void Unsubscribe<TMessage>(Action<TMessage> handler) where TMessage : IAgentMessage
    {
        lock (_gate)
        {
            if (_handlers.TryGetValue(typeof(TMessage), out var list))
            {
                list.Remove(handler);
            }
        }
    }

    private sealed class Subscription : IDisposable
    {
        private Action? _dispose;
        public Subscription(Action dispose) => _dispose = dispose;
        /// <summary>
        /// The exchange makes Dispose idempotent. Only the first call, even across threads,
        /// unsubscribes.
        /// </summary>
        public void Dispose() => System.Threading.Interlocked.Exchange(ref _dispose, null)?.Invoke();
    }
}
