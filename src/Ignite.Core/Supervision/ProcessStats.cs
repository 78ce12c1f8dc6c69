namespace Ignite.Core.Supervision;

/// <summary>
/// A process's load at one moment. <paramref name="CpuPercent"/> is its share of the whole machine
/// since the previous sample, so the first sample has none.
/// </summary>
public sealed record ProcessStats(int ProcessId, long? WorkingSetBytes, double? CpuPercent, TimeSpan? Uptime);
