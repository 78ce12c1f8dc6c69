// Stand-in for Space Engineers 1's factions: held by the session, changed through the ModAPI collection as
// the game's own faction screens change them, and saved with the world.
using System;
using System.Collections.Generic;
using System.Linq;
using Sandbox.Game.Multiplayer;
using VRage.Game;
using VRage.Game.ModAPI;

namespace VRage.Game
{
    /// <summary>A faction's member and their rank.</summary>
    public struct MyFactionMember
    {
        public MyFactionMember(long playerId, bool isLeader, bool isFounder)
        {
            PlayerId = playerId;
            IsLeader = isLeader;
            IsFounder = isFounder;
        }

        public long PlayerId { get; }
        public bool IsLeader { get; }
        public bool IsFounder { get; }
    }

    /// <summary>Who made a faction: players, or the game for its economy.</summary>
    public enum MyFactionTypes
    {
        None,
        PlayerMade,
        Miner,
        Trader,
        Builder,
    }
}

namespace VRage.Game.ModAPI
{
    public interface IMyFaction
    {
        long FactionId { get; }
        string Tag { get; }
        string Name { get; }
        string Description { get; }
        string PrivateInfo { get; }
        MyFactionTypes FactionType { get; }
        IReadOnlyDictionary<long, MyFactionMember> Members { get; }
        IReadOnlyDictionary<long, MyFactionMember> JoinRequests { get; }
        bool IsEveryoneNpc();
        bool IsMember(long playerId);
        bool IsFounder(long playerId);
    }

    public interface IMyFactionCollection
    {
        Dictionary<long, IMyFaction> Factions { get; }
        IMyFaction TryGetFactionById(long factionId);
        IMyFaction TryGetPlayerFaction(long playerId);
        bool FactionTagExists(string tag, IMyFaction doNotCheck = null);
        bool FactionNameExists(string name, IMyFaction doNotCheck = null);
        void EditFaction(long factionId, string tag, string name, string description, string privateInfo);
        void KickMember(long factionId, long playerId);
        void PromoteMember(long factionId, long playerId);
        void DemoteMember(long factionId, long playerId);
        void AcceptJoin(long factionId, long playerId);
        void AddPlayerToFaction(long playerId, long factionId);
        void RemoveFaction(long factionId);
    }
}

namespace Sandbox.Game.World
{
    public sealed class MyFaction : IMyFaction
    {
        private readonly MyFactionCollection _collection;

        internal MyFaction(MyFactionCollection collection, long factionId, string tag, string name, string description,
            string privateInfo, MyFactionTypes type)
        {
            _collection = collection;
            FactionId = factionId;
            Tag = tag ?? "";
            Name = name ?? "";
            Description = description;
            PrivateInfo = privateInfo;
            FactionType = type;
        }

        public long FactionId { get; }
        public string Tag { get; internal set; }
        public string Name { get; internal set; }
        public string Description { get; internal set; }
        public string PrivateInfo { get; internal set; }
        public MyFactionTypes FactionType { get; }

        internal Dictionary<long, MyFactionMember> MembersById { get; } = new Dictionary<long, MyFactionMember>();
        internal Dictionary<long, MyFactionMember> RequestsById { get; } = new Dictionary<long, MyFactionMember>();

        public IReadOnlyDictionary<long, MyFactionMember> Members => MembersById;
        public IReadOnlyDictionary<long, MyFactionMember> JoinRequests => RequestsById;

        public bool IsEveryoneNpc() => MembersById.Keys.All(_collection.Players.IdentityIsNpc);

        public bool IsMember(long playerId) => MembersById.ContainsKey(playerId);

        public bool IsFounder(long playerId)
        {
            MyFactionMember member;
            return MembersById.TryGetValue(playerId, out member) && member.IsFounder;
        }
    }

    /// <summary>The world's factions, by id.</summary>
    public sealed class MyFactionCollection : IMyFactionCollection
    {
        internal MyFactionCollection(MyPlayerCollection players)
        {
            Players = players;
        }

        internal MyPlayerCollection Players { get; }

        public Dictionary<long, IMyFaction> Factions { get; } = new Dictionary<long, IMyFaction>();

        public IMyFaction TryGetFactionById(long factionId)
        {
            IMyFaction faction;
            return Factions.TryGetValue(factionId, out faction) ? faction : null;
        }

        public IMyFaction TryGetPlayerFaction(long playerId) => Factions.Values.FirstOrDefault(f => f.IsMember(playerId));

        public bool FactionTagExists(string tag, IMyFaction doNotCheck = null) =>
            Factions.Values.Any(f => f != doNotCheck && string.Equals(f.Tag, tag, StringComparison.OrdinalIgnoreCase));

        public bool FactionNameExists(string name, IMyFaction doNotCheck = null) =>
            Factions.Values.Any(f => f != doNotCheck && string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));

        public void EditFaction(long factionId, string tag, string name, string description, string privateInfo)
        {
            var faction = Find(factionId);
            if (faction == null) return;
            faction.Tag = tag;
            faction.Name = name;
            faction.Description = description;
            faction.PrivateInfo = privateInfo;
        }

        public void KickMember(long factionId, long playerId) => Find(factionId)?.MembersById.Remove(playerId);

        public void PromoteMember(long factionId, long playerId) => SetLeader(factionId, playerId, true);

        public void DemoteMember(long factionId, long playerId) => SetLeader(factionId, playerId, false);

        public void AcceptJoin(long factionId, long playerId)
        {
            var faction = Find(factionId);
            if (faction == null || !faction.RequestsById.Remove(playerId)) return;
            faction.MembersById[playerId] = new MyFactionMember(playerId, false, false);
        }

        public void AddPlayerToFaction(long playerId, long factionId)
        {
            var faction = Find(factionId);
            if (faction == null || faction.IsMember(playerId)) return;
            faction.RequestsById.Remove(playerId);
            faction.MembersById[playerId] = new MyFactionMember(playerId, false, false);
        }

        public void RemoveFaction(long factionId) => Factions.Remove(factionId);

        private MyFaction Find(long factionId) => TryGetFactionById(factionId) as MyFaction;

        private void SetLeader(long factionId, long playerId, bool leader)
        {
            var faction = Find(factionId);
            MyFactionMember member;
            if (faction == null || !faction.MembersById.TryGetValue(playerId, out member)) return;
            faction.MembersById[playerId] = new MyFactionMember(playerId, leader, member.IsFounder);
        }
    }
}
