namespace Ignite.Events;

/// <summary>
///     Events that can be cancelled by a handler (e.g. before a player kick).
///     The originator checks IsCancelled afterwards; if set, it must not proceed.
///     CancelReason is surfaced to the caller (command handler, panel API, ...).
/// </summary>
public interface ICancellableEvent : IIgniteEvent
{
    /// <summary>
    /// Set by a handler; because higher priority runs first, later handlers see it already set.
    /// </summary>
    bool IsCancelled
    {
        get;
        set;
    }

    string? CancelReason
    {
        get;
        set;
    }
}
