using Ignite.Game;
using Ignite.Game.SE1;
using Microsoft.Extensions.Logging;

namespace Ignite.SE1Host.Tests;

/// <summary>
/// The round trip from the node's side: the SE1 adapter's <see cref="Se1GameInstance"/>, created as the adapter
/// creates it (the node offers SE1 on Windows only), installs the host from its "Host build" into a server folder
/// laid out with the stand-in game, starts it and drives it over the bridge. Linux cannot run Ignite.SE1Host.exe
/// itself, so the build's Ignite.SE1Host.exe is a script that runs the real one (renamed Ignite.SE1Host.Mono.exe)
/// under Mono.
/// </summary>
public sealed class Se1GameInstanceTests
{
    /// <summary>
    /// Runs only where mono is on PATH, since the host build is launched through a /bin/sh script.
    /// </summary>
    [MonoFact]
    public async Task Starts_the_host_asks_it_sees_a_player_join_and_chat_and_stops_it_with_exit_code_0_and_keeps_bans_across_starts()
    {
        var root = Directory.CreateTempSubdirectory("ignite-se1-").FullName;
        var build = Directory.CreateDirectory(Path.Combine(root, "host-build")).FullName;
        // Replace renames the real host to Ignite.SE1Host.Mono.exe and gives any file that starts
        // with its name, such as a .config, the matching new name. This frees the original name
        // for the launcher.
        foreach (var file in Directory.GetFiles(HostRun.Build("HostBuild")))
            File.Copy(file, Path.Combine(build, Path.GetFileName(file).Replace("Ignite.SE1Host.exe", "Ignite.SE1Host.Mono.exe")));
        var launcher = Path.Combine(build, Se1Layout.HostExe);
        // exec replaces the shell with mono, so the host's exit code and any stop signal reach the
        // instance directly. "$@" passes the instance's arguments through.
        File.WriteAllText(launcher, "#!/bin/sh\nexec mono \"$(dirname \"$0\")/Ignite.SE1Host.Mono.exe\" \"$@\"\n");
        // File.SetUnixFileMode is not supported on Windows, so the execute bit is set elsewhere
        // only.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(launcher, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var server = Directory.CreateDirectory(Path.Combine(root, "server")).FullName;
        HostRun.LayOut(server);
        // The other file by which the adapter knows a dedicated server; the stand-in game is all in Sandbox.Game.dll.
        File.WriteAllText(Path.Combine(server, "DedicatedServer64", "VRage.Library.dll"), "");

        var log = new LogLines();
        var instance = (Se1GameInstance)new Se1GameAdapter().CreateInstance(new GameInstanceDefinition
        {
            Id = "se1-" + Guid.NewGuid().ToString("N")[..8], Name = "test", AdapterId = "se1",
            InstallPath = server, DataPath = Path.Combine(root, "data"),
            Environment = new Dictionary<string, string> { ["LD_PRELOAD"] = HostRun.Kernel32 },
            AdapterSettings = new Dictionary<string, string> { [Se1Settings.HostPath] = build }
        }, log);
        // Printed lines go into the same list as logged ones, so a failed wait shows both.
        instance.LogLineReceived += (_, line) => log.Add(line.Message);
        // TrySetResult keeps only the first join and first chat. Later events, including those
        // from the second start, are ignored instead of throwing.
        var joined = new TaskCompletionSource<PlayerInfo>();
        instance.PlayerJoined += (_, player) => joined.TrySetResult(player);
        var chat = new TaskCompletionSource<GameChatMessage>();
        instance.ChatReceived += (_, message) => chat.TrySetResult(message);
        var config = Path.Combine(server, "Instance", "SpaceEngineers-Dedicated.cfg");
        try
        {
            await instance.StartAsync();
            // The test polls the state rather than taking StartAsync's return as Running.
            await log.Until(() => instance.State == GameServerState.Running);
            Assert.StartsWith("Running, world 'Alpha'", await instance.ExecuteConsoleCommandAsync("status"));
            // The server had no dedicated config; like the game, it writes one on its first start.
            Assert.Contains("Alpha", File.ReadAllText(config));

            // One append holds both lines, with the join before the chat, so the chat comes from a
            // player already seen.
            File.AppendAllText(Path.Combine(server, "Instance", "clients.txt"), "join 76561198000000003 Carol\nchat 76561198000000003 hi all\n");
            var carol = await joined.Task.WaitAsync(HostRun.Patience);
            Assert.Equal(("76561198000000003", "Carol"), (carol.PlatformId, carol.Name));
            var said = await chat.Task.WaitAsync(HostRun.Patience);
            Assert.Equal(("Carol", "hi all"), (said.AuthorName, said.Message));
            // The ban takes a "steam:"-prefixed id, while PlayerInfo.PlatformId holds the bare
            // number.
            await instance.KnownPlayers.ApplyAsync(new GamePlayerChange(GamePlayerActions.Ban, "steam:76561198000000003", null));

            await instance.StopAsync(HostRun.Patience);
            Assert.Equal(GameServerState.Stopped, instance.State);
            Assert.Contains("The SE1 host exited with code 0.", log.Text());

            // Bans are kept in the dedicated config: one made live shows once stopped, one made stopped keeps Gus out.
            Assert.Contains((await instance.KnownPlayers.ListAsync()).Players, p => p.PlatformId == "76561198000000003" && p.Banned);
            Assert.Equal("Banned 76561198000000004.",
                await instance.KnownPlayers.ApplyAsync(new GamePlayerChange(GamePlayerActions.Ban, "steam:76561198000000004", null)));
            var names = new List<string>();
            // The handler runs on the instance's thread, so every read and write of names holds
            // the lock.
            instance.PlayerJoined += (_, player) => { lock (names) names.Add(player.Name); };
            await instance.StartAsync();
            await log.Until(() => instance.State == GameServerState.Running);
            File.AppendAllText(Path.Combine(server, "Instance", "clients.txt"), "join 76561198000000004 Gus\njoin 76561198000000005 Dave\n");
            // Dave's line follows Gus's in the same append, so once Dave is seen, Gus's line has
            // been read as well.
            await log.Until(() => { lock (names) return names.Contains("Dave"); });
            lock (names) Assert.DoesNotContain("Gus", names);
            await instance.StopAsync(HostRun.Patience);
        }
        finally
        {
            // This is reached after the stop above as well as on a failure. The short wait keeps a
            // failed run from hanging here.
            await instance.StopAsync(TimeSpan.FromSeconds(1));
            await instance.DisposeAsync();
            // The folder is deleted only after disposal, once nothing of the instance holds files
            // in it.
            Directory.Delete(root, recursive: true);
        }
    }

    /// <summary>What the instance logs and prints, kept to wait on and to show when a wait fails.</summary>
    private sealed class LogLines : ILoggerFactory, ILogger
    {
        private readonly List<string> _lines = [];

        public void Add(string line)
        {
            lock (_lines) _lines.Add(line);
        }

        public string Text()
        {
            lock (_lines) return string.Join("\n", _lines);
        }

        public async Task Until(Func<bool> done)
        {
            // Each call gets its own deadline of HostRun.Patience from when it starts.
            var deadline = DateTime.UtcNow + HostRun.Patience;
            while (!done())
            {
                // A timeout carries everything collected so far, so the failure shows why the
                // condition never held.
                if (DateTime.UtcNow > deadline) throw new TimeoutException("The instance's log:\n" + Text());
                await Task.Delay(50);
            }
        }

        /// <summary>
        /// One object serves as both factory and logger, so every category lands in the same list.
        /// </summary>
        public ILogger CreateLogger(string categoryName) => this;
        public void AddProvider(ILoggerProvider provider) { }
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        /// <summary>
        /// Only the formatted message is kept; an exception shows up only if the formatter includes
        /// it.
        /// </summary>
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
            Add(formatter(state, exception));
        public void Dispose() { }
    }
}
