namespace Ignite.Protocol;

/// <summary>node → panel, every NodeStateReportIntervalMs (5s) and on status change. Platform: auth/panel connection; Agent auth: node connection; does not mutate the durable lastHeartbeatAt.</summary>
public sealed record NodeStateReport
{
    /// <summary>SignalR client; mirrors <see cref="NodeHeartbeat"/></summary>
    public required string NodeId { get; init; }

    /// <summary>SignalR client; mirrors <see cref="NodeHeartbeat"/></summary>
    public required DateTimeOffset Timestamp { get; init; }    // SignalR client; node clock; panel owns status via NodeStatusPolicy

    /// <summary>the node is the only status source</summary>
    public IReadOnlyList<InstanceState> Instances { get; init; } = [];
}
