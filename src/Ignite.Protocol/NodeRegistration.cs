namespace Ignite.Protocol;

/// <summary>
/// Cloud's response to a NodeHello. Confirms registration and provides
/// tenant context and entitlement information.
/// </summary>
public sealed record NodeRegistration
{
    /// <summary>
    /// Only Accepted is required. Nothing here ties RejectionReason, the tenant fields or
    /// NodeSecret to its value, so check Accepted before using them.
    /// </summary>
    public required bool Accepted { get; init; }
    public string? RejectionReason { get; init; }
    public string? TenantId { get; init; }
    public string? TenantName { get; init; }
    /// <summary>
    /// When omitted, entitlements fall back to the Free set.
    /// </summary>
    public EntitlementSet Entitlements { get; init; } = EntitlementSet.Free;

    /// <summary>How often the node should send heartbeats</summary>
    public TimeSpan HeartbeatInterval { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>How often the node should send full state reports</summary>
    public TimeSpan StateReportInterval { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>A Cloud-issued credential scoped to this registered node.</summary>
    public string? NodeSecret { get; init; }
}
