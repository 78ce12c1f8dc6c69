namespace Ignite.Events;

/// <summary>
///     What every event about a game instance carries.
/// </summary>
public abstract record IgniteEventBase : IIgniteEvent
{
    /// <summary>
    /// Defaults to the moment the record is created, in UTC, unless the raiser sets it.
    /// </summary>
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    ///     The instance the event is about.
    /// </summary>
    public required string InstanceId { get; init; }
}
