/*
 * Wraps a required game server snapshot as an event payload.
 */
using Ignite.Game;

namespace Ignite.Events;

public sealed record SnapshotEvent : IgniteEventBase
{
    /// <summary>The snapshot.</summary>
    public required GameServerSnapshot Snapshot { get; init; }
}
