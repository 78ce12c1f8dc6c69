namespace Ignite.Protocol;

/// <summary>
/// Snapshot of a simulation instance's runtime state.
/// Sent by nodes as part of periodic state reports.
/// </summary>
public sealed record InstanceState
{
    /// <summary>
    /// These four must be set in every initializer, and the compiler rejects one that omits any.
    /// Players and Endpoints start as empty lists rather than null. Record equality compares those
    /// two lists by reference, not by their contents.
    /// </summary>
    public required string InstanceId { get; init; }
    public required string Name { get; init; }
    public required string AdapterId { get; init; }

    /// <summary>Current lifecycle state: "Stopped", "Starting", "Running", "Stopping", "Error"</summary>
    public required string State { get; init; }

    /// <summary>Simulation speed multiplier (1.0 = real time)</summary>
    public double? SimulationSpeed { get; init; }

    /// <summary>Average max tick time in milliseconds</summary>
    public double? TickTimeMs { get; init; }

    /// <summary>Current connected player count</summary>
    public int PlayerCount { get; init; }

    /// <summary>Maximum concurrent players (0 = unlimited)</summary>
    public int MaxPlayers { get; init; }

    /// <summary>Resident memory in bytes</summary>
    public long? MemoryBytes { get; init; }

    /// <summary>CPU usage percentage (0-100, normalized)</summary>
    public double? CpuPercent { get; init; }

    /// <summary>Uptime in seconds since last start</summary>
    public long? UptimeSeconds { get; init; }

    /// <summary>Number of automatic restart attempts since last operator start</summary>
    public int RestartAttempts { get; init; }

    /// <summary>Names of currently connected players for enabled query capabilities.</summary>
    public IReadOnlyList<string> Players { get; init; } = [];

    /// <summary>Confirmed host endpoints derived from adapter capabilities, not arbitrary config reads.</summary>
    public IReadOnlyList<InstanceEndpoint> Endpoints { get; init; } = [];
}

/// <summary>
/// Port has no range check, so zero or negative values pass through unchanged.
/// </summary>
public sealed record InstanceEndpoint(
    int Port,
    string Protocol,
    string Purpose,
    string Probe);
