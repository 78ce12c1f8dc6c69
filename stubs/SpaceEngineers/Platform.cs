// Stand-in for Space Engineers 1's platform: file system, log, version, Steam and other services the
// dedicated server starts before its game. The stand-in has no Steam, renderer or mod services; these keep
// what the host gives them and answer from it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Sandbox.Engine.Networking;
using VRage.GameServices;

namespace VRage
{
    public static class MyDebug
    {
        /// <summary>Where the game's debug assertions go.</summary>
        public static TraceListenerCollection Listeners => Debug.Listeners;
    }

    /// <summary>The game's services, by the type they are asked for under.</summary>
    public sealed class MyServiceManager
    {
        public static readonly MyServiceManager Instance = new MyServiceManager();

        private readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

        public void AddService<T>(T service) where T : class
        {
            lock (_services) _services[typeof(T)] = service;
        }
    }

    public static class MyVRage
    {
        public static MyVRagePlatform Platform { get; internal set; }
    }

    /// <summary>The platform the game runs on, chosen by <c>MyVRageWindows.Init</c>.</summary>
    public sealed class MyVRagePlatform
    {
        internal MyVRagePlatform(string appName)
        {
            Scripting = appName + " scripting (none in the stand-in)";
        }

        /// <summary>The in-game scripting the platform offers; the stand-in compiles no scripts.</summary>
        public object Scripting { get; }

        public MyVRageSystem System { get; } = new MyVRageSystem();
    }

    public sealed class MyVRageSystem
    {
        /// <summary>The game's root: the folder holding its binaries' folder and Content.</summary>
        public string GetRootPath() =>
            Path.GetDirectoryName(Path.GetDirectoryName(typeof(MyVRageSystem).Assembly.Location));
    }
}

namespace VRage.Platform.Windows
{
    public static class MyVRageWindows
    {
        public static void Init(string appName, Utils.MyLog log, string logFolder, bool isDedicated, bool verbose)
        {
            MyVRage.Platform = new MyVRagePlatform(appName);
        }
    }
}

namespace VRage.Utils
{
    /// <summary>The game's log, which the stand-in writes to standard output.</summary>
    public sealed class MyLog
    {
        public void WriteLine(string message)
        {
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} [GAME] {message}");
        }
    }

    /// <summary>A build number such as 1205026, written 1.205.026.</summary>
    public sealed class MyVersion
    {
        public MyVersion(int version)
        {
            Version = version;
            FormattedText = new StringBuilder($"{version / 1000000}.{version / 1000 % 1000:000}.{version % 1000:000}");
        }

        public int Version { get; }
        public StringBuilder FormattedText { get; }

        public static implicit operator MyVersion(int version) => new MyVersion(version);

        public override string ToString() => FormattedText.ToString();
    }
}

namespace VRage.FileSystem
{
    /// <summary>Where the game's content, the instance's files and its saves are.</summary>
    public static class MyFileSystem
    {
        public static string ExePath;
        public static string ContentPath { get; private set; }
        public static string UserDataPath { get; private set; }
        public static string ModsPath { get; private set; }
        public static string SavesPath { get; private set; }

        public static void Reset()
        {
            ContentPath = UserDataPath = ModsPath = SavesPath = null;
        }

        public static void Init(string contentPath, string userDataPath, string modDirName = "Mods")
        {
            ContentPath = contentPath;
            UserDataPath = userDataPath;
            ModsPath = Path.Combine(userDataPath, modDirName);
        }

        public static void InitUserSpecific(string userSpecificName, string saveDirName = "Saves")
        {
            SavesPath = Path.Combine(UserDataPath, userSpecificName ?? "", saveDirName);
        }
    }
}

namespace VRage.GameServices
{
    public interface IMyGameService
    {
    }

    public interface IMyServerDiscovery
    {
    }

    public sealed class MyServerDiscoveryAggregator : IMyServerDiscovery
    {
    }

    public interface IMyMicrophoneService
    {
    }

    public sealed class MyNullMicrophone : IMyMicrophoneService
    {
    }

    /// <summary>A source of workshop mods.</summary>
    public interface IMyUGCService
    {
        string ServiceName { get; }
    }

    /// <summary>Why a member left the session.</summary>
    public enum MyChatMemberStateChangeEnum
    {
        Entered = 1,
        Left = 2,
        Disconnected = 4,
        Kicked = 8,
        Banned = 16,
    }
}

namespace VRage.Steam
{
    /// <summary>Steam as the game sees it. The stand-in's game server is up once networking is started for it.</summary>
    public sealed class MySteamGameService : IMyGameService
    {
        private MySteamGameService(bool dedicated, uint appId)
        {
            IsDedicated = dedicated;
            AppId = appId;
        }

        public bool IsDedicated { get; }
        public uint AppId { get; }

        public static IMyGameService Create(bool dedicated, uint appId) => new MySteamGameService(dedicated, appId);

        public static void InitNetworking(bool dedicated, IMyGameService service, string gameName,
            MyServerDiscoveryAggregator discovery, bool enableLobbies, bool enableSteamNetworking)
        {
            var steam = service as MySteamGameService;
            MyGameService.HasGameServer = dedicated && steam != null && steam.IsDedicated;
        }
    }

    public sealed class MySteamUgcService : IMyUGCService
    {
        public string ServiceName => "Steam";

        public static IMyUGCService Create(uint appId, IMyGameService service) => new MySteamUgcService();
    }
}

namespace VRage.Mod.Io
{
    public sealed class MyModIoService : IMyUGCService
    {
        public string ServiceName => "mod.io";

        public static IMyUGCService Create(IMyGameService service, string gameName, string appId, string appKey,
            string testAppId, string testAppKey, bool testEnvironment, bool enabled, string platform, string portal) =>
            new MyModIoService();
    }
}

namespace Sandbox.Engine.Networking
{
    public static class MyGameService
    {
        public static readonly MyWorkshop WorkshopService = new MyWorkshop();

        /// <summary>Whether the Steam game server is up, which a dedicated server cannot run without.</summary>
        public static bool HasGameServer { get; internal set; }

        public static void ShutDown()
        {
            HasGameServer = false;
        }
    }

    /// <summary>The workshop: every source of mods together.</summary>
    public sealed class MyWorkshop
    {
        private readonly List<IMyUGCService> _services = new List<IMyUGCService>();

        public void AddAggregate(IMyUGCService service) => _services.Add(service);
    }

    public static class MyNetworkMonitor
    {
        /// <summary>The stand-in measures no network traffic.</summary>
        public static void Init()
        {
        }
    }
}

namespace VRage.Profiler
{
    public static class MyRenderProfiler
    {
        public static bool Autocommit { get; private set; } = true;

        public static void SetAutocommit(bool autocommit) => Autocommit = autocommit;
    }
}

namespace VRageRender
{
    public interface IMyRender
    {
    }

    /// <summary>The renderer of a server, which draws nothing.</summary>
    public sealed class MyNullRender : IMyRender
    {
        public MyNullRender(bool enableLogging)
        {
        }
    }

    public static class MyRenderProxy
    {
        public static IMyRender Render { get; private set; }

        public static void Initialize(IMyRender render) => Render = render;
    }
}

namespace VRage.Game
{
    public static class MyFinalBuildConstants
    {
        public static VRage.Utils.MyVersion APP_VERSION;

        public static StringBuilder APP_VERSION_STRING => APP_VERSION?.FormattedText;
    }

    /// <summary>The object builder of the cube placer, which the host checks the entity factory knows.</summary>
    public sealed class MyObjectBuilder_CubePlacer
    {
    }
}

namespace VRage.Game.SessionComponents
{
    public static class MySessionComponentExtDebug
    {
        public static bool ForceDisable;
    }
}

namespace VRage.Game.ObjectBuilder
{
    /// <summary>Type metadata for the game's serializers, which the stand-in does not have.</summary>
    public sealed class MyGlobalTypeMetadata
    {
        public static readonly MyGlobalTypeMetadata Static = new MyGlobalTypeMetadata();

        public void Init(bool loadSerializersAsync)
        {
        }
    }
}

namespace VRage.ObjectBuilders
{
    /// <summary>Which type each object builder makes.</summary>
    public sealed class MyObjectFactory<TAttribute, TCreatedObjectBase> where TAttribute : Attribute
    {
        private readonly Dictionary<Type, Type> _produced = new Dictionary<Type, Type>();

        public Type TryGetProducedType(Type objectBuilderType)
        {
            Type produced;
            return _produced.TryGetValue(objectBuilderType, out produced) ? produced : null;
        }
    }
}
