/*
 * Gives the Rust tests a throwaway node folder and GameInstanceDefinitions inside it, each with
 * its own install folder and a free RCON port. StandIn copies a program built alongside the tests
 * into a target folder. It finds the program by walking up from the test output to the folder that
 * holds Ignite.slnx, and it uses the configuration the tests were built with.
 */
using Ignite.Core;
using Ignite.Tests;

namespace Ignite.Game.Rust.Tests;

/// <summary>
/// A node data folder in the temp directory, with Rust servers defined in it on free ports, and the
/// stand-ins of stubs/ (built with these tests) copied where a run puts them.
/// </summary>
public sealed class RustServers : IDisposable
{
    /// <summary>
    /// EnsureCreated runs before any test uses Paths, so definitions and copies can be made right
    /// away.
    /// </summary>
    public RustServers() => Paths.EnsureCreated();

    public IgniteNodePaths Paths { get; } = new(Path.Combine(Path.GetTempPath(), "ignite-rust-" + Guid.NewGuid().ToString("N")));

    public void Dispose() => Directory.Delete(Paths.Root, true);

    public GameInstanceDefinition Define(string name, params (string Key, string Value)[] settings)
    {
        // The first 12 of the Guid's 32 hex digits serve as the instance id.
        var id = Guid.NewGuid().ToString("N")[..12];
        // Each server gets a free RCON port by default; the settings passed in are applied
        // afterwards and can replace it.
        var values = new Dictionary<string, string> { [RustSettings.RconPort] = TestNode.FreePort().ToString() };
        foreach (var (key, value) in settings)
            values[key] = value;

        return new GameInstanceDefinition
        {
            Id = id,
            Name = name,
            AdapterId = "rust",
            InstallPath = Directory.CreateDirectory(Path.Combine(Paths.Root, "games", name)).FullName,
            DataPath = Paths.DataPathFor(id),
            AdapterSettings = values,
        };
    }

    /// <summary>Copies the build of stubs/<paramref name="project"/> into a folder.</summary>
    public static void StandIn(string project, string into)
    {
        var output = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        // For an output path ending in bin/Debug/net10.0, the name of the parent folder is Debug,
        // which picks the matching build under stubs.
        var configuration = Path.GetFileName(Path.GetDirectoryName(output))!;
        var root = output;
        // Walks up until a folder holds Ignite.slnx; reaching the root of the file system throws
        // instead of looping.
        while (!File.Exists(Path.Combine(root, "Ignite.slnx")))
            root = Path.GetDirectoryName(root) ?? throw new DirectoryNotFoundException("No Ignite.slnx above the tests.");

        var build = Path.Combine(root, "stubs", project, "bin", configuration, "net10.0");
        foreach (var file in Directory.GetFiles(build, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(into, Path.GetRelativePath(build, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }

        // Folders are recreated as well, so the empty ones in the build are not lost.
        foreach (var folder in Directory.GetDirectories(build, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(into, Path.GetRelativePath(build, folder)));
    }
}
