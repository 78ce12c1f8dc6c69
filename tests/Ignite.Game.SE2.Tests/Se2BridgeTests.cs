/*
 * Tests the SE2 bridge from two ends. The first test runs a server through Se2GameInstance with
 * Ignite.Se2Bridge.dll loaded into the game and uses the bridge through the instance: console
 * commands, listing and saving the world, and a stop that the game carries out by quitting. The
 * second applies SnapshotTransferPatch with Harmony to mock network components and checks that a
 * large snapshot travels as a small handle to a temp file, and that a file changed after sending
 * is refused. Both SE2 test classes share one xUnit collection, so they never run in parallel.
 */
extern alias Se2Bridge;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.RegularExpressions;
using HarmonyLib;
using Ignite.Tests;
using Keen.Game2.Game.Networking;
using Microsoft.Extensions.Logging.Abstractions;
using SpaceEngineers2StandIn;
using SnapshotTransferPatch = Se2Bridge::Ignite.Se2Bridge.Game.SnapshotTransferPatch;

namespace Ignite.Game.SE2.Tests;

/// <summary>The SE2 bridge: started by the stand-in game and asked by the node's client; its snapshot patch.</summary>
[Collection(Se2Servers.Port)]
public sealed class Se2BridgeTests : IDisposable
{
    private readonly Se2Servers _servers = new();

    public void Dispose() => _servers.Dispose();

    [Fact]
    public async Task TheBridgeInTheGameAnswersCommandsListsAndSavesTheWorldAndQuitsItOnShutdown()
    {
        var bridge = Path.Combine(AppContext.BaseDirectory, "Ignite.Se2Bridge.dll");
        // bridgePath loads the bridge into the game, and worldContent Alpha starts a world whose
        // listed name begins with Alpha.
        var definition = _servers.Define("bridged", ("bridgePath", bridge), ("appData", "instance"), ("worldContent", "Alpha"));
        await using var instance = new Se2GameInstance(definition, GameCapabilities.None, NullLoggerFactory.Instance);
        var lines = new ConcurrentQueue<string>();
        instance.LogLineReceived += (_, line) => lines.Enqueue(line.Message);

        await instance.StartAsync();
        // "game": the bridge's hello named the game's process.
        await TestNode.Until(() => instance.State == GameServerState.Running
            && instance.GetSnapshotAsync().Result.Extra.GetValueOrDefault("metricsSource") == "game", "the world and the bridge's hello");

        Assert.Equal("No players online.", await instance.ExecuteConsoleCommandAsync("players"));
        var unknown = await Assert.ThrowsAsync<InvalidOperationException>(() => instance.ExecuteConsoleCommandAsync("fly"));
        // An unknown command is refused with the list of commands the bridge knows.
        Assert.Equal("Unknown command 'fly'. The SE2 bridge knows: players, save.", unknown.Message);

        var world = Assert.Single(await instance.ListWorldsAsync());
        Assert.StartsWith("Alpha ", world.Name);
        Assert.True(world.SizeBytes > 0);

        var save = Path.Combine(definition.DataPath, "gamedata", "Saves", world.Id, "world.json");
        // The write time before saving; SaveWorldAsync must make it later, which shows the save
        // reached the game's file.
        var saved = File.GetLastWriteTimeUtc(save);
        await instance.SaveWorldAsync();
        Assert.True(File.GetLastWriteTimeUtc(save) > saved);

        await instance.StopAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(GameServerState.Stopped, instance.State);
        // The log's last lines are read after the exit.
        await TestNode.Until(() => lines.Contains($"Saved '{world.Name}'. Exiting."), "the game's last line");
        // This line shows that the stop went through the bridge instead of ending the process from
        // outside.
        Assert.Contains("Ignite bridge: the node asked the game to quit.", lines);
    }

    [Fact]
    public void TheSnapshotPatchSendsABigSnapshotThroughAFileAndRefusesAFileChangedOnTheWay()
    {
        var lines = new List<string>();
        // Apply patches the network code for the whole process and reports through lines.Add; the
        // last line it reports names the temp file of the latest send.
        SnapshotTransferPatch.Apply(new Harmony("ignite.se2bridge.tests"), lines.Add);
        var world = World.Create(Path.Combine(_servers.Paths.Root, "Saves"), "Alpha");
        var server = new MockNetworkComponent(world);
        var client = new MockNetworkComponent();

        using var wire = new MemoryStream();
        server.SendSnapshot(wire);
        Assert.InRange(wire.Length, 1, 1024); // a handle in place of the megabyte
        wire.Position = 0;
        Assert.Equal(world.Name, client.ReceiveSnapshot(wire).Name);

        // The stream is emptied and the snapshot is sent again, so a new file is written for the
        // test to overwrite.
        wire.SetLength(0);
        server.SendSnapshot(wire);
        // The file name is taken from the last reported line and looked up in the temp folder.
        var file = Path.Combine(Path.GetTempPath(), Regex.Match(lines[^1], @"ignite-se2-snapshot-\w+\.gz").Value);
        var changed = world.Snapshot();
        // Flipping the lowest bit of the last byte changes the data but keeps its length, so only
        // the hash check can catch it.
        changed[^1] ^= 1;
        using (var gzip = new GZipStream(File.Create(file), CompressionLevel.Fastest))
            gzip.Write(changed);
        wire.Position = 0;
        var refused = Assert.Throws<InvalidDataException>(() => client.ReceiveSnapshot(wire));
        Assert.Equal("Snapshot file failed its hash check.", refused.Message);
        // Removes the file the test rewrote.
        File.Delete(file);
    }
}
