namespace Ignite.Game;

/// <summary>Convenience predicates over <see cref="GameServerState"/>.</summary>
public static class GameServerStateExtensions
{
    /// <summary>True while the server process is up and running.</summary>
    public static bool IsLive(this GameServerState state) =>
        state is GameServerState.Starting or GameServerState.Running
            or GameServerState.Stopping or GameServerState.Idle;

    /// <summary>True once the process is gone (down, failed start or crashed).</summary>
    public static bool IsTerminal(this GameServerState state) =>
        state is GameServerState.Stopped or GameServerState.Faulted or GameServerState.Crashed;
}
