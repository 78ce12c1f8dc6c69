/*
 * Holds a saved faction's tag, name, optional texts, NPC flag and members, each member pairing a
 * player id with a rank.
 */
namespace Ignite.Game.SpaceEngineers;

/// <summary>A faction and its members.</summary>
public sealed record SavedFaction(
    string Id,
    string Tag,
    string Name,
    string? Description,
    string? PrivateInfo,
    bool IsNpc,
    IReadOnlyList<SavedFactionMember> Members);

public sealed record SavedFactionMember(string PlayerId, GameFactionRank Rank);
