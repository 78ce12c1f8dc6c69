using System.IO.Compression;
using System.Reflection;
using Ignite.Game;
using Ignite.Game.Torch;
using Microsoft.Extensions.Logging.Abstractions;

namespace Ignite.TorchBridge.Tests;

/// <summary>
/// A Torch server as the node runs one: a folder laid out with the stand-in Torch and the stand-in game, the
/// Motd plugin's zip enabled, started through the Torch adapter's <see cref="TorchGameInstance"/>, whose
/// preparation copies the bridge plugin in. Linux cannot run Torch.Server.exe itself, so the folder's
/// Torch.Server.exe is a script that runs the stand-in's (renamed Torch.Server.Mono.exe) under Mono.
/// Players act through the stand-in game's clients.txt.
/// </summary>
public sealed class TorchRun : IAsyncLifetime
{
    /// <summary>
    /// Until polls every 50 ms, so it checks up to about 600 times before it fails.
    /// </summary>
    public static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);
    public const string Motd = "73a80ed4-0927-444a-81cb-742a3ac2b7d3";
    /// <summary>
    /// Interpolated into World, which is why these two are constants.
    /// </summary>
    public const string Alice = "76561198000000001", Bob = "76561198000000002";

    /// <summary>Where mono is, or null when it is not installed (or not needed: on Windows Torch runs itself).</summary>
    public static readonly string? Mono = OperatingSystem.IsWindows() ? null : (Environment.GetEnvironmentVariable("PATH") ?? "")
        .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
        .Select(folder => Path.Combine(folder, "mono"))
        .FirstOrDefault(File.Exists);

    /// <summary>Alice is an admin and Bob a space master; both are in Alpha Corp.</summary>
    private const string World = $"""
        <MyObjectBuilder_Checkpoint>
          <SessionName>Alpha</SessionName>
          <Settings><MaxPlayers>8</MaxPlayers></Settings>
          <Identities>
            <MyObjectBuilder_Identity><IdentityId>1001</IdentityId><DisplayName>Alice</DisplayName></MyObjectBuilder_Identity>
            <MyObjectBuilder_Identity><IdentityId>1002</IdentityId><DisplayName>Bob</DisplayName></MyObjectBuilder_Identity>
          </Identities>
          <AllPlayersData><dictionary>
            <item><Key><ClientId>{Alice}</ClientId></Key><Value><IdentityId>1001</IdentityId><PromoteLevel>Admin</PromoteLevel></Value></item>
            <item><Key><ClientId>{Bob}</ClientId></Key><Value><IdentityId>1002</IdentityId><PromoteLevel>SpaceMaster</PromoteLevel></Value></item>
          </dictionary></AllPlayersData>
          <Factions><Factions>
            <MyObjectBuilder_Faction><FactionId>2001</FactionId><Tag>ALP</Tag><Name>Alpha Corp</Name><FactionTypeString>PlayerMade</FactionTypeString>
              <Members>
                <MyObjectBuilder_FactionMember><PlayerId>1001</PlayerId><IsLeader>true</IsLeader><IsFounder>true</IsFounder></MyObjectBuilder_FactionMember>
                <MyObjectBuilder_FactionMember><PlayerId>1002</PlayerId></MyObjectBuilder_FactionMember>
              </Members>
            </MyObjectBuilder_Faction>
          </Factions></Factions>
        </MyObjectBuilder_Checkpoint>
        """;

    private readonly List<string> _lines = [];

    /// <summary>A fresh install: no dedicated config and no save, only the world as a scenario in Content/CustomWorlds.</summary>
    public bool Fresh { get; init; }

    /// <summary>
    /// Created as the fixture is built, even when the tests are skipped; DisposeAsync removes it.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("ignite-torch-").FullName;
    public TorchGameInstance Instance { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // Instance stays null here, which DisposeAsync checks for.
        if (Mono is null) return;
        // Renamed as in the SE1 test, so the launcher can take Torch.Server.exe.
        foreach (var file in Directory.GetFiles(Build("TorchBuild")))
            File.Copy(file, Path.Combine(Root, Path.GetFileName(file).Replace("Torch.Server.exe", "Torch.Server.Mono.exe")));
        var launcher = Path.Combine(Root, "Torch.Server.exe");
        File.WriteAllText(launcher, "#!/bin/sh\nexec mono \"$(dirname \"$0\")/Torch.Server.Mono.exe\" \"$@\"\n");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(launcher, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var binaries = Directory.CreateDirectory(Path.Combine(Root, "DedicatedServer64")).FullName;
        foreach (var file in Directory.GetFiles(Build("GameBuild")))
            File.Copy(file, Path.Combine(binaries, Path.GetFileName(file)));
        // The files by which Torch's layout check knows a dedicated server; the stand-in game is all in Sandbox.Game.dll.
        File.WriteAllText(Path.Combine(binaries, "VRage.Library.dll"), "");
        File.WriteAllText(Path.Combine(binaries, "steamclient64.dll"), "");
        Directory.CreateDirectory(Path.Combine(Root, "Content", "Data"));

        // A fresh install keeps the world as a scenario and writes no config. Otherwise the world
        // is a save, and the config's LoadWorld points at it.
        var world = Directory.CreateDirectory(Fresh ? Path.Combine(Root, "Content", "CustomWorlds", "Star System")
            : Path.Combine(Root, "Instance", "Saves", "Alpha")).FullName;
        File.WriteAllText(Path.Combine(world, "Sandbox.sbc"), World);
        if (!Fresh)
            File.WriteAllText(Path.Combine(Root, "Instance", "SpaceEngineers-Dedicated.cfg"),
                $"<MyConfigDedicated><LoadWorld>{world}</LoadWorld></MyConfigDedicated>");

        Directory.CreateDirectory(Path.Combine(Root, "Plugins"));
        // The zip is closed at the end of this block, before the adapter reads it. The manifest
        // writer is disposed first, so its text is flushed into the entry.
        using (var zip = ZipFile.Open(Path.Combine(Root, "Plugins", "Motd.zip"), ZipArchiveMode.Create))
        {
            zip.CreateEntryFromFile(Path.Combine(Build("PluginBuild"), "MotdPlugin.dll"), "MotdPlugin.dll");
            using var manifest = new StreamWriter(zip.CreateEntry("manifest.xml").Open());
            // This Guid must equal Motd, the id the plugin is enabled and addressed by.
            manifest.Write($"<PluginManifest><Name>Motd</Name><Guid>{Motd}</Guid><Version>v0.3</Version></PluginManifest>");
        }

        // Created here as the Torch adapter creates it: the node offers Torch on Windows only.
        Instance = (TorchGameInstance)new TorchGameAdapter().CreateInstance(new GameInstanceDefinition
        {
            Id = "torch-" + Guid.NewGuid().ToString("N")[..8], Name = "test", AdapterId = "torch",
            InstallPath = Root, DataPath = Path.Combine(Root, "data"),
            AdapterSettings = new Dictionary<string, string> { ["torch.bridgePath"] = Build("BridgeBuild") }
        }, NullLoggerFactory.Instance);
        Instance.LogLineReceived += (_, line) => { lock (_lines) _lines.Add(line.Message); };
        // The plugin is enabled before the first start, so Torch loads it then.
        await Instance.GamePlugins.SetEnabledAsync(Motd, true);

        await Instance.StartAsync();
        await Until(() => Instance.State == GameServerState.Running);
    }

    /// <summary>Something a player does, as a line of the stand-in game's clients.txt.</summary>
    public void Client(string line) => File.AppendAllText(Path.Combine(Root, "Instance", "clients.txt"), line + "\n");

    /// <summary>Waits for <paramref name="done"/>, failing with what Torch printed.</summary>
    public async Task Until(Func<bool> done)
    {
        var deadline = DateTime.UtcNow + Patience;
        while (!done())
        {
            if (DateTime.UtcNow > deadline)
                lock (_lines) throw new TimeoutException("Torch's output:\n" + string.Join("\n", _lines));
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Single throws when a build path is missing or given twice in the assembly metadata.
    /// </summary>
    private static string Build(string name) => typeof(TorchRun).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .Single(a => a.Key == name).Value!;

    public async Task DisposeAsync()
    {
        if (Instance is not null)
        {
            // The stop is given 10 seconds before disposal.
            await Instance.StopAsync(TimeSpan.FromSeconds(10));
            await Instance.DisposeAsync();
        }
        Directory.Delete(Root, recursive: true);
    }
}

/// <summary>A test that runs Torch under Mono; skipped where Mono is not installed.</summary>
public sealed class MonoFactAttribute : FactAttribute
{
    public MonoFactAttribute()
    {
        if (TorchRun.Mono is null) Skip = "Runs the stand-in Torch under Mono through a /bin/sh launcher: needs Linux with mono (apt-get install mono-runtime libmono-system-io-compression4.0-cil).";
    }
}
