// Stand-in for Space Engineers 1's session: the loaded world, its players, their ranks, and its save, kept in
// memory and written to Sandbox.sbc in the world's folder in the game's own element names (identities,
// players, factions; grids, which the game keeps elsewhere, are kept there too).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using Sandbox.Engine.Multiplayer;
using Sandbox.Game.Entities;
using Sandbox.Game.Multiplayer;
using VRage.FileSystem;
using VRage.Game;
using VRage.Game.ModAPI;
using VRageMath;

namespace Sandbox.Game.World
{
    /// <summary>The world that is loaded, with its players, factions and grids.</summary>
    public sealed class MySession : IMySession
    {
        public const string CheckpointFile = "Sandbox.sbc";

        public static MySession Static { get; private set; }

        public static event Action AfterLoading;
        public static event Action OnUnloading;

        private readonly Dictionary<ulong, MyPromoteLevel> _promoted = new Dictionary<ulong, MyPromoteLevel>();

        private MySession()
        {
            Factions = new MyFactionCollection(Players);
        }

        public string Name { get; private set; }
        public int MaxPlayers { get; private set; } = 4;

        /// <summary>The world's folder, where it is saved.</summary>
        public string CurrentPath { get; private set; }

        public MyPlayerCollection Players { get; } = new MyPlayerCollection();
        public MyFactionCollection Factions { get; }
        IMyFactionCollection IMySession.Factions => Factions;

        public MyPromoteLevel GetUserPromoteLevel(ulong steamId)
        {
            MyPromoteLevel level;
            return _promoted.TryGetValue(steamId, out level) ? level : MyPromoteLevel.None;
        }

        public void SetUserPromoteLevel(ulong steamId, MyPromoteLevel level)
        {
            // Promote levels are kept only in this dictionary. Setting one raises no event and
            // tells no client, unlike the game, whose MySession announces each promotion through
            // its OnUserPromoted event.
            if (level == MyPromoteLevel.None) _promoted.Remove(steamId);
            else _promoted[steamId] = level;
        }

        /// <summary>
        /// Loads the world in <paramref name="path"/>, or starts a new one in Saves when there is none, and
        /// opens it to players.
        /// </summary>
        internal static void Load(string path)
        {
            var session = new MySession();
            var file = string.IsNullOrEmpty(path) ? null : Path.Combine(path, CheckpointFile);
            if (file != null && File.Exists(file))
            {
                var document = new XmlDocument();
                document.Load(file);
                session.Read(document.DocumentElement);
            }
            else
            {
                session.Name = "New World";
                path = Path.Combine(MyFileSystem.SavesPath, session.Name);
            }

            session.CurrentPath = path;
            Static = session;
            MyMultiplayer.Static = new MyDedicatedServerBase(session);
            MySandboxGame.Log.WriteLine($"Loaded world '{session.Name}' from {path}.");
            AfterLoading?.Invoke();
        }

        /// <summary>Closes the world: everyone still on is disconnected and its grids go.</summary>
        internal static void Unload()
        {
            if (Static == null) return;
            OnUnloading?.Invoke();
            (MyMultiplayer.Static as MyDedicatedServerBase)?.DisconnectAll();
            MyEntities.Clear();
            MyMultiplayer.Static = null;
            MySandboxGame.Log.WriteLine($"Unloaded world '{Static.Name}'.");
            Static = null;
        }

        /// <summary>
        /// Takes a snapshot of the world, to be written by <see cref="MySessionSnapshot.SaveParallel"/>: to its
        /// own folder, or to a new one in Saves under <paramref name="customSaveName"/>.
        /// </summary>
        public bool Save(out MySessionSnapshot snapshot, string customSaveName = null)
        {
            var folder = customSaveName == null ? CurrentPath : Path.Combine(MyFileSystem.SavesPath, customSaveName);
            snapshot = new MySessionSnapshot(Path.Combine(folder, CheckpointFile), Write());
            return true;
        }

        private void Read(XmlElement root)
        {
            Name = Xml.Text(root, "SessionName") ?? "World";
            MaxPlayers = Xml.Int(root, "Settings/MaxPlayers") ?? MaxPlayers;

            foreach (XmlElement identity in root.SelectNodes("Identities/MyObjectBuilder_Identity"))
            {
                Players.Add(new MyIdentity(Xml.Long(identity, "IdentityId") ?? 0, Xml.Text(identity, "DisplayName"))
                {
                    LastLoginTime = Xml.Time(identity, "LastLoginTime"),
                    LastLogoutTime = Xml.Time(identity, "LastLogoutTime")
                });
            }

            foreach (XmlElement item in root.SelectNodes("AllPlayersData/dictionary/item"))
            {
                var steamId = (ulong)(Xml.Long(item, "Key/ClientId") ?? 0);
                Players.Bind(steamId, Xml.Long(item, "Value/IdentityId") ?? 0);
                MyPromoteLevel level;
                if (Enum.TryParse(Xml.Text(item, "Value/PromoteLevel"), out level)) SetUserPromoteLevel(steamId, level);
            }

            foreach (XmlElement faction in root.SelectNodes("Factions/Factions/MyObjectBuilder_Faction"))
            {
                MyFactionTypes type;
                Enum.TryParse(Xml.Text(faction, "FactionTypeString"), out type);
                var read = new MyFaction(Factions, Xml.Long(faction, "FactionId") ?? 0, Xml.Text(faction, "Tag"),
                    Xml.Text(faction, "Name"), Xml.Text(faction, "Description"), Xml.Text(faction, "PrivateInfo"), type);
                foreach (XmlElement member in faction.SelectNodes("Members/MyObjectBuilder_FactionMember"))
                {
                    var id = Xml.Long(member, "PlayerId") ?? 0;
                    read.MembersById[id] = new MyFactionMember(id, Xml.Text(member, "IsLeader") == "true",
                        Xml.Text(member, "IsFounder") == "true");
                }
                foreach (XmlElement request in faction.SelectNodes("JoinRequests/MyObjectBuilder_FactionMember"))
                {
                    var id = Xml.Long(request, "PlayerId") ?? 0;
                    read.RequestsById[id] = new MyFactionMember(id, false, false);
                }
                Factions.Factions[read.FactionId] = read;
            }

            foreach (XmlElement grid in root.SelectNodes("Grids/MyObjectBuilder_CubeGrid"))
            {
                MyCubeSize size;
                Enum.TryParse(Xml.Text(grid, "GridSizeEnum"), out size);
                MyEntities.Add(new MyCubeGrid(Xml.Long(grid, "EntityId") ?? 0, Xml.Text(grid, "DisplayName"), size,
                    Xml.Text(grid, "IsStatic") == "true", Xml.Int(grid, "BlockCount") ?? 1, Xml.Int(grid, "PCU") ?? 0,
                    Xml.Long(grid, "Owner") ?? 0, Xml.Long(grid, "Group") ?? 0,
                    Xml.Vector(grid, "Position"), Xml.Vector(grid, "LinearVelocity")));
            }
        }

        private XmlDocument Write()
        {
            var document = new XmlDocument();
            var root = document.AppendChild(document.CreateElement("MyObjectBuilder_Checkpoint"));
            Xml.Add(root, "SessionName", Name);
            Xml.Add(Xml.Add(root, "Settings"), "MaxPlayers", MaxPlayers);

            var identities = Xml.Add(root, "Identities");
            foreach (var identity in Players.GetAllIdentities())
            {
                var element = Xml.Add(identities, "MyObjectBuilder_Identity");
                Xml.Add(element, "IdentityId", identity.IdentityId);
                Xml.Add(element, "DisplayName", identity.DisplayName);
                Xml.Add(element, "LastLoginTime", identity.LastLoginTime);
                Xml.Add(element, "LastLogoutTime", identity.LastLogoutTime);
            }

            var players = Xml.Add(Xml.Add(root, "AllPlayersData"), "dictionary");
            foreach (var identity in Players.GetAllIdentities())
            {
                var steamId = Players.TryGetSteamId(identity.IdentityId);
                if (steamId == 0) continue;
                var item = Xml.Add(players, "item");
                var key = Xml.Add(item, "Key");
                Xml.Add(key, "ClientId", steamId);
                Xml.Add(key, "SerialId", 0);
                var value = Xml.Add(item, "Value");
                Xml.Add(value, "IdentityId", identity.IdentityId);
                Xml.Add(value, "DisplayName", identity.DisplayName);
                Xml.Add(value, "PromoteLevel", GetUserPromoteLevel(steamId));
            }

            var factions = Xml.Add(Xml.Add(root, "Factions"), "Factions");
            foreach (MyFaction faction in Factions.Factions.Values)
            {
                var element = Xml.Add(factions, "MyObjectBuilder_Faction");
                Xml.Add(element, "FactionId", faction.FactionId);
                Xml.Add(element, "Tag", faction.Tag);
                Xml.Add(element, "Name", faction.Name);
                Xml.Add(element, "Description", faction.Description);
                Xml.Add(element, "PrivateInfo", faction.PrivateInfo);
                Xml.Add(element, "FactionTypeString", faction.FactionType);
                var members = Xml.Add(element, "Members");
                foreach (var member in faction.MembersById.Values)
                {
                    var entry = Xml.Add(members, "MyObjectBuilder_FactionMember");
                    Xml.Add(entry, "PlayerId", member.PlayerId);
                    Xml.Add(entry, "IsLeader", member.IsLeader);
                    Xml.Add(entry, "IsFounder", member.IsFounder);
                }
                var requests = Xml.Add(element, "JoinRequests");
                foreach (var request in faction.RequestsById.Keys)
                    Xml.Add(Xml.Add(requests, "MyObjectBuilder_FactionMember"), "PlayerId", request);
            }

            var grids = Xml.Add(root, "Grids");
            foreach (var grid in MyEntities.GetEntities().OfType<MyCubeGrid>())
            {
                var element = Xml.Add(grids, "MyObjectBuilder_CubeGrid");
                Xml.Add(element, "EntityId", grid.EntityId);
                Xml.Add(element, "DisplayName", grid.DisplayName);
                Xml.Add(element, "GridSizeEnum", grid.GridSizeEnum);
                Xml.Add(element, "IsStatic", grid.IsStatic);
                Xml.Add(element, "BlockCount", grid.BlocksCount);
                Xml.Add(element, "PCU", grid.BlocksPCU);
                Xml.Add(element, "Owner", grid.BigOwners.FirstOrDefault());
                Xml.Add(element, "Group", grid.GroupId);
                Xml.Add(element, "Position", grid.PositionComp.GetPosition());
                Xml.Add(element, "LinearVelocity", (Vector3D)grid.Physics.LinearVelocity);
            }
            return document;
        }
    }

    /// <summary>A world taken at one moment, to be written out off the game thread.</summary>
    public sealed class MySessionSnapshot
    {
        private readonly string _file;
        private readonly XmlDocument _checkpoint;

        internal MySessionSnapshot(string file, XmlDocument checkpoint)
        {
            _file = file;
            _checkpoint = checkpoint;
        }

        /// <summary>Whether the last write succeeded.</summary>
        public bool SavingSuccess { get; private set; }

        /// <summary>Writes the snapshot on a worker, then calls <paramref name="completionCallback"/>.</summary>
        /// <remarks>The host passes no wait condition and no start callback, and the stand-in takes none.</remarks>
        public void SaveParallel(Func<bool> waitFor, Action started, Action completionCallback)
        {
            Task.Run(() =>
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_file));
                    _checkpoint.Save(_file);
                    SavingSuccess = true;
                    MySandboxGame.Log.WriteLine($"Saved {_file}.");
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    SavingSuccess = false;
                    MySandboxGame.Log.WriteLine($"Saving {_file} failed: {e.Message}");
                }
                completionCallback?.Invoke();
            });
        }
    }

    /// <summary>Someone the world knows: a player, or one of the game's own characters.</summary>
    public sealed class MyIdentity
    {
        internal MyIdentity(long identityId, string displayName)
        {
            IdentityId = identityId;
            DisplayName = displayName;
        }

        public long IdentityId { get; }
        public string DisplayName { get; internal set; }
        public DateTime LastLoginTime { get; internal set; }
        public DateTime LastLogoutTime { get; internal set; }
    }

    /// <summary>A player online.</summary>
    public sealed class MyPlayer : IMyPlayer
    {
        internal MyPlayer(ulong steamId, MyIdentity identity)
        {
            Id = new PlayerId(steamId, 0);
            Identity = identity;
        }

        public PlayerId Id { get; }
        public MyIdentity Identity { get; }
        public string DisplayName => Identity.DisplayName;

        public struct PlayerId
        {
            public PlayerId(ulong steamId, int serialId)
            {
                SteamId = steamId;
                SerialId = serialId;
            }

            public ulong SteamId { get; }
            public int SerialId { get; }
        }
    }
}

namespace Sandbox.Game.Multiplayer
{
    public static class Sync
    {
        /// <summary>The server's own Steam id; the stand-in server has none, and no client has 0.</summary>
        public static ulong MyId => 0;

        /// <summary>How fast the world runs against real time, measured every frame.</summary>
        public static float ServerSimulationRatio { get; internal set; }

        public static MyPlayerCollection Players => World.MySession.Static?.Players;
    }

    /// <summary>
    /// Everyone the world knows (identities), the Steam id each player's identity belongs to, and who is
    /// online. An identity no Steam id owns is one of the game's own characters.
    /// </summary>
    public sealed class MyPlayerCollection
    {
        private readonly Dictionary<long, World.MyIdentity> _identities = new Dictionary<long, World.MyIdentity>();
        private readonly Dictionary<ulong, long> _bySteamId = new Dictionary<ulong, long>();
        private readonly Dictionary<ulong, World.MyPlayer> _online = new Dictionary<ulong, World.MyPlayer>();

        public long TryGetIdentityId(ulong steamId, int serialId = 0)
        {
            long identityId;
            return serialId == 0 && _bySteamId.TryGetValue(steamId, out identityId) ? identityId : 0;
        }

        public World.MyIdentity TryGetIdentity(long identityId)
        {
            World.MyIdentity identity;
            return _identities.TryGetValue(identityId, out identity) ? identity : null;
        }

        public ulong TryGetSteamId(long identityId) =>
            _bySteamId.Where(pair => pair.Value == identityId).Select(pair => pair.Key).FirstOrDefault();

        public ICollection<World.MyPlayer> GetOnlinePlayers() => _online.Values.ToList();

        public ICollection<World.MyIdentity> GetAllIdentities() => _identities.Values.ToList();

        public bool IdentityIsNpc(long identityId) => _identities.ContainsKey(identityId) && TryGetSteamId(identityId) == 0;

        public string TryGetIdentityNameFromSteamId(ulong steamId) => TryGetIdentity(TryGetIdentityId(steamId))?.DisplayName;

        internal void Add(World.MyIdentity identity) => _identities[identity.IdentityId] = identity;

        internal void Bind(ulong steamId, long identityId) => _bySteamId[steamId] = identityId;

        /// <summary>A player comes online: their identity, made on their first visit, takes the name they have now.</summary>
        internal void Connect(ulong steamId, string name)
        {
            var identity = TryGetIdentity(TryGetIdentityId(steamId));
            if (identity == null)
            {
                identity = new World.MyIdentity(_identities.Count == 0 ? 144115188075855873 : _identities.Keys.Max() + 1, name);
                Add(identity);
                Bind(steamId, identity.IdentityId);
            }
            identity.DisplayName = name;
            identity.LastLoginTime = DateTime.UtcNow;
            _online[steamId] = new World.MyPlayer(steamId, identity);
        }

        internal void Disconnect(ulong steamId)
        {
            World.MyPlayer player;
            if (!_online.TryGetValue(steamId, out player)) return;
            player.Identity.LastLogoutTime = DateTime.UtcNow;
            _online.Remove(steamId);
        }
    }
}

namespace Sandbox.ModAPI
{
    public static class MyAPIGateway
    {
        public static IMySession Session => Game.World.MySession.Static;
    }
}

namespace VRage.Game.ModAPI
{
    /// <summary>What a player may do on the server, lowest first.</summary>
    public enum MyPromoteLevel
    {
        None,
        Scripter,
        Moderator,
        SpaceMaster,
        Admin,
        Owner,
    }

    public interface IMySession
    {
        IMyFactionCollection Factions { get; }
    }

    public interface IMyPlayer
    {
        string DisplayName { get; }
    }
}

namespace Sandbox
{
    /// <summary>Reading and writing the checkpoint's elements.</summary>
    internal static class Xml
    {
        public static string Text(XmlNode node, string path) => node.SelectSingleNode(path)?.InnerText;

        public static long? Long(XmlNode node, string path)
        {
            long value;
            return long.TryParse(Text(node, path), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : (long?)null;
        }

        public static int? Int(XmlNode node, string path) => (int?)Long(node, path);

        public static DateTime Time(XmlNode node, string path)
        {
            var text = Text(node, path);
            return string.IsNullOrEmpty(text) ? default(DateTime) : XmlConvert.ToDateTime(text, XmlDateTimeSerializationMode.RoundtripKind);
        }

        /// <summary>A vector, written as the game writes one: x, y and z attributes.</summary>
        public static Vector3D Vector(XmlNode node, string path)
        {
            var element = node.SelectSingleNode(path) as XmlElement;
            if (element == null) return default(Vector3D);
            Func<string, double> read = name => double.Parse(element.GetAttribute(name), CultureInfo.InvariantCulture);
            return new Vector3D(read("x"), read("y"), read("z"));
        }

        public static XmlNode Add(XmlNode parent, string name, object value = null)
        {
            var document = parent as XmlDocument ?? parent.OwnerDocument;
            var element = (XmlElement)parent.AppendChild(document.CreateElement(name));
            if (value is Vector3D)
            {
                var vector = (Vector3D)value;
                element.SetAttribute("x", vector.X.ToString("R", CultureInfo.InvariantCulture));
                element.SetAttribute("y", vector.Y.ToString("R", CultureInfo.InvariantCulture));
                element.SetAttribute("z", vector.Z.ToString("R", CultureInfo.InvariantCulture));
            }
            else if (value is DateTime)
                element.InnerText = XmlConvert.ToString((DateTime)value, XmlDateTimeSerializationMode.RoundtripKind);
            else if (value is bool)
                element.InnerText = (bool)value ? "true" : "false";
            else if (value != null)
                element.InnerText = Convert.ToString(value, CultureInfo.InvariantCulture);
            return element;
        }
    }
}
