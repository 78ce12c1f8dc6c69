using System.Diagnostics;
using Ignite.Core.Instances;
using Ignite.Tests;
using Microsoft.Extensions.Logging.Abstractions;

namespace Ignite.Game.SE2.Tests;

/// <summary>The SE2 adapter and instance against the stand-in SpaceEngineers2.exe of stubs/.</summary>
public sealed class Se2GameInstanceTests : IDisposable
{
    private readonly Se2Servers _servers = new();

    public void Dispose() => _servers.Dispose();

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
        string Fill(string text) => text.Replace("{data}", definition.DataPath).Replace("{bridge}", bridge).Replace("{id}", definition.Id);
        definition = definition with
        {
            AdapterSettings = settings.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(pair => pair.Split('=')).ToDictionary(pair => pair[0], pair => Fill(pair[1])),
        };

        await using var instance = new Se2GameInstance(definition, GameCapabilities.None, NullLoggerFactory.Instance);

        Assert.Equal("-localDedicatedServer -noDevPlugins " + Fill(expected), string.Join(' ', instance.BuildLaunchArguments()));
    }

    [Fact]
    public async Task AServerOnTheStandInRunsFromItsLogStopsRestartsAndLaunchesTheTestClient()
    {
        var adapter = new Se2GameAdapter();
        Assert.True((await adapter.ValidateInstallationAsync(Se2Servers.StandIn)).IsValid);
        Assert.False((await adapter.ValidateInstallationAsync(_servers.Paths.Root)).IsValid);

        var manager = TestNode.Manager(_servers.Paths, new Se2GameAdapter());
        var instance = await manager.AddAsync(_servers.Define("alpha", ("bridgePath", _servers.Bridge())), autoStart: false, CancellationToken.None);

        await instance.StartServerAsync(CancellationToken.None);
        await TestNode.Until(() => instance.State == GameServerState.Running, "the world to load");
        Assert.Contains(instance.LogTail(50), l => l.Message.StartsWith("World loaded: 'Default "));

        // Nothing asks the game to quit before the bridge is in it: it is killed after the grace.
        await instance.RestartServerAsync(TimeSpan.FromSeconds(1), CancellationToken.None);
        await TestNode.Until(() => instance.State == GameServerState.Running, "the world to load again");
        var loads = instance.LogTail(100).Where(l => l.Message.StartsWith("Loading world")).Select(l => l.Message).ToList();
        Assert.Equal(2, loads.Count);
        Assert.Equal(loads[0], loads[1]); // -startLast took the save the first run made

        var client = await instance.LaunchTestClientAsync(CancellationToken.None);
        using (var process = Process.GetProcessById(client.ProcessId))
        {
            var clientLogs = Path.Combine(_servers.UserConfig, "SpaceEngineers2", "Temp", "Logs");
            await TestNode.Until(() => Directory.Exists(clientLogs) && Directory.GetFiles(clientLogs)
                .Any(f => File.ReadAllText(f).Contains("Joining the local dedicated server at 127.0.0.1:27015")), "the client to join");
            process.Kill();
        }

        Assert.Equal(0, (int)(instance.Capabilities & (GameCapabilities.ChatWrite | GameCapabilities.Kick | GameCapabilities.Ban)));
        await Assert.ThrowsAsync<NotSupportedByBackendException>(() => instance.SendChatAsync("hi", CancellationToken.None));
        await Assert.ThrowsAsync<NotSupportedByBackendException>(() => instance.KickPlayerAsync("1", null, CancellationToken.None));
        await Assert.ThrowsAsync<NotSupportedByBackendException>(() => instance.BanPlayerAsync("1", null, CancellationToken.None));

        await manager.StopAllAsync(TimeSpan.FromSeconds(1));
        Assert.Equal(GameServerState.Stopped, instance.State);
    }

    [Fact]
    public async Task AGameThatQuitsOnItsOwnHasCrashedAndAStopSettlesIt()
    {
        await using var instance = new Se2GameInstance(
            _servers.Define("missing", ("world", "Nowhere")), GameCapabilities.None, NullLoggerFactory.Instance);

        await instance.StartAsync();
        await TestNode.Until(() => instance.State == GameServerState.Crashed, "the game to give up on the missing save");

        await instance.StopAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(GameServerState.Stopped, instance.State);
    }
}
