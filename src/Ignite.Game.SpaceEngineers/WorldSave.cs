/*
 * Loads a world's checkpoint into one XDocument, passing PreserveWhitespace, then reads factions
 * and players out of it as fresh snapshots and edits the same tree in place for faction changes
 * and promote levels. Every lookup matches elements by local name only, so namespaces never affect
 * reading, and each new element takes its parent's namespace. Apply and SetRank change only the
 * in-memory tree; nothing reaches disk until Save, and any read made after an edit sees the edited
 * tree.
 */
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Ignite.Game.SpaceEngineers;

/// <summary>
/// The faction and player tables in a Space Engineers save, cut into as text. The file writes back
/// the way it was read, except for what was asked to change.
/// </summary>
public sealed class WorldSave
{
    public const string CheckpointFile = "Sandbox.sbc";
    /// <summary>
    /// Appended to the checkpoint path to name the copy of the previous file that Save keeps.
    /// </summary>
    public const string BackupSuffix = ".before-ignite";

    /// <summary>
    /// Opens the checkpoint of the world in <paramref name="worldPath"/>.
    /// </summary>
    /// <exception cref="InvalidOperationException"><c>Sandbox.sbc</c> is not in that world, cannot be read, or is not SE's XML.</exception>
    public static WorldSave Load(string worldPath)
    {
        // Checking for the file first gives a missing world its own message instead of a load
        // error.
        var path = System.IO.Path.Combine(worldPath, CheckpointFile);
        if (!File.Exists(path))
        {
            throw new InvalidOperationException($"There is no {CheckpointFile} in {worldPath}.");
        }

        try
        {
            return new WorldSave(path, XmlConfig.Load(path, LoadOptions.PreserveWhitespace));
        }
        catch (XmlException error)
        {
            // Only XmlException is converted here; any other exception from the load passes
            // through unchanged.
            throw new InvalidOperationException("Sandbox.sbc could not be read: " + error.Message, error);
        }
    }

    /// <summary>
    /// The single tree that every reader and every edit works on, and that Save writes back.
    /// </summary>
    private readonly XDocument _document;

    private WorldSave(string path, XDocument document)
    {
        Path = path;
        _document = document;
    }

    public string Path { get; }

    private XElement Root => _document.Root ?? throw new InvalidOperationException("Sandbox.sbc is empty.");

    /// <summary>
    /// The outer Factions element under the root; its own Factions child holds the faction list,
    /// beside the Players index, Relations, Requests and visibility lists that SetIndex and Disband
    /// clean up.
    /// </summary>
    private XElement? Collection => Child(Root, "Factions");

    /// <summary>
    /// Re-evaluated on every access, so a faction removed by Disband or a tag just changed by Apply
    /// is seen by the next query.
    /// </summary>
    private IEnumerable<XElement> FactionElements =>
        Child(Collection, "Factions")?.Elements().Where(e => e.Name.LocalName == "MyObjectBuilder_Faction") ?? [];

    public IReadOnlyList<SavedFaction> Factions()
    {
        var factions = new List<SavedFaction>();
        // AddRange runs the lazy Select at once, so the returned list is a snapshot that later
        // edits do not change.
        factions.AddRange(FactionElements.Select(ReadFaction));
        return factions.AsReadOnly();
    }

    private static SavedFaction ReadFaction(XElement faction)
    {
        var members = new List<SavedFactionMember>();
        foreach (var member in Child(faction, "Members")?.Elements() ?? [])
        {
            // Founder wins over leader: a member with both IsFounder and IsLeader set to true
            // reads as Founder.
            var rank = Bool(member, "IsFounder")
                ? GameFactionRank.Founder
                : Bool(member, "IsLeader")
                    ? GameFactionRank.Leader
                    : GameFactionRank.Member;
            members.Add(new SavedFactionMember(Text(member, "PlayerId") ?? "", rank));
        }

        // Join requests follow the members as Applicant entries, so a player who is both a member
        // and a requester appears twice.
        foreach (var request in Child(faction, "JoinRequests")?.Elements() ?? [])
        {
            members.Add(new SavedFactionMember(Text(request, "PlayerId") ?? "", GameFactionRank.Applicant));
        }

        // FactionTypeString is preferred; FactionType is read only when it is absent.
        var type = Text(faction, "FactionTypeString") ?? Text(faction, "FactionType");
        return new SavedFaction(
            Text(faction, "FactionId") ?? "",
            Text(faction, "Tag") ?? "",
            Text(faction, "Name") ?? "",
            NullIfEmpty(Text(faction, "Description")),
            NullIfEmpty(Text(faction, "PrivateInfo")),
            // SE calls the player-made ones "PlayerMade"; anything else with a type is the game's own.
            type != null && type.Length > 0 && !string.Equals(type, "PlayerMade", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(type, "None", StringComparison.OrdinalIgnoreCase),
            members.Where(m => m.PlayerId.Length > 0).ToList());
    }

    public IReadOnlyDictionary<string, string> IdentityNames()
    {
        // Identities without an id are skipped and duplicate ids keep the first entry; a missing
        // DisplayName falls back to the id, so id 144 with no name maps to "144".
        return (Child(Root, "Identities")?.Elements() ?? [])
            .Select(entry => (Id: Text(entry, "IdentityId"), Name: Text(entry, "DisplayName")))
            .Where(x => x.Id is { Length: > 0 })
            .GroupBy(x => x.Id!)
            .ToDictionary(g => g.Key, g => g.First().Name ?? g.Key);
    }

    /// <summary>
    /// Who every player in the world is: their id, the name they last played under, which of the
    /// factions in the save each one is in, and their rank. Read from the world itself.
    /// </summary>
    public IReadOnlyList<SavedPlayer> Players()
    {
        // Identities indexed by id (first entry wins) so each player below can get its DisplayName
        // and login times from there.
        var byIdentity = (Child(Root, "Identities")?.Elements() ?? [])
            .Where(entry => Text(entry, "IdentityId") is { Length: > 0 })
            .GroupBy(entry => Text(entry, "IdentityId")!)
            .ToDictionary(g => g.Key, g => g.First());

        var factions = FactionByIdentity();

        var result = new List<SavedPlayer>();
        // Players come from the AllPlayersData dictionary, whose item elements pair a Key
        // (ClientId, HashedId) with a Value identity.
        foreach (var item in PlayerItems())
        {
            var key = Child(item, "Key");
            var identity = Child(item, "Value");
            var identityId = Text(identity, "IdentityId");
            if (string.IsNullOrEmpty(identityId))
            {
                continue;
            }

            // known stays null when the identity is missing; Text and Time accept a null parent
            // and return null, so those fields just come back empty.
            byIdentity.TryGetValue(identityId, out var known);
            // A missing or unparsable value is already null; a parsed zero is also turned into
            // null by the checks below.
            var steamId = ULong(key, "ClientId");
            var hashedId = ULong(key, "HashedId");
            result.Add(new SavedPlayer(
                identityId,
                Text(known, "DisplayName") ?? Text(identity, "DisplayName") ?? identityId,
                steamId is 0 ? null : steamId,
                hashedId is 0 ? null : hashedId,
                Text(identity, "PromoteLevel"),
                Time(known, "LastLoginTime"),
                Time(known, "LastLogoutTime"),
                factions.GetValueOrDefault(identityId)));
        }

        return result;
    }

    private IEnumerable<XElement> PlayerItems()
    {
        return Child(Child(Root, "AllPlayersData"), "dictionary")?.Elements().Where(e => e.Name.LocalName == "item") ?? [];
    }

    /// <summary>
    /// Maps each member's PlayerId to a FactionId. Factions with no FactionId element are skipped,
    /// and a player listed in several factions ends up with the last one in document order.
    /// </summary>
    private Dictionary<string, string> FactionByIdentity()
    {
        var result = new Dictionary<string, string>();
        foreach (var faction in FactionElements)
        {
            var id = Text(faction, "FactionId");
            if (id is null)
            {
                continue;
            }

            foreach (var member in Child(faction, "Members")?.Elements() ?? [])
            {
                var playerId = Text(member, "PlayerId");
                if (playerId is { Length: > 0 })
                {
                    result[playerId] = id;
                }
            }
        }

        return result;
    }

    public string Apply(GameFactionChange change)
    {
        // Every action here is one thing SE does when a player does the same through the game.
        var faction = FactionElements.FirstOrDefault(f => Text(f, "FactionId") == change.FactionId) ?? throw new InvalidOperationException("That faction is not in the save.");
        var tag = Text(faction, "Tag");
        var names = IdentityNames();

        // Null gives "?" and an id with no identity gives the id itself.
        string name(string? id) => id is null ? "?" : names.TryGetValue(id, out var known) ? known : id;

        switch (change.Action)
        {
            case "edit":
            {
                var newTag = change.Tag;
                if (newTag is not null)
                {
                    // The tag is judged after trimming: " ABCDE " passes as "ABCDE", while
                    // "ABCDEF" and whitespace-only tags are rejected.
                    if (string.IsNullOrWhiteSpace(newTag) || newTag.Trim().Length > 5)
                    {
                        throw new InvalidOperationException("A tag is one to five characters.");
                    }

                    // Uniqueness is case-insensitive against every other faction, so "abc" clashes
                    // with an existing "ABC".
                    if (FactionElements.Any(f => f != faction && string.Equals(Text(f, "Tag"), newTag.Trim(), StringComparison.OrdinalIgnoreCase)))
                    {
                        throw new InvalidOperationException("Another faction already has the tag " + newTag.Trim() + ".");
                    }

                    Set(faction, "Tag", newTag.Trim());
                }

                var newName = change.Name;
                if (newName is not null)
                {
                    // This check runs after the tag may already have been set, so a blank name
                    // throws while the new tag stays in the tree.
                    if (string.IsNullOrWhiteSpace(newName))
                    {
                        throw new InvalidOperationException("A faction needs a name.");
                    }

                    Set(faction, "Name", newName.Trim());
                }

                // Description and PrivateInfo are stored untrimmed; an empty string is stored and
                // later reads back as null through NullIfEmpty.
                if (change.Description is { } description)
                {
                    Set(faction, "Description", description);
                }

                if (change.PrivateInfo is { } info)
                {
                    Set(faction, "PrivateInfo", info);
                }

                return "Changed faction " + Text(faction, "Tag") + ".";
            }

            case "kick":
            {
                var member = MemberElement(faction, change.PlayerId) ?? throw new InvalidOperationException("They are not in that faction.");
                // Only the member element and the index entry go; any join requests from the
                // player stay.
                member.Remove();
                SetIndex(change.PlayerId, null);
                return $"Removed {name(change.PlayerId)} from {tag}.";
            }

            case "promote":
            case "demote":
            {
                var member = MemberElement(faction, change.PlayerId) ?? throw new InvalidOperationException("They are not in that faction.");
                var leader = change.Action == "promote";
                // Promote only sets IsLeader to true, and demote sets it to false, which is
                // refused for a founder.
                if (!leader && Bool(member, "IsFounder"))
                {
                    throw new InvalidOperationException("The founder cannot be demoted.");
                }

                Set(member, "IsLeader", leader ? "true" : "false");
                return leader
                    ? $"Made {name(change.PlayerId)} a leader of {tag}."
                    : $"Made {name(change.PlayerId)} an ordinary member of {tag}.";
            }

            case "accept":
            {
                var request = Child(faction, "JoinRequests")?.Elements().FirstOrDefault(e => Text(e, "PlayerId") == change.PlayerId)
                    ?? throw new InvalidOperationException("They have not asked to join that faction.");
                // Join then also clears the player from every other faction's members and
                // requests.
                request.Remove();
                Join(faction, change.PlayerId);
                return $"Let {name(change.PlayerId)} into {tag}.";
            }

            case "add":
            {
                var playerId = change.PlayerId;
                if (string.IsNullOrEmpty(playerId))
                {
                    throw new InvalidOperationException("Say who to add.");
                }

                var existing = MemberElement(faction, playerId);
                if (existing is not null)
                {
                    // An existing member is reported without an exception and nothing changes.
                    return name(playerId) + " is already in " + tag + ".";
                }

                Join(faction, playerId);
                return $"Put {name(playerId)} in {tag}.";
            }

            case "disband":
                // Reuses the NPC rule from ReadFaction, so a faction with no type, "PlayerMade" or
                // "None" can be disbanded.
                if (ReadFaction(faction).IsNpc)
                {
                    throw new InvalidOperationException("That is one of the game's own factions; the economy and its stations depend on it.");
                }

                Disband(faction, change.FactionId);
                return "Disbanded " + tag + ".";

            default:
                throw new InvalidOperationException("'" + change.Action + "' is not something Ignite can do to a faction.");
        }
    }

    private static XElement? MemberElement(XElement faction, string? playerId)
    {
        // A null player id finds nothing, so kick, promote and demote report that the player is
        // not in the faction.
        if (playerId is null)
        {
            return null;
        }

        return Child(faction, "Members")?.Elements().FirstOrDefault(e => Text(e, "PlayerId") == playerId);
    }

    /// <summary>
    /// Moves a player into a faction: out of every faction and join request first, then into the
    /// members, and the player index pointed at the new faction.
    /// </summary>
    private void Join(XElement faction, string playerId)
    {
        // The loop covers the target faction too, so a player already there is re-added as an
        // ordinary member without leader or founder flags.
        foreach (var other in FactionElements)
        {
            MemberElement(other, playerId)?.Remove();
            var requests = Child(other, "JoinRequests");
            if (requests is null)
            {
                continue;
            }

            // The LINQ to XML Remove extension collects the matches before detaching them, so
            // removing from the query's own source works.
            requests.Elements().Where(e => Text(e, "PlayerId") == playerId).Remove();
        }

        // Members is created if the faction has none, and the new member is always neither leader
        // nor founder.
        var members = Child(faction, "Members") ?? Add(faction, "Members");
        members.Add(new XElement(members.Name.Namespace + "MyObjectBuilder_FactionMember",
            new XElement(members.Name.Namespace + "PlayerId", playerId),
            new XElement(members.Name.Namespace + "IsLeader", "false"),
            new XElement(members.Name.Namespace + "IsFounder", "false")));
        SetIndex(playerId, Text(faction, "FactionId"));
    }

    /// <summary>
    /// Points the player's entry in the faction index at <paramref name="factionId"/>, or removes it.
    /// </summary>
    private void SetIndex(string playerId, string? factionId)
    {
        // Without a Players dictionary in the collection there is no index to keep, so nothing is
        // done.
        var dictionary = Child(Child(Collection, "Players"), "dictionary");
        if (dictionary is null)
        {
            return;
        }

        // All entries for the player are removed before one is added, so duplicate keys collapse
        // to a single entry.
        dictionary.Elements().Where(e => Text(e, "Key") == playerId).Remove();
        if (factionId is null)
        {
            return;
        }

        var ownNamespace = dictionary.Name.Namespace;
        dictionary.Add(new XElement(
            ownNamespace + "item",
            new XElement(ownNamespace + "Key", playerId),
            new XElement(ownNamespace + "Value", factionId)));
    }

    /// <summary>
    /// Removes the faction and everything in the collection that refers to it.
    /// </summary>
    private void Disband(XElement faction, string factionId)
    {
        // Every cleanup below matches the id as an exact string, so "0012" would not match a
        // faction id of "12".
        faction.Remove();

        var collection = Collection;
        var dictionary = Child(Child(collection, "Players"), "dictionary");
        if (dictionary is not null)
        {
            // Index entries whose value is this faction, which leaves each former member with no
            // faction.
            dictionary.Elements().Where(e => Text(e, "Value") == factionId).Remove();
        }

        var relations = Child(collection, "Relations");
        if (relations is not null)
        {
            // A relation is dropped when either side is this faction.
            relations.Elements().Where(e => Text(e, "FactionId1") == factionId || Text(e, "FactionId2") == factionId).Remove();
        }

        var playerRelations = Child(collection, "RelationsWithPlayers");
        if (playerRelations is not null)
        {
            playerRelations.Elements().Where(e => Text(e, "FactionId") == factionId).Remove();
        }

        var requests = Child(collection, "Requests");
        if (requests is not null)
        {
            requests.Elements().Where(e => Text(e, "FactionId") == factionId).Remove();
            // Beyond entries keyed by FactionId, any long element anywhere under Requests holding
            // the id is removed too.
            requests.Descendants().Where(e => e.Name.LocalName == "long" && e.Value == factionId).Remove();
        }

        var visibility = Child(collection, "PlayerToFactionsVis");
        if (visibility is null)
        {
            return;
        }

        visibility.Descendants().Where(e => e.Name.LocalName == "long" && e.Value == factionId).Remove();
    }

    public string SetRank(string identityId, string rank)
    {
        // Ranks are matched case-sensitively, so "admin" is rejected while "Admin" is accepted.
        if (!Ranks.Contains(rank, StringComparer.Ordinal))
        {
            throw new InvalidOperationException("'" + rank + "' is not a rank.");
        }

        // The identity is found in the AllPlayersData entries, not in the Identities list that
        // Players reads names from.
        var identity = PlayerItems()
            .Select(i => Child(i, "Value"))
            .FirstOrDefault(v => Text(v, "IdentityId") == identityId)
            ?? throw new InvalidOperationException("That player is not in the save.");

        Set(identity, "PromoteLevel", rank);
        return $"Set {Text(identity, "DisplayName") ?? identityId} to {rank}.";
    }

    /// <summary>
    /// Writes the document out through a temporary file, then swaps it in for the original,
    /// which is kept beside it.
    /// </summary>
    public void Save()
    {
        // The temporary file sits beside the checkpoint, which File.Replace needs to swap it in.
        var temporary = Path + ".ignite-tmp";
        // No indentation and UTF-8 without a byte-order mark, so the layout comes only from the
        // whitespace kept at load.
        using (var writer = XmlWriter.Create(temporary, new XmlWriterSettings { Indent = false, Encoding = new UTF8Encoding(false) }))
        {
            _document.Save(writer);
        }

        // The checkpoint is replaced by the temporary file and the previous checkpoint is moved to
        // the backup name.
        File.Replace(temporary, Path, Path + BackupSuffix);
    }

    private static XElement? Child(XElement? parent, string name)
    {
        // Matches the first child by local name, whatever its namespace; a null parent gives null,
        // so chained lookups through missing elements end in null instead of throwing.
        return parent?.Elements().FirstOrDefault(e => e.Name.LocalName == name);
    }

    private static string? Text(XElement? parent, string name)
    {
        return Child(parent, name)?.Value;
    }

    private static bool Bool(XElement? parent, string name)
    {
        // Only "true" in any case counts; "1", a missing element or any other text is false.
        return string.Equals(Text(parent, name), "true", StringComparison.OrdinalIgnoreCase);
    }

    private static ulong? ULong(XElement? parent, string name)
    {
        // NumberStyles.None accepts digits only, so "-1" or " 76" gives null.
        return ulong.TryParse(Text(parent, name), NumberStyles.None, CultureInfo.InvariantCulture, out var result) ? result : null;
    }

    private static DateTimeOffset? Time(XElement? parent, string name)
    {
        // Parsed times in year 2000 or earlier are treated as absent, so a default value of
        // 0001-01-01 gives null.
        return DateTimeOffset.TryParse(Text(parent, name), CultureInfo.InvariantCulture, DateTimeStyles.None, out var result) && result.Year > 2000
            ? result
            : null;
    }

    private static string? NullIfEmpty(string? text)
    {
        return string.IsNullOrEmpty(text) ? null : text;
    }

    private static XElement Add(XElement parent, string name)
    {
        // New elements take the parent's namespace and go after its existing children.
        var element = new XElement(parent.Name.Namespace + name);
        parent.Add(element);
        return element;
    }

    /// <summary>
    /// Creates the child when it is missing, so edits work on saves that never wrote that element.
    /// </summary>
    private static void Set(XElement parent, string name, string value)
    {
        (Child(parent, name) ?? Add(parent, name)).Value = value;
    }

    /// <summary>
    /// The values SE writes for an identity's <c>PromoteLevel</c> element.
    /// </summary>
    public static IReadOnlyList<string> Ranks { get; } = ["None", "Scripter", "Moderator", "SpaceMaster", "Admin"];
}
