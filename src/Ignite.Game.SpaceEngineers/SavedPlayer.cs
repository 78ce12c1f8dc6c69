namespace Ignite.Game.SpaceEngineers;

/// <summary>
/// A player the server knows about, with the faction they belong to.
/// </summary>
public sealed record SavedPlayer(
    string IdentityId,
    string Name,
    ulong? ClientId,
    ulong? HashedId,
    string? Rank,
    DateTimeOffset? LastLogin,
    DateTimeOffset? LastLogout,
    string? FactionId);
