namespace Ignite.Game;

/// <summary>
///     What a server looks like at one moment: its state, load and who is on it.
/// </summary>
public sealed record GameServerSnapshot
{
    public required GameServerState State { get; init; }
    /// <summary>
    /// Defaults to creation time, in UTC.
    /// </summary>
    public DateTimeOffset CapturedAt { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// The nullable metrics stay null unless the game sets them.
    /// </summary>
    public double? SimulationSpeed { get; init; }
    public double? TickTimeMs { get; init; }
    /// <summary>
    /// Nothing ties PlayerCount to Players. Each is set on its own.
    /// </summary>
    public int PlayerCount { get; init; }
    public int MaxPlayers { get; init; }
    public long? MemoryBytes { get; init; }
    public double? CpuPercent { get; init; }
    public TimeSpan? Uptime { get; init; }
    /// <summary>
    /// Defaults to an empty list, not null.
    /// </summary>
    public IReadOnlyList<PlayerInfo> Players { get; init; } = [];
    /// <summary>
    /// Holds game-specific values as text. Defaults to an empty dictionary.
    /// </summary>
    public IReadOnlyDictionary<string, string> Extra { get; init; } = new Dictionary<string, string>();
}

/// <summary>
///     A player who is on a server.
/// </summary>
public sealed record PlayerInfo(
    string PlatformId,
    string Name,
    string? SessionId = null,
    DateTimeOffset? JoinedAt = null,
    int? PingMs = null,
    PlayerPrivilege Privilege = PlayerPrivilege.None);

/// <summary>
///     A world (save) a server can load.
/// </summary>
public sealed record GameWorld(
    string Id,
    string Name,
    DateTimeOffset? LastPlayed = null,
    long? SizeBytes = null,
    string? Detail = null);

/// <summary>
///     A game client started to join a server as a player.
/// </summary>
public sealed record TestClientInfo(int ProcessId, string Endpoint, IReadOnlyList<string> Notes);

/// <summary>
///     Raised when a game cannot do what was asked of it.
/// </summary>
public sealed class NotSupportedByBackendException( string backend, GameCapabilities capability )
    : NotSupportedException( $"{backend} servers do not support {capability}." );
