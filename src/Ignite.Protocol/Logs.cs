using System.Diagnostics.CodeAnalysis;

namespace Ignite.Protocol;

/// <summary>
/// Entries defaults to an empty list, so a batch built without entries carries an empty array.
/// </summary>
public sealed record LogBatch
{
    /// <summary>SignalR client; mirrors <see cref="NodeHeartbeat"/></summary>
    public required string NodeId { get; init; }

    /// <summary>SignalR client; mirrors <see cref="NodeHeartbeat"/></summary>
    public required string InstanceId { get; init; }

    /// <summary>≤ 100/push; client ring 1000, drop-oldest</summary>
    public IReadOnlyList<LogEntry> Entries { get; init; } = [];
}
public sealed record LogEntry(DateTimeOffset Timestamp, string Level, string Message, string Source);
