using System.IO.Compression;
using System.Reflection;
using System.Reflection.Emit;
using Ignite.Game.SpaceEngineers.Tests;

namespace Ignite.Game.Torch.Tests;

/// <summary>
/// A Space Engineers folder (<see cref="SeFolder"/>) with Torch laid over it: Torch.Server.exe, a
/// /bin/sh script that notes its arguments and stays up; the binaries Torch looks for; and a bridge
/// build to install. The bridge build is this adapter's own assembly under the bridge's name, so its
/// references are real ones; the game's Microsoft.Extensions.Logging.Abstractions is emitted at a
/// version none of them asks for.
/// </summary>
internal sealed class TorchFolder : IDisposable
{
    public static readonly Guid Essentials = new("cbfdd6ab-4cda-4544-a201-f73efa3d46c0");
    /// <summary>
    /// The id in the bridge build's manifest.
    /// </summary>
    public static readonly Guid Bridge = new("5f3c2a1e-8d4b-4e6a-9c7f-1b2d3e4f5a6b");

    private readonly SeFolder _game;

    public TorchFolder(bool withSave)
    {
        _game = new SeFolder(withSave);
        var exe = Path.Combine(Root, "Torch.Server.exe");
        // The same script as the SE1 host: it writes its arguments and then stays up.
        File.WriteAllText(exe, """
            #!/bin/sh
            printf '%s\n' "$IGNITE_INSTANCE_ID" "$@" > launched.tmp && mv launched.tmp launched.txt
            exec sleep 60
            """);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Empty files: only their presence matters here.
        File.WriteAllText(Path.Combine(Binaries, "steamclient64.dll"), "");
        File.WriteAllText(Path.Combine(Binaries, "System.Text.Json.dll"), "");
        // A version no reference asks for, so a redirect is needed to reach it.
        Emit("Microsoft.Extensions.Logging.Abstractions", new Version(11, 0, 0, 0), Binaries);

        Directory.CreateDirectory(BridgeBuild);
        File.Copy(typeof(TorchGameAdapter).Assembly.Location, Path.Combine(BridgeBuild, "Ignite.TorchBridge.dll"));
        // The manifest gives the bridge build its Guid.
        File.WriteAllText(Path.Combine(BridgeBuild, "manifest.xml"), Manifest("Ignite Bridge", Bridge));
    }

    public string Root => _game.Root;
    public string Instance => _game.Instance;
    public string Config => _game.Config;
    public string Binaries => Path.Combine(Root, "DedicatedServer64");
    public string BridgeBuild => Path.Combine(Root, "bridge-build");
    public string Plugins => Path.Combine(Root, "Plugins");
    public string TorchCfg => Path.Combine(Root, "Torch.cfg");

    public GameInstanceDefinition Definition() => new()
    {
        Id = "torch-" + Guid.NewGuid().ToString("N")[..8], Name = "test", AdapterId = "torch",
        InstallPath = Root, DataPath = Path.Combine(Root, "data"), ExtraArguments = ["-extra"],
        AdapterSettings = new Dictionary<string, string>
        {
            ["torch.bridgePath"] = BridgeBuild, ["torch.instance"] = "alpha"
        }
    };

    public static string Manifest(string name, Guid id) => $"""
        <?xml version="1.0"?>
        <PluginManifest xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance" xmlns:xsd="http://www.w3.org/2001/XMLSchema">
          <Name>{name}</Name>
          <Guid>{id}</Guid>
          <Version>v1.2</Version>
        </PluginManifest>
        """;

    /// <summary>A plugin zip in Torch's Plugins folder; without an id, one with no manifest.</summary>
    public string PluginZip(string name, Guid? id)
    {
        Directory.CreateDirectory(Plugins);
        var path = Path.Combine(Plugins, name + ".zip");
        // The writer is declared last, so it is disposed first and flushes the entry before the
        // archive is written.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // Without an id, the zip holds a readme and no manifest.xml.
        using var writer = new StreamWriter(zip.CreateEntry(id is null ? "readme.txt" : "manifest.xml").Open());
        writer.Write(id is { } guid ? Manifest(name, guid) : "not a plugin");
        return path;
    }

    /// <summary>An empty assembly of that name and version, for a binding redirect to find.</summary>
    public static void Emit(string name, Version version, string directory)
    {
        // No key pair is given, so the emitted assembly is not strong-named.
        var assembly = new PersistedAssemblyBuilder(new AssemblyName(name) { Version = version }, typeof(object).Assembly);
        assembly.DefineDynamicModule(name);
        assembly.Save(Path.Combine(directory, name + ".dll"));
    }

    /// <summary>
    /// All files are under SeFolder's root, so disposing it removes them.
    /// </summary>
    public void Dispose() => _game.Dispose();
}
