namespace Ignite.Events;

/// <summary>
///     In-process event bus for communication between modules.
/// </summary>
public interface IEventBus
{
    /// <summary>
    ///     Subscribes an async handler. Higher Priority runs first.
    ///     Dispose the returned token to unsubscribe.
    /// </summary>
    IDisposable Subscribe<TEvent>( Func<TEvent, CancellationToken, Task> handler, int priority = 0 )
        where TEvent : IIgniteEvent;

    /// <summary>
    ///     Convenience synchronous variant.
    /// </summary>
    IDisposable Subscribe<TEvent>( Action<TEvent> handler, int priority = 0 )
        where TEvent : IIgniteEvent;

    /// <summary>
    ///     Publishes an event to all matching handlers.
    /// </summary>
    Task PublishAsync<TEvent>( TEvent evt, CancellationToken ct = default )
        where TEvent : IIgniteEvent;
}
