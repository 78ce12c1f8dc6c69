using Ignite.Core.Instances;
using Ignite.Tests;

namespace Ignite.Game.Sim.Tests;

/// <summary>Sim servers through the instance manager, as the node runs them.</summary>
public sealed class InstanceManagerTests : IDisposable
{
    private readonly SimServers _servers = new();

    public void Dispose() => _servers.Dispose();

    [Fact]
    public async Task AServerAddedIsLoadedAgainAndRestartedAfterACrash()
    {
        // The crash comes after the CrashAfter value of 2; the policy allows one restart, 100 ms
        // after it.
        var definition = _servers.Define("survivor", (SimSettings.CrashAfter, "2")) with
        {
            RestartPolicy = new RestartPolicy(MaxAttempts: 1, InitialDelay: TimeSpan.FromMilliseconds(100)),
        };
        // A first manager adds and saves the server; the second one below has to load it from the
        // same paths.
        await TestNode.Manager(_servers.Paths, new SimGameAdapter()).AddAsync(definition, autoStart: false, CancellationToken.None);

        var manager = TestNode.Manager(_servers.Paths, new SimGameAdapter());
        await manager.LoadAllAsync(CancellationToken.None);
        var instance = Assert.Single(manager.Instances);
        Assert.Equal(definition.AdapterSettings, instance.Definition.AdapterSettings);
        // Resolving by name ignores case.
        Assert.Same(instance, manager.Resolve("SURVIVOR"));

        await instance.StartServerAsync(CancellationToken.None);
        await TestNode.Until(() => instance.RestartAttempts == 1 && instance.State == GameServerState.Running, "the restart");
        await TestNode.Until(() => instance.ChatTail(10).Any(), "chat");

        // The cursor marks the end of what was read, so reading from it repeats none of those
        // lines.
        var (lines, cursor) = instance.LogsSince(0);
        Assert.Contains(lines, l => l.Message == "Server ready");
        Assert.DoesNotContain(instance.LogsSince(cursor).Lines, lines.Contains);
        await manager.StopAllAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(GameServerState.Stopped, instance.State);
    }

    [Fact]
    public async Task ASettingsChangeIsCheckedAgainstTheSchema()
    {
        var manager = TestNode.Manager(_servers.Paths, new SimGameAdapter());
        var instance = await manager.AddAsync(_servers.Define("strict"), autoStart: false, CancellationToken.None);

        var refused = await Assert.ThrowsAsync<SettingsValidationException>(() => manager.UpdateSettingsAsync(
            instance.Id, new Dictionary<string, string> { [SimSettings.Port] = "80" }, CancellationToken.None));
        // Port 80 is below the allowed 1024.
        Assert.Equal("Port must be between 1024 and 65535.", Assert.Single(refused.Errors));

        await manager.UpdateSettingsAsync(instance.Id, new Dictionary<string, string> { [SimSettings.MaxPlayers] = "4" }, CancellationToken.None);
        Assert.Equal("4", manager.Get(instance.Id)!.Definition.AdapterSettings[SimSettings.MaxPlayers]);
    }

    [Fact]
    public async Task TwoServersMayShareAPortButNotBeUpOnItAtOnce()
    {
        var manager = TestNode.Manager(_servers.Paths, new SimGameAdapter());
        var alpha = await manager.AddAsync(_servers.Define("alpha"), autoStart: false, CancellationToken.None);
        // Adding a second server on alpha's port is allowed; only starting it while alpha holds
        // the port is refused.
        var beta = await manager.AddAsync(_servers.Define("beta", (SimSettings.Port, alpha.Definition.AdapterSettings[SimSettings.Port])),
            autoStart: false, CancellationToken.None);
        await manager.UpdateSettingsAsync(beta.Id, new Dictionary<string, string> { [SimSettings.MaxPlayers] = "8" }, CancellationToken.None);

        await alpha.StartServerAsync(CancellationToken.None);
        var clash = await Assert.ThrowsAsync<PortConflictException>(() => beta.StartServerAsync(CancellationToken.None));
        Assert.Equal("alpha", clash.HeldBy);
        // A restart is refused the same way as a start.
        await Assert.ThrowsAsync<PortConflictException>(() => beta.RestartServerAsync(TimeSpan.FromSeconds(10), CancellationToken.None));

        // On a port of its own, beta starts.
        await manager.UpdateSettingsAsync(beta.Id, new Dictionary<string, string> { [SimSettings.Port] = TestNode.FreePort().ToString() },
            CancellationToken.None);
        await beta.StartServerAsync(CancellationToken.None);
        await TestNode.Until(() => beta.State == GameServerState.Running, "beta to run");
        await manager.StopAllAsync(TimeSpan.FromSeconds(10));
    }
}
