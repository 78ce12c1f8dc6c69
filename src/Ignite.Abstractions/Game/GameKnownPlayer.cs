/*
 * Immutable snapshot of a known player's identity, status and faction.
 */
namespace Ignite.Game;

public sealed record GameKnownPlayer(
    string Id,
    string Name,
    string? PlatformId,
    bool Online,
    bool Banned,
    string? Rank,
    string? FactionId,
    string? FactionTag,
    DateTimeOffset? LastSeen);
