/*
 * Runs a sim instance from SimGameAdapter against the real SimServer program, through the calls
 * the node makes on a game instance. One test waits for Running and for a PlayerJoined event, then
 * drives chat, kicks, a save and the world list, and stops the server gracefully. The other sets
 * CrashAfter to 1 and waits for the Crashed state.
 */
using Ignite.Core.Instances;
using Ignite.Tests;
using Microsoft.Extensions.Logging.Abstractions;

namespace Ignite.Game.Sim.Tests;

/// <summary>The sim adapter against the real SimServer program.</summary>
public sealed class SimGameInstanceTests : IDisposable
{
    private readonly SimServers _servers = new();

    public void Dispose() => _servers.Dispose();

    [Fact]
    public async Task RunsPlayersCommandsAndWorldsAndStopsGracefully()
    {
        await using var game = new SimGameAdapter().CreateInstance(_servers.Define("lobby"), NullLoggerFactory.Instance);
        // Completes on the first join; TrySetResult ignores any later ones.
        var joined = new TaskCompletionSource<PlayerInfo>();
        game.PlayerJoined += (_, player) => joined.TrySetResult(player);

        await game.StartAsync();
        await TestNode.Until(() => game.State == GameServerState.Running, "ready");
        var player = await joined.Task.WaitAsync(TimeSpan.FromSeconds(15));
        Assert.Contains((await game.GetSnapshotAsync()).Players, p => p.PlatformId == player.PlatformId);

        Assert.Contains("hello there", await game.ExecuteConsoleCommandAsync("Say hello there"));
        await game.KickPlayerAsync(player.PlatformId, "testing");
        // Kicking an id that is not online throws, with the message checked next.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => game.KickPlayerAsync("nobody", null));
        Assert.Equal("No player with id 'nobody' is online.", refused.Message);

        await game.SaveWorldAsync();
        Assert.Equal("default", Assert.Single(await game.ListWorldsAsync()).Id);

        // A stop within ten seconds must end in Stopped, not Crashed.
        await game.StopAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(GameServerState.Stopped, game.State);
    }

    [Fact]
    public async Task ACrashEndsInCrashed()
    {
        await using var game = new SimGameAdapter().CreateInstance(
            _servers.Define("doomed", (SimSettings.CrashAfter, "1")), NullLoggerFactory.Instance);

        await game.StartAsync();

        await TestNode.Until(() => game.State == GameServerState.Crashed, "the crash");
    }
}
