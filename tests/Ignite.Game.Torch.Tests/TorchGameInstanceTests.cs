/*
 * Runs TorchGameInstance against a TorchFolder end to end: installation checks, the work
 * StartAsync does before launching, and the traffic with a running Torch. The launch test reads
 * launched.txt, which the shell script fills with the instance id from IGNITE_INSTANCE_ID followed
 * by its arguments. In the bridge tests a GamePeer takes the instance id, answers requests through
 * a switch on their type, and pushes scripted messages once connected. Raised.First turns the
 * instance's events into awaitable tasks. Tests marked UnixFact are skipped on Windows.
 */
using System.Text.Json;
using Ignite.Bridge;
using Ignite.Game.SpaceEngineers;
using Ignite.Game.SpaceEngineers.Tests;
using Ignite.Game.Torch.Plugins;
using Microsoft.Extensions.Logging.Abstractions;

namespace Ignite.Game.Torch.Tests;

/// <summary>
/// The Torch adapter on a laid-out <see cref="TorchFolder"/>. Torch.Server.exe is a /bin/sh script;
/// the bridge plugin's side of the pipe is a <see cref="GamePeer"/>, since Torch needs Windows.
/// </summary>
public sealed class TorchGameInstanceTests
{
    [Fact]
    public async Task Validation_takes_Torch_with_or_without_the_game_and_refuses_a_folder_without_Torch()
    {
        using var torch = new TorchFolder(withSave: false);
        var adapter = new TorchGameAdapter();

        // Checked in three steps, each removing more: the full folder, then without
        // DedicatedServer64, then without Torch.Server.exe.
        Assert.True((await adapter.ValidateInstallationAsync(torch.Root)).IsValid);
        Directory.Delete(torch.Binaries, recursive: true);
        var gameless = await adapter.ValidateInstallationAsync(torch.Root);
        Assert.True(gameless.IsValid);
        // Without the game binaries the install still counts as valid; only a warning is raised.
        Assert.Contains(gameless.Warnings, w => w.Contains("downloads it"));
        File.Delete(Path.Combine(torch.Root, "Torch.Server.exe"));
        var bare = await adapter.ValidateInstallationAsync(torch.Root);
        Assert.False(bare.IsValid);
        Assert.Contains(bare.Errors, e => e.StartsWith("No Torch.Server.exe"));
    }

    [UnixFact]
    public async Task Start_installs_the_bridge_and_its_redirects_reconciles_plugins_puts_the_world_in_place_and_launches_Torch()
    {
        using var torch = new TorchFolder(withSave: false);
        // Essentials is both installed as a zip and wanted in the data folder before start, so the
        // Registered check below shows that StartAsync reconciled Torch.cfg.
        torch.PluginZip("Essentials", TorchFolder.Essentials);
        var definition = torch.Definition();
        new TorchPluginFolder(torch.Root, definition.DataPath).Want(TorchFolder.Essentials, true);
        await using var instance = new TorchGameInstance(definition, NullLoggerFactory.Instance);

        await instance.StartAsync();

        // Polled every 50 ms; the script writes launched.tmp and renames it, so the file is whole
        // once it exists.
        var launched = Path.Combine(torch.Root, "launched.txt");
        while (!File.Exists(launched)) await Task.Delay(50).WaitAsync(GamePeer.Patience);
        // The first line is the instance id, then -nogui -autostart, -instancename taken from
        // torch.instance, and ExtraArguments last.
        Assert.Equal([definition.Id, "-nogui", "-autostart", "-instancename", "alpha", "-extra"], File.ReadAllLines(launched));
        Assert.True(File.Exists(Path.Combine(torch.Plugins, "IgniteBridge", "manifest.xml")));
        Assert.Contains("newVersion=\"11.0.0.0\"", File.ReadAllText(Path.Combine(torch.Root, "Torch.Server.exe.config")));
        Assert.Equal([TorchFolder.Essentials], new TorchPluginFolder(torch.Root, definition.DataPath).Registered());
        // There is no save, so LoadWorld is set to a world named after the shipped Star System
        // scenario under Instance/Saves.
        var world = Path.Combine(torch.Instance, "Saves", "Star System");
        Assert.Equal(world, XmlConfig.ValueOf(torch.Config, "LoadWorld"));
        Assert.Equal(world, instance.WorldDirectory);

        await instance.StopAsync(TimeSpan.FromSeconds(1));
        Assert.Equal(GameServerState.Stopped, instance.State);
    }

    [UnixFact]
    public async Task A_running_Torch_is_driven_over_the_bridge()
    {
        using var torch = new TorchFolder(withSave: true);
        var definition = torch.Definition();
        // The hello advertises four features, and the handler returns null for any request type it
        // does not list. The status and playerJoined messages follow the connection, so the
        // instance learns of a MaxPlayers of 8 and of Ann without asking.
        using var game = new GamePeer(definition.Id,
            new BridgeHello { Features = ["serverLifecycle", "pluginConfig", "factions", "playerDirectory"] },
            request => request.Type switch
            {
                "command" => GamePeer.Ok("ran " + request.PayloadAs<BridgeCommand>().Command),
                "save" or "unload" => GamePeer.Ok(request.Type),
                "getPluginConfig" => GamePeer.Ok("", new BridgePluginConfig
                {
                    Fields = [new BridgeSettingField { Key = "Motd", Label = "MOTD", Kind = "boolean" }],
                    Values = new Dictionary<string, string> { ["Motd"] = "true" }
                }),
                "listFactions" => GamePeer.Ok("", new BridgeFactionList { Factions = [new BridgeFaction { Id = "900", Tag = "MIN", Name = "Miners" }] }),
                "listKnownPlayers" => GamePeer.Ok("", new BridgeKnownPlayerList
                    { Players = [new BridgeKnownPlayer { IdentityId = "144", Name = "Ann", SteamId = SeFolder.Ann, Online = true }] }),
                _ => null
            },
            ("status", new BridgeStatus { State = "running", MaxPlayers = 8 }),
            ("playerJoined", new BridgePlayer { PlatformId = SeFolder.Ann, Name = "Ann" }));
        await using var instance = new TorchGameInstance(definition, NullLoggerFactory.Instance);
        // Subscribed before StartAsync, because the peer's playerJoined can arrive while the start
        // is still under way.
        var joined = Raised.First<PlayerInfo>(h => instance.PlayerJoined += (_, p) => h(p));
        var chat = Raised.First<GameChatMessage>(h => instance.ChatReceived += (_, m) => h(m));

        await instance.StartAsync();

        Assert.Equal(SeFolder.Ann, (await joined).PlatformId);
        game.Send("chat", new BridgeChat { AuthorName = "Ann", Message = "o7", Channel = "faction", ChannelName = "MIN" });
        Assert.Equal("MIN", (await chat).ChannelName);
        // Bob is promoted without having joined; the snapshot below still holds Ann alone, now as
        // Admin.
        game.Send("playerPromoted", new BridgePlayer { PlatformId = SeFolder.Ann, Name = "Ann", Privilege = "admin" });
        game.Send("playerPromoted", new BridgePlayer { PlatformId = SeFolder.Bob, Name = "Bob", Privilege = "admin" });
        Assert.Equal("ran !help", await instance.ExecuteConsoleCommandAsync("!help")); // after the promotions, on one pipe
        var snapshot = await instance.GetSnapshotAsync();
        // MaxPlayers comes from the bridge's status, 8, not the 4 in the dedicated config.
        Assert.Equal((GameServerState.Running, 8), (snapshot.State, snapshot.MaxPlayers));
        Assert.Equal((SeFolder.Ann, PlayerPrivilege.Admin), snapshot.Players.Select(p => (p.PlatformId, p.Privilege)).Single());

        await instance.KickPlayerAsync(SeFolder.Ann, "afk");
        // NextAsync waits for the peer to receive the named request and returns it, so its payload
        // can be checked.
        Assert.Equal(SeFolder.Ann, (await game.NextAsync("kick")).PayloadAs<BridgeKick>().PlatformId);
        await instance.SendChatAsync("restart soon");
        Assert.Equal("restart soon", (await game.NextAsync("sendChat")).PayloadAs<BridgeChat>().Message);
        await instance.SaveWorldAsync();
        // The plugin is addressed by Essentials' guid string, and the bridge's boolean field kind
        // becomes SettingKind.Boolean.
        Assert.Equal(SettingKind.Boolean, Assert.Single((await instance.GamePlugins.GetConfigAsync(TorchFolder.Essentials.ToString())).Schema).Kind);
        var factions = await instance.Factions.SnapshotAsync();
        // Live, as both lists are answered by the peer's listFactions and listKnownPlayers
        // handlers.
        Assert.Equal((GameDataSource.Live, "MIN"), (factions.Source, Assert.Single(factions.Factions).Tag));
        Assert.Equal(GameDataSource.Live, (await instance.KnownPlayers.ListAsync()).Source);

        // Stopping only the server leaves the instance Idle; the later StopAsync sends shutdown
        // over the pipe and reaches Stopped, after which the snapshot has no uptime.
        await instance.StopServerAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(GameServerState.Idle, instance.State);
        await instance.StopAsync(TimeSpan.FromSeconds(1));
        await game.NextAsync("shutdown");
        Assert.Equal(GameServerState.Stopped, instance.State);
        Assert.Null((await instance.GetSnapshotAsync()).Uptime);
    }

    [UnixFact]
    public async Task A_bridge_whose_hello_has_no_feature_list_is_taken_for_an_older_one()
    {
        using var torch = new TorchFolder(withSave: true);
        var definition = torch.Definition();
        // The hello is raw JSON so features can be an explicit null, and every request goes
        // unanswered.
        using var game = new GamePeer(definition.Id,
            JsonDocument.Parse("""{"bridgeVersion":"0.9","features":null}""").RootElement, _ => null);
        await using var instance = new TorchGameInstance(definition, NullLoggerFactory.Instance);
        // Only a line mentioning an older Ignite bridge completes the task; other log lines pass
        // through.
        var warned = Raised.First<GameLogLine>(h => instance.LogLineReceived += (_, line) =>
        {
            if (line.Message.Contains("older Ignite bridge")) h(line);
        });

        await instance.StartAsync();

        Assert.Equal(GameLogLevel.Warning, (await warned).Level);
        await instance.StopAsync(TimeSpan.FromSeconds(1));
    }

    private sealed class UnixFactAttribute : FactAttribute
    {
        public UnixFactAttribute()
        {
            // On Windows the shell script cannot run as Torch.Server.exe, so the test is skipped
            // there.
            if (OperatingSystem.IsWindows()) Skip = "Torch.Server.exe here is a /bin/sh script.";
        }
    }
}
