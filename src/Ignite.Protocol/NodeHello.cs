namespace Ignite.Protocol;

/// <summary>
/// Sent by a node immediately after establishing the cloud connection.
/// Contains node identity, hardware info, license key, and supported adapters.
/// </summary>
public sealed record NodeHello
{
    /// <summary>
    /// Only these four are required. Omitted hardware fields stay null or zero and look the same as
    /// a reported zero. An omitted Adapters list is empty.
    /// </summary>
    public required string NodeId { get; init; }
    public required string NodeName { get; init; }
    public required string Version { get; init; }
    public required string LicenseKey { get; init; }
    public string? OperatingSystem { get; init; }
    public int CpuCount { get; init; }
    public long TotalMemoryBytes { get; init; }

    /// <summary>Simulation adapter IDs supported by this node (e.g., ["minecraft.java", "rust", "ark"])</summary>
    public IReadOnlyList<string> Adapters { get; init; } = [];
}
