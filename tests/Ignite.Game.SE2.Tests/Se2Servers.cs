using Ignite.Core;

namespace Ignite.Game.SE2.Tests;

/// <summary>A node data folder in the temp directory, with SE2 servers defined on the stand-in SpaceEngineers2.exe.</summary>
public sealed class Se2Servers : IDisposable
{
    /// <summary>The collection of the tests whose servers host on 127.0.0.1:27015, which the game hard-codes: one at a time.</summary>
    public const string Port = "127.0.0.1:27015";

    /// <summary>
    /// The node's folders exist before any server is defined.
    /// </summary>
    public Se2Servers() => Paths.EnsureCreated();

    public IgniteNodePaths Paths { get; } = new(Path.Combine(Path.GetTempPath(), "ignite-se2-" + Guid.NewGuid().ToString("N")));

    /// <summary>Where the game's client keeps its data: the folder the XDG config home is moved to.</summary>
    public string UserConfig => Path.Combine(Paths.Root, "home");

    /// <summary>The stand-in's build, which is an SE2 install as the adapter sees one.</summary>
    public static string StandIn
    {
        get
        {
            // The trailing separator is trimmed so GetDirectoryName gives the parent: from
            // bin/Debug/net10.0/ the configuration is Debug.
            var output = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
            var configuration = Path.GetFileName(Path.GetDirectoryName(output))!;
            var root = output;
            // Walks up to the solution's root. It throws if the root of the drive is reached
            // without finding one.
            while (!File.Exists(Path.Combine(root, "Ignite.slnx")))
                root = Path.GetDirectoryName(root) ?? throw new DirectoryNotFoundException("No Ignite.slnx above the tests.");
            return Path.Combine(root, "stubs", "SpaceEngineers2", "bin", configuration, "net10.0");
        }
    }

    public void Dispose() => Directory.Delete(Paths.Root, true);

    public GameInstanceDefinition Define(string name, params (string Key, string Value)[] settings)
    {
        // Twelve hex digits of a GUID, unique per definition.
        var id = Guid.NewGuid().ToString("N")[..12];
        return new GameInstanceDefinition
        {
            Id = id,
            Name = name,
            AdapterId = "se2",
            InstallPath = StandIn,
            DataPath = Paths.DataPathFor(id),
            AdapterSettings = settings.ToDictionary(s => s.Key, s => s.Value),
            Environment = new Dictionary<string, string> { ["XDG_CONFIG_HOME"] = UserConfig },
        };
    }

    /// <summary>An empty file where the bridge is looked for: the stand-in is told of it and cannot load it.</summary>
    public string Bridge()
    {
        var path = Path.Combine(Paths.Root, "Ignite.Se2Bridge.dll");
        // An empty file, so no bridge can be loaded from it.
        File.WriteAllBytes(path, []);
        return path;
    }
}
