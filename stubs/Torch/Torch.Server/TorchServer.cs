// Stand-in for Torch's Torch.Server.exe (Torch cannot be had here): the server, which loads its plugins and
// runs the Space Engineers stand-in's game on a thread of its own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using NLog;
using Sandbox;
using Sandbox.Game;
using Sandbox.Game.World;
using SpaceEngineers.Game;
using Torch.API;
using Torch.API.Session;
using Torch.Managers;
using Torch.Session;
using VRage.FileSystem;
using VRage.Plugins;

namespace Torch.Server
{
    /// <summary>
    /// Torch serving a world. <see cref="Start"/> loads the world the dedicated config names (or the instance's
    /// first save) and runs it; <see cref="Stop"/> unloads it and leaves Torch up, which cannot load a world
    /// again; <see cref="Destroy"/> also disposes the managers and plugins, and lets the process end.
    /// </summary>
    public sealed class TorchServer : TorchBase, ITorchServer
    {
        private const uint AppId = 298740;

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly TorchConfig _config;
        private readonly string _root;
        private readonly TorchSessionManager _sessions;
        private readonly PluginManager _plugins;
        private readonly ManualResetEventSlim _destroyed = new ManualResetEventSlim();
        private volatile ServerState _state;
        private Thread _gameThread;

        public TorchServer(TorchConfig config, string root)
        {
            _config = config;
            _root = root;
            _sessions = new TorchSessionManager(this);
            _plugins = new PluginManager(this, Path.Combine(root, "Plugins"), config.Plugins, config.InstancePath);
            Managers.AddManager(new Torch.Managers.PatchManager.PatchManager(this));
            Managers.AddManager(_sessions);
            Managers.AddManager(_plugins);
        }

        public ServerState State => _state;

        /// <summary>Set by the crash handler, so the session is recorded as crashed.</summary>
        internal bool FatalException { get; set; }

        /// <summary>Applies Torch's patches and loads the plugins.</summary>
        public void Init()
        {
            Log.Info($"Torch {TorchVersion} ({_config.InstanceName}) in {_root}, instance {_config.InstancePath}.");
            // Before any plugin's handler, so the state is Running by the time they hear of the loaded world.
            _sessions.SessionStateChanged += (session, state) =>
            {
                if (state == TorchSessionState.Loaded) _state = ServerState.Running;
            };
            Managers.Attach();
        }

        public void Start()
        {
            _state = ServerState.Starting;
            _gameThread = new Thread(RunGame) { Name = "Game" };
            _gameThread.Start();
        }

        public override void Stop()
        {
            var game = _gameThread;
            if (game == null) return;
            Log.Info("Stopping the game.");
            MySandboxGame.ExitThreadSafe();
            game.Join();
            _gameThread = null;
            Log.Info("Game stopped.");
        }

        public override void Destroy()
        {
            Stop();
            Managers.Detach();
            _destroyed.Set();
        }

        public void WaitForDestroy() => _destroyed.Wait();

        private void RunGame()
        {
            var tick = new Tick(_plugins);
            Plugins().Add(tick);
            SpaceEngineersGame game = null;
            try
            {
                Boot();
                _sessions.Loading();
                game = new SpaceEngineersGame(new string[0]);
                game.Run();
                _state = ServerState.Stopped;
            }
            catch (Exception e)
            {
                Log.Error(e, "The game failed.");
                _state = ServerState.Error;
            }
            finally
            {
                game?.Dispose();
                Plugins().Remove(tick);
                MyInitializer.InvokeAfterRun();
                _sessions.Unloaded();
            }
        }

        /// <summary>
        /// What the dedicated server does before it makes its game, as far as the stand-in game needs, and what
        /// Torch does for its instance: a config that names no world gets the instance's first save (the game
        /// writes a missing config when it runs).
        /// </summary>
        private void Boot()
        {
            Sandbox.Engine.Platform.Game.IsDedicated = true;
            SpaceEngineersGame.SetupBasicGameInfo();
            SpaceEngineersGame.SetupPerGameSettings();
            VRage.Game.MyFinalBuildConstants.APP_VERSION = MyPerGameSettings.BasicGameInfo.GameVersion ?? 0;
            MyFileSystem.ExePath = Path.Combine(_root, "DedicatedServer64");
            MyFileSystem.Reset();
            MyInitializer.InvokeBeforeRun(AppId, "SpaceEngineersDedicated", _root, _config.InstancePath);
            MyFileSystem.InitUserSpecific(null, "Saves");
            var config = MySandboxGame.ConfigDedicated;
            config.Load();
            if (string.IsNullOrEmpty(config.LoadWorld) && Directory.Exists(MyFileSystem.SavesPath))
                config.LoadWorld = Directory.GetDirectories(MyFileSystem.SavesPath).OrderBy(world => world)
                    .FirstOrDefault(world => File.Exists(Path.Combine(world, MySession.CheckpointFile)));
        }

        private static List<IPlugin> Plugins() =>
            (List<IPlugin>)typeof(MyPlugins).GetField("m_plugins", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

        /// <summary>The game updates its plugins every frame; this one updates Torch's.</summary>
        private sealed class Tick : IPlugin
        {
            private readonly PluginManager _plugins;

            public Tick(PluginManager plugins)
            {
                _plugins = plugins;
            }

            public void Init(object gameInstance)
            {
            }

            public void Update() => _plugins.UpdatePlugins();

            public void Dispose()
            {
            }
        }
    }
}
