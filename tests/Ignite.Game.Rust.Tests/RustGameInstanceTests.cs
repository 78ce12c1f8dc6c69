/*
 * Drives RustGameAdapter instances against programs that RustServers.StandIn copies in: a
 * rust-server build into each install path and, for the install test, a steamcmd build and a depot
 * folder. Events are collected in concurrent queues because the instance raises them from its own
 * threads, and TestNode.Until waits for a condition and names what it waits for. Console commands
 * that begin with standin. are ones the copied server answers, and they make a player join or
 * chat. Tests that might throw between start and stop stop the server in finally blocks.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using Ignite.Tests;
using Microsoft.Extensions.Logging.Abstractions;

namespace Ignite.Game.Rust.Tests;

/// <summary>The Rust adapter against the stand-in RustDedicated and the stand-in SteamCMD of stubs/.</summary>
public sealed class RustGameInstanceTests : IDisposable
{
    /// <summary>
    /// The 17-digit platform id of the test player.
    /// </summary>
    private const string Alice = "76561198000000001";

    /// <summary>
    /// A fresh node folder for each test, with a free RCON port for each server defined in it.
    /// </summary>
    private readonly RustServers _servers = new();

    public void Dispose() => _servers.Dispose();

    [Fact]
    public async Task RunsTheServerFollowsPlayersAndChatAndStopsIt()
    {
        var definition = _servers.Define("main");
        RustServers.StandIn("rust-server", definition.InstallPath);
        await using var game = new RustGameAdapter().CreateInstance(definition, NullLoggerFactory.Instance);
        var states = new ConcurrentQueue<GameServerState>();
        var players = new ConcurrentQueue<string>();
        var chat = new ConcurrentQueue<GameChatMessage>();
        var log = new ConcurrentQueue<string>();
        game.LogLineReceived += (_, line) => log.Enqueue(line.Message);
        game.StateChanged += (_, state) => states.Enqueue(state);
        game.PlayerJoined += (_, player) => players.Enqueue("+" + player.Name);
        game.PlayerLeft += (_, player) => players.Enqueue("-" + player.Name);
        game.ChatReceived += (_, message) => chat.Enqueue(message);

        await game.StartAsync();
        // hostname appears in the snapshot's Extra only once RCON has answered, so this waits for
        // RCON and not just for the process.
        await TestNode.Until(async () => (await game.GetSnapshotAsync()).Extra.ContainsKey("hostname"), "RCON");
        Assert.Equal(GameServerState.Running, game.State);

        await game.ExecuteConsoleCommandAsync($"standin.join {Alice} Alice");
        await game.ExecuteConsoleCommandAsync($"standin.chat {Alice} hello there");
        // The join and the chat arrive as events at their own pace, so the test waits for both
        // before it reads the snapshot.
        await TestNode.Until(() => players.Contains("+Alice") && !chat.IsEmpty, "the join and the chat");
        Assert.Equal("Alice", Assert.Single((await game.GetSnapshotAsync()).Players).Name);
        // chat.Single also proves that the message was raised exactly once.
        Assert.Equal((Alice, "hello there"), (chat.Single().AuthorPlatformId, chat.Single().Message));

        // Banning a connected player also removes them, and that raises PlayerLeft.
        await game.BanPlayerAsync(Alice, "griefing");
        await TestNode.Until(() => players.Contains("-Alice"), "the leave");
        // The server itself refuses a later join by the banned id.
        Assert.Equal("Alice is banned", await game.ExecuteConsoleCommandAsync($"standin.join {Alice} Alice"));
        // A non-numeric entity id is refused with InvalidOperationException.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => game.Entities!.ApplyAsync("kill", ["abc"]));
        Assert.Equal("'abc' is not an entity id.", refused.Message);

        await game.StopAsync(TimeSpan.FromSeconds(10));
        // The queue must equal this list exactly, so the states come in this order with no repeats
        // or extras.
        Assert.Equal([GameServerState.Starting, GameServerState.Running, GameServerState.Stopping, GameServerState.Stopped], states);
        // The server's last line, written just before it exits.
        await TestNode.Until(() => log.LastOrDefault() == "Quitting", "the last log line", 5);
    }

    [Fact]
    public async Task FollowsTheLogOfAServerItAdoptsAfterARestart()
    {
        var definition = _servers.Define("adopted");
        RustServers.StandIn("rust-server", definition.InstallPath);
        await using (var before = new RustGameAdapter().CreateInstance(definition, NullLoggerFactory.Instance))
        {
            await before.StartAsync();
            // Waiting for Running makes sure the server is fully up before the first instance is
            // disposed.
            await TestNode.Until(() => before.State == GameServerState.Running, "the first run");
        }

        // Disposing left the server running, as a restart of Ignite does, so this start adopts it.
        await using var game = new RustGameAdapter().CreateInstance(definition, NullLoggerFactory.Instance);
        var log = new ConcurrentQueue<string>();
        game.LogLineReceived += (_, line) => log.Enqueue(line.Message);
        try
        {
            await game.StartAsync();
            await TestNode.Until(() => game.State == GameServerState.Running, "the adopted server");
            await game.ExecuteConsoleCommandAsync($"standin.join {Alice} Alice");
            // A line written after adoption must reach LogLineReceived, so following the log does
            // not depend on having started the process.
            await TestNode.Until(() => log.Any(line => line.Contains("Alice joined")), "the join in the log");
        }
        finally
        {
            // The stop sits in finally so the adopted server is stopped even when a wait times
            // out; disposal alone would leave it running, as the first block shows.
            await game.StopAsync(TimeSpan.FromSeconds(10));
        }
    }

    [Fact]
    public async Task ReachesRconOnTheAddressItListensOn()
    {
        // RconIp sets the address the server listens on, so RCON is reached only if the instance
        // connects to that same address.
        var definition = _servers.Define("elsewhere", (RustSettings.RconIp, "127.0.0.2"));
        RustServers.StandIn("rust-server", definition.InstallPath);
        await using var game = new RustGameAdapter().CreateInstance(definition, NullLoggerFactory.Instance);
        try
        {
            await game.StartAsync();
            await TestNode.Until(async () => (await game.GetSnapshotAsync()).Extra.ContainsKey("hostname"), "RCON on 127.0.0.2");
        }
        finally
        {
            await game.StopAsync(TimeSpan.FromSeconds(10));
        }
    }

    [Fact]
    public void PutsOxideOverAnInstallPathGivenWithATrailingSeparator()
    {
        // The folder path has no trailing separator; one is added at the call below.
        var install = Directory.CreateDirectory(Path.Combine(_servers.Paths.Root, "games", "oxide")).FullName;
        var zip = Path.Combine(_servers.Paths.Root, "Oxide.Rust.zip");
        // Two empty entries under RustDedicated_Data/Managed are enough to see where Unpack puts
        // the files.
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            archive.CreateEntry("RustDedicated_Data/Managed/Oxide.Core.dll");
            archive.CreateEntry("RustDedicated_Data/Managed/Assembly-CSharp.dll");
        }

        // The entry must land under install with its own relative path, even though the install
        // path given here ends with a separator.
        Oxide.OxideRelease.Unpack(zip, install + Path.DirectorySeparatorChar);
        Assert.True(File.Exists(Path.Combine(install, "RustDedicated_Data", "Managed", "Oxide.Core.dll")));
    }

    [Fact]
    public async Task InstallsWithSteamCmdAndUpdatesToANewerBuildInTheDepot()
    {
        var depot = Path.Combine(_servers.Paths.Root, "depot");
        // The server build goes into the depot's 258550 folder; the RustDedicated.dll in that
        // folder is touched later to make a newer build.
        RustServers.StandIn("rust-server", Path.Combine(depot, "258550"));
        // InstallServer true makes StartAsync install the server before running it, which is why
        // the first state is Preparing.
        var definition = _servers.Define("fresh", (RustSettings.InstallServer, "true"));
        RustServers.StandIn("steamcmd", RustInstall.SteamCmdHome(definition));
        // STEAMCMD_DEPOT points the copied steamcmd at the depot; it is a process-wide variable
        // and stays set after the test.
        Environment.SetEnvironmentVariable("STEAMCMD_DEPOT", depot);

        await using var game = new RustGameAdapter().CreateInstance(definition, NullLoggerFactory.Instance);
        var states = new ConcurrentQueue<GameServerState>();
        game.StateChanged += (_, state) => states.Enqueue(state);
        Assert.Null(game.Updates);

        await game.StartAsync();
        await TestNode.Until(() => game.State == GameServerState.Running, "the installed server");
        await game.StopAsync(TimeSpan.FromSeconds(1));
        Assert.Equal(GameServerState.Preparing, states.First());

        var updates = game.Updates!;
        // Right after the install, the installed build matches the depot, so no update is
        // reported.
        Assert.False((await updates.CheckAsync()).UpdateAvailable);
        // Moving the write time of the depot's RustDedicated.dll a minute ahead is what makes the
        // next check report a newer build.
        File.SetLastWriteTimeUtc(Path.Combine(depot, "258550", "RustDedicated.dll"), DateTime.UtcNow.AddMinutes(1));
        var check = await updates.CheckAsync();
        Assert.True(check.UpdateAvailable);

        var progress = new ConcurrentQueue<GameProgress>();
        // The progress reports are collected while the second callback is ignored, and one report
        // must name the download.
        await updates.UpdateAsync(progress.Enqueue, _ => { });
        // After the update, the installed build is the one the check named as latest.
        Assert.Equal(check.Latest, updates.InstalledBuild);
        Assert.Contains(progress, p => p.Activity == "Downloading the Rust server");
    }
}
