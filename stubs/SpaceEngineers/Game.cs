// Stand-in for Space Engineers 1 (Sandbox.Game.dll and the assemblies beside it): the game object, its loop
// and its configuration. Only what the SE1 host and the Torch bridge call is here; it plays no game.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;
using Sandbox.Engine.Multiplayer;
using Sandbox.Engine.Utils;
using Sandbox.Game;
using Sandbox.Game.Entities;
using Sandbox.Game.Multiplayer;
using Sandbox.Game.World;
using VRage.FileSystem;
using VRage.Plugins;
using VRage.Utils;

namespace SpaceEngineers.Game
{
    /// <summary>Stand-in for the Space Engineers game object.</summary>
    public sealed class SpaceEngineersGame : Sandbox.MySandboxGame
    {
        public SpaceEngineersGame(string[] args) : base(args)
        {
        }

        /// <summary>The stand-in's name and version: 1.205.026.</summary>
        public static void SetupBasicGameInfo()
        {
            MyPerGameSettings.BasicGameInfo.GameVersion = 1205026;
            MyPerGameSettings.GameName = "Space Engineers";
        }

        /// <summary>The game's assemblies, which in the stand-in are all the one.</summary>
        public static void SetupPerGameSettings()
        {
            MyPerGameSettings.GameModAssembly = "Sandbox.Game.dll";
            MyPerGameSettings.GameModObjBuildersAssembly = "Sandbox.Game.dll";
            MyPerGameSettings.SandboxAssembly = "Sandbox.Game.dll";
            MyPerGameSettings.SandboxGameAssembly = "Sandbox.Game.dll";
        }
    }
}

namespace Sandbox
{
    /// <summary>
    /// The game: <see cref="Run"/> loads the world the dedicated config names (a new one when it names
    /// none), writes the config when it is missing, and runs 60 frames a second until <see cref="ExitThreadSafe"/>.
    /// A frame runs what was invoked onto the game thread, takes what the clients did, moves the grids and
    /// updates the plugins.
    /// </summary>
    public class MySandboxGame
    {
        private const double FrameMs = 1000.0 / 60;

        public static MySandboxGame Static;
        public static MyConfigDedicated ConfigDedicated = new MyConfigDedicated();
        public static MyLog Log = new MyLog();
        public static bool FatalErrorDuringInit;
        public static bool IsConsoleVisible;
        public static bool IsReloading;

        /// <summary>Whether a world is loaded and running.</summary>
        public static bool IsGameReady { get; private set; }

        private static volatile bool s_exit;
        private readonly ConcurrentQueue<Action> _invoked = new ConcurrentQueue<Action>();

        protected MySandboxGame(string[] args)
        {
            Static = this;
            s_exit = false;
            foreach (var plugin in MyPlugins.Plugins) plugin.Init(this);
        }

        /// <summary>The stand-in runs all its work on the game thread; there is nothing to start.</summary>
        public static void InitMultithreading()
        {
        }

        /// <summary>Asks the loop to end after the frame it is in.</summary>
        public static void ExitThreadSafe()
        {
            s_exit = true;
        }

        /// <summary>Runs an action on the game thread at the start of the next frame.</summary>
        /// <remarks>The host asks for the next frame (-1) and no repeats (0), which is all the stand-in does.</remarks>
        public void Invoke(Action action, string invokerName, int atFrame = -1, int repeat = 0)
        {
            _invoked.Enqueue(action);
        }

        /// <summary>Loads the world and runs frames until asked to exit; then unloads it.</summary>
        public void Run(bool customRenderLoop = false, Action disposeSplashScreen = null)
        {
            MySession.Load(ConfigDedicated.LoadWorld);
            // As the dedicated server does on its first start, a missing config is written.
            if (!File.Exists(Path.Combine(MyFileSystem.UserDataPath, MyConfigDedicated.FileName))) ConfigDedicated.Save();
            IsGameReady = true;

            var clock = Stopwatch.StartNew();
            var frameMs = FrameMs;
            while (!s_exit)
            {
                var start = clock.Elapsed.TotalMilliseconds;
                Update(frameMs / 1000);
                var spent = clock.Elapsed.TotalMilliseconds - start;
                if (spent < FrameMs) Thread.Sleep((int)(FrameMs - spent));
                frameMs = clock.Elapsed.TotalMilliseconds - start;
                Sync.ServerSimulationRatio = (float)Math.Min(1.0, FrameMs / frameMs);
            }

            IsGameReady = false;
            MySession.Unload();
        }

        private void Update(double seconds)
        {
            Action action;
            while (_invoked.TryDequeue(out action)) action();
            (MyMultiplayer.Static as MyDedicatedServerBase)?.ReceiveClients();
            MyEntities.Simulate(seconds);
            foreach (var plugin in MyPlugins.Plugins.ToList()) plugin.Update();
        }

        public void Dispose()
        {
            if (Static == this) Static = null;
        }
    }

    /// <summary>The game's start and end around its run.</summary>
    public static class MyInitializer
    {
        /// <summary>Settles where the game's content and the instance's files are.</summary>
        public static void InvokeBeforeRun(uint appId, string appName, string rootPath, string userDataPath,
            bool addDateToLog = false, int maxLogAgeInDays = -1, Action onConfigChanged = null, string logName = null)
        {
            MyFileSystem.Init(Path.Combine(rootPath, "Content"), userDataPath);
            Log($"{appName} ({appId}) starting in {userDataPath}.");
        }

        public static void InvokeAfterRun()
        {
            Log("Game ended.");
        }

        private static void Log(string message) => MySandboxGame.Log.WriteLine(message);
    }
}

namespace Sandbox.Engine.Utils
{
    /// <summary>
    /// The dedicated server's config, SpaceEngineers-Dedicated.cfg in the instance folder: the stand-in reads
    /// the world to load, two switches and the banned Steam ids from it, and writes the world and the bans back.
    /// </summary>
    public sealed class MyConfigDedicated
    {
        public const string FileName = "SpaceEngineers-Dedicated.cfg";

        public string LoadWorld { get; set; }
        public bool ConsoleCompatibility { get; set; }
        public bool VerboseNetworkLogging { get; set; }

        /// <summary>The Steam ids that may not join.</summary>
        public List<ulong> Banned { get; set; } = new List<ulong>();

        /// <summary>Reads the config from <paramref name="path"/>, or from the instance folder.</summary>
        public void Load(string path = null)
        {
            path = path ?? Path.Combine(MyFileSystem.UserDataPath, FileName);
            if (!File.Exists(path)) return;
            var document = new XmlDocument();
            document.Load(path);
            var root = document.DocumentElement;
            LoadWorld = Xml.Text(root, "LoadWorld");
            ConsoleCompatibility = Xml.Text(root, "ConsoleCompatibility") == "true";
            VerboseNetworkLogging = Xml.Text(root, "VerboseNetworkLogging") == "true";
            Banned.Clear();
            foreach (XmlElement banned in root.SelectNodes("Banned/unsignedLong"))
            {
                ulong steamId;
                if (ulong.TryParse(banned.InnerText, out steamId)) Banned.Add(steamId);
            }
        }

        /// <summary>
        /// Writes the world to load and the bans to <paramref name="path"/>, or to the instance folder, keeping the
        /// rest of the file; a missing one is made.
        /// </summary>
        public void Save(string path = null)
        {
            path = path ?? Path.Combine(MyFileSystem.UserDataPath, FileName);
            var document = new XmlDocument();
            if (File.Exists(path)) document.Load(path);
            else document.AppendChild(document.CreateElement("MyConfigDedicated"));
            var root = document.DocumentElement;
            if (LoadWorld != null)
                (root.SelectSingleNode("LoadWorld") ?? Xml.Add(root, "LoadWorld")).InnerText = LoadWorld;
            var banned = root.SelectSingleNode("Banned") ?? Xml.Add(root, "Banned");
            banned.RemoveAll();
            foreach (var steamId in Banned) Xml.Add(banned, "unsignedLong", steamId);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            document.Save(path);
        }
    }
}

namespace Sandbox.Engine.Platform
{
    public static class Game
    {
        public static bool IsDedicated;
        public static bool IgnoreLastSession;
    }
}

namespace Sandbox.Game
{
    public sealed class MyBasicGameInfo
    {
        public int? GameVersion;
    }

    public static class MyPerGameSettings
    {
        public static MyBasicGameInfo BasicGameInfo = new MyBasicGameInfo();
        public static bool SendLogToKeen;
        public static string GameName;
        public static string GameModAssembly;
        public static string GameModBaseObjBuildersAssembly;
        public static string GameModObjBuildersAssembly;
        public static string SandboxAssembly;
        public static string SandboxGameAssembly;
    }

    public static class MyPlatformGameSettings
    {
        public static bool CONSOLE_COMPATIBLE;
        public static bool VERBOSE_NETWORK_LOGGING;
        public static bool UGC_TEST_ENVIRONMENT;
        public static string MODIO_PLATFORM = "Windows";
        public static string MODIO_PORTAL = "Steam";
    }
}

namespace VRage.Plugins
{
    /// <summary>Something the game initialises with itself and updates every frame.</summary>
    public interface IPlugin : IDisposable
    {
        void Init(object gameInstance);
        void Update();
    }

    /// <summary>The game's plugins, and the assemblies its object builders come from.</summary>
    public static class MyPlugins
    {
        private static List<IPlugin> m_plugins = new List<IPlugin>();

        internal static IEnumerable<IPlugin> Plugins => m_plugins;

        public static Assembly GameAssembly { get; private set; }
        public static Assembly SandboxAssembly { get; private set; }
        public static Assembly[] UserAssemblies { get; private set; } = new Assembly[0];

        public static void RegisterGameAssemblyFile(string file) => GameAssembly = Load(file);
        public static void RegisterBaseGameObjectBuildersAssemblyFile(string file) => Load(file);
        public static void RegisterGameObjectBuildersAssemblyFile(string file) => Load(file);
        public static void RegisterSandboxAssemblyFile(string file) => SandboxAssembly = Load(file);
        public static void RegisterSandboxGameAssemblyFile(string file) => Load(file);

        private static Assembly Load(string file) => Assembly.LoadFrom(Path.Combine(MyFileSystem.ExePath, file));
    }
}
