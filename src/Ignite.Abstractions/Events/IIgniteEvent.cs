namespace Ignite.Events;

/// <summary>
///     Anything handled by the event bus.
/// </summary>
public interface IIgniteEvent
{
    /// <summary>
    /// DateTimeOffset keeps the offset, so events compare correctly across time zones.
    /// </summary>
    DateTimeOffset Timestamp { get; }
}
