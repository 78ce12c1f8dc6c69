/*
 * Uses SeFolder, a laid-out dedicated-server folder with or without a world save, to check the
 * code that reads and edits the server's files. DedicatedConfigSection reads the config as a typed
 * schema and saves only while its state callback reports Stopped. DedicatedServerWorlds lists
 * saves and untaken scenarios, and KnownPlayerHistory persists to a JSON file. A
 * SpaceEngineersServer whose bridge is not attached reads from the save and refuses changes.
 */
using Microsoft.Extensions.Logging.Abstractions;

namespace Ignite.Game.SpaceEngineers.Tests;

/// <summary>
/// The dedicated server's files as the library reads and writes them: the config as settings, the
/// worlds in an instance, and the rule that a running server's files are not edited under it.
/// </summary>
public sealed class SaveFileTests
{
    [Fact]
    public async Task The_dedicated_config_reads_as_typed_settings_and_is_written_only_while_stopped()
    {
        using var folder = new SeFolder(withSave: false);
        var state = GameServerState.Stopped;
        // Both providers are lambdas, so changing state later changes what the section sees
        // without building it again.
        var section = new DedicatedConfigSection(() => folder.Instance, () => state);

        var view = await section.ReadAsync();
        Assert.Equal(
        [
            ("ServerName", SettingKind.Text), ("ServerPort", SettingKind.Integer), ("IgnoreLastSession", SettingKind.Boolean),
            ("SessionSettings/GameMode", SettingKind.Choice), ("SessionSettings/InventorySizeMultiplier", SettingKind.Number),
            ("SessionSettings/MaxPlayers", SettingKind.Integer)
        ], view.Schema.Select(s => (s.Key, s.Kind)));
        Assert.Equal(2, view.Unsupported); // the admin and ban lists

        // Keys are paths in the config; the nested MaxPlayers element is found by its name.
        await section.SaveAsync(new Dictionary<string, string> { ["SessionSettings/MaxPlayers"] = "16" });
        Assert.Equal("16", XmlConfig.ValueOf(folder.Config, "MaxPlayers"));
        // An unknown key is refused rather than added.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            section.SaveAsync(new Dictionary<string, string> { ["NoSuchSetting"] = "1" }));
        // Once the state is Running, even a known key is refused.
        state = GameServerState.Running;
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            section.SaveAsync(new Dictionary<string, string> { ["SessionSettings/MaxPlayers"] = "8" }));

        // A value added to a file with its own namespace joins that namespace.
        var other = Path.Combine(folder.Root, "Torch.cfg");
        File.WriteAllText(other, """<TorchConfig xmlns="urn:torch" />""");
        // create: true lets Write add the ChatName element that the file lacks.
        XmlConfig.Write(other, "TorchConfig", new Dictionary<string, string> { ["ChatName"] = "Node" }, create: true);
        Assert.Equal("urn:torch", XmlConfig.Find(XmlConfig.Load(other).Root!, "ChatName")!.Name.NamespaceName);
    }

    [Fact]
    public void Worlds_list_the_saves_newest_first_then_the_scenarios_no_save_has_taken()
    {
        using var folder = new SeFolder(withSave: true);
        var beta = Directory.CreateDirectory(Path.Combine(folder.Instance, "Saves", "Beta")).FullName;
        File.Copy(Path.Combine(folder.World, "Sandbox.sbc"), Path.Combine(beta, "Sandbox.sbc"));
        // Beta's save is backdated a day, so it lists after the fresher save.
        File.SetLastWriteTimeUtc(Path.Combine(beta, "Sandbox.sbc"), DateTime.UtcNow.AddDays(-1));
        // A save folder with no Sandbox.sbc, which does not appear in the list.
        Directory.CreateDirectory(Path.Combine(folder.Instance, "Saves", "Abandoned"));
        // A scenario with the same name as the save Alpha, so it is left out; only the untaken
        // scenario lists, with the 'premade:' prefix.
        var taken = Directory.CreateDirectory(Path.Combine(folder.Root, "Content", "CustomWorlds", "Alpha", "PC")).FullName;
        File.Copy(Path.Combine(folder.World, "Sandbox.sbc"), Path.Combine(taken, "Sandbox.sbc"));

        var worlds = new DedicatedServerWorlds(folder.Root, "Instance");

        Assert.Equal(["Alpha", "Beta", "premade:Star System"], worlds.List().Select(w => w.Id));
        Assert.Null(worlds.DefaultWorld());
        // With no world named, CurrentWorld returns SeFolder's save folder.
        Assert.Equal(folder.World, worlds.CurrentWorld(null));
        Assert.Equal((27020, 8766), worlds.Ports());
    }

    [Fact]
    public void A_player_first_paired_from_the_save_gets_a_first_seen_time_when_seen()
    {
        using var folder = new SeFolder(withSave: false);
        var history = new KnownPlayerHistory(Path.Combine(folder.Root, "known.json"));

        // Learn pairs the platform id with the save's identity but sets no first-seen time.
        history.Learn(SeFolder.Ann, "144", "Ann");
        Assert.Null(history.Find(SeFolder.Ann)!.FirstSeen);
        // Seen sets both times at once. A second KnownPlayerHistory reading the same file shows
        // they were saved.
        history.Seen(SeFolder.Ann, "Ann");

        var ann = new KnownPlayerHistory(Path.Combine(folder.Root, "known.json")).Find(SeFolder.Ann)!;
        Assert.NotNull(ann.FirstSeen);
        Assert.Equal(ann.LastSeen, ann.FirstSeen);
    }

    [Fact]
    public async Task A_running_server_that_cannot_be_asked_is_read_from_its_save_and_not_changed()
    {
        using var folder = new SeFolder(withSave: true);
        // Nothing serves the 'unattached' pipe, so the bridge cannot answer and the server must
        // read the save.
        await using var bridge = new SpaceEngineersBridgeClient("unattached", "game", TimeSpan.FromSeconds(1), NullLogger.Instance);
        // The state callback reports Running, so file edits are refused even though the bridge is
        // down.
        var server = new SpaceEngineersServer(bridge, () => GameServerState.Running, () => folder.World,
            () => folder.Config, _ => true, new KnownPlayerHistory(Path.Combine(folder.Root, "known.json")), () => []);
        var factions = new SpaceEngineersFactions(server);

        var snapshot = await factions.SnapshotAsync();
        Assert.Equal((GameDataSource.Save, false, 1), (snapshot.Source, snapshot.CanChange, snapshot.Factions.Count));
        await Assert.ThrowsAsync<InvalidOperationException>(() => factions.ApplyAsync(new("kick", "900", PlayerId: "155")));
        await Assert.ThrowsAsync<InvalidOperationException>(() => new SpaceEngineersMods(server).ApplyAsync(new("remove", ["111"])));
        // No backup copy beside Sandbox.sbc, which shows the save was not rewritten.
        Assert.False(File.Exists(Path.Combine(folder.World, "Sandbox.sbc" + WorldSave.BackupSuffix)));
    }
}
