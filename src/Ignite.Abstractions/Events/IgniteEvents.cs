namespace Ignite.Events;

/// <summary>
///     A restart of the game server has been scheduled.
/// </summary>
public sealed record RestartScheduledEvent : IgniteEventBase
{
    /// <summary>
    ///     Which restart attempt this is (1, 2, 3, ...).
    /// </summary>
    public required int Attempt { get; init; }

    /// <summary>
    ///     How long the supervisor is about to wait before starting again.
    /// </summary>
    public required TimeSpan Delay { get; init; }
}

/// <summary>
///     A newer game build is available than the one installed.
/// </summary>
public sealed record GameUpdateAvailableEvent : IgniteEventBase
{
    /// <summary>
    ///     The build currently installed, or <c>null</c> when it is not known.
    /// </summary>
    public string? Installed { get; init; }

    /// <summary>
    ///     The newest available build.
    /// </summary>
    public required string Latest { get; init; }
}

/// <summary>
///     A game server update has finished, successfully or not.
/// </summary>
public sealed record GameUpdateFinishedEvent : IgniteEventBase
{
    /// <summary>
    ///     Whether the update completed.
    /// </summary>
    public required bool Succeeded { get; init; }

    /// <summary>
    ///     The build now installed, when known.
    /// </summary>
    public string? Build { get; init; }

    /// <summary>
    ///     A player-facing summary of the outcome.
    /// </summary>
    public required string Message { get; init; }
}

/// <summary>
///     A slash command has been executed (successfully or not).
/// </summary>
public sealed record CommandExecutedEvent : IgniteEventBase
{
    /// <summary>
    ///     The full command name, e.g. "player ban".
    /// </summary>
    public required string CommandName { get; init; }

    /// <summary>
    ///     The invoker's display identifier (e.g. Steam ID or "console").
    /// </summary>
    public required string Invoker { get; init; }

    /// <summary>
    ///     Whether the command reported success.
    /// </summary>
    public required bool Succeeded { get; init; }
}
