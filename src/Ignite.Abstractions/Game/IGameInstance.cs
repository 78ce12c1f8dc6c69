namespace Ignite.Game;

/// <summary>
///     One configured server of a game, as its adapter runs it. The surfaces only some games have
///     default to nothing, so the node hides what a game does not offer.
/// </summary>
public interface IGameInstance : IAsyncDisposable
{
    GameInstanceDefinition Definition { get; }
    GameServerState State { get; }

    event EventHandler<GameServerState>? StateChanged;
    event EventHandler<GameLogLine>? LogLineReceived;
    event EventHandler<PlayerInfo>? PlayerJoined;
    event EventHandler<PlayerInfo>? PlayerLeft;
    event EventHandler<GameChatMessage>? ChatReceived;

    /// <summary>
    ///     Raised when the server asks to be restarted (a restart command run in the game, say).
    /// </summary>
    event EventHandler? RestartRequested
    {
        // These empty accessors let games that never ask for a restart skip the event. For such
        // games, subscribing does nothing and the handler is never called.
        add { }
        remove { }
    }

    Task StartAsync( CancellationToken ct = default );
    /// <summary>
    /// Stopping and restarting both take the grace period from the caller.
    /// </summary>
    Task StopAsync( TimeSpan graceTimeout, CancellationToken ct = default );
    Task RestartAsync( TimeSpan graceTimeout, CancellationToken ct = default );
    Task<GameServerSnapshot> GetSnapshotAsync( CancellationToken ct = default );
    Task<string> ExecuteConsoleCommandAsync( string command, CancellationToken ct = default );
    Task SendChatAsync( string message, CancellationToken ct = default );
    Task KickPlayerAsync( string platformId, string? reason, CancellationToken ct = default );
    Task BanPlayerAsync( string platformId, string? reason, CancellationToken ct = default );
    Task UnbanPlayerAsync( string platformId, CancellationToken ct = default );
    Task SaveWorldAsync( CancellationToken ct = default );

    /// <summary>
    ///     Loads the world inside a host that keeps running without one. Games without such a host
    ///     start the whole server.
    /// </summary>
    Task StartServerAsync( CancellationToken ct = default ) => this.StartAsync( ct );

    /// <summary>
    ///     Unloads the world and leaves the host running. Games without such a host stop the whole server.
    /// </summary>
    Task StopServerAsync( TimeSpan graceTimeout, CancellationToken ct = default ) => this.StopAsync( graceTimeout, ct );

    /// <summary>
    ///     Installs (or repairs) the game's files. Games the user installs themselves have nothing to do.
    /// </summary>
    Task InstallAsync( CancellationToken ct = default ) => Task.CompletedTask;

    /// <summary>
    /// By default the game lists no worlds.
    /// </summary>
    Task<IReadOnlyList<GameWorld>> ListWorldsAsync( CancellationToken ct = default ) =>
        Task.FromResult<IReadOnlyList<GameWorld>>( [] );

    /// <summary>
    ///     Starts a game client that joins this server as a player, for testing.
    /// </summary>
    Task<TestClientInfo> LaunchTestClientAsync( CancellationToken ct = default ) =>
        throw new NotSupportedByBackendException( this.Definition.AdapterId, GameCapabilities.TestClient );

    /// <summary>
    ///     Folders holding the server's own log files.
    /// </summary>
    IReadOnlyList<string> LogDirectories => [];

    /// <summary>
    /// Empty by default, for games that expose no endpoints.
    /// </summary>
    IReadOnlyList<GameEndpoint> PublicEndpoints => [];

    /// <summary>
    ///     Ports the server binds, which no other instance may take.
    /// </summary>
    IReadOnlyList<int> ReservedPorts => [];

    /// <summary>
    ///     The folder of the world the server runs, or <c>null</c> when there is none yet.
    /// </summary>
    string? WorldDirectory => null;

    /// <summary>
    ///     What the server is busy with (installing, updating), or <c>null</c>.
    /// </summary>
    GameProgress? Progress => null;

    /// <summary>
    /// Each of these surfaces defaults to null or empty. The node then treats the game as not
    /// having it and hides it.
    /// </summary>
    IGameUpdates? Updates => null;
    IReadOnlyList<IGameConfigSection> ConfigSections => [];
    IGameEntities? Entities => null;
    IGamePluginManager? GamePlugins => null;
    IGameFactions? Factions => null;
    IGamePlayerDirectory? KnownPlayers => null;
    IGameMods? Mods => null;
}
