/*
 * Drives Torch under Mono through the Torch adapter and the bridge plugin, checking commands,
 * players and plugin settings. TorchBridgeTests share one TorchRun fixture per class, so its tests
 * run against one server, and players or ranks changed by one test remain for the others.
 * FreshTorchTests builds its own TorchRun with Fresh set, initialises and disposes it itself, and
 * checks that a ban made while stopped holds at the next start.
 */
using Ignite.Game;

namespace Ignite.TorchBridge.Tests;

/// <summary>
/// The node's Torch adapter driving the stand-in Torch under Mono through the real bridge plugin: Torch's
/// commands, players and their ranks, and a plugin's settings.
/// </summary>
public sealed class TorchBridgeTests(TorchRun torch) : IClassFixture<TorchRun>
{
    [MonoFact]
    public async Task Torch_commands_answer_through_the_bridge_with_the_prefix_added_when_missing()
    {
        // Sent with no prefix, unlike the second command, and still answered by Torch's plugin
        // list.
        var plugins = await torch.Instance.ExecuteConsoleCommandAsync("plugins");
        // The Motd name and version come from the manifest that TorchRun writes into Motd.zip.
        Assert.Equal("Loaded plugins: Motd (v0.3), Ignite Bridge (v1.0.0)", plugins);

        // An unknown command reaches the caller as an InvalidOperationException, not as an answer
        // string.
        var unknown = await Assert.ThrowsAsync<InvalidOperationException>(() => torch.Instance.ExecuteConsoleCommandAsync("!nosuch"));
        Assert.Equal("Torch has no command '!nosuch'.", unknown.Message);
    }

    [MonoFact]
    public async Task Players_joining_are_seen_with_their_rank_and_a_rank_given_reaches_the_roster()
    {
        // PlayerJoined can fire apart from the test, so the list is locked on every use.
        var joined = new List<PlayerInfo>();
        torch.Instance.PlayerJoined += (_, player) => { lock (joined) joined.Add(player); };

        torch.Client($"join {TorchRun.Alice} Alice");
        torch.Client($"join {TorchRun.Bob} Bob");
        await torch.Until(() => { lock (joined) return joined.Count == 2; });

        // A space master is a moderator to the node, not a plain player.
        Assert.Equal([("Alice", PlayerPrivilege.Admin), ("Bob", PlayerPrivilege.Moderator)],
            joined.OrderBy(p => p.Name).Select(p => (p.Name, p.Privilege)));

        var known = await torch.Instance.KnownPlayers.ListAsync();
        var alice = known.Players.Single(p => p.PlatformId == TorchRun.Alice);
        // The rank change is addressed by the known player's Id, taken from the roster, not by its
        // platform id.
        await torch.Instance.KnownPlayers.ApplyAsync(new GamePlayerChange(GamePlayerActions.Rank, alice.Id, "Moderator"));
        // Polls the live snapshot until the admin shows as Moderator, proving the new rank reached
        // the running server.
        await torch.Until(() => torch.Instance.GetSnapshotAsync().Result.Players
            .Any(p => p.PlatformId == TorchRun.Alice && p.Privilege == PlayerPrivilege.Moderator));
    }

    [MonoFact]
    public async Task A_plugins_settings_are_read_and_saved_through_the_bridge_and_a_bad_value_changes_nothing()
    {
        var plugins = torch.Instance.GamePlugins;
        var before = await plugins.GetConfigAsync(TorchRun.Motd);
        // Message takes its group from its Display attribute, and the others fall into "Settings";
        // the list property Rules is left out of the schema.
        Assert.Equal([("Message", SettingKind.Text, "Greeting"), ("Enabled", SettingKind.Boolean, "Settings"),
                ("DelaySeconds", SettingKind.Integer, "Settings"), ("Mood", SettingKind.Choice, "Settings")],
            before.Schema.Select(s => (s.Key, s.Kind, s.Group)));
        // Unsupported counts the one property left out of the schema, Rules.
        Assert.Equal((1, "Welcome"), (before.Unsupported, before.Values["Message"]));

        // The lowercase "cheerful" is accepted and is read back as "Cheerful".
        await plugins.SaveConfigAsync(TorchRun.Motd, new Dictionary<string, string> { ["Message"] = "Hi there", ["Mood"] = "cheerful" });
        // A refused save keeps none of its values: the valid Message "Lost" is dropped along with
        // the bad DelaySeconds.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => plugins.SaveConfigAsync(TorchRun.Motd,
            new Dictionary<string, string> { ["Message"] = "Lost", ["DelaySeconds"] = "soon" }));
        Assert.Equal("'soon' is not a value DelaySeconds can take.", refused.Message);

        var after = await plugins.GetConfigAsync(TorchRun.Motd);
        Assert.Equal(("Hi there", "Cheerful", "5"), (after.Values["Message"], after.Values["Mood"], after.Values["DelaySeconds"]));
        // Location is the plugin's settings file on disk, so the saved value is checked there as
        // well.
        Assert.Contains("<Message>Hi there</Message>", File.ReadAllText(after.Location!));
    }
}

/// <summary>A fresh Torch: it loads the world Ignite put in place, and a ban made while it is stopped holds at its next start.</summary>
public sealed class FreshTorchTests
{
    [MonoFact]
    public async Task Loads_the_scenario_put_in_place_and_keeps_a_player_banned_while_stopped_out()
    {
        // Fresh gives Torch no save and no dedicated config, only the world as a scenario under
        // Content/CustomWorlds.
        var torch = new TorchRun { Fresh = true };
        await torch.InitializeAsync();
        try
        {
            // The world is named after the scenario folder "Star System", not after the save's
            // session name.
            Assert.Equal("Star System", (await torch.Instance.GetSnapshotAsync()).Extra["world"]);
            // Stopped first so that the ban below is made while Torch is not running.
            await torch.Instance.StopAsync(TorchRun.Patience);

            Assert.Equal("Banned Bob.",
                await torch.Instance.KnownPlayers.ApplyAsync(new GamePlayerChange(GamePlayerActions.Ban, "steam:" + TorchRun.Bob, null)));
            var joined = new List<string>();
            torch.Instance.PlayerJoined += (_, player) => { lock (joined) joined.Add(player.PlatformId!); };
            await torch.Instance.StartAsync();
            await torch.Until(() => torch.Instance.State == GameServerState.Running);
            // The banned player joins first; waiting for the later join gives the earlier line
            // time to be handled before asserting it was never seen.
            torch.Client($"join {TorchRun.Bob} Bob");
            torch.Client($"join {TorchRun.Alice} Alice");
            await torch.Until(() => { lock (joined) return joined.Contains(TorchRun.Alice); });
            lock (joined) Assert.DoesNotContain(TorchRun.Bob, joined);
        }
        finally
        {
            // This test builds its own TorchRun instead of using a fixture, so it must dispose of
            // it itself.
            await torch.DisposeAsync();
        }
    }
}
