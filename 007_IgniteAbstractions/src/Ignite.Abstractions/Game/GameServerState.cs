namespace Ignite.Game;

/// <summary>The lifecycle states of a game server process.</summary>
public enum GameServerState
{
    /// <summary>The server process isn't running.</summary>
    Down,

    /// <summary>Recovering state from a previous run.</summary>
    Recovering,

    /// <summary>Waiting for the first player.</summary>
    Waiting,

    /// <summary>Running with players.</summary>
    Playing,

    /// <summary>Restarting the server.</summary>
    Restarting,

    /// <summary>The server process could not be launched at all.</summary>
    FailedToStart,

    /// <summary>The server process ended abnormally.</summary>
    Crashed,

    /// <summary>Running but idle.</summary>
    Idle
}

/// <summary>Convenience predicates over <see cref="GameServerState"/>.</summary>
public static class GameServerStateExtensions
{
    /// <summary>True while the server process is up and running.</summary>
    public static bool IsLive(this GameServerState state) =>
        state is GameServerState.Waiting or GameServerState.Playing
            or GameServerState.Restarting or GameServerState.Idle;

    /// <summary>True once the process is gone (down, failed start or crashed).</summary>
    public static bool IsTerminal(this GameServerState state) =>
        state is GameServerState.Down or GameServerState.FailedToStart or GameServerState.Crashed;
}
