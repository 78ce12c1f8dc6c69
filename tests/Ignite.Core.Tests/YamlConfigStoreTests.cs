/*
 * Exercises YamlConfigStore in a fresh temp folder that is named from a Guid and deleted in
 * Dispose. The first test saves a settings object and a GameInstanceDefinition under keys, one of
 * them with a slash that becomes a subfolder, and reads both back equal member by member. The
 * second writes a YAML file by hand to check that missing files, missing keys and unknown keys are
 * tolerated, and that Delete reports whether it removed anything.
 */
using Ignite.Core.Configuration;
using Ignite.Game;

namespace Ignite.Core.Tests;

public sealed class YamlConfigStoreTests : IDisposable
{
    /// <summary>
    /// The N format gives 32 hex digits with no dashes, so each test gets a folder of its own.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "ignite-yaml-" + Guid.NewGuid().ToString("N"));
    private readonly YamlConfigStore _store;

    public YamlConfigStoreTests() => _store = new YamlConfigStore(_directory);

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public async Task A_config_and_an_instance_definition_round_trip()
    {
        var config = new SampleConfig { NodeName = "rack-2", WarnMinutes = [10], ExpiresAt = DateTimeOffset.Parse("2030-01-02T03:04:05+02:00") };
        config.Web.Port = 9090;
        var definition = new GameInstanceDefinition
        {
            Id = "lobby",
            Name = "Lobby",
            AdapterId = "se2",
            InstallPath = "/games/se2",
            DataPath = "/data/lobby",
            ExtraArguments = ["-console"],
            AdapterSettings = new Dictionary<string, string> { ["port"] = "27016", ["world"] = "Star System" },
            RestartPolicy = new RestartPolicy(MaxAttempts: 3, InitialDelay: TimeSpan.FromSeconds(7)),
            AutoStart = true,
        };

        await _store.SaveAsync(config, "node");
        await _store.SaveAsync(definition, "instances/lobby");

        // strict: true also fails on members that are present on only one side, so every property
        // must round-trip, including the nested Web.Port and the list WarnMinutes.
        Assert.Equivalent(config, await _store.LoadAsync<SampleConfig>("node"), strict: true);
        Assert.Equivalent(definition, await _store.ReadAsync<GameInstanceDefinition>("instances/lobby"), strict: true);
        // Keys are written in camelCase, as the adapterId line shows, and the key instances/lobby
        // maps to instances/lobby.yaml.
        Assert.Contains("adapterId: se2", File.ReadAllLines(Path.Combine(_directory, "instances", "lobby.yaml")));
        // Only node.yaml and the instances folder exist, so saving writes no other files to the
        // root.
        Assert.Equal(["instances", "node.yaml"], Directory.GetFileSystemEntries(_directory).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task Missing_files_and_keys_give_defaults_and_unknown_keys_are_skipped()
    {
        Directory.CreateDirectory(Path.Combine(_directory, "instances"));
        // The file omits several members, sets only maxAttempts under restartPolicy and adds
        // retired, which matches no member.
        File.WriteAllText(Path.Combine(_directory, "instances", "old.yaml"), """
            id: old
            name: Old
            adapterId: sim
            installPath: /i
            dataPath: /d
            retired: yes
            restartPolicy:
              maxAttempts: 1
            """);

        SampleConfig absent = await _store.LoadAsync<SampleConfig>("node");
        GameInstanceDefinition? old = await _store.ReadAsync<GameInstanceDefinition>("instances/old");

        // A missing file loads as a new object that carries all its initializer defaults.
        Assert.Equivalent(new SampleConfig(), absent, strict: true);
        Assert.False(_store.Exists("node"));
        // The unset members of the record take the defaults of its constructor, so it equals a
        // RestartPolicy built with MaxAttempts 1 alone.
        Assert.Equal(new RestartPolicy(MaxAttempts: 1), old!.RestartPolicy);
        // AdapterSettings is absent from the file and reads as an empty map, not as null.
        Assert.Empty(old.AdapterSettings);
        // Delete returns true when it removed a file and false when there was none.
        Assert.True(_store.Delete("instances/old"));
        Assert.False(_store.Delete("instances/old"));
    }

    /// <summary>
    /// The values set in the first test differ from each of these initializers, so a load that fell
    /// back to defaults would fail the comparison.
    /// </summary>
    public sealed class SampleConfig
    {
        public string NodeName { get; set; } = "node";
        public List<int> WarnMinutes { get; set; } = [15, 5];
        public DateTimeOffset? ExpiresAt { get; set; }
        public DateTimeOffset? RevokedAt { get; set; }
        public WebPart Web { get; set; } = new();
    }

    public sealed class WebPart
    {
        public int Port { get; set; } = 8080;
    }
}
