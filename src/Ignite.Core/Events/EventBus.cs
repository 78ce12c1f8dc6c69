using Ignite.Events;
using Microsoft.Extensions.Logging;

namespace Ignite.Core.Events;

/// <summary>
/// The node's in-process event bus. An event goes to the handlers subscribed for its own type,
/// highest priority first, and in subscription order where priorities are equal.
/// </summary>
/// <remarks>
/// A handler that throws is logged and the rest still run. Once a handler cancels an
/// <see cref="ICancellableEvent"/>, the handlers after it are skipped; the publisher reads
/// <see cref="ICancellableEvent.IsCancelled"/> itself.
/// </remarks>
public sealed class EventBus(ILogger<EventBus> logger) : IEventBus
{
    private readonly Lock _gate = new();

    /// <remarks>Replaced, never changed, so a publish can walk the array it read without the lock.</remarks>
    private readonly Dictionary<Type, Subscription[]> _handlers = [];

    public IDisposable Subscribe<TEvent>(Func<TEvent, CancellationToken, Task> handler, int priority = 0)
        where TEvent : IIgniteEvent =>
        Add(new Subscription(this, typeof(TEvent), priority, (evt, ct) => handler((TEvent)evt, ct)));

    public IDisposable Subscribe<TEvent>(Action<TEvent> handler, int priority = 0)
        where TEvent : IIgniteEvent =>
        Add(new Subscription(this, typeof(TEvent), priority, (evt, _) =>
        {
            handler((TEvent)evt);
            return Task.CompletedTask;
        }));

    public async Task PublishAsync<TEvent>(TEvent evt, CancellationToken ct = default)
        where TEvent : IIgniteEvent
    {
        Subscription[]? handlers;
        lock (_gate)
        {
            // Looked up by the runtime type of the event, not TEvent. A handler subscribed to a
            // base type or interface is not called.
            _handlers.TryGetValue(evt.GetType(), out handlers);
        }

        foreach (Subscription subscription in handlers ?? [])
        {
            try
            {
                await subscription.Handler(evt, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException && ct.IsCancellationRequested))
            {
                logger.LogError(ex, "A handler of {Event} failed.", evt.GetType().Name);
            }

            // Checked after every handler, including one that threw, so a cancel made before a
            // throw still stops the rest.
            if (evt is ICancellableEvent { IsCancelled: true })
            {
                break;
            }
        }
    }

    private Subscription Add(Subscription subscription)
    {
        lock (_gate)
        {
            // A copy that then replaces the stored array. Arrays already handed to a publish never
            // change.
            var list = _handlers.GetValueOrDefault(subscription.EventType, []).ToList();
            // After every handler of the same or higher priority.
            var at = list.FindIndex(s => s.Priority < subscription.Priority);
            list.Insert(at < 0 ? list.Count : at, subscription);
            _handlers[subscription.EventType] = list.ToArray();
        }

        return subscription;
    }

    private void Remove(Subscription subscription)
    {
        lock (_gate)
        {
            if (_handlers.TryGetValue(subscription.EventType, out var current))
            {
                // Removal is by reference. A second Dispose leaves the array as it was.
                _handlers[subscription.EventType] = current.Where(s => s != subscription).ToArray();
            }
        }
    }

    private sealed class Subscription(
        EventBus bus,
        Type eventType,
        int priority,
        Func<IIgniteEvent, CancellationToken, Task> handler) : IDisposable
    {
        public Type EventType { get; } = eventType;
        public int Priority { get; } = priority;
        public Func<IIgniteEvent, CancellationToken, Task> Handler { get; } = handler;

        /// <summary>
        /// A publish already walking the old array still calls this handler.
        /// </summary>
        public void Dispose() => bus.Remove(this);
    }
}
