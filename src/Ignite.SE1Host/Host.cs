using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using global::SpaceEngineers.Game;
using Ignite.SE1;
using Ignite.SE1Host.Bridge;
using Ignite.SE1Host.Commands;
using Ignite.SE1Host.Patching;
using Ignite.SE1Host.Plugins;
using Sandbox;
using Sandbox.Engine.Multiplayer;
using Sandbox.Engine.Networking;
using Sandbox.Engine.Platform;
using Sandbox.Game;
using Sandbox.Game.World;
using VRage.FileSystem;
using VRage.GameServices;
using VRage.ModAPI;
using VRage.Platform.Windows;
using VRage.Plugins;
using VRage.Steam;

namespace Ignite.SE1Host
{
    /// <summary>
    /// One dedicated server process. Runs the game on its own thread, because plugin commands originate
    /// on the node thread and must not wait on game frames - and because the game is not built to be
    /// driven from a thread it did not choose. Everything outside the game (console, node bridge) runs
    /// on plain background threads and only ever touches game state through <see cref="InvokeAsync"/>.
    /// </summary>
    internal sealed class Host : IServer
    {
        /// <summary>
        /// Stack for the game thread. Space Engineers' own tooling runs it on a 16 MB stack: some game work
        /// recurses over block graphs and entity lists, and the ~1 MB .NET default turns a large save into
        /// a stack overflow.
        /// </summary>
        private const int GameThreadStack = 16 * 1024 * 1024;

        private readonly HostOptions _options;
        private readonly HostLog _log;
        private readonly CommandRegistry _commands;
        private readonly PluginLoader _plugins;
        private readonly HostPatches _patches;
        private readonly NodeLink _node;

        /// <summary>
        /// Set by the constructor, so it refers to the last Host created.
        /// </summary>
        internal static Host Current { get; private set; }

        internal HostLog HostLog => _log;
        internal CommandRegistry CommandRegistry => _commands;
        internal PluginLoader PluginLoader => _plugins;
        internal HostPatches Patches => _patches;
        internal NodeLink Node => _node;
        internal TimeSpan Uptime => _uptime.Elapsed;
        /// <summary>
        /// Uptime counts from construction, not from the world loading.
        /// </summary>
        private readonly Stopwatch _uptime = Stopwatch.StartNew();

        /// <summary>Wall time the last simulation frame took.</summary>
        internal double LastTickMs { get; set; }

        internal Watchdog Watchdog => _watchdog;
        private readonly Watchdog _watchdog;

        public Host(HostOptions options)
        {
            _options = options;
            _log = new HostLog(options.LogsPath);
            _commands = new CommandRegistry(_log);
            _plugins = new PluginLoader(options, _log);
            _patches = new HostPatches(_log);
            _node = new NodeLink(this, options.NodeInstanceId, _log);
            _watchdog = new Watchdog(this, _log, options.WatchdogSeconds);
            Current = this;
        }

        private readonly ManualResetEventSlim _exited = new ManualResetEventSlim(false);
        /// <summary>
        /// Volatile because the node, the console and the thread pool read it while the game thread
        /// writes it.
        /// </summary>
        private volatile ServerState _state = ServerState.Starting;
        private Thread _gameThread;
        private int _exitCode;
        private volatile bool _stopRequested;
        private volatile bool _relaunchOnExit;

        /// <summary>Steam app id the game connects to Steam with: dedicated Space Engineers.</summary>
        private const uint AppId = 244850;

        private const string AppName = "SpaceEngineersDedicated";

        private SpaceEngineersGame _game;
        private GameTick _tick;
        private MyMultiplayerBase _multiplayer;
        /// <summary>
        /// Always replaced with a whole new list and never changed in place, so readers on other
        /// threads see one complete list.
        /// </summary>
        private volatile IReadOnlyList<Player> _players = Array.Empty<Player>();

        /// <summary>Runs the server until it stops. Returns the process exit code.</summary>
        public int Run()
        {
            _log.Info($"Ignite SE1 host {typeof(Host).Assembly.GetName().Version} starting in {_options.Root}");
            _log.Info($"Game: {_options.GameBinaries}");
            _log.Info($"Instance: {_options.InstancePath}");
            // Hooked before anything else runs, so a crash during startup is still logged and
            // reported to the node.
            AppDomain.CurrentDomain.UnhandledException += (_, e) => OnUnhandled(e.ExceptionObject as Exception);
            // The node link opens first, so the node hears startup logs and every state change.
            _node.Start();

            Directory.CreateDirectory(_options.InstancePath);
            if (!_options.NoPlugins) _plugins.Discover();
            // Core patches go in before plugin patches. A plugin whose patches fail is disabled
            // before any of its hooks run.
            _patches.ApplyCore();
            // Copied with ToList because Disable may change Loaded during the loop.
            foreach (LoadedPlugin plugin in _plugins.Loaded.ToList())
            {
                if (!_patches.ApplyPlugin(plugin)) _plugins.Disable(plugin, "its patches failed");
            }
            BuiltInCommands.Register(this, _commands);

            _gameThread = new Thread(GameMain, GameThreadStack)
                { Name = "Game", IsBackground = false };
            _gameThread.Start();

            if (_options.ReadConsole) StartConsole();

            _gameThread.Join();
            // Set only after the game thread ends. The console loop sees it when its next line
            // arrives.
            _exited.Set();
            Shutdown();
            return _exitCode;
        }

        private void GameMain()
        {
            try
            {
                // Exit codes: 4 when the game could not boot, 1 when the game thread threw, 3 when
                // the game stopped unasked, and 0 when asked to stop.
                if (!BootGame())
                {
                    _exitCode = 4;
                    return;
                }
                if (_stopRequested) return; // quit arrived before anything ran

                InitPlugins();
                SetState(ServerState.WaitingForWorld);

                RunGame();
            }
            catch (Exception ex)
            {
                _log.Error("The game thread failed.", ex);
                _exitCode = 1;
            }
            finally
            {
                // Runs even when the boot failed. SetState ignores a repeated state, so only real
                // changes are logged and sent.
                SetState(ServerState.Stopping);
                TeardownGame();
                SetState(ServerState.Stopped);
            }

            if (!_stopRequested && _exitCode == 0)
            {
                // The game stopped on its own. Treat that as a crash so the panel restarts us.
                _log.Warn("The game stopped without being asked to.");
                _exitCode = 3;
            }
        }

        private void InitPlugins()
        {
            foreach (LoadedPlugin plugin in _plugins.Loaded.ToList())
            {
                // Attach runs outside Guard, so a throw there ends the game thread through the
                // catch in GameMain.
                plugin.Plugin.Attach(this);
                Guard(plugin, "Init", p => p.Init(this));
            }
            _log.Info(_plugins.Loaded.Count == 0
                ? "No plugins loaded."
                : $"Plugins: {string.Join(", ", _plugins.Loaded.Select(p => $"{p.Plugin.Name} {p.Plugin.Version}"))}");
        }

        /// <summary>
        /// Run a plugin hook, or disable the plugin if the hook throws. A throwing hook cannot leave the
        /// plugin half-applied, because from here on the plugin does not exist.
        /// </summary>
        internal void Guard(LoadedPlugin plugin, string hook, Action<IgnitePlugin> call)
        {
            // A disabled plugin gets no further hooks, including Dispose.
            if (!plugin.Enabled) return;
            try
            {
                call(plugin.Plugin);
            }
            catch (Exception ex)
            {
                _log.Error($"Plugin {plugin.Plugin.Name} failed in {hook}, so it is disabled.", ex);
                _plugins.Disable(plugin, $"{hook} threw");
                // Its commands are removed as well, so nothing of a disabled plugin stays
                // reachable.
                _commands.UnregisterAll(plugin.Plugin);
            }
        }

        internal void ForEachPlugin(string hook, Action<IgnitePlugin> call)
        {
            foreach (LoadedPlugin plugin in _plugins.Loaded) Guard(plugin, hook, call);
        }

        internal void SetState(ServerState next)
        {
            // A repeated state is dropped, which avoids a duplicate log line and status message.
            if (_state == next) return;
            _state = next;
            _log.Info($"Server is {next.ToString().ToLowerInvariant()}.");
            _node.SendStatus();
        }

        /// <summary>
        /// Ask the game to stop. If a world is loaded it is saved first, because anything else loses
        /// hours of play on every crash-restart.
        /// </summary>
        internal void RequestStop(bool save, string why)
        {
            // The first request wins. Later reasons and save flags are ignored.
            if (_stopRequested) return;
            _stopRequested = true;
            _log.Info($"Stopping: {why}");

            // Before a world exists only the flag is set. GameMain, RunGame and OnWorldLoaded each
            // check it and stop at the next chance.
            if (_state == ServerState.Starting || _state == ServerState.WaitingForWorld)
            {
                _log.Info("The world is not loaded yet; stopping as soon as the game can.");
                return;
            }

            // Saving and exiting happen on the thread pool, so the caller, which may be the game
            // thread or the node's reader, is not held up. The save needs the game thread to run.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // The wait is capped at five minutes. After that the game exits without the
                    // save having finished.
                    if (save && _state == ServerState.Running && !SaveAsync().Wait(TimeSpan.FromMinutes(5)))
                        _log.Warn("The save before stopping did not finish in five minutes; stopping anyway.");
                }
                catch (Exception ex)
                {
                    _log.Error("The save before stopping failed; stopping anyway.", ex);
                }
                ExitGame();
            });
        }

        /// <summary>
        /// Ask the panel to bring the server back, or exit non-zero so the panel's crash restart does it.
        /// A game process that someone typed <c>restart</c> into has no path back otherwise.
        /// </summary>
        public void RequestRestart(string reason)
        {
            // A connected node does the restart itself. Only without one does this process
            // relaunch itself on exit.
            if (_node.RequestRestart(reason)) return;

            _relaunchOnExit = true;
            RequestStop(save: true, $"restarting ({reason})");
        }

        private void Shutdown()
        {
            // Plugins are disposed while the node link is still open, so anything they send on the
            // way out can still reach the node.
            ForEachPlugin("Dispose", p => p.Dispose());
            _watchdog.Dispose();
            _node.Dispose();

            if (_relaunchOnExit)
            {
                // A panel-managed process never restarts itself, so this path applies to runs that were
                // started by hand. The argument reconstruction is crude on purpose: quoting handles the
                // paths a user actually passes, which is nearly all of them.
                string exe = Process.GetCurrentProcess().MainModule.FileName;
                // Only arguments containing a space are quoted. For example, C:\Games\My Server
                // becomes "C:\Games\My Server".
                string args = string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Select(Quote));
                _log.Info("Starting the server again.");
                // The new process starts while this one is still finishing, so both run for a
                // moment.
                Process.Start(new ProcessStartInfo(exe, args)
                    { UseShellExecute = false, WorkingDirectory = _options.Root });
            }
            _log.Info($"Exited with code {_exitCode}.");
        }

        private static string Quote(string arg) => arg.IndexOf(' ') < 0 ? arg : "\"" + arg + "\"";

        private void OnUnhandled(Exception ex)
        {
            _log.Error("Unhandled exception; the server is going down.", ex);
            // ex is null when the thrown object is not an Exception, and then "unknown error" is
            // sent.
            _node.SendLog("error", $"The server crashed: {ex?.GetBaseException().Message ?? "unknown error"}");
        }

        /// <summary>Reads admin commands from the console so the host is usable with no chat at all.</summary>
        private void StartConsole()
        {
            new Thread(() =>
            {
                string line;
                // ReadLine blocks, so _exited is checked only between lines. The thread is a
                // background thread and does not keep the process alive.
                while (!_exited.IsSet && (line = Console.ReadLine()) != null)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    // Console lines run with caller id 0 and Host privilege.
                    CommandResult result = _commands.Execute(line, 0, "Console", Privilege.Host);
                    if (!string.IsNullOrEmpty(result.Output)) Console.WriteLine(result.Output);
                }
            })
            { IsBackground = true, Name = "Console" }.Start();
        }

        // ---------------------------------------------------------------------
        // IServer
        // ---------------------------------------------------------------------

        public ServerState State => _state;
        public string InstancePath => _options.InstancePath;

        public string DataPathFor(IgnitePlugin plugin)
        {
            // Each plugin gets a folder under the instance's Ignite folder, created on first ask.
            // "My:Plugin" becomes "My_Plugin".
            string path = System.IO.Path.Combine(_options.InstancePath, "Ignite", Safe(plugin.Name));
            Directory.CreateDirectory(path);
            return path;
        }

        private static string Safe(string name)
        {
            foreach (char c in System.IO.Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name;
        }
        public IServerLog Log => _log;
        public ICommandRegistry Commands => _commands;
        public event Action<Player> PlayerJoined;
        public event Action<Player> PlayerLeft;
        public event Action<JoinRequest> JoinRequested;
        public event Action<ChatMessage> ChatReceived;

        internal void RaisePlayerJoined(Player player)
        {
            _log.Info($"{player} joined.");
            // The node is told before the plugin handlers run. RaiseEach catches handler
            // exceptions, so a throwing plugin cannot stop the node update.
            _node.PlayerJoined(player);
            RaiseEach(PlayerJoined, player, nameof(PlayerJoined));
        }

        internal void RaisePlayerLeft(Player player)
        {
            _log.Info($"{player} left.");
            _node.PlayerLeft(player);
            RaiseEach(PlayerLeft, player, nameof(PlayerLeft));
        }

        internal void RaiseJoinRequested(JoinRequest request) =>
            RaiseEach(JoinRequested, request, nameof(JoinRequested));

        internal void RaiseChat(ChatMessage message)
        {
            _node.Chat(message);
            RaiseEach(ChatReceived, message, nameof(ChatReceived));
        }

        /// <summary>
        /// Invoke each subscriber on its own, because a single .NET event invocation stops at the first
        /// handler that throws - so one broken plugin would keep everyone else from seeing the event.
        /// </summary>
        private void RaiseEach<T>(Action<T> handlers, T arg, string name)
        {
            if (handlers == null) return;
            foreach (Action<T> handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(arg);
                }
                catch (Exception ex)
                {
                    _log.Error(
                        $"A {name} handler in {handler.Method.DeclaringType?.Assembly.GetName().Name} threw.",
                        ex);
                }
            }
        }

        public IReadOnlyList<Player> Players => _players;

        /// <summary>Game version as the game formats it, e.g. "1.207.11". Recorded once it has booted.</summary>
        internal string GameVersion { get; private set; }

        // ---------------------------------------------------------------------
        // Booting the game
        // ---------------------------------------------------------------------

        /// <summary>
        /// Everything DedicatedServer64's Program.Main does before constructing the game, in the same
        /// order. Ported rather than reinvented: each of these steps exists because the game is wrong or
        /// incomplete without it.
        /// </summary>
        private bool BootGame()
        {
            Game.IsDedicated = true;
            MySandboxGame.IsConsoleVisible = true;
            MyVRageWindows.Init(AppName, MySandboxGame.Log, null, false, true);
            // Unless asserts were asked for, the listeners are removed so VRage.MyDebug asserts go
            // nowhere.
            if (!_options.Asserts) VRage.MyDebug.Listeners.Clear();

            // The one work-around Keen themselves ship: the game does not send the Steam app id itself,
            // so it must be in the environment before Steam is initialised.
            Environment.SetEnvironmentVariable("SteamAppId", AppId.ToString());

            SpaceEngineersGame.SetupBasicGameInfo();
            SpaceEngineersGame.SetupPerGameSettings();

            // Only a boxed int becomes a version. Anything else leaves APP_VERSION null, and the
            // version is logged as unknown.
            VRage.Game.MyFinalBuildConstants.APP_VERSION = MyPerGameSettings.BasicGameInfo.GameVersion is int version
                ? (VRage.Utils.MyVersion)version
                : null;
            GameVersion = VRage.Game.MyFinalBuildConstants.APP_VERSION_STRING?.ToString();
            _log.Info($"Space Engineers {GameVersion ?? "(unknown version)"}.");
            // A node that connected before this point received a hello with a null GameVersion.
            _node.Reannounce();   // now that the version is known, say with it

            VRage.Game.SessionComponents.MySessionComponentExtDebug.ForceDisable = true;
            MyPerGameSettings.SendLogToKeen = false;

            // Touching MyVRage.Platform.Scripting selects the platform implementation the game formats
            // build strings with; leaving it null yields garbage. It must happen before the game object
            // is created, because settings are formatted while it is constructed.
            _ = VRage.MyVRage.Platform.Scripting;

            MyFileSystem.ExePath = System.IO.Path.GetDirectoryName(typeof(SpaceEngineersGame).Assembly.Location);
            MyFileSystem.Reset();

            MyInitializer.InvokeBeforeRun(
                AppId, AppName, VRage.MyVRage.Platform.System.GetRootPath(),
                _options.InstancePath, true, -1, null, null);

            MySandboxGame.ConfigDedicated.Load(null);
            MyPlatformGameSettings.CONSOLE_COMPATIBLE = MySandboxGame.ConfigDedicated.ConsoleCompatibility;

            // Steam first: the saved mods and administrators cross-reference into it, and the game's own
            // dedicated Program constructs it here for the same reason.
            if (!StartServices()) return false;

            MyNetworkMonitor.Init();
            MySandboxGame.InitMultithreading();
            _tick = new GameTick(this);
            // The tick is added to the same list instance the game reads, which is taken from its
            // private field.
            VRagePlugins().Add(_tick);   // before the game object, which walks the plugin list

            // A server can reload itself after RestartMission; reloading keeps NextMission working.
            if (!MySandboxGame.IsReloading) MyFileSystem.InitUserSpecific(null, "Saves");
            MySandboxGame.IsReloading = true;

            // MyRenderProxy.ProcessCommands loops until the render command queue count reaches 0 and
            // ignores task errors, so with a null renderer it spins forever on its first call - which is
            // inside Initialize - and the game never leaves its constructor.
            VRageRender.MyRenderProxy.Initialize(new VRageRender.MyNullRender(false));
            VRage.Profiler.MyRenderProfiler.SetAutocommit(false);

            RegisterSerializers();
            SelectInstance();
            return true;
        }

        private bool StartServices()
        {
            _log.Info("Starting Steam services.");
            var services = VRage.MyServiceManager.Instance;
            var discovery = new VRage.GameServices.MyServerDiscoveryAggregator();
            services.AddService<VRage.GameServices.IMyServerDiscovery>(discovery);

            VRage.GameServices.IMyGameService gameService = MySteamGameService.Create(true, AppId);
            MyGameService.WorkshopService.AddAggregate(MySteamUgcService.Create(AppId, gameService));

            MyPlatformGameSettings.VERBOSE_NETWORK_LOGGING |= MySandboxGame.ConfigDedicated.VerboseNetworkLogging;
            MySteamGameService.InitNetworking(
                true, gameService,
                MyPerGameSettings.GameName, discovery, true, true);
            services.AddService(gameService);

            MyGameService.WorkshopService.AddAggregate(VRage.Mod.Io.MyModIoService.Create(
                gameService,
                "spaceengineers",
                "MODIO_APP_ID",
                "MODIO_APP_KEY",
                "MODIO_TEST_APP_ID",
                "MODIO_TEST_APP_KEY",
                MyPlatformGameSettings.UGC_TEST_ENVIRONMENT,
                true,
                MyPlatformGameSettings.MODIO_PLATFORM,
                MyPlatformGameSettings.MODIO_PORTAL));

            if (!MyGameService.HasGameServer)
            {
                _log.Error(
                    "Steam service is not running! Please reinstall dedicated server. " +
                    "(The Steam game server did not start; steamclient64.dll beside DedicatedServer64 is " +
                    "the usual cause.)");
                return false;
            }

            services.AddService<VRage.GameServices.IMyMicrophoneService>(new VRage.GameServices.MyNullMicrophone());
            return true;
        }

        private static void RegisterSerializers()
        {
            MyPlugins.RegisterGameAssemblyFile(MyPerGameSettings.GameModAssembly);
            if (MyPerGameSettings.GameModBaseObjBuildersAssembly != null)
                MyPlugins.RegisterBaseGameObjectBuildersAssemblyFile(MyPerGameSettings.GameModBaseObjBuildersAssembly);
            MyPlugins.RegisterGameObjectBuildersAssemblyFile(MyPerGameSettings.GameModObjBuildersAssembly);
            MyPlugins.RegisterSandboxAssemblyFile(MyPerGameSettings.SandboxAssembly);
            MyPlugins.RegisterSandboxGameAssemblyFile(MyPerGameSettings.SandboxGameAssembly);

            VRage.Game.ObjectBuilder.MyGlobalTypeMetadata.Static.Init(false);
            // Called by reflection so it works whether Preallocate is public or not. If it does
            // not exist, nothing is called.
            typeof(MySandboxGame).GetMethod("Preallocate",
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)?.Invoke(null, null);

            // Without this every session that touches MyObjectBuilder_CubePlacer dies in serialization.
            Type factory = Type.GetType("Sandbox.Game.Entities.MyEntityFactory, Sandbox.Game");
            var objectFactory = factory?
                .GetField("m_objectFactory", BindingFlags.Static | BindingFlags.NonPublic)
                ?.GetValue(null) as VRage.ObjectBuilders.MyObjectFactory<
                    VRage.Game.Entity.MyEntityTypeAttribute, VRage.Game.Entity.MyEntity>;
            // The descriptors are registered only while CubePlacer has no produced type, so an
            // earlier registration is not repeated.
            if (objectFactory != null &&
                objectFactory.TryGetProducedType(typeof(VRage.Game.MyObjectBuilder_CubePlacer)) == null)
            {
                MethodInfo register = factory.GetMethod("RegisterDescriptorsFromAssembly",
                    BindingFlags.Public | BindingFlags.Static, null,
                    new[] { typeof(System.Reflection.Assembly[]) }, null);
                register?.Invoke(null, new object[] { new[] { MyPlugins.GameAssembly, MyPlugins.SandboxAssembly } });
                register?.Invoke(null, new object[] { MyPlugins.UserAssemblies });
            }
        }

        /// <summary>
        /// Point the game at the instance and decide whether there is a world to load.
        ///
        /// The game names a world only with -world / -path on its command line. Inside an embedded host
        /// that flag can never reach Main, because the game object is constructed before it. So the
        /// world is chosen here, on the side that builds the configuration.
        /// </summary>
        private void SelectInstance()
        {
            // The file system is reset and set up again, this time with the content and instance
            // paths, replacing the setup made from ExePath during boot.
            MyFileSystem.Reset();
            MyFileSystem.Init(_options.ContentPath, _options.InstancePath, "Mods");
            MyFileSystem.InitUserSpecific(null, "Saves");

            var config = MySandboxGame.ConfigDedicated;
            // An explicit world path always wins. Otherwise the configured world is kept if its
            // folder exists, and if not the newest save is used.
            if (_options.WorldPath != null)
            {
                config.LoadWorld = _options.WorldPath;
            }
            else if (string.IsNullOrEmpty(config.LoadWorld) || !Directory.Exists(config.LoadWorld))
            {
                string newest = NewestSave();
                if (newest != null) config.LoadWorld = newest;
            }
            // Loading a named world must not be shadowed by the last-session auto-load.
            if (!string.IsNullOrEmpty(config.LoadWorld)) Game.IgnoreLastSession = true;

            _log.Info(string.IsNullOrEmpty(config.LoadWorld)
                ? "No world to load: the dedicated config names none and Saves is empty. " +
                  "The game will start a new one from the premade checkpoint, if it names one."
                : $"World: {config.LoadWorld}");
        }

        private string NewestSave()
        {
            string saves = System.IO.Path.Combine(_options.InstancePath, "Saves");
            if (!Directory.Exists(saves)) return null;
            // Only folders holding a Sandbox.sbc count, ordered by that file's write time. The
            // result is null when there are none.
            return new DirectoryInfo(saves).EnumerateDirectories()
                .Where(d => File.Exists(System.IO.Path.Combine(d.FullName, "Sandbox.sbc")))
                .OrderByDescending(d => File.GetLastWriteTimeUtc(
                    System.IO.Path.Combine(d.FullName, "Sandbox.sbc")))
                .Select(d => d.FullName)
                .FirstOrDefault();
        }

        private void RunGame()
        {
            // Subscribed before the game object exists, so the world load that Run triggers is not
            // missed.
            MySession.AfterLoading += OnWorldLoaded;
            MySession.OnUnloading += OnWorldUnloading;

            _log.Info("Creating the game.");
            _game = new SpaceEngineersGame(_options.GameArguments);

            // The constructor reports a failed init only through this flag, so it is checked
            // before running.
            if (MySandboxGame.FatalErrorDuringInit)
                throw new InvalidOperationException(
                    "The game failed to start; the Keen log in the instance folder says why.");
            // A stop requested while the game was being constructed ends the run here, before Run
            // starts.
            if (_stopRequested) return;

            _watchdog.Start();
            // Never returns until the game exits.
            _game.Run(false, null);
        }

        private void TeardownGame()
        {
            // Unsubscribed first, so teardown cannot raise world events into the host.
            MySession.AfterLoading -= OnWorldLoaded;
            MySession.OnUnloading -= OnWorldUnloading;
            try
            {
                _game?.Dispose();
                _game = null;

                MyGameService.ShutDown();
                if (_tick != null) VRagePlugins().Remove(_tick);
                MyInitializer.InvokeAfterRun();
            }
            catch (Exception ex)
            {
                _log.Error("Tearing the game down failed.", ex);
            }
        }

        /// <summary>
        /// Ask the game to exit. Called from any thread.
        /// </summary>
        private void ExitGame()
        {
            // Static is null before construction and after teardown. Then there is nothing to
            // exit, and the _stopRequested checks in GameMain and RunGame end the run.
            if (MySandboxGame.Static == null) return;
            MySandboxGame.ExitThreadSafe();
        }

        private static List<VRage.Plugins.IPlugin> VRagePlugins() =>
            (List<VRage.Plugins.IPlugin>)typeof(MyPlugins)
                .GetField("m_plugins", BindingFlags.Static | BindingFlags.NonPublic)
                .GetValue(null);

        // ---------------------------------------------------------------------
        // Player bookkeeping
        // ---------------------------------------------------------------------

        private void OnWorldLoaded()
        {
            // Kept so that unloading unhooks the same object that was hooked, even if
            // MyMultiplayer.Static changes in between.
            _multiplayer = MyMultiplayer.Static;
            if (_multiplayer != null)
            {
                _multiplayer.ClientJoined += OnClientJoined;
                _multiplayer.ClientLeft += OnClientLeft;
            }
            _log.Info($"World '{MySession.Static?.Name}' loaded.");
            SetState(ServerState.Running);

            // The panel may have asked the node to stop while the world was still loading; by the time
            // it knew, the node had answered "not running", so the request has to land here.
            if (_stopRequested) { ExitGame(); return; }
            RefreshPlayers();
            ForEachPlugin("WorldLoaded", p => p.WorldLoaded());
        }

        private void OnWorldUnloading()
        {
            // Plugins reconfigure the game - the game forgets settings on every world transition - so
            // this is the one moment they can put the world right for the next one.
            ForEachPlugin("WorldUnloading", p => p.WorldUnloading());
            if (_multiplayer != null)
            {
                _multiplayer.ClientJoined -= OnClientJoined;
                _multiplayer.ClientLeft -= OnClientLeft;
                _multiplayer = null;
            }
            // Cleared on unload, so Players reads empty until the next world loads.
            _players = Array.Empty<Player>();
            SetState(ServerState.Stopping);
        }

        private void OnClientJoined(ulong steamId, string name)
        {
            if (steamId == Sandbox.Game.Multiplayer.Sync.MyId) return; // the host's own entry
            RefreshPlayers();
            RaisePlayerJoined(new Player(steamId, string.IsNullOrEmpty(name) ? NameOf(steamId) : name,
                PrivilegeOf(steamId)));
        }

        private void OnClientLeft(ulong steamId, MyChatMemberStateChangeEnum change)
        {
            if (steamId == Sandbox.Game.Multiplayer.Sync.MyId) return;
            // Looked up before the refresh, because the refresh drops the leaver and its privilege
            // would be lost. An unknown id gets its name and Everyone.
            Player previous = _players.FirstOrDefault(p => p.SteamId == steamId)
                ?? new Player(steamId, NameOf(steamId), Privilege.Everyone);
            // The leaver is filtered out explicitly, so the list is right whether or not Members
            // still holds the id.
            RefreshPlayers(leaving: steamId);
            RaisePlayerLeft(previous);
        }

        /// <summary>
        /// Rebuild the player list from the game. The list comes from <c>Members</c>, not from counting
        /// join/leave events, so the two can never disagree about who is here.
        /// </summary>
        private void RefreshPlayers(ulong leaving = 0)
        {
            MyMultiplayerBase multiplayer = _multiplayer;
            if (multiplayer == null)
            {
                _players = Array.Empty<Player>();
                return;
            }
            try
            {
                // If reading fails, the previous list is kept.
                _players = multiplayer.Members
                    .Where(id => id != Sandbox.Game.Multiplayer.Sync.MyId && id != leaving)
                    .Select(id => new Player(id, NameOf(id), PrivilegeOf(id)))
                    .ToList();
            }
            catch (Exception ex)
            {
                // The member list can be empty for a moment right after the world loads. The next
                // join or leave rebuilds it.
                _log.Debug($"Could not read the player list: {ex.Message}");
            }
        }

        private string NameOf(ulong steamId)
        {
            // Falls back to the current MyMultiplayer.Static and then to the id itself. An unknown
            // member shows as its decimal Steam id.
            return _multiplayer?.GetMemberName(steamId) ?? MyMultiplayer.Static?.GetMemberName(steamId) ?? steamId.ToString();
        }

        internal string WorldName => MySession.Static?.Name;
        internal int MaxPlayers => MySession.Static?.MaxPlayers ?? 0;

        /// <summary>
        /// Simulation speed as a ratio of real time, capped at 1.
        /// </summary>
        public float SimulationSpeed
        {
            get
            {
                // Anything above real time reads as 1. Any failure reading the ratio reads as 0.
                try { return Math.Min(Sandbox.Game.Multiplayer.Sync.ServerSimulationRatio, 1f); }
                catch { return 0; }
            }
        }

        // ---------------------------------------------------------------------
        // IServer
        // ---------------------------------------------------------------------

        public bool IsGameThread => Thread.CurrentThread == _gameThread;

        public Task InvokeAsync(Action action) => InvokeAsync(() => { action(); return true; });

        public Task<T> InvokeAsync<T>(Func<T> func)
        {
            // Continuations run asynchronously, so awaiting code does not run inside the game's
            // frame on the game thread.
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            // On the game thread the work runs inline. Queueing it there and then waiting for it
            // would wait on the thread that has to run it.
            if (IsGameThread)
            {
                try { done.SetResult(func()); }
                catch (Exception ex) { done.SetException(ex); }
                return done.Task;
            }
            MySandboxGame game = MySandboxGame.Static;
            if (game == null)
            {
                done.SetException(new InvalidOperationException("The game is not running."));
                return done.Task;
            }
            game.Invoke(() =>
            {
                try { done.SetResult(func()); }
                catch (Exception ex) { done.SetException(ex); }
            }, "Ignite", -1, 0);
            return done.Task;
        }

        public void SendChat(string author, string message, ulong toSteamId = 0)
        {
            // An empty message is dropped before anything is queued.
            if (string.IsNullOrEmpty(message)) return;
            // Fire and forget: a chat line has to appear now, not when a caller gets around to awaiting it.
            _ = InvokeAsync(() =>
            {
                if (MyMultiplayer.Static == null) return;
                var chat = new Sandbox.Engine.Multiplayer.ScriptedChatMsg
                {
                    Author = string.IsNullOrEmpty(author) ? "Server" : author,
                    Text = message,
                    Font = "White",
                    Color = VRageMath.Color.White,
                    Target = toSteamId == 0 ? 0 : Sandbox.Game.Multiplayer.Sync.Players.TryGetIdentityId(toSteamId, 0)
                };
                MyMultiplayerBase.SendScriptedChatMessage(ref chat);
            });
        }

        public void Kick(ulong steamId) =>
            _ = InvokeAsync(() => MyMultiplayer.Static?.KickClient(steamId, true, true));

        public void Ban(ulong steamId, bool banned = true) => _ = InvokeAsync(() =>
        {
            MyMultiplayer.Static?.BanClient(steamId, banned);
            _log.Info($"{(banned ? "Banned" : "Unbanned")} {steamId}.");
        });

        public Privilege PrivilegeOf(ulong steamId)
        {
            try
            {
                // With no session the level counts as None, which maps to Everyone. Any exception
                // also maps to Everyone.
                switch (MySession.Static?.GetUserPromoteLevel(steamId) ?? VRage.Game.ModAPI.MyPromoteLevel.None)
                {
                    case VRage.Game.ModAPI.MyPromoteLevel.Owner: return Privilege.Host;
                    case VRage.Game.ModAPI.MyPromoteLevel.Admin: return Privilege.Administrator;
                    case VRage.Game.ModAPI.MyPromoteLevel.SpaceMaster:
                    case VRage.Game.ModAPI.MyPromoteLevel.Moderator: return Privilege.Moderator;
                    default: return Privilege.Everyone;
                }
            }
            catch
            {
                return Privilege.Everyone;
            }
        }

        /// <summary>
        /// Save the world the way the server's own save command does it, and wait for the write.
        ///
        /// MySession.Save takes a snapshot on the calling thread and serialises on a worker. The thing
        /// people get wrong is returning before the completion callback runs, which reports success for
        /// a file that was never written.
        /// </summary>
        public Task<bool> SaveAsync()
        {
            // When the game is not ready or has no session, the result is false at once and
            // nothing is queued.
            if (!MySandboxGame.IsGameReady || MySession.Static == null) return Task.FromResult(false);

            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var timer = Stopwatch.StartNew();

            InvokeAsync(() =>
            {
                // The snapshot is taken on the game thread, where InvokeAsync runs this.
                if (!MySession.Static.Save(out MySessionSnapshot snapshot, null))
                {
                    _log.Warn("Save failed: the game could not take a snapshot of the world.");
                    done.TrySetResult(false);
                    return;
                }
                // The result is set only in the completion callback, after the write has ended.
                snapshot.SaveParallel(null, null, () =>
                {
                    _log.Info(snapshot.SavingSuccess
                        ? $"Saved in {timer.Elapsed.TotalSeconds:0.0} s."
                        : "Save failed writing to disk.");
                    done.TrySetResult(snapshot.SavingSuccess);
                });
            }).ContinueWith(t =>
            {
                // Covers a throw while taking the snapshot or starting the write. TrySetResult
                // lets whichever outcome comes first decide.
                if (t.IsFaulted)
                {
                    _log.Error("Save failed.", t.Exception?.GetBaseException());
                    done.TrySetResult(false);
                }
            });

            return done.Task;
        }
    }
}
