namespace Ignite.Protocol;

/// <summary>What the panel's plan lets this node use. Only the panel grants more than <see cref="Free"/>.</summary>
public sealed record EntitlementSet
{
    public static EntitlementSet Free { get; } = new() { Tier = "free", MaxInstances = 1 };

    public required string Tier { get; init; }

    /// <summary>How many instances the panel shows (0 = unlimited).</summary>
    public int MaxInstances { get; init; }

    public DateTimeOffset? ExpiresAt { get; init; }

    /// <summary>
    /// A null ExpiresAt never expires; a set one counts as expired from that exact instant.
    /// </summary>
    public bool IsExpired => ExpiresAt is { } expires && expires <= DateTimeOffset.UtcNow;
}
