// Stand-in for Space Engineers 1's multiplayer: who is connected, joining, kicks, bans and chat. The stand-in's
// clients are lines in clients.txt in the instance folder, read as the game runs:
//   join <steam id> <name>     a player connects (banned players and a full server turn them away)
//   leave <steam id>           they disconnect
//   chat <steam id> <text>     they say something in global chat
// What the server sends its players (chat relayed and whispered, kicks, bans) is written to the game's log. Bans
// are kept in the dedicated config, as the game keeps them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Sandbox.Game.Gui;
using Sandbox.Game.World;
using VRage.FileSystem;
using VRage.GameServices;
using VRage.Network;

namespace Sandbox.Engine.Multiplayer
{
    public static class MyMultiplayer
    {
        /// <summary>The session's multiplayer, while a world is loaded.</summary>
        public static MyMultiplayerBase Static { get; internal set; }
    }

    /// <summary>The players connected to the loaded world, and what they say.</summary>
    public abstract class MyMultiplayerBase
    {
        protected readonly MySession Session;
        private readonly Dictionary<ulong, string> _members = new Dictionary<ulong, string>();

        protected MyMultiplayerBase(MySession session)
        {
            Session = session;
        }

        public event Action<ulong, string> ClientJoined;
        public event Action<ulong, MyChatMemberStateChangeEnum> ClientLeft;

        public IEnumerable<ulong> Members => _members.Keys.ToList();

        public IEnumerable<ulong> BannedClients => MySandboxGame.ConfigDedicated.Banned.ToList();

        protected int MemberCount => _members.Count;

        public string GetMemberName(ulong steamId)
        {
            string name;
            return _members.TryGetValue(steamId, out name) ? name : null;
        }

        public void KickClient(ulong steamId, bool kicked = true, bool add = true)
        {
            if (!_members.ContainsKey(steamId)) return;
            Log($"Kicked {GetMemberName(steamId)} ({steamId}).");
            Disconnect(steamId, MyChatMemberStateChangeEnum.Kicked);
        }

        /// <summary>Puts a player on, or off, the dedicated config's ban list and writes the config.</summary>
        public void BanClient(ulong steamId, bool banned)
        {
            var config = MySandboxGame.ConfigDedicated;
            if (!banned)
            {
                if (config.Banned.Remove(steamId)) Log($"Unbanned {steamId}.");
                config.Save();
                return;
            }
            if (!config.Banned.Contains(steamId)) config.Banned.Add(steamId);
            config.Save();
            Log($"Banned {steamId}.");
            if (_members.ContainsKey(steamId)) Disconnect(steamId, MyChatMemberStateChangeEnum.Banned);
        }

        /// <summary>A line from the server: to one player when it has a target identity, else to everyone.</summary>
        public static void SendScriptedChatMessage(ref ScriptedChatMsg message)
        {
            var to = message.Target == 0 ? "everyone" : MySession.Static?.Players.TryGetIdentity(message.Target)?.DisplayName;
            Log($"Chat {message.Author} to {to ?? "nobody"}: {message.Text}");
        }

        /// <summary>A client's chat line reaches the server, which relays it to the others.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnChatMessageReceived_Server(ChatMsg message)
        {
            Log($"Chat {GetMemberName(message.Author)}: {message.Text}");
        }

        protected void Chat(ulong steamId, string text)
        {
            if (!_members.ContainsKey(steamId)) return;
            OnChatMessageReceived_Server(new ChatMsg
            {
                Author = steamId,
                Text = text,
                Channel = (byte)ChatChannel.Global
            });
        }

        protected void Connected(ulong steamId, string name)
        {
            _members[steamId] = name;
            Session.Players.Connect(steamId, name);
            Log($"{name} ({steamId}) joined.");
            ClientJoined?.Invoke(steamId, name);
        }

        protected void Disconnect(ulong steamId, MyChatMemberStateChangeEnum change)
        {
            if (!_members.Remove(steamId)) return;
            Session.Players.Disconnect(steamId);
            ClientLeft?.Invoke(steamId, change);
        }

        protected static void Log(string message) => MySandboxGame.Log.WriteLine(message);
    }

    /// <summary>The dedicated server's multiplayer: clients come and go by the lines of clients.txt.</summary>
    public class MyDedicatedServerBase : MyMultiplayerBase
    {
        public const string ClientsFile = "clients.txt";

        private readonly Dictionary<ulong, string> _joining = new Dictionary<ulong, string>();
        private readonly string _clients;
        private long _read;
        private int _frames;

        /// <summary>Opens the world to clients: what they do from now on is read.</summary>
        internal MyDedicatedServerBase(MySession session) : base(session)
        {
            _clients = Path.Combine(MyFileSystem.UserDataPath, ClientsFile);
            _read = File.Exists(_clients) ? new FileInfo(_clients).Length : 0;
        }

        /// <summary>Takes the lines added to clients.txt since it last looked, ten times a second.</summary>
        internal void ReceiveClients()
        {
            if (++_frames % 6 != 0 || !File.Exists(_clients)) return;
            byte[] bytes;
            using (var stream = new FileStream(_clients, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                if (stream.Length <= _read) return;
                stream.Position = _read;
                bytes = new byte[stream.Length - _read];
                bytes = bytes.Take(stream.Read(bytes, 0, bytes.Length)).ToArray();
            }

            // Only whole lines: one still being written is taken next time.
            var end = Array.LastIndexOf(bytes, (byte)'\n');
            if (end < 0) return;
            _read += end + 1;
            foreach (var line in Encoding.UTF8.GetString(bytes, 0, end).Split('\n')) Receive(line.Trim());
        }

        private void Receive(string line)
        {
            var words = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            ulong steamId;
            if (words.Length < 2 || !ulong.TryParse(words[1], out steamId) || steamId == 0)
            {
                if (line.Length > 0) Log($"{ClientsFile}: not a client line: {line}");
                return;
            }

            var rest = words.Length > 2 ? words[2] : "";
            switch (words[0])
            {
                case "join":
                    ConnectionRequested(steamId, rest.Length > 0 ? rest : steamId.ToString());
                    break;
                case "leave":
                    Disconnect(steamId, MyChatMemberStateChangeEnum.Left);
                    break;
                case "chat":
                    Chat(steamId, rest);
                    break;
                default:
                    Log($"{ClientsFile}: not a client line: {line}");
                    break;
            }
        }

        /// <summary>Steam has let a player in; the server accepts them unless they are banned or it is full.</summary>
        private void ConnectionRequested(ulong steamId, string name)
        {
            if (GetMemberName(steamId) != null) return;
            _joining[steamId] = name;
            if (MySandboxGame.ConfigDedicated.Banned.Contains(steamId)) UserRejected(steamId, JoinResult.BannedByAdmins);
            else if (MemberCount >= Session.MaxPlayers) UserRejected(steamId, JoinResult.ServerFull);
            else UserAccepted(steamId);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UserAccepted(ulong steamId)
        {
            string name;
            if (!_joining.TryGetValue(steamId, out name)) return;
            _joining.Remove(steamId);
            Connected(steamId, name);
        }

        private void UserRejected(ulong steamId, JoinResult reason)
        {
            string name;
            _joining.TryGetValue(steamId, out name);
            _joining.Remove(steamId);
            Log($"Turned {name} ({steamId}) away: {reason}.");
        }

        /// <summary>Disconnects everyone, as the world closes.</summary>
        internal void DisconnectAll()
        {
            foreach (var steamId in Members) Disconnect(steamId, MyChatMemberStateChangeEnum.Disconnected);
        }
    }

    /// <summary>A chat line from the server itself.</summary>
    public struct ScriptedChatMsg
    {
        public string Author;
        public string Text;
        public string Font;
        public VRageMath.Color Color;

        /// <summary>The identity it is for, or 0 for everyone.</summary>
        public long Target;
    }
}

namespace VRage.Network
{
    /// <summary>A chat line from a client.</summary>
    public struct ChatMsg
    {
        public ulong Author;
        public string Text;
        public byte Channel;
        public long TargetId;
    }

    /// <summary>Why a player was or was not let in.</summary>
    public enum JoinResult
    {
        OK,
        NotInGroup,
        ServerFull,
        BannedByAdmins,
    }
}

namespace Sandbox.Game.Gui
{
    public enum ChatChannel : byte
    {
        Global,
        Faction,
        Private,
        GlobalScripted,
    }
}
