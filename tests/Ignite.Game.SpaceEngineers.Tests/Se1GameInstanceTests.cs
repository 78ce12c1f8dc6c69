/*
 * Runs Se1GameInstance on a SeFolder. A shell script stands in for the dedicated host, and
 * GamePeer plays the game's end of the bridge. Definition writes that script into a host-build
 * folder named by the HostPath setting. The script writes the instance id from the environment and
 * its arguments to launched.tmp, renames the file so the test never reads it half-written, then
 * sleeps so the process stays up until stopped. The Unix tests cover the launch arguments and
 * world preparation, a stop during the start, and live control over the bridge; the others edit a
 * stopped server's files and validate install folders.
 */
using Ignite.Bridge;
using Ignite.Game.SE1;
using Microsoft.Extensions.Logging.Abstractions;

namespace Ignite.Game.SpaceEngineers.Tests;

/// <summary>
/// The SE1 adapter on a folder laid out as a dedicated server. The host it launches is a /bin/sh
/// script that notes its arguments; the game's side of the bridge is a <see cref="GamePeer"/> on the
/// instance's pipe, since the real host needs Windows and the game.
/// </summary>
public sealed class Se1GameInstanceTests
{
    /// <summary>
    /// Feature names the peer announces in its hello; the entity, faction and player-list queries
    /// in the bridge test then come back live.
    /// </summary>
    private static readonly string[] Entities = ["entities", "factions", "playerDirectory"];

    private static GameInstanceDefinition Definition(SeFolder folder)
    {
        var build = Directory.CreateDirectory(Path.Combine(folder.Root, "host-build")).FullName;
        var host = Path.Combine(build, Se1Layout.HostExe);
        // The script writes launched.tmp relative to its working directory, and the test looks for
        // it in folder.Root.
        File.WriteAllText(host, """
            #!/bin/sh
            printf '%s\n' "$IGNITE_INSTANCE_ID" "$@" > launched.tmp && mv launched.tmp launched.txt
            exec sleep 60
            """);
        // The script has to be executable to launch; on Windows the tests that launch it are
        // skipped.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(host, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return new GameInstanceDefinition
        {
            Id = "se1-" + Guid.NewGuid().ToString("N")[..8], Name = "test", AdapterId = "se1",
            InstallPath = folder.Root, DataPath = Path.Combine(folder.Root, "data"), ExtraArguments = ["-extra"],
            AdapterSettings = new Dictionary<string, string> { [Se1Settings.HostPath] = build }
        };
    }

    [UnixFact]
    public async Task Start_copies_the_default_scenario_in_selects_it_and_launches_the_host()
    {
        using var folder = new SeFolder(withSave: false);
        var definition = Definition(folder);
        await using var instance = new Se1GameInstance(definition, NullLoggerFactory.Instance);

        await instance.StartAsync();

        var launched = Path.Combine(folder.Root, "launched.txt");
        while (!File.Exists(launched)) await Task.Delay(50).WaitAsync(GamePeer.Patience);
        var world = Path.Combine(folder.Instance, "Saves", "Star System");
        // The first line is the instance id from IGNITE_INSTANCE_ID. Next come the adapter's
        // arguments with the copied world, and the definition's extra argument comes last.
        Assert.Equal([definition.Id, "-instance", folder.Instance, "-watchdog", "30", "-world", world, "-extra"],
            File.ReadAllLines(launched));
        // The scenario copied into Saves was given its session name and online mode, and the
        // config's LoadWorld points at it.
        Assert.Equal("Star System", XmlConfig.ValueOf(Path.Combine(world, "Sandbox.sbc"), "SessionName"));
        Assert.Equal("PUBLIC", XmlConfig.ValueOf(Path.Combine(world, "Sandbox_config.sbc"), "OnlineMode"));
        Assert.Equal(world, XmlConfig.ValueOf(folder.Config, "LoadWorld"));

        await instance.StopAsync(TimeSpan.FromSeconds(1));
        Assert.Equal(GameServerState.Stopped, instance.State);
    }

    [UnixFact]
    public async Task A_stop_while_the_start_prepares_the_world_keeps_the_host_from_launching()
    {
        using var folder = new SeFolder(withSave: false);
        await using var instance = new Se1GameInstance(Definition(folder), NullLoggerFactory.Instance);
        // Stays a completed task if no 'Loading ' line is raised.
        var stop = Task.CompletedTask;
        instance.LogLineReceived += (_, line) =>
        {
            // Stops from inside the log handler once the start reports 'Loading ', while the world
            // is still being prepared; the instance must still end in Stopped.
            if (line.Message.StartsWith("Loading ")) stop = instance.StopAsync(TimeSpan.FromSeconds(1));
        };

        await instance.StartAsync();
        await stop;

        Assert.Equal(GameServerState.Stopped, instance.State);
    }

    [UnixFact]
    public async Task A_running_server_is_driven_over_the_bridge()
    {
        using var folder = new SeFolder(withSave: true);
        var definition = Definition(folder);
        // Answers each request type with a canned result. Unknown types get null and are left
        // unanswered.
        using var game = new GamePeer(definition.Id, new BridgeHello { Features = [.. Entities] }, request => request.Type switch
        {
            "command" => GamePeer.Ok("ran " + request.PayloadAs<BridgeCommand>().Command),
            "save" => GamePeer.Ok("saved"),
            "listEntities" => GamePeer.Ok("", new BridgeEntityList
                { Entities = [new BridgeEntity { Id = "1", Name = "Rover", Kind = "small", X = 1, Y = 2, Z = 3 }] }),
            "entityAction" => GamePeer.Ok("stopped", new { affected = request.PayloadAs<BridgeEntityAction>().Ids.Count }),
            "listFactions" => GamePeer.Ok("", new BridgeFactionList { Factions =
                [new BridgeFaction { Id = "900", Tag = "MIN", Name = "Miners", Members = [new BridgeFactionMember { PlayerId = "144", Name = "Ann", Rank = "founder" }] }] }),
            "listKnownPlayers" => GamePeer.Ok("", new BridgeKnownPlayerList
                { Players = [new BridgeKnownPlayer { IdentityId = "144", Name = "Ann", SteamId = SeFolder.Ann, Online = true }] }),
            _ => null
        },
            ("status", new BridgeStatus { State = "running", MaxPlayers = 8 }),
            ("playerJoined", new BridgePlayer { PlatformId = SeFolder.Ann, Name = "Ann" }));
        await using var instance = new Se1GameInstance(definition, NullLoggerFactory.Instance);
        // Adapts the instance's (sender, value) events to the single-value callback that
        // Raised.First takes.
        var joined = Raised.First<PlayerInfo>(h => instance.PlayerJoined += (_, p) => h(p));
        var chat = Raised.First<GameChatMessage>(h => instance.ChatReceived += (_, m) => h(m));

        await instance.StartAsync();

        // The peer's playerJoined carries no privilege, and the player comes through as Player.
        Assert.Equal(PlayerPrivilege.Player, (await joined).Privilege);
        var snapshot = await instance.GetSnapshotAsync();
        // One player from the attach messages, and MaxPlayers 8 from the status.
        Assert.Equal((GameServerState.Running, 1, 8), (snapshot.State, snapshot.PlayerCount, snapshot.MaxPlayers));
        game.Send("chat", new BridgeChat { AuthorName = "Ann", Message = "o7", Channel = "faction", ChannelName = "MIN" });
        Assert.Equal("MIN", (await chat).ChannelName);

        // A ban is sent to the game as the console command 'ban <id>'.
        await instance.BanPlayerAsync(SeFolder.Bob, null);
        Assert.Equal("ban " + SeFolder.Bob, (await game.NextAsync("command")).PayloadAs<BridgeCommand>().Command);
        // An id with other text in it is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => instance.BanPlayerAsync("1; stop", null));
        Assert.Equal("ran help", await instance.ExecuteConsoleCommandAsync("help"));
        await instance.KickPlayerAsync(SeFolder.Ann, "afk");
        Assert.Equal(SeFolder.Ann, (await game.NextAsync("kick")).PayloadAs<BridgeKick>().PlatformId);
        await instance.SendChatAsync("restart soon");
        Assert.Equal("restart soon", (await game.NextAsync("sendChat")).PayloadAs<BridgeChat>().Message);
        await instance.SaveWorldAsync();

        var grids = await instance.Entities.SnapshotAsync();
        Assert.Equal(new GameEntityPosition(1, 2, 3), Assert.Single(grids.Entities).Position);
        // The peer answers entityAction with the count of ids it was given, so stopping ["1"]
        // reports 1 affected.
        Assert.Equal(1, (await instance.Entities.ApplyAsync("stop", ["1"])).Affected);
        var factions = await instance.Factions.SnapshotAsync();
        Assert.Equal(GameDataSource.Live, factions.Source);
        Assert.Equal(SeFolder.Ann, Assert.Single(Assert.Single(factions.Factions).Members).PlatformId); // from the save
        var players = await instance.KnownPlayers.ListAsync();
        Assert.Equal((GameDataSource.Live, true), (players.Source, Assert.Single(players.Players).Online));
        Assert.NotNull((await instance.ConfigSections[0].ReadAsync()).Unavailable); // not while it runs

        await instance.StopAsync(TimeSpan.FromSeconds(1));
        // Stopping sends 'shutdown' over the bridge.
        await game.NextAsync("shutdown");
        Assert.Equal(GameServerState.Stopped, instance.State);
    }

    [Fact]
    public async Task A_stopped_server_edits_factions_players_and_mods_in_its_files()
    {
        using var folder = new SeFolder(withSave: true);
        await using var instance = new Se1GameInstance(Definition(folder), NullLoggerFactory.Instance);

        // Nothing is running, so factions are read from the save and can be changed.
        var factions = await instance.Factions.SnapshotAsync();
        Assert.True(factions.CanChange);
        Assert.Equal([(SeFolder.Ann, GameFactionRank.Founder), (SeFolder.Bob, GameFactionRank.Member)],
            Assert.Single(factions.Factions).Members.Select(m => (m.PlatformId, m.Rank))); // Bob's from his hash
        // Removes member 155 from faction 900. The save is rewritten, and a backup of Sandbox.sbc
        // is left beside it.
        Assert.Equal("Removed Bob from MIN.", await instance.Factions.ApplyAsync(new("kick", "900", PlayerId: "155")));
        Assert.Single(WorldSave.Load(folder.World).Factions()[0].Members);
        Assert.True(File.Exists(Path.Combine(folder.World, "Sandbox.sbc" + WorldSave.BackupSuffix)));

        var lists = new DedicatedPlayerLists(folder.Config);
        Assert.Equal("Admin", (await instance.KnownPlayers.ListAsync()).Players.Single(p => p.Name == "Bob").Rank);
        // Rank None must clear both Bob's rank in the save and his entry in the config's
        // administrators list.
        await instance.KnownPlayers.ApplyAsync(new("rank", "155", "None"));
        Assert.Equal("None", WorldSave.Load(folder.World).Players().Single(p => p.Name == "Bob").Rank);
        Assert.Empty(lists.Read(DedicatedPlayerLists.Administrators)); // or he would be admin again
        // A ban takes a prefixed platform id. The number goes into the config's banned list, and
        // the player then lists as banned.
        await instance.KnownPlayers.ApplyAsync(new("ban", "steam:76561198000000003"));
        Assert.Equal([76561198000000003UL], lists.Read(DedicatedPlayerLists.Banned));
        Assert.True((await instance.KnownPlayers.ListAsync()).Players.Single(p => p.PlatformId == "76561198000000003").Banned);

        // Mods can be added by id or by a link whose id parameter, here 333, is taken.
        await instance.Mods.ApplyAsync(new("add", ["222", "https://steamcommunity.com/sharedfiles/filedetails/?id=333"]));
        // Position 1 is the front, so 333 moves ahead of the existing 111 and the added 222.
        await instance.Mods.ApplyAsync(new("move", ["333"], Position: 1));
        Assert.Equal(["333", "111", "222"], (await instance.Mods.ListAsync()).Mods.Select(m => m.Id));
    }

    [Fact]
    public async Task Validation_takes_a_laid_out_or_empty_folder_and_says_what_is_wrong_with_another()
    {
        using var folder = new SeFolder(withSave: false);
        var adapter = new Se1GameAdapter();

        // The laid-out folder is valid, and an empty new folder is valid with a warning.
        Assert.True((await adapter.ValidateInstallationAsync(folder.Root)).IsValid);
        var fresh = await adapter.ValidateInstallationAsync(Directory.CreateDirectory(Path.Combine(folder.Root, "new")).FullName);
        Assert.True(fresh.IsValid);
        Assert.Contains(fresh.Warnings, w => w.Contains("downloads it"));
        // A folder holding the server's exe itself is the binaries folder, refused with one error
        // pointing to the folder above.
        var binaries = Path.Combine(folder.Root, "DedicatedServer64");
        File.WriteAllText(Path.Combine(binaries, "SpaceEngineersDedicated.exe"), "");
        var inner = await adapter.ValidateInstallationAsync(binaries);
        Assert.False(inner.IsValid);
        Assert.Contains("folder above it", Assert.Single(inner.Errors));
    }

    /// <summary>
    /// Skips the tests that launch the shell script on Windows by setting Skip in the constructor.
    /// </summary>
    private sealed class UnixFactAttribute : FactAttribute
    {
        public UnixFactAttribute()
        {
            if (OperatingSystem.IsWindows()) Skip = "The host here is a /bin/sh script.";
        }
    }
}
