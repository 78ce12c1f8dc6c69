// Stands in for Space Engineers 2's engine types (Keen.VRage.*) that its plugins call: plugin start, session, saves, log.
using System.Diagnostics;
using Keen.VRage.Core.Worlds;
using Keen.VRage.Library.Filesystem.StorageManagers;
using SpaceEngineers2StandIn;

namespace Keen.VRage.Core.Engine
{
    /// <summary>
    /// A plugin the game loads with <c>-plugins:&lt;assembly&gt;</c>: the game creates each public class of the
    /// assembly that implements this and calls <see cref="Init"/> once, before it loads its world.
    /// </summary>
    public interface IPlugin
    {
        void Init();
    }

    /// <summary>
    /// The running game as its plugins see it: the world session it hosts once that has loaded, and the way to
    /// ask it to quit (it saves on its way out).
    /// </summary>
    public static class GameEngine
    {
        private static readonly CancellationTokenSource Quitting = new();

        public static WorldSession? Session { get; private set; }

        public static event Action<WorldSession>? SessionLoaded;

        public static bool IsQuitting => Quitting.IsCancellationRequested;

        public static void Quit() => Quitting.Cancel();

        internal static CancellationToken Stopping => Quitting.Token;

        internal static void Loaded(WorldSession session)
        {
            Session = session;
            SessionLoaded?.Invoke(session);
        }
    }

    /// <summary>The game's saves: every world under <c>&lt;appData&gt;/Saves</c>, and the hosted one if it lies elsewhere.</summary>
    public static class SaveHelper
    {
        internal static string SavesFolder { get; set; } = "";

        public static IAsyncEnumerable<Container<WorldSessionSaveGameMetaData>> IterateAllSavesAsync()
        {
            var worlds = World.All(SavesFolder).ToList();
            if (GameEngine.Session?.World is { } hosted && !worlds.Any(w => w.Folder == hosted.Folder))
                worlds.Add(hosted);

            return worlds.Select(world =>
            {
                var external = Path.GetDirectoryName(world.Folder) != Path.TrimEndingDirectorySeparator(SavesFolder);
                // The stand-in's worlds hold no blocks and record no build or debug-menu use.
                var meta = new WorldSessionSaveGameMetaData(world.Name, world.SavedAt.UtcTicks, 0, 0, false);
                return new Container<WorldSessionSaveGameMetaData>(external ? world.Folder : world.Name, meta, world.DiskSize, external);
            }).ToAsyncEnumerable();
        }
    }
}

namespace Keen.VRage.Core.Worlds
{
    /// <summary>The hosted world: its name, the players in it and their chat, its simulation, and saving it.</summary>
    public sealed class WorldSession
    {
        private const int TicksPerSecond = 60;
        private static readonly TimeSpan TickLength = TimeSpan.FromSeconds(1.0 / TicksPerSecond);

        private readonly Dictionary<ulong, Player> _players = [];
        private readonly Lock _gate = new();

        internal WorldSession(World world) => World = world;

        internal World World { get; }

        public string Name => World.Name;

        public IReadOnlyList<Player> Players
        {
            get
            {
                lock (_gate) return [.. _players.Values];
            }
        }

        public int MaxPlayers => World.MaxPlayers;

        /// <summary>How fast the simulation keeps up with real time, as a ratio of at most 1; measured each second.</summary>
        public double SimulationSpeed { get; private set; }

        /// <summary>The wall time a tick took, on average over the last second.</summary>
        public double TickTimeMs { get; private set; }

        public event Action<Player>? PlayerJoined;
        public event Action<Player>? PlayerLeft;
        public event Action<Player, string>? ChatMessageReceived;

        public void Save() => World.Save();

        /// <summary>Runs the world's ticks, 60 a second, until <paramref name="stop"/>. The stand-in's world has nothing to move in them.</summary>
        internal async Task SimulateAsync(CancellationToken stop)
        {
            using var timer = new PeriodicTimer(TickLength);
            var second = Stopwatch.StartNew();
            try
            {
                for (var ticks = 1; await timer.WaitForNextTickAsync(stop); ticks++)
                {
                    if (ticks < TicksPerSecond) continue;
                    TickTimeMs = second.Elapsed.TotalMilliseconds / ticks;
                    SimulationSpeed = Math.Min(1, TickLength.TotalMilliseconds / TickTimeMs);
                    (ticks, second) = (0, Stopwatch.StartNew());
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        internal void Chat(Player player, string text) => ChatMessageReceived?.Invoke(player, text);

        internal void Join(Player player)
        {
            lock (_gate) _players[player.PlatformId] = player;
            PlayerJoined?.Invoke(player);
        }

        internal void Leave(Player player)
        {
            bool left;
            lock (_gate) left = _players.Remove(player.PlatformId);
            if (left) PlayerLeft?.Invoke(player);
        }
    }

    /// <summary>A player in the session, by the id of their platform account.</summary>
    public sealed record Player(ulong PlatformId, string Name);

    /// <summary>What a save says of itself.</summary>
    public sealed record WorldSessionSaveGameMetaData(
        string DisplayName, long SaveGameCreationTimeInTicks, int PCU, int GameBuildNumber, bool UsedDebugMenu);
}

namespace Keen.VRage.Library.Filesystem.StorageManagers
{
    /// <summary>A stored item: its id, its metadata, its size on disk, and whether it lives outside the game's own storage.</summary>
    public sealed record Container<T>(string Id, T Meta, long DiskSize, bool IsExternal);
}

namespace Keen.VRage.Library.Diagnostics
{
    /// <summary>The game's log as plugins write to it: their lines land in the game's log file beside its own.</summary>
    public static class Log
    {
        internal static GameLog? File { get; set; }

        public static void Info(string text) => File?.Write("Info", text);

        public static void Warning(string text) => File?.Write("Warning", text);
    }
}
