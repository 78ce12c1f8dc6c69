namespace Ignite.Protocol;

/// <summary>node→panel, every HeartbeatIntervalMs (15s). Platform: auth/node connection; Agent auth: node connection; applies NodeStatusPolicy.</summary>
public sealed record NodeHeartbeat
{
    public required string NodeId { get; init; }
    public required DateTimeOffset Timestamp { get; init; }

    public int RunningInstances { get; init; }
    public int TotalInstances { get; init; }
    public int TotalPlayers { get; init; }          // sum over instances - the fleet playerCount number

    // host because the panel showed the node's OS aggregate under the panel's own card,
    // which is false the moment a second node joins.
    public double? HostCpuPercent { get; init; }
    /// <summary>
    /// Both host figures are nullable, so a heartbeat that never sets them carries null rather than
    /// a reported zero.
    /// </summary>
    public long? HostMemoryUsedBytes { get; init; }
}
