/*
 * Drives the SE1 host as the node does, through a HostRun fixture that runs it under Mono against
 * the game and exchanges bridge messages. Next waits for a message of a given type that matches a
 * predicate. Command, Ask and Send issue bridge requests, Client types into the game side, and
 * Printed waits for console output. The tests in HostBridgeTests share one running host, so a
 * player who joins in one test may still be online in another. HostStopTests starts a host of its
 * own, because its shutdown ends the process.
 */
using System.Text.Json;
using Ignite.Bridge;

namespace Ignite.SE1Host.Tests;

/// <summary>
/// The SE1 host under Mono against the stand-in game, driven over its bridge as the node drives it: hello and
/// status, console commands and its plugin's command, players and chat with chat commands by privilege, and
/// the world's grids, factions and known players.
/// </summary>
public sealed class HostBridgeTests(HostRun host) : IClassFixture<HostRun>
{
    [MonoFact]
    public async Task Says_hello_with_the_features_the_node_checks_and_reports_the_loaded_world()
    {
        // The first hello, on connecting, may come before the game's version is known; it is said again with it.
        var hello = (await host.Next("hello", h => h.PayloadAs<BridgeHello>()!.GameVersion != null)).PayloadAs<BridgeHello>()!;
        Assert.Equal("1.205.026", hello.GameVersion);
        // Subset only requires these three features; the host may list others.
        Assert.Subset(hello.Features.ToHashSet(), new HashSet<string> { "entities", "factions", "playerDirectory" });

        var status = (await host.Next("status", s => s.PayloadAs<BridgeStatus>()!.State == "running")).PayloadAs<BridgeStatus>()!;
        Assert.Equal(("Alpha", 8), (status.WorldName, status.MaxPlayers));

        var answer = await host.Command("status");
        Assert.True(answer.Success);
        Assert.StartsWith("Running, world 'Alpha'", answer.Output);
    }

    [MonoFact]
    public async Task Loads_its_plugin_whose_command_answers_the_node_after_frames_ran()
    {
        Assert.Contains("Hello", (await host.Command("plugins")).Output);
        Assert.Contains("hello - Says hello", (await host.Command("help")).Output);

        var hello = await host.Command("hello");
        Assert.True(hello.Success);
        // The count must be at least 1, which shows the plugin's Update ran on frames before the
        // command was answered. "Ignite" is the name the node's commands arrive under.
        Assert.Matches(@"^Hello, Ignite, after [1-9]\d* frames\.$", hello.Output);

        var unknown = await host.Command("nosuch thing");
        // Only the first word is looked up, so "nosuch thing" is reported as an unknown command
        // called nosuch.
        Assert.Equal((false, "No command 'nosuch'. Try help."), (unknown.Success, unknown.Output));
    }

    [MonoFact]
    public async Task Relays_players_and_chat_and_runs_chat_commands_by_the_players_privilege()
    {
        // Client lines play the game side: a join with a platform id and a name, or a chat line
        // from that id.
        host.Client("join 76561198000000003 Carol");
        var carol = (await host.Next("playerJoined", p => p.PayloadAs<BridgePlayer>()!.Name == "Carol")).PayloadAs<BridgePlayer>()!;
        Assert.Equal(("76561198000000003", "none"), (carol.PlatformId, carol.Privilege));
        // The welcome comes from the loaded plugin's PlayerJoined handler, sent to the joining
        // player only.
        await host.Printed("Chat Hello to Carol: Welcome, Carol!");

        host.Client("chat 76561198000000003 hi all");
        var chat = (await host.Next("chat")).PayloadAs<BridgeChat>()!;
        Assert.Equal(("Carol", "hi all", "global"), (chat.AuthorName, chat.Message, chat.Channel));

        // An admin command from a player is refused; from a game admin it runs. Neither is relayed as chat.
        host.Client("chat 76561198000000003 !ban 76561198000000009");
        await host.Printed("Chat Server to Carol: 'ban' needs administrator privileges.");
        host.Client("join 76561198000000001 Alice");
        var alice = (await host.Next("playerJoined", p => p.PayloadAs<BridgePlayer>()!.Name == "Alice")).PayloadAs<BridgePlayer>()!;
        Assert.Equal("admin", alice.Privilege);
        host.Client("chat 76561198000000001 !ban 76561198000000009");
        await host.Printed("Chat Server to Alice: Banned 76561198000000009.");
        // Chat commands are not relayed, so no "!ban" line appears in the host's output.
        Assert.DoesNotContain(": !ban", host.Output());

        await host.Send("kick", new BridgeKick { PlatformId = "76561198000000003", Reason = "test" });
        await host.Next("playerLeft", p => p.PayloadAs<BridgePlayer>()!.Name == "Carol");
        // Carol left after the kick, so only Alice is listed. Line endings are normalised to make
        // the comparison hold on any platform.
        Assert.Equal("1 online:\n  Alice (76561198000000001) administrator", (await host.Command("players")).Output?.ReplaceLineEndings("\n"));
    }

    [MonoFact]
    public async Task Lists_and_changes_the_worlds_grids_factions_and_known_players()
    {
        var grids = (await host.Ask("listEntities", new BridgeEmpty())).DataAs<BridgeEntityList>()!.Entities;
        var rover = grids.Single(g => g.Name == "Rover");
        // Stats is keyed by name: "grids" and "pcu" here, and "speed" below.
        Assert.Equal(("Small ship", 2.0, 1000.0, "76561198000000001"), (rover.Kind, rover.Stats["grids"], rover.Stats["pcu"], rover.OwnerId));
        Assert.Equal("Station", grids.Single(g => g.Name == "Base").Kind);

        var stop = await host.Ask("entityAction", new BridgeEntityAction { Action = "stop", Ids = [rover.Id] });
        Assert.Equal((true, 1), (stop.Success, stop.Data!.Value.GetProperty("affected").GetInt32()));
        grids = (await host.Ask("listEntities", new BridgeEmpty())).DataAs<BridgeEntityList>()!.Entities;
        // Listing again after the stop shows the action changed the game state, not just the
        // reply: Rover's speed is now 0.
        Assert.Equal(0, grids.Single(g => g.Name == "Rover").Stats["speed"]);

        var factions = (await host.Ask("listFactions", new BridgeEmpty())).DataAs<BridgeFactionList>()!.Factions;
        Assert.True(factions.Single(f => f.Tag == "TRD").IsNpc);
        var accept = await host.Ask("factionAction", new BridgeFactionChange { Action = "accept", FactionId = "2001", PlayerId = "1002" });
        Assert.Equal((true, "Let Bob into ALP."), (accept.Success, accept.Output));
        var disband = await host.Ask("factionAction", new BridgeFactionChange { Action = "disband", FactionId = "2002" });
        // The disband of faction 2002 is refused, with Success false rather than an exception.
        Assert.False(disband.Success);

        var rank = await host.Ask("playerAction", new BridgePlayerChange { Action = "rank", SteamId = "76561198000000002", Rank = "Moderator" });
        Assert.Equal((true, "Set Bob to Moderator."), (rank.Success, rank.Output));
        var known = (await host.Ask("listKnownPlayers", new BridgeEmpty())).DataAs<BridgeKnownPlayerList>()!;
        Assert.Subset(known.Players.Select(p => p.Name).ToHashSet(), new HashSet<string> { "Alice", "Bob" });
        // Trader Joe does not appear among the known players, even though an NPC faction exists.
        Assert.DoesNotContain(known.Players, p => p.Name == "Trader Joe");
        // The rank set above shows up in the listing, along with Bob's faction id 2001 from the
        // accept.
        Assert.Equal(("Moderator", "2001"), known.Players.Where(p => p.Name == "Bob").Select(p => (p.Rank, p.FactionId)).Single());
    }
}

/// <summary>Stopping: the node's shutdown saves the world and ends the host with exit code 0.</summary>
public sealed class HostStopTests
{
    [MonoFact]
    public async Task Saves_the_world_and_exits_with_code_0_when_the_node_asks_it_to_stop()
    {
        // A host of its own, created and disposed by hand, because the shutdown ends its process
        // and a shared fixture would be left without a host.
        var host = new HostRun();
        await host.InitializeAsync();
        try
        {
            // The timestamp taken before shutdown lets the test show the save file was written
            // again.
            var before = File.GetLastWriteTimeUtc(host.SavePath);
            await host.Send("sendChat", new BridgeChat { AuthorName = "Ignite", Message = "Going down." });
            await host.Printed("Chat Ignite to everyone: Going down.");

            await host.Send("shutdown", new BridgeEmpty());
            // WaitForExit waits up to HostRun.Patience. On timeout, the host's output becomes the
            // failure message.
            Assert.True(host.Process.WaitForExit(HostRun.Patience), host.Output());
            Assert.Equal(0, host.Process.ExitCode);
            Assert.True(File.GetLastWriteTimeUtc(host.SavePath) > before);
            Assert.Contains("<SessionName>Alpha</SessionName>", File.ReadAllText(host.SavePath));
        }
        finally
        {
            await host.DisposeAsync();
        }
    }
}
