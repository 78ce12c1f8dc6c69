using Ignite.Game;

namespace Ignite.Events;

/// <summary>
/// Player is required, but Reason can be left null when no reason is supplied.
/// </summary>
public sealed record PlayerLeftEvent : IgniteEventBase
{
    /// <summary>Basic info about the player who left.</summary>
    public required PlayerInfo Player { get; init; }

    /// <summary>The reason the player left, if the server provided one.</summary>
    public string? Reason { get; init; }
}
