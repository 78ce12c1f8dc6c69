using Ignite.Game;

namespace Ignite.Events;

/// <summary>
/// Line is required and init-only, so it cannot change after creation.
/// </summary>
public sealed record ServerLogEvent : IgniteEventBase
{
    /// <summary>Parsed representation of the log line that triggered the event.</summary>
    public required GameLogLine Line { get; init; }
}
