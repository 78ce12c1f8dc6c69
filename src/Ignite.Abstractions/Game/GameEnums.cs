namespace Ignite.Game;

/// <summary>
///     Where game data is read from.
/// </summary>
public enum GameDataSource
{
    Live,
    Save
}

/// <summary>
///     How a server endpoint is probed for reachability.
/// </summary>
public enum GameEndpointProbe
{
    None,
    SteamQuery,
    TcpConnect
}

/// <summary>
///     Severity of a game server log entry.
/// </summary>
public enum GameLogLevel
{
    /// <summary>
    /// Declared from least to most severe.
    /// </summary>
    Trace,
    Debug,
    Info,
    Warning,
    Error,
    Critical
}

/// <summary>
///     Privilege level of a player on a game server.
/// </summary>
public enum PlayerPrivilege
{
    /// <summary>
    /// Declared from least to most privileged. Reordering changes the members' underlying values.
    /// </summary>
    None,

    /// <summary>
    ///     An ordinary player, with no special rights.
    /// </summary>
    Player,
    Moderator,
    Admin,
    Owner
}
