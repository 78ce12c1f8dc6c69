using Ignite.Game;

namespace Ignite.Events;

/// <summary>
/// Player is required, so every instance must supply it when it is created.
/// </summary>
public sealed record PlayerJoinedEvent : IgniteEventBase
{
    /// <summary>Basic info about the newly joined player.</summary>
    public required PlayerInfo Player { get; init; }
}
