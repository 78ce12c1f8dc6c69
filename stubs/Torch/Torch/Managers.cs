// Stand-in for Torch's Torch.dll (Torch cannot be had here): its managers. Torch's own: plugins (loaded from
// Plugins by their manifest) and sessions; a session's: players, chat and the `!` commands. They read and
// change the Space Engineers stand-in's game, on its thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using NLog;
using Sandbox.Engine.Multiplayer;
using Sandbox.Game.World;
using Torch.API;
using Torch.API.Managers;
using Torch.API.Plugins;
using Torch.API.Session;
using Torch.Managers;
using Torch.Managers.PatchManager;
using VRage.Game;
using VRage.Game.ModAPI;
using VRage.GameServices;
using VRageMath;

namespace Torch.Managers
{
    /// <summary>The base of Torch's managers.</summary>
    public abstract class Manager : IManager
    {
        protected Manager(ITorchBase torch)
        {
            Torch = torch;
        }

        protected ITorchBase Torch { get; }

        public virtual void Attach()
        {
        }

        public virtual void Detach()
        {
        }
    }

    /// <summary>Managers in the order they were added; what is not here is asked of the parent.</summary>
    public sealed class DependencyManager : IDependencyManager
    {
        private readonly IDependencyProvider _parent;
        private readonly List<IManager> _managers = new List<IManager>();

        public DependencyManager(IDependencyProvider parent = null)
        {
            _parent = parent;
        }

        public bool AddManager(IManager manager)
        {
            if (_managers.Contains(manager)) return false;
            _managers.Add(manager);
            return true;
        }

        public IManager GetManager(Type type) =>
            _managers.FirstOrDefault(type.IsInstanceOfType) ?? _parent?.GetManager(type);

        public void Attach()
        {
            // Managers are attached strictly in the order they were added, and Detach below undoes
            // them in reverse. Torch's own DependencyManager first sorts its managers by the
            // dependencies they declare, which this stub does not.
            foreach (var manager in _managers) manager.Attach();
        }

        public void Detach()
        {
            foreach (var manager in Enumerable.Reverse(_managers)) manager.Detach();
        }
    }

    /// <summary>
    /// The plugins in Plugins: each unpacked folder with a manifest.xml, and each zip with one that Torch.cfg's
    /// &lt;Plugins&gt; list names. Their patch shims are applied, then each is made and given Init; every frame
    /// each gets Update.
    /// </summary>
    public sealed class PluginManager : Manager, IPluginManager
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly string _pluginsPath;
        private readonly ICollection<Guid> _registered;
        private readonly string _storagePath;
        private readonly Dictionary<Guid, ITorchPlugin> _plugins = new Dictionary<Guid, ITorchPlugin>();

        public PluginManager(ITorchBase torch, string pluginsPath, ICollection<Guid> registered, string storagePath)
            : base(torch)
        {
            _pluginsPath = pluginsPath;
            _registered = registered;
            _storagePath = storagePath;
        }

        public IReadOnlyDictionary<Guid, ITorchPlugin> Plugins => _plugins;

        public override void Attach()
        {
            var found = new List<KeyValuePair<PluginManifest, List<Assembly>>>();
            if (Directory.Exists(_pluginsPath))
            {
                foreach (var zip in Directory.GetFiles(_pluginsPath, "*.zip"))
                {
                    var loaded = FromZip(zip);
                    if (loaded.Key != null) found.Add(loaded);
                }
                foreach (var folder in Directory.GetDirectories(_pluginsPath))
                {
                    var manifest = Path.Combine(folder, "manifest.xml");
                    if (!File.Exists(manifest)) continue;
                    using (var stream = File.OpenRead(manifest))
                        found.Add(new KeyValuePair<PluginManifest, List<Assembly>>(PluginManifest.Load(stream),
                            Directory.GetFiles(folder, "*.dll").Select(Assembly.LoadFrom).ToList()));
                }
            }

            var patches = Torch.Managers.GetManager<PatchManager.PatchManager>();
            // Every assembly's patch shims are collected and committed in one batch before any
            // plugin class is created. A plugin's Init therefore already runs against the patched
            // game.
            foreach (var assembly in found.SelectMany(plugin => plugin.Value)) patches.AddPatchShims(assembly);
            patches.Commit();

            // Plugins start in the order they were found, zips before folders. A plugin that
            // throws from Init is logged and left out of Plugins.
            foreach (var plugin in found) Start(plugin.Key, plugin.Value);
        }

        private KeyValuePair<PluginManifest, List<Assembly>> FromZip(string zip)
        {
            using (var archive = new ZipArchive(File.OpenRead(zip)))
            {
                var entry = archive.Entries.FirstOrDefault(e => e.FullName == "manifest.xml");
                if (entry == null) return default(KeyValuePair<PluginManifest, List<Assembly>>);
                PluginManifest manifest;
                using (var stream = entry.Open()) manifest = PluginManifest.Load(stream);
                // A zip's manifest must be named in Torch.cfg's Plugins list to load. An unpacked
                // folder with a manifest.xml is loaded without that check (see the Attach loop
                // above).
                if (!_registered.Contains(manifest.Guid))
                {
                    Log.Info($"{manifest.Name} is not enabled in Torch.cfg; not loading it.");
                    return default(KeyValuePair<PluginManifest, List<Assembly>>);
                }

                var assemblies = new List<Assembly>();
                foreach (var dll in archive.Entries.Where(e => e.FullName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)))
                    using (var stream = dll.Open())
                    using (var bytes = new MemoryStream())
                    {
                        stream.CopyTo(bytes);
                        assemblies.Add(Assembly.Load(bytes.ToArray()));
                    }
                return new KeyValuePair<PluginManifest, List<Assembly>>(manifest, assemblies);
            }
        }

        private void Start(PluginManifest manifest, List<Assembly> assemblies)
        {
            var type = assemblies.SelectMany(a => a.GetTypes())
                .FirstOrDefault(t => typeof(TorchPluginBase).IsAssignableFrom(t) && !t.IsAbstract);
            if (type == null)
            {
                Log.Warn($"{manifest.Name} has no plugin class.");
                return;
            }
            try
            {
                var plugin = (TorchPluginBase)Activator.CreateInstance(type);
                plugin.Id = manifest.Guid;
                plugin.Name = manifest.Name;
                plugin.Version = manifest.Version;
                plugin.StoragePath = _storagePath;
                plugin.Init(Torch);
                _plugins[manifest.Guid] = plugin;
                Log.Info($"Loaded plugin {manifest.Name} {manifest.Version}.");
            }
            catch (Exception e)
            {
                Log.Error(e, $"Plugin {manifest.Name} failed to start.");
            }
        }

        /// <summary>Called on the game thread every frame.</summary>
        public void UpdatePlugins()
        {
            foreach (var plugin in _plugins.Values)
            {
                try { plugin.Update(); }
                catch (Exception e) { Log.Error(e, $"Plugin {plugin.Name} failed to update."); }
            }
        }

        public override void Detach()
        {
            foreach (var plugin in _plugins.Values) plugin.Dispose();
            _plugins.Clear();
        }
    }

    /// <summary>Who is on the loaded world: joins, leaves, kicks and ranks.</summary>
    public sealed class MultiplayerManagerDedicated : Manager, IMultiplayerManagerServer
    {
        private readonly Dictionary<ulong, Player> _online = new Dictionary<ulong, Player>();
        private MyMultiplayerBase _multiplayer;

        public MultiplayerManagerDedicated(ITorchBase torch) : base(torch)
        {
        }

        /// <summary>The loaded session's, for the promotion patch.</summary>
        internal static MultiplayerManagerDedicated Current { get; private set; }

        public event Action<IPlayer> PlayerJoined;
        public event Action<IPlayer> PlayerLeft;
        public event Action<ulong, MyPromoteLevel> PlayerPromoted;

        public override void Attach()
        {
            _multiplayer = MyMultiplayer.Static;
            _multiplayer.ClientJoined += OnClientJoined;
            _multiplayer.ClientLeft += OnClientLeft;
            Current = this;
        }

        public override void Detach()
        {
            // Current is cleared only if it still points at this instance. If a newer session's
            // manager has already taken Current, it is left alone.
            if (Current == this) Current = null;
            _multiplayer.ClientJoined -= OnClientJoined;
            _multiplayer.ClientLeft -= OnClientLeft;
            _online.Clear();
        }

        private void OnClientJoined(ulong steamId, string name)
        {
            var player = new Player(steamId, name);
            _online[steamId] = player;
            PlayerJoined?.Invoke(player);
        }

        private void OnClientLeft(ulong steamId, MyChatMemberStateChangeEnum change)
        {
            Player player;
            // A leave for a Steam id that never joined, or that already left, is ignored, so
            // PlayerLeft fires at most once per join.
            if (!_online.TryGetValue(steamId, out player)) return;
            _online.Remove(steamId);
            PlayerLeft?.Invoke(player);
        }

        internal void OnPromoted(ulong steamId, MyPromoteLevel level) => PlayerPromoted?.Invoke(steamId, level);

        public void KickPlayer(ulong steamId) =>
            Torch.InvokeAsync(() => { MyMultiplayer.Static?.KickClient(steamId); return true; }, "KickPlayer");

        public MyPromoteLevel GetUserPromoteLevel(ulong steamId) =>
            MySession.Static?.GetUserPromoteLevel(steamId) ?? MyPromoteLevel.None;

        public IMyPlayer GetPlayerBySteamId(ulong steamId) =>
            MySession.Static?.Players.GetOnlinePlayers().FirstOrDefault(p => p.Id.SteamId == steamId);

        public string GetSteamUsername(ulong steamId) => MyMultiplayer.Static?.GetMemberName(steamId);

        private sealed class Player : IPlayer
        {
            public Player(ulong steamId, string name)
            {
                SteamId = steamId;
                Name = name;
            }

            public ulong SteamId { get; }
            public string Name { get; }
        }
    }

    /// <summary>Chat: each line a player sends passes <see cref="MessageProcessing"/> first; the server speaks as anyone.</summary>
    public sealed class ChatManagerServer : Manager, IChatManagerServer
    {
        public ChatManagerServer(ITorchBase torch) : base(torch)
        {
        }

        /// <summary>The loaded session's, for the chat patch.</summary>
        internal static ChatManagerServer Current { get; private set; }

        public event MessageProcessingDel MessageProcessing;

        public override void Attach() => Current = this;

        public override void Detach()
        {
            if (Current == this) Current = null;
        }

        /// <summary>Whether a handler consumed the line, which then goes no further.</summary>
        internal bool Process(TorchChatMessage message)
        {
            var consumed = false;
            MessageProcessing?.Invoke(message, ref consumed);
            return consumed;
        }

        public void SendMessageAsOther(string author, string message, Color color = default(Color), ulong targetSteamId = 0,
            string font = "White") =>
            Torch.InvokeAsync(() =>
            {
                var chat = new ScriptedChatMsg
                {
                    Author = author,
                    Text = message,
                    Font = font,
                    Color = color,
                    Target = targetSteamId == 0 ? 0 : MySession.Static.Players.TryGetIdentityId(targetSteamId)
                };
                MyMultiplayerBase.SendScriptedChatMessage(ref chat);
                return true;
            }, "SendMessageAsOther");
    }

    /// <summary>
    /// Torch's own patches into the game: a player's chat line is offered to the chat manager before the server
    /// relays it, and a rank given is announced by the multiplayer manager.
    /// </summary>
    [PatchShim]
    internal static class GamePatches
    {
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic;

        internal static void Patch(PatchContext context)
        {
            context.GetPattern(typeof(MyMultiplayerBase).GetMethod("OnChatMessageReceived_Server", Any | BindingFlags.Instance))
                .Prefixes.Add(typeof(GamePatches).GetMethod(nameof(ChatReceived), Any | BindingFlags.Static));
            context.GetPattern(typeof(MySession).GetMethod(nameof(MySession.SetUserPromoteLevel)))
                .Suffixes.Add(typeof(GamePatches).GetMethod(nameof(Promoted), Any | BindingFlags.Static));
        }

        private static bool ChatReceived(MyMultiplayerBase __instance, VRage.Network.ChatMsg message)
        {
            var chat = ChatManagerServer.Current;
            // The prefix returns false, which skips the game's own handling of the line, only when
            // a chat manager is attached and one of its handlers consumed the line. With no
            // session loaded, every line goes through.
            return chat == null || !chat.Process(new TorchChatMessage(__instance.GetMemberName(message.Author),
                message.Author, message.Text, (Sandbox.Game.Gui.ChatChannel)message.Channel, message.TargetId));
        }

        private static void Promoted(ulong steamId, MyPromoteLevel level) =>
            MultiplayerManagerDedicated.Current?.OnPromoted(steamId, level);
    }
}

namespace Torch.Session
{
    /// <summary>
    /// Torch's view of the world's life: the server says when loading begins and when the world is gone; the
    /// game says when it has loaded and when it starts to unload. A session's managers are attached while its
    /// world is loaded.
    /// </summary>
    public sealed class TorchSessionManager : Manager, ITorchSessionManager
    {
        private TorchSession _session;

        public TorchSessionManager(ITorchBase torch) : base(torch)
        {
        }

        public ITorchSession CurrentSession => _session;

        public event TorchSessionStateChangedDel SessionStateChanged;

        public override void Attach()
        {
            MySession.AfterLoading += OnLoaded;
            MySession.OnUnloading += OnUnloading;
        }

        public override void Detach()
        {
            MySession.AfterLoading -= OnLoaded;
            MySession.OnUnloading -= OnUnloading;
        }

        /// <summary>Called by the server as the game starts loading a world.</summary>
        public void Loading()
        {
            _session = new TorchSession(Torch);
            SessionStateChanged?.Invoke(_session, TorchSessionState.Loading);
        }

        private void OnLoaded()
        {
            _session.Managers.Attach();
            SessionStateChanged?.Invoke(_session, TorchSessionState.Loaded);
        }

        private void OnUnloading()
        {
            SessionStateChanged?.Invoke(_session, TorchSessionState.Unloading);
            _session.Managers.Detach();
        }

        /// <summary>Called by the server once the world is gone, or failed to load.</summary>
        public void Unloaded()
        {
            var session = _session;
            _session = null;
            if (session != null) SessionStateChanged?.Invoke(session, TorchSessionState.Unloaded);
        }
    }

    public sealed class TorchSession : ITorchSession
    {
        public TorchSession(ITorchBase torch)
        {
            Managers = new DependencyManager(torch.Managers);
            // Every session gets exactly these three managers here. Torch's own session manager
            // also builds session managers from factories that plugins register with AddFactory,
            // and this stub has no such hook.
            Managers.AddManager(new MultiplayerManagerDedicated(torch));
            Managers.AddManager(new ChatManagerServer(torch));
            Managers.AddManager(new Commands.CommandManager(torch));
        }

        public IDependencyManager Managers { get; }
    }
}

namespace Torch.Commands
{
    /// <summary>Torch's `!` commands, as the server's console (and through it the Ignite node) runs them.</summary>
    public sealed class CommandManager : Manager
    {
        private readonly Dictionary<string, Func<string>> _commands;

        public CommandManager(ITorchBase torch) : base(torch)
        {
            // Only these three built-in commands exist here, compared case-insensitively. Torch's
            // own CommandManager also gathers the commands that plugins declare in their command
            // modules, so no plugin command is reachable through this stub.
            _commands = new Dictionary<string, Func<string>>(StringComparer.OrdinalIgnoreCase)
            {
                ["help"] = Help,
                ["plugins"] = Plugins,
                ["ver"] = Versions
            };
        }

        public char Prefix { get; set; } = '!';

        /// <summary>What the command answers, or null when <paramref name="message"/> is not one of Torch's commands.</summary>
        public List<TorchChatMessage> HandleCommandFromServer(string message)
        {
            if (string.IsNullOrEmpty(message) || message[0] != Prefix) return null;
            // Only the first word after the prefix picks the command. For example, "!help extra"
            // runs help, and everything after the name is dropped.
            var name = message.Substring(1).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            Func<string> command;
            if (name == null || !_commands.TryGetValue(name, out command)) return null;
            // The answer has no Steam id and always comes from "Server".
            return new List<TorchChatMessage> { new TorchChatMessage("Server", null, command()) };
        }

        private string Help() => "Commands: " + string.Join(", ", _commands.Keys.Select(name => Prefix + name));

        private string Plugins() => "Loaded plugins: " + string.Join(", ",
            Torch.Managers.GetManager<IPluginManager>().Plugins.Values.Select(p => $"{p.Name} ({p.Version})"));

        private string Versions() => $"Torch version: {Torch.TorchVersion}, SE version: {MyFinalBuildConstants.APP_VERSION_STRING}";
    }
}
