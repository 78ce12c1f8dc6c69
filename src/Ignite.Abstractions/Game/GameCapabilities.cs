namespace Ignite.Game;

/// <summary>
///     Capabilities an adapter declares; the core/UI hides unsupported actions.
/// </summary>
[Flags]
public enum GameCapabilities
{
    /// <summary>
    /// Flags combine with bitwise OR; None means the UI hides every action.
    /// </summary>
    None = 0,
    /// <summary>
    /// Each value is a distinct bit, so test with a mask, e.g. Kick | Ban is 12.
    /// </summary>
    Lifecycle = 1 << 0,
    PlayerList = 1 << 1,
    Kick = 1 << 2,
    Ban = 1 << 3,
    ChatRead = 1 << 4,
    ChatWrite = 1 << 5,
    Save = 1 << 6,
    PerformanceMetrics = 1 << 7,
    /// <summary>
    /// A new capability must take the next unused bit; reusing one merges two capabilities.
    /// </summary>
    ConsoleCommands = 1 << 8,

    /// <summary>
    ///     Optional per-row mutation of server entities exposed by the
    ///     adapter.
    /// </summary>
    EntityAccess = 1 << 9,

    /// <summary>
    ///     Plugin administration bound to a game instance: browse/install/
    ///     remove, server-wide enable, and per-plugin configuration via
    ///     <see cref="IGamePluginManager" />.
    /// </summary>
    InProcessPlugins = 1 << 10,

    /// <summary>
    ///     Save management: list existing saves, create, load, download
    ///     and delete them.
    /// </summary>
    SaveManagement = 1 << 11,

    /// <summary>
    ///     A test client that logs in to the server as a player.
    /// </summary>
    TestClient = 1 << 12,

    /// <summary>
    ///     Server lifecycle - start/stop/restart and crash supervision
    ///     for servers the host runs as an OS process.
    /// </summary>
    ServerLifecycle = 1 << 13,

    /// <summary>
    ///     Game-native plugin administration.
    /// </summary>
    GamePlugins = 1 << 14,

    /// <summary>
    ///     Game-native faction administration through an optional
    ///     adapter surface.
    /// </summary>
    Factions = 1 << 15,

    /// <summary>
    ///     Player roster with optional rank assignment.
    /// </summary>
    PlayerDirectory = 1 << 16
}
