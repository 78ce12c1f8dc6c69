/*
 * Gives each test a fresh node folder under the temp directory and builds sim instance definitions
 * in it. Define starts from defaults: a free port, no load delay, one-second join and chat
 * intervals, and a fixed seed. The caller's settings then overwrite these by key. Each definition
 * gets a twelve-character id and an install folder named after the instance.
 */
using Ignite.Core;
using Ignite.Tests;

namespace Ignite.Game.Sim.Tests;

/// <summary>A node data folder in the temp directory, with sim servers defined in it on free ports.</summary>
public sealed class SimServers : IDisposable
{
    public SimServers() => Paths.EnsureCreated();

    public IgniteNodePaths Paths { get; } = new(Path.Combine(Path.GetTempPath(), "ignite-sim-" + Guid.NewGuid().ToString("N")));

    public void Dispose() => Directory.Delete(Paths.Root, true);

    public GameInstanceDefinition Define(string name, params (string Key, string Value)[] settings)
    {
        var id = Guid.NewGuid().ToString("N")[..12];
        var values = new Dictionary<string, string>
        {
            [SimSettings.Port] = TestNode.FreePort().ToString(),
            [SimSettings.LoadSeconds] = "0",
            [SimSettings.JoinInterval] = "1",
            [SimSettings.ChatInterval] = "1",
            [SimSettings.Seed] = "7",
        };
        // A key given more than once keeps its last value.
        foreach (var (key, value) in settings)
            values[key] = value;

        return new GameInstanceDefinition
        {
            Id = id,
            Name = name,
            AdapterId = "sim",
            InstallPath = Directory.CreateDirectory(Path.Combine(Paths.Root, "games", name)).FullName,
            DataPath = Paths.DataPathFor(id),
            AdapterSettings = values,
        };
    }
}
