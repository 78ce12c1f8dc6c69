namespace Ignite.Game;

/// <summary>
///     Lifecycle state of a game server.
/// </summary>
public enum GameServerState
{
    /// <summary>
    /// Zero-valued, so an uninitialized state reads as Stopped.
    /// </summary>
    Stopped,
    Preparing,
    Starting,
    Running,
    Stopping,
    Crashed,

    /// <summary>
    ///     The server is in an error state that requires manual recovery.
    /// </summary>
    Faulted,

    /// <summary>
    ///     The server process is up, but nobody is online.
    /// </summary>
    Idle
}
