/*
 * Exercises Se2GameAdapter and Se2GameInstance. The theory checks the launch arguments built from
 * adapter settings without starting anything. The long fact goes through the instance manager and
 * BackupService in turn: start, restart, polling for metrics, a backup while running, a test
 * client that joins and chats, the unsupported moderation calls, a stop and a restore. The last
 * fact starts a world that does not exist, expects Crashed, and then expects a stop to settle it.
 */
using System.Diagnostics;
using Ignite.Core.Backups;
using Ignite.Core.Instances;
using Ignite.Tests;
using Microsoft.Extensions.Logging.Abstractions;

namespace Ignite.Game.SE2.Tests;

/// <summary>The SE2 adapter and instance against the stand-in SpaceEngineers2.exe of stubs/.</summary>
[Collection(Se2Servers.Port)]
public sealed class Se2GameInstanceTests : IDisposable
{
    private readonly Se2Servers _servers = new();

    public void Dispose() => _servers.Dispose();

    /// <summary>
    /// Empty settings give the defaults: -startLast, experimental networking on, and appData under
    /// the instance's gamedata folder. In the second case world picks -start, each false flag adds
    /// its disabling switch, serial threading gives -noParallelServerThread, bridgePath adds
    /// -plugins and -igniteInstance, and appData=dedicated leaves -appData out. In the third case
    /// disableBridge drops the bridge although bridgePath is set, and appDataPath names the folder
    /// directly.
    /// </summary>
    [Theory]
    [InlineData("", "-startLast -useExperimentalNetworking -appData:{data}/gamedata")]
    [InlineData("world=Alpha autoSave=false progression=false spawnPillars=false experimentalNetworking=false serverThreading=serial appData=dedicated bridgePath={bridge}",
        "-start:Alpha -noAutosave -disableProgression -noPillars -noParallelServerThread -plugins:{bridge} -igniteInstance:{id}")]
    [InlineData("worldContent=Frontier hiddenWindow=true disableBridge=true bridgePath={bridge} appDataPath={data}/mine",
        "-startContent:Frontier -hiddenWindow -useExperimentalNetworking -appData:{data}/mine")]
    public async Task TheSettingsChangeTheCommandLineAndUnsetOnesReadAsTheirDefaults(string settings, string expected)
    {
        var bridge = _servers.Bridge();
        var definition = _servers.Define("args");
        // Fill replaces the {data}, {bridge} and {id} tokens with this definition's data path,
        // bridge path and id, in both the settings and the expected line.
        string Fill(string text) => text.Replace("{data}", definition.DataPath).Replace("{bridge}", bridge).Replace("{id}", definition.Id);
        definition = definition with
        {
            AdapterSettings = settings.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(pair => pair.Split('=')).ToDictionary(pair => pair[0], pair => Fill(pair[1])),
        };

        await using var instance = new Se2GameInstance(definition, GameCapabilities.None, NullLoggerFactory.Instance);

        // Every command line starts with these two switches, whatever the settings are.
        Assert.Equal("-localDedicatedServer -noDevPlugins " + Fill(expected), string.Join(' ', instance.BuildLaunchArguments()));
    }

    [Fact]
    public async Task AServerOnTheStandInRunsFromItsLogStopsRestartsAndLaunchesTheTestClient()
    {
        var adapter = new Se2GameAdapter();
        // Validation accepts the folder that holds the game's build and rejects the node root,
        // which has no game in it.
        Assert.True((await adapter.ValidateInstallationAsync(Se2Servers.StandIn)).IsValid);
        Assert.False((await adapter.ValidateInstallationAsync(_servers.Paths.Root)).IsValid);

        var manager = TestNode.Manager(_servers.Paths, new Se2GameAdapter());
        var bridge = Path.Combine(AppContext.BaseDirectory, "Ignite.Se2Bridge.dll");
        // With autoStart false the manager does not start the instance on its own, so the test
        // decides when it starts.
        var instance = await manager.AddAsync(_servers.Define("alpha", ("bridgePath", bridge)), autoStart: false, CancellationToken.None);

        await instance.StartServerAsync(CancellationToken.None);
        await TestNode.Until(() => instance.State == GameServerState.Running, "the world to load");
        // The bridge may say so before the log's line is read.
        await TestNode.Until(() => instance.LogTail(50).Any(l => l.Message.StartsWith("World loaded: 'Default ")), "the world-loaded line");

        // Right after the load the game quits when its bridge asks it to, or is killed after the grace.
        await instance.RestartServerAsync(TimeSpan.FromSeconds(1), CancellationToken.None);
        await TestNode.Until(() => instance.State == GameServerState.Running, "the world to load again");
        // The last 100 log lines hold the Loading world line of both runs, so the tail spans the
        // restart.
        var loads = instance.LogTail(100).Where(l => l.Message.StartsWith("Loading world")).Select(l => l.Message).ToList();
        Assert.Equal(2, loads.Count);
        Assert.Equal(loads[0], loads[1]); // -startLast took the save the first run made

        // PollAsync is retried until the game reports a nonzero simulation speed, tick time and
        // player limit.
        await TestNode.Until(async () => await instance.PollAsync(CancellationToken.None) is { SimulationSpeed: > 0, TickTimeMs: > 0, MaxPlayers: > 0 },
            "the game's speed, tick time and player limit");

        // A backup of the running server saves through the bridge first: a failed save would leave a note.
        var backups = new BackupService(_servers.Paths, new WorldHolds(), NullLogger<BackupService>.Instance);
        // Awaiting Completion waits for the backup job to finish.
        await backups.StartBackup(instance, BackupReasons.Manual).Completion;
        var backup = Assert.Single(backups.List(instance.Id));
        Assert.Null(backup.Note);

        // The test client is a separate process, and the test kills it once it has joined and
        // chatted.
        var client = await instance.LaunchTestClientAsync(CancellationToken.None);
        using (var process = Process.GetProcessById(client.ProcessId))
        {
            // The client writes its logs under the user config folder of Se2Servers; a log that
            // mentions the whole snapshot shows the client joined.
            var clientLogs = Path.Combine(_servers.UserConfig, "SpaceEngineers2", "Temp", "Logs");
            await TestNode.Until(() => Directory.Exists(clientLogs) && Directory.GetFiles(clientLogs)
                .Any(f => File.ReadAllText(f).Contains("its snapshot arrived whole")), "the client to join");
            // A line appended to chat.txt must reach the instance's ChatTail.
            File.AppendAllText(Path.Combine(_servers.UserConfig, "SpaceEngineers2", "chat.txt"), "hello from the client\n");
            await TestNode.Until(() => instance.ChatTail(10).Any(m => m.Message == "hello from the client"), "the client's chat line");
            process.Kill();
        }

        // Chat write, kick and ban are all missing from the capabilities, and each of these calls
        // then throws NotSupportedByBackendException.
        Assert.Equal(0, (int)(instance.Capabilities & (GameCapabilities.ChatWrite | GameCapabilities.Kick | GameCapabilities.Ban)));
        await Assert.ThrowsAsync<NotSupportedByBackendException>(() => instance.SendChatAsync("hi", CancellationToken.None));
        await Assert.ThrowsAsync<NotSupportedByBackendException>(() => instance.KickPlayerAsync("1", null, CancellationToken.None));
        await Assert.ThrowsAsync<NotSupportedByBackendException>(() => instance.BanPlayerAsync("1", null, CancellationToken.None));

        // StopAllAsync stops the instance through the manager with a grace of one second.
        await manager.StopAllAsync(TimeSpan.FromSeconds(1));
        Assert.Equal(GameServerState.Stopped, instance.State);

        var world = instance.WorldDirectory!;
        // A file that is not in the backup must be gone after the restore, so the restore replaces
        // the world folder instead of merging into it.
        File.WriteAllText(Path.Combine(world, "stray.txt"), "not in the backup");
        await backups.StartRestore(instance, backup.Id).Completion;
        Assert.False(File.Exists(Path.Combine(world, "stray.txt")));
        // The restored world.json must equal the one stored in the backup's world folder.
        Assert.Equal(File.ReadAllText(Path.Combine(_servers.Paths.BackupsPathFor(instance.Id), backup.Id, "world", "world.json")),
            File.ReadAllText(Path.Combine(world, "world.json")));
    }

    [Fact]
    public async Task AGameThatQuitsOnItsOwnHasCrashedAndAStopSettlesIt()
    {
        await using var instance = new Se2GameInstance(
            _servers.Define("missing", ("world", "Nowhere")), GameCapabilities.None, NullLoggerFactory.Instance);

        await instance.StartAsync();
        // With a world name that has no save, the game quits on its own, and an exit that nobody
        // asked for reads as Crashed.
        await TestNode.Until(() => instance.State == GameServerState.Crashed, "the game to give up on the missing save");

        await instance.StopAsync(TimeSpan.FromSeconds(5));
        // Stopping a crashed instance brings it to Stopped.
        Assert.Equal(GameServerState.Stopped, instance.State);
    }
}
