using Ignite.Game;

namespace Ignite.Events;

/// <summary>
/// Only the cancellation properties use set rather than init, so handlers can change them after the
/// event is created.
/// </summary>
public sealed record ChatMessageEvent : IgniteEventBase, ICancellableEvent
{
    /// <summary>Parsed representation of the chat message that triggered the event.</summary>
    public required GameChatMessage Message { get; init; }

    /// <summary>Whether a handler has cancelled the message.</summary>
    public bool IsCancelled { get; set; }

    /// <summary>The reason given for cancelling the message, if any.</summary>
    public string? CancelReason { get; set; }
}
