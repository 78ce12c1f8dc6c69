/*
 * Reads the loaded world's factions and player identities into bridge lists, and applies one
 * faction or player change at a time. The Snapshot methods report an unloaded world through the
 * list's Error field instead of throwing. The Apply methods throw InvalidOperationException with a
 * sentence meant for the operator. On success they return a sentence saying what was done. Player
 * and faction ids travel as decimal strings and are parsed back here.
 */
using System;
using System.Linq;
using Ignite.Bridge;
using Sandbox.Engine.Multiplayer;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using VRage.Game;
using VRage.Game.ModAPI;

namespace Ignite.SpaceEngineers.Shared
{
    // The server's factions and people, read once, whatever the host is called.
    internal static class SeFactions
    {
        public static BridgeFactionList Snapshot()
        {
            var factions = MyAPIGateway.Session?.Factions;
            if (factions == null)
                return new BridgeFactionList { Error = "The world is not loaded." };

            var result = new BridgeFactionList();
            // The loop walks a copied list, so the game's faction dictionary can change during the
            // loop without breaking it.
            foreach (var faction in factions.Factions.Values.ToList())
            {
                var members = new System.Collections.Generic.List<BridgeFactionMember>();
                // Founder is tested before leader, so a founder who is also a leader is reported
                // only as "founder".
                foreach (var pair in faction.Members)
                    members.Add(Member(pair.Key, pair.Value.IsFounder ? "founder"
                        : pair.Value.IsLeader ? "leader" : "member"));
                // Pending join requests ride in the same list, after the members, with the rank
                // "applicant".
                foreach (var pair in faction.JoinRequests)
                    members.Add(Member(pair.Key, "applicant"));

                result.Factions.Add(new BridgeFaction
                {
                    Id = faction.FactionId.ToString(),
                    Tag = faction.Tag ?? "",
                    Name = faction.Name ?? "",
                    Description = faction.Description,
                    PrivateInfo = faction.PrivateInfo,
                    IsNpc = IsNpc(faction),
                    Members = members
                });
            }
            return result;
        }

        // Space Engineers makes its own factions at world load. They hold founder seats and
        // never log in, so they must not be mistaken for somebody's gang.
        private static bool IsNpc(IMyFaction faction)
        {
            // The faction type is compared by its enum name. Every type other than PlayerMade or
            // None is an NPC faction. A None faction counts as NPC only if it has members and all
            // of them are NPCs, so an empty None faction is treated as player-made.
            var kind = faction.FactionType.ToString();
            if (kind != "PlayerMade" && kind != "None") return true;
            return kind == "None" && faction.Members.Count() > 0 && faction.IsEveryoneNpc();
        }

        private static BridgeFactionMember Member(long identityId, string rank)
        {
            var players = MySession.Static?.Players;
            // Without a players collection, or for an identity with no Steam id, steam is 0. That
            // 0 becomes a null SteamId, and the name falls back to the id's digits.
            var steam = players == null ? 0UL : players.TryGetSteamId(identityId);
            return new BridgeFactionMember
            {
                PlayerId = identityId.ToString(),
                Name = players?.TryGetIdentity(identityId)?.DisplayName ?? identityId.ToString(),
                SteamId = steam == 0 ? null : steam.ToString(),
                Rank = rank
            };
        }

        public static string Apply(BridgeFactionChange change)
        {
            var factions = MyAPIGateway.Session?.Factions;
            if (factions == null)
                throw new InvalidOperationException("The world is not loaded.");

            long id;
            // A null, empty or non-numeric FactionId fails here before anything is looked up.
            if (!long.TryParse(change.FactionId, out id))
                throw new InvalidOperationException("No faction was named.");
            var faction = factions.TryGetFactionById(id)
                ?? throw new InvalidOperationException("That faction is not there any more.");

            long player = 0;
            // Only edit and disband go without a player. Every other action, unknown ones
            // included, must carry a parseable PlayerId, so an unknown action with no player
            // reports "No player was named" rather than the default message.
            if (change.Action != "edit" && change.Action != "disband"
                && !long.TryParse(change.PlayerId, out player))
                throw new InvalidOperationException("No player was named.");

            // The player's display name is looked up once here and used in both error and success
            // messages.
            var who = change.Action != "edit" && change.Action != "disband" ? NameOf(player) : null;

            switch (change.Action)
            {
                case "edit":
                    // A null Tag or Name keeps the current value; a given one is trimmed. The
                    // checks below apply either way. For example, " ABCDEF " trims to six
                    // characters and is refused.
                    var tag = change.Tag == null ? faction.Tag : change.Tag.Trim();
                    var name = change.Name == null ? faction.Name : change.Name.Trim();
                    if (tag.Length == 0 || tag.Length > 5)
                        throw new InvalidOperationException("A tag is one to five characters.");
                    if (name.Length == 0)
                        throw new InvalidOperationException("A faction needs a name.");
                    // All checks run before EditFaction, so a refused edit changes nothing.
                    if (factions.FactionTagExists(tag, faction))
                        throw new InvalidOperationException("Another faction already has the tag " + tag + ".");
                    if (factions.FactionNameExists(name, faction))
                        throw new InvalidOperationException("Another faction is already called " + name + ".");
                    // Description and private info each take the requested value, then the current
                    // one, then an empty string.
                    factions.EditFaction(id, tag, name,
                        change.Description ?? faction.Description ?? "",
                        change.PrivateInfo ?? faction.PrivateInfo ?? "");
                    return "Changed faction " + tag + ".";
                case "kick":
                    if (!faction.IsMember(player))
                        throw new InvalidOperationException(who + " is not in " + faction.Tag + ".");
                    factions.KickMember(id, player);
                    return "Removed " + who + " from " + faction.Tag + ".";
                case "promote":
                    if (!faction.IsMember(player))
                        throw new InvalidOperationException(who + " is not in " + faction.Tag + ".");
                    factions.PromoteMember(id, player);
                    return "Made " + who + " a leader of " + faction.Tag + ".";
                case "demote":
                    if (!faction.IsMember(player))
                        throw new InvalidOperationException(who + " is not in " + faction.Tag + ".");
                    if (faction.IsFounder(player))
                        throw new InvalidOperationException("The founder cannot be demoted.");
                    factions.DemoteMember(id, player);
                    return "Made " + who + " an ordinary member of " + faction.Tag + ".";
                case "accept":
                    // Accepting looks at pending join requests, not membership, so a player who
                    // never applied is refused.
                    if (!faction.JoinRequests.ContainsKey(player))
                        throw new InvalidOperationException(who + " has not asked to join " + faction.Tag + ".");
                    factions.AcceptJoin(id, player);
                    return "Let " + who + " into " + faction.Tag + ".";
                case "add":
                    // Adding someone already in the faction succeeds with a message instead of an
                    // error, so repeating the request is harmless.
                    if (faction.IsMember(player))
                        return who + " is already in " + faction.Tag + ".";
                    var from = factions.TryGetPlayerFaction(player);
                    // A player in another faction is kicked from it first, which turns "add" into
                    // a move.
                    if (from != null) factions.KickMember(from.FactionId, player);
                    factions.AddPlayerToFaction(player, id);
                    return "Put " + who + " in " + faction.Tag + ".";
                case "disband":
                    // The economy's stations and their orders are keyed by owner, so a game
                    // faction is never disbanded.
                    if (IsNpc(faction))
                        throw new InvalidOperationException("That is one of the game's own factions; the economy and its stations depend on it.");
                    factions.RemoveFaction(id);
                    // The tag is read from the faction object fetched before removal.
                    return "Disbanded " + faction.Tag + ".";
                default:
                    throw new InvalidOperationException("'" + change.Action + "' is not something Ignite can do to a faction.");
            }
        }

        private static string NameOf(long identityId)
        {
            // An identity the session cannot resolve is named by its id's digits.
            return MySession.Static?.Players?.TryGetIdentity(identityId)?.DisplayName ?? identityId.ToString();
        }
    }

    internal static class SePlayers
    {
        public static BridgeKnownPlayerList Snapshot()
        {
            var session = MySession.Static;
            var players = session?.Players;
            if (players == null)
                return new BridgeKnownPlayerList { Error = "The world is not loaded." };

            var factions = MyAPIGateway.Session?.Factions;
            // The set holds the identity ids of online players that have an identity, so each
            // known identity's online state is a set lookup.
            var online = new System.Collections.Generic.HashSet<long>(
                players.GetOnlinePlayers().Where(p => p.Identity != null).Select(p => p.Identity.IdentityId));

            var result = new BridgeKnownPlayerList();
            // The identities are copied before the loop, for the same reason as the faction
            // snapshot.
            foreach (var identity in players.GetAllIdentities().ToList())
            {
                var id = identity.IdentityId;
                // NPC identities are left out, so the list holds only people.
                if (players.IdentityIsNpc(id)) continue;
                var steam = players.TryGetSteamId(id);
                var faction = factions?.TryGetPlayerFaction(id);
                result.Players.Add(new BridgeKnownPlayer
                {
                    IdentityId = id.ToString(),
                    Name = identity.DisplayName ?? id.ToString(),
                    SteamId = steam == 0 ? null : steam.ToString(),
                    Online = online.Contains(id),
                    Rank = steam == 0 ? null : session.GetUserPromoteLevel(steam).ToString(),
                    FactionId = faction != null ? faction.FactionId.ToString() : null,
                    FactionTag = faction != null ? faction.Tag : null,
                    LastLoginUnixMs = UnixMs(identity.LastLoginTime),
                    LastLogoutUnixMs = UnixMs(identity.LastLogoutTime)
                });
            }

            var multiplayer = MyMultiplayer.Static;
            if (multiplayer != null)
                foreach (var banned in multiplayer.BannedClients) result.Banned.Add(banned.ToString());
            return result;
        }

        public static string Apply(BridgePlayerChange change)
        {
            ulong steam;
            // A missing, non-numeric or zero Steam id is refused before the session is touched.
            if (!ulong.TryParse(change.SteamId, out steam) || steam == 0)
                throw new InvalidOperationException("That player's Steam id is not known.");

            var session = MySession.Static ?? throw new InvalidOperationException("The world is not loaded.");
            // The reply names the player by identity name, falling back to the Steam id's digits.
            var name = session.Players?.TryGetIdentityNameFromSteamId(steam);
            if (string.IsNullOrEmpty(name)) name = steam.ToString();

            switch (change.Action)
            {
                case "ban":
                case "unban":
                    var multiplayer = MyMultiplayer.Static
                        ?? throw new InvalidOperationException("The server is not taking players.");
                    // The same call does both: true bans and false lifts the ban.
                    multiplayer.BanClient(steam, change.Action == "ban");
                    return (change.Action == "ban" ? "Banned " : "Unbanned ") + name + ".";
                case "rank":
                    MyPromoteLevel level;
                    // A null or unknown rank fails to parse. Owner is refused even when it parses,
                    // so this path cannot hand out ownership.
                    if (!Enum.TryParse(change.Rank, out level) || level == MyPromoteLevel.Owner)
                        throw new InvalidOperationException("'" + change.Rank + "' is not a rank Ignite can give.");
                    session.SetUserPromoteLevel(steam, level);
                    return "Set " + name + " to " + level + ".";
                default:
                    throw new InvalidOperationException("'" + change.Action + "' is not something Ignite can do to a player.");
            }
        }

        private static long? UnixMs(DateTime time)
        {
            // Times before the year 2000 count as never, so a default DateTime gives null instead
            // of a huge negative number. Other times are converted to UTC, then to Unix
            // milliseconds.
            return time.Year < 2000
                ? (long?)null
                : new DateTimeOffset(time.ToUniversalTime()).ToUnixTimeMilliseconds();
        }
    }
}
