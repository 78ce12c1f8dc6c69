/*
 * Starts the host executable under Mono in a temporary server folder and holds the node's end of
 * its named pipe. InitializeAsync copies the host build into Root and lays out the game, plugin
 * and world with LayOut. It then launches the process with IGNITE_INSTANCE_ID and LD_PRELOAD,
 * connects to the pipe named from that id, and starts a background reader that adds each received
 * line, parsed as a BridgeEnvelope, to a shared list. Next and Printed poll that list and the
 * captured output every 50 ms until Patience runs out. Send serialises writes, and Ask pairs a
 * request with the commandResult carrying its correlation id.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Reflection;
using System.Text.Json;
using Ignite.Bridge;

namespace Ignite.SE1Host.Tests;

/// <summary>
/// One run of Ignite.SE1Host.exe under Mono, as the node starts it: a server folder with the stand-in game in
/// DedicatedServer64, a world in Instance/Saves, the test plugin in Plugins, IGNITE_INSTANCE_ID set; and the
/// node's end of its pipe. Players act through the stand-in's clients.txt; what they are sent is in the output.
/// </summary>
public sealed class HostRun : IAsyncLifetime
{
    /// <summary>
    /// Limit for the pipe connect and for each Next or Printed wait, so a failing wait throws after
    /// about 20 seconds plus at most one 50 ms pause.
    /// </summary>
    public static readonly TimeSpan Patience = TimeSpan.FromSeconds(20);

    /// <summary>Where mono is, or null when it is not installed.</summary>
    public static readonly string? Mono = (Environment.GetEnvironmentVariable("PATH") ?? "")
        .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
        .Select(folder => Path.Combine(folder, "mono"))
        .FirstOrDefault(File.Exists);

    /// <summary>
    /// Written by LayOut as Sandbox.sbc under Instance/Saves/Alpha, the same path SavePath gives,
    /// so tests can read back what the host saves.
    /// </summary>
    public const string World = """
        <MyObjectBuilder_Checkpoint>
          <SessionName>Alpha</SessionName>
          <Settings><MaxPlayers>8</MaxPlayers></Settings>
          <Identities>
            <MyObjectBuilder_Identity><IdentityId>1001</IdentityId><DisplayName>Alice</DisplayName></MyObjectBuilder_Identity>
            <MyObjectBuilder_Identity><IdentityId>1002</IdentityId><DisplayName>Bob</DisplayName></MyObjectBuilder_Identity>
            <MyObjectBuilder_Identity><IdentityId>1003</IdentityId><DisplayName>Trader Joe</DisplayName></MyObjectBuilder_Identity>
          </Identities>
          <AllPlayersData><dictionary>
            <item><Key><ClientId>76561198000000001</ClientId></Key><Value><IdentityId>1001</IdentityId><PromoteLevel>Admin</PromoteLevel></Value></item>
            <item><Key><ClientId>76561198000000002</ClientId></Key><Value><IdentityId>1002</IdentityId></Value></item>
          </dictionary></AllPlayersData>
          <Factions><Factions>
            <MyObjectBuilder_Faction><FactionId>2001</FactionId><Tag>ALP</Tag><Name>Alpha Corp</Name><FactionTypeString>PlayerMade</FactionTypeString>
              <Members><MyObjectBuilder_FactionMember><PlayerId>1001</PlayerId><IsLeader>true</IsLeader><IsFounder>true</IsFounder></MyObjectBuilder_FactionMember></Members>
              <JoinRequests><MyObjectBuilder_FactionMember><PlayerId>1002</PlayerId></MyObjectBuilder_FactionMember></JoinRequests>
            </MyObjectBuilder_Faction>
            <MyObjectBuilder_Faction><FactionId>2002</FactionId><Tag>TRD</Tag><Name>Traders</Name><FactionTypeString>Trader</FactionTypeString>
              <Members><MyObjectBuilder_FactionMember><PlayerId>1003</PlayerId><IsFounder>true</IsFounder></MyObjectBuilder_FactionMember></Members>
            </MyObjectBuilder_Faction>
          </Factions></Factions>
          <Grids>
            <MyObjectBuilder_CubeGrid><EntityId>3001</EntityId><DisplayName>Rover</DisplayName><GridSizeEnum>Small</GridSizeEnum><BlockCount>40</BlockCount><PCU>900</PCU><Owner>1001</Owner><Group>1</Group><Position x="10" y="0" z="0"/><LinearVelocity x="5" y="0" z="0"/></MyObjectBuilder_CubeGrid>
            <MyObjectBuilder_CubeGrid><EntityId>3002</EntityId><DisplayName>Turret</DisplayName><GridSizeEnum>Small</GridSizeEnum><BlockCount>5</BlockCount><PCU>100</PCU><Owner>1001</Owner><Group>1</Group><Position x="10" y="1" z="0"/><LinearVelocity x="5" y="0" z="0"/></MyObjectBuilder_CubeGrid>
            <MyObjectBuilder_CubeGrid><EntityId>3003</EntityId><DisplayName>Base</DisplayName><GridSizeEnum>Large</GridSizeEnum><IsStatic>true</IsStatic><BlockCount>500</BlockCount><PCU>8000</PCU><Owner>1002</Owner><Position x="0" y="0" z="0"/></MyObjectBuilder_CubeGrid>
          </Grids>
        </MyObjectBuilder_Checkpoint>
        """;

    /// <summary>
    /// The host receives this as IGNITE_INSTANCE_ID, and BridgeProtocol.PipeNameFor turns the same
    /// value into the pipe name, so both ends meet on one pipe.
    /// </summary>
    private readonly string _id = "se1-test-" + Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// The process's output events add stdout and stderr lines here in arrival order; those events
    /// run apart from the test, so every access locks the list.
    /// </summary>
    private readonly List<string> _output = [];
    /// <summary>
    /// Nothing is ever removed, so Next also finds messages that arrived before it was called, and
    /// two calls with the same filter return the same message.
    /// </summary>
    private readonly List<BridgeEnvelope> _received = [];
    /// <summary>
    /// Lets one Send write at a time so two concurrent calls cannot interleave their JSON lines on
    /// the pipe.
    /// </summary>
    private readonly SemaphoreSlim _sending = new(1, 1);
    private NamedPipeClientStream? _pipe;
    private StreamWriter? _writer;

    /// <summary>
    /// Created when the fixture is built, even without Mono, which is why DisposeAsync deletes it
    /// in every case.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("ignite-se1host-").FullName;
    public string SavePath => Path.Combine(Root, "Instance", "Saves", "Alpha", "Sandbox.sbc");
    public Process Process { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // Without mono nothing starts and Process stays null; the MonoFact tests are skipped, and
        // DisposeAsync then only removes Root.
        if (Mono is null) return;
        // The host build is copied flat into Root; File.Copy does not overwrite, so a second run
        // on the same folder would throw.
        Copy(Build("HostBuild"), Root);
        LayOut(Root);

        // The working directory is Root so that the relative "Instance" argument resolves to the
        // folder LayOut filled.
        var start = new ProcessStartInfo(Mono, ["Ignite.SE1Host.exe", "-instance", "Instance", "-watchdog", "0"])
        {
            WorkingDirectory = Root,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            Environment =
            {
                ["IGNITE_INSTANCE_ID"] = _id,
                ["LD_PRELOAD"] = Kernel32
            }
        };
        Process = Process.Start(start)!;
        // Handlers are attached before BeginOutputReadLine and BeginErrorReadLine, so no early
        // line is missed; a null Data marks the end of a stream and is skipped.
        Process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.Add(e.Data); };
        Process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.Add(e.Data); };
        Process.BeginOutputReadLine();
        Process.BeginErrorReadLine();

        _pipe = new NamedPipeClientStream(".", BridgeProtocol.PipeNameFor(_id), PipeDirection.InOut, PipeOptions.Asynchronous);
        // Throws a TimeoutException if the host has not opened its pipe within Patience.
        await _pipe.ConnectAsync((int)Patience.TotalMilliseconds);
        // AutoFlush sends each written line to the host at once instead of leaving it in the
        // writer's buffer.
        _writer = new StreamWriter(_pipe) { AutoFlush = true };
        // The reader runs until the pipe ends, which happens when the host closes it or
        // DisposeAsync disposes it.
        _ = Task.Run(ReadAsync);
        // Initialisation completes only once the host reports a status whose State is "running",
        // so tests begin against a loaded world.
        await Next("status", s => s.PayloadAs<BridgeStatus>()!.State == "running");
    }

    /// <summary>
    /// Lays out a server folder around the host: the stand-in game in DedicatedServer64 beside Content, the
    /// test plugin in Plugins, the world in Instance/Saves/Alpha.
    /// </summary>
    public static void LayOut(string root)
    {
        Directory.CreateDirectory(Path.Combine(root, "Content"));
        // CreateDirectory returns the new folder, so it exists before the copy; both copies throw
        // if LayOut runs twice on the same root.
        File.Copy(Path.Combine(Build("GameBuild"), "Sandbox.Game.dll"),
            Path.Combine(Directory.CreateDirectory(Path.Combine(root, "DedicatedServer64")).FullName, "Sandbox.Game.dll"));
        File.Copy(Path.Combine(Build("PluginBuild"), "HelloPlugin.dll"),
            Path.Combine(Directory.CreateDirectory(Path.Combine(root, "Plugins", "Hello")).FullName, "HelloPlugin.dll"));
        var world = Directory.CreateDirectory(Path.Combine(root, "Instance", "Saves", "Alpha")).FullName;
        File.WriteAllText(Path.Combine(world, "Sandbox.sbc"), World);
    }

    /// <summary>The stand-in kernel32 for the host's SetDllDirectory call (stubs/SpaceEngineers/kernel32), for LD_PRELOAD.</summary>
    public static string Kernel32 => Path.Combine(Build("GameBuild"), "libkernel32.so");

    private async Task ReadAsync()
    {
        // Disposing this reader when the loop ends also disposes the pipe beneath it.
        using var reader = new StreamReader(_pipe!);
        // ReadLineAsync returns null at end of stream, which ends the loop.
        while (await reader.ReadLineAsync() is { } line)
        {
            // Each line holds one JSON envelope; a line that cannot be parsed throws and stops any
            // further reading.
            var envelope = JsonSerializer.Deserialize<BridgeEnvelope>(line, BridgeProtocol.Json)!;
            lock (_received) _received.Add(envelope);
        }
    }

    /// <summary>The first message of <paramref name="type"/> matching <paramref name="match"/>, received so far or soon.</summary>
    public async Task<BridgeEnvelope> Next(string type, Func<BridgeEnvelope, bool>? match = null)
    {
        var deadline = DateTime.UtcNow + Patience;
        while (true)
        {
            lock (_received)
            {
                // Returns the first match in arrival order; match runs while the lock is held, so
                // it must not wait on anything else.
                var found = _received.FirstOrDefault(e => e.Type == type && (match == null || match(e)));
                if (found != null) return found;
            }
            // The exception carries all captured host output so a failed wait shows what the host
            // did.
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"No '{type}' from the host. Its output:\n{Output()}");
            await Task.Delay(50);
        }
    }

    public async Task Send<T>(string type, T payload, string? correlationId = null)
    {
        await _sending.WaitAsync();
        try
        {
            // BridgeProtocol.Json is used, the same options the reader uses to deserialize, so
            // both directions share one JSON shape.
            await _writer!.WriteLineAsync(JsonSerializer.Serialize(BridgeEnvelope.Create(type, payload, correlationId!), BridgeProtocol.Json));
        }
        finally
        {
            // Released in finally so a failed write does not block every later Send.
            _sending.Release();
        }
    }

    /// <summary>Asks the host as the node does, and waits for its answer.</summary>
    public async Task<BridgeCommandResult> Ask<T>(string type, T payload)
    {
        // A fresh id lets several Ask calls run at once, each taking only the commandResult that
        // echoes its own id.
        var id = Guid.NewGuid().ToString("N");
        await Send(type, payload, id);
        return (await Next("commandResult", e => e.CorrelationId == id)).PayloadAs<BridgeCommandResult>()!;
    }

    public async Task<BridgeCommandResult> Command(string line) => await Ask("command", new BridgeCommand { Command = line });

    /// <summary>Something a player does, as a line of the stand-in's clients.txt.</summary>
    public void Client(string line) => File.AppendAllText(Path.Combine(Root, "Instance", "clients.txt"), line + "\n");

    /// <summary>Waits for a line of the host's output (its log and the game's) that contains <paramref name="text"/>.</summary>
    public async Task<string> Printed(string text)
    {
        var deadline = DateTime.UtcNow + Patience;
        while (true)
        {
            lock (_output)
            {
                // Matches an ordinal substring against every line captured so far, including lines
                // printed before the call.
                var line = _output.FirstOrDefault(l => l.Contains(text, StringComparison.Ordinal));
                if (line != null) return line;
            }
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"The host never printed '{text}'. Its output:\n{Output()}");
            await Task.Delay(50);
        }
    }

    public string Output()
    {
        lock (_output) return string.Join("\n", _output);
    }

    /// <summary>
    /// Build folders come from AssemblyMetadata attributes on the test assembly; Single throws if
    /// the key is missing or appears twice.
    /// </summary>
    public static string Build(string name) => typeof(HostRun).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .Single(a => a.Key == name).Value!;

    private static void Copy(string from, string to)
    {
        // Copies only top-level files; subfolders of the build are not copied.
        foreach (var file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
    }

    /// <summary>
    /// The pipe is closed first, which ends the reader, and the whole process tree is killed and
    /// waited for before Root is deleted, since a live process may still hold files there.
    /// </summary>
    public Task DisposeAsync()
    {
        _pipe?.Dispose();
        if (Process is { HasExited: false }) Process.Kill(entireProcessTree: true);
        Process?.WaitForExit();
        Directory.Delete(Root, recursive: true);
        return Task.CompletedTask;
    }
}

/// <summary>A test that runs the host under Mono; skipped where Mono is not installed.</summary>
public sealed class MonoFactAttribute : FactAttribute
{
    public MonoFactAttribute()
    {
        // Setting Skip in the constructor makes the test runner skip every test carrying this
        // attribute when mono was not found on PATH.
        if (HostRun.Mono is null) Skip = "mono is not installed (apt-get install mono-runtime): the SE1 host is a .NET Framework program.";
    }
}
