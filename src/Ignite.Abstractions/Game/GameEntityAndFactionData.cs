using System;
using System.Collections.Generic;

namespace Ignite.Game;

/// <summary>
/// Snapshot of the entities the server has loaded, with the time it was taken.
/// Unavailable says why no entities could be read.
/// </summary>
public sealed record GameEntitySnapshot(
    IReadOnlyList<GameEntity> Entities, DateTimeOffset TakenAt, string? Unavailable = null)
{
    /// <summary>
    /// An empty snapshot stamped now, with why in Unavailable, so callers can tell "could not read"
    /// from "no entities".
    /// </summary>
    public static GameEntitySnapshot None(string why) =>
        new([], DateTimeOffset.UtcNow, why);
}

/// <summary>
/// What an entity command touched, and a short message about the result.
/// </summary>
public sealed record GameEntityActionResult(int Affected, string Message);

/// <summary>
/// A faction as the server holds it, with its members.
/// </summary>
public sealed record GameFaction(
    string Id,
    string Tag,
    string Name,
    string Description,
    string PrivateInfo,
    bool IsNpc,
    IReadOnlyList<GameFactionMember> Members);

/// <summary>
/// One member of a faction and their rank.
/// </summary>
public sealed record GameFactionMember(string PlayerId, string Name, string? PlatformId, GameFactionRank Rank);

/// <summary>
/// Every faction, where the data came from, and whether changes can be made.
/// </summary>
public sealed record GameFactionSnapshot(
    IReadOnlyList<GameFaction> Factions,
    GameDataSource Source,
    bool CanChange,
    string? Note = null,
    string? Unavailable = null)
{
    /// <summary>
    /// Empty and not changeable, with why in Unavailable. Source is fixed to Save here, and says
    /// nothing about where real data would come from.
    /// </summary>
    public static GameFactionSnapshot None(string why) =>
        new([], GameDataSource.Save, false, Unavailable: why);
}

/// <summary>
/// One change to a faction. Action is one of the names in GameFactionActions;
/// the other fields are optional and only those the action needs are set.
/// </summary>
public sealed record GameFactionChange(
    string Action,
    string FactionId,
    string? PlayerId = null,
    string? Tag = null,
    string? Name = null,
    string? Description = null,
    string? PrivateInfo = null);

/// <summary>
/// The action names a faction change may carry.
/// </summary>
public static class GameFactionActions
{
    /// <summary>
    /// These strings are what GameFactionChange.Action carries, so renaming one changes the value
    /// senders must use.
    /// </summary>
    public const string Edit = "edit";
    public const string Kick = "kick";
    public const string Promote = "promote";
    public const string Demote = "demote";
    public const string Accept = "accept";
    public const string Add = "add";
    public const string Disband = "disband";

    /// <summary>
    /// A new action constant must be added here too, or it will not appear in All.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = [Edit, Kick, Promote, Demote, Accept, Add, Disband];
}
