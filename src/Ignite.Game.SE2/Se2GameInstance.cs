/*
 * Runs one dedicated game server through a ProcessSupervisor, building its command line and
 * environment from the definition's adapter settings, and tracks it through Stopped, Starting,
 * Running, Stopping, Crashed and Faulted. StartAsync only launches the process. The move to
 * Running comes later from the log tail's WorldLoaded event or a bridge status of "running", and
 * OnProcessExited settles the end as Stopped or Crashed. These event handlers run on other
 * threads, so each check-and-move on _state happens under _stateGate. When the optional in-process
 * bridge is enabled, it supplies console commands, saves, the world list, players, chat and the
 * game's PID for metrics. A test client can also be launched outside the supervisor.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using Ignite.Bridge;
using Ignite.Core.Supervision;
using Ignite.Game.SpaceEngineers;
using Microsoft.Extensions.Logging;

namespace Ignite.Game.SE2;

/// <summary>
/// A single Space Engineers 2 dedicated-server instance.
/// </summary>
public sealed class Se2GameInstance : IGameInstance
{
    /// <summary>
    /// Runs the launched process. Its Exited event is the one place a run ends as Stopped or
    /// Crashed.
    /// </summary>
    private readonly ProcessSupervisor _supervisor;
    /// <summary>
    /// Samples the game process by the PID the bridge reports. It is reset on each exit.
    /// </summary>
    private readonly ProcessSampler _sampler = new();
    /// <summary>
    /// The last test client started, kept so a second launch can be refused while it is alive. Its
    /// handle is disposed when it is replaced or when this instance is disposed.
    /// </summary>
    private Process? _testClient;
    /// <summary>
    /// Follows the game's log files under the resolved app data folder. Its WorldLoaded event is
    /// one of the two signals that move Starting to Running.
    /// </summary>
    private readonly Se2LogTail _logTail;
    /// <summary>
    /// Null when the disableBridge setting is true, and then every in-game feature below either
    /// throws or falls back.
    /// </summary>
    private readonly Se2BridgeClient? _bridge;
    private readonly ILogger _logger;
    private readonly GameCapabilities _capabilities;

    /// <summary>
    /// Written only through SetState, but read without the lock by State, snapshots and the
    /// start/stop guards.
    /// </summary>
    private GameServerState _state = GameServerState.Stopped;
    // Held where a thread of the game (its exit, its log, its bridge) moves the state, so a check and the move it
    // decides on are one step.
    private readonly Lock _stateGate = new();
    /// <summary>
    /// Spec of the most recent start, handed back to the supervisor by StopAsync.
    /// </summary>
    private ProcessLaunchSpec? _spec;
    /// <summary>
    /// Latest status pushed by the bridge, cleared when the process exits. It feeds snapshots and
    /// the WorldDirectory fallback.
    /// </summary>
    private BridgeStatus? _lastBridgeStatus;
    /// <summary>
    /// Keyed by PlatformId. Filled and emptied by bridge join/leave events and cleared on exit,
    /// while GetSnapshotAsync reads it from another caller.
    /// </summary>
    private readonly ConcurrentDictionary<string, PlayerInfo> _players = new();
    /// <summary>
    /// Set by StopAsync and cleared by StartAsync. OnProcessExited ORs it with the supervisor's own
    /// flag, so an exit during a stop counts as normal even if the supervisor did not initiate it.
    /// </summary>
    private volatile bool _stopRequested;

    /// <summary>
    /// Only wires events; nothing runs until StartAsync. The bridge exists only when disableBridge
    /// is not set, so toggling it needs a new instance.
    /// </summary>
    public Se2GameInstance(GameInstanceDefinition definition, GameCapabilities capabilities, ILoggerFactory loggerFactory)
    {
        Definition = definition;
        _capabilities = capabilities;
        // The logger category is "SE2." plus the definition name, for example "SE2.alpha" for an
        // instance named alpha.
        _logger = loggerFactory.CreateLogger("SE2." + definition.Name);

        _supervisor = new ProcessSupervisor(loggerFactory.CreateLogger<ProcessSupervisor>());
        _supervisor.OutputReceived += OnProcessOutput;
        _supervisor.Exited += OnProcessExited;

        _logTail = new Se2LogTail(_logger);
        _logTail.LineReceived += OnGameLogLine;
        _logTail.WorldLoaded += OnWorldLoaded;

        if (!IsBridgeDisabled(definition))
        {
            _bridge = new Se2BridgeClient(definition.Id, loggerFactory.CreateLogger<Se2BridgeClient>());
            _bridge.StatusReceived += OnBridgeStatus;
            _bridge.LogReceived += OnBridgeLog;
            _bridge.PlayerJoined += OnBridgePlayerJoined;
            _bridge.PlayerLeft += OnBridgePlayerLeft;
            _bridge.ChatReceived += OnBridgeChat;
        }
    }

    public GameInstanceDefinition Definition { get; }

    /// <summary>
    /// The game's Temp/Logs under the resolved app data folder, plus the instance's own data path.
    /// When the "dedicated" mode resolves to null, the default dedicated folder stands in.
    /// </summary>
    public IReadOnlyList<string> LogDirectories =>
    [
        Path.Combine(ResolveAppDataPath() ?? DefaultDedicatedAppDataPath(), "Temp", "Logs"),
        Definition.DataPath,
    ];

    /// <summary>
    /// The folder of the world this server runs, among the saves of its game data: the save its settings name, else
    /// the one the game says it loaded, else the one written last, which is the one <c>-startLast</c> loads.
    /// </summary>
    public string? WorldDirectory
    {
        get
        {
            var saves = Path.Combine(ResolveAppDataPath() ?? DefaultDedicatedAppDataPath(), "Saves");
            // The configured world name wins over the one the bridge last reported, and either one
            // is combined with the saves folder without checking that it exists.
            if ((Se2Settings.GetString(Definition.AdapterSettings, "world") ?? _lastBridgeStatus?.WorldName) is { } world)
                return Path.Combine(saves, world);
            // Folders are ranked by their newest file anywhere below them. With no saves folder,
            // or no subfolders in it, the result is null.
            return Directory.Exists(saves)
                ? new DirectoryInfo(saves).EnumerateDirectories()
                    .MaxBy(d => d.EnumerateFiles("*", SearchOption.AllDirectories).Max(f => (DateTime?)f.LastWriteTimeUtc))?.FullName
                : null;
        }
    }

    /// <summary>
    /// May be read mid-transition, because it does not take _stateGate.
    /// </summary>
    public GameServerState State => _state;
    public event EventHandler<GameServerState>? StateChanged;
    public event EventHandler<GameLogLine>? LogLineReceived;
    public event EventHandler<PlayerInfo>? PlayerJoined;
    public event EventHandler<PlayerInfo>? PlayerLeft;
    public event EventHandler<GameChatMessage>? ChatReceived;

    /// <summary>
    /// Read only by the constructor.
    /// </summary>
    private static bool IsBridgeDisabled(GameInstanceDefinition d) =>
        Se2Settings.GetBool(d.AdapterSettings, "disableBridge");

    /// <summary>
    /// Returns as soon as the process is launched, not when the world is up. Running arrives later
    /// through OnWorldLoaded or OnBridgeStatus.
    /// </summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        if (_state.IsLive()) throw new InvalidOperationException($"Instance '{Definition.Name}' is already {_state}.");

        // Cleared before launch so that this run's exit is not mistaken for a requested stop left
        // over from the previous run.
        _stopRequested = false;
        SetState(GameServerState.Starting);

        var exe = Path.Combine(Definition.InstallPath, "SpaceEngineers2.exe");
        if (!File.Exists(exe))
        {
            // A missing executable leaves the instance Faulted rather than Starting, so the next
            // StartAsync is not refused as already live.
            SetState(GameServerState.Faulted);
            throw new FileNotFoundException($"SpaceEngineers2.exe was not found in {Definition.InstallPath}.", exe);
        }

        // Kept in _spec so StopAsync can hand the same spec to the supervisor.
        _spec = BuildLaunchSpec(exe);
        // Taken before the launch: the game may have begun its log by the time the launch returns.
        var launchedAt = DateTimeOffset.UtcNow;
        try
        {
            await _supervisor.StartAsync(_spec, ct).ConfigureAwait(false);
        }
        catch
        {
            // Any launch failure, including cancellation through ct, leaves the state Faulted
            // before the exception propagates.
            SetState(GameServerState.Faulted);
            throw;
        }

        // The PID is passed as a function because no bridge has connected yet and Hello is still
        // unset at this point.
        _logTail.Start(ResolveAppDataPath() ?? DefaultDedicatedAppDataPath(), () => _bridge?.Hello?.ProcessId, launchedAt);
        // Started after the launch and not awaited, so StartAsync does not wait for the game to
        // load the bridge.
        _bridge?.BeginConnect();
    }

    /// <summary>
    /// logDecisions is true only here, so the world choice and bridge messages are logged once per
    /// start rather than on every snapshot.
    /// </summary>
    private ProcessLaunchSpec BuildLaunchSpec(string exe) => new()
    {
        FileName = exe,
        Arguments = BuildLaunchArguments(logDecisions: true),
        WorkingDirectory = Definition.InstallPath,
        Environment = BuildEnvironment(),
        RedirectStandardInput = false,
    };

    /// <summary>
    /// Rebuilt on each call, so a missing Steam app id logs its warning here too.
    /// </summary>
    public IReadOnlyDictionary<string, string> DescribeEnvironment() => BuildEnvironment();

    private Dictionary<string, string> BuildEnvironment()
    {
        // Copied case-insensitively, so "steamappid" in the definition blocks the TryAdd below
        // just as "SteamAppId" would.
        var env = new Dictionary<string, string>(Definition.Environment, StringComparer.OrdinalIgnoreCase);

        var appId = Se2Settings.GetString(Definition.AdapterSettings, "steamAppId");
        if (string.IsNullOrWhiteSpace(appId))
        {
            _logger.LogWarning("No Steam app id is configured. The game will start without Steam context and is expected to fail with 'Steamworks GameServer is not initialized'.");
            return env;
        }

        // TryAdd lets explicit values in the definition win. For example, a definition holding
        // SteamAppId "X" with setting "Y" ends with SteamAppId "X" and SteamGameId "Y".
        env.TryAdd("SteamAppId", appId);
        env.TryAdd("SteamGameId", appId);
        return env;
    }

    /// <summary>Builds the command line for a dedicated server.</summary>
    public IReadOnlyList<string> BuildLaunchArguments() => BuildLaunchArguments(logDecisions: false);

    /// <summary>
    /// Order is fixed flags, world, toggles, threading, app data, bridge plugin, then
    /// ExtraArguments last. logDecisions only controls logging, never the arguments themselves.
    /// </summary>
    private IReadOnlyList<string> BuildLaunchArguments(bool logDecisions)
    {
        var cfg = Definition.AdapterSettings;
        var args = new List<string>
        {
            "-localDedicatedServer",
            "-noDevPlugins",
        };

        args.Add(SelectWorldArgument(logDecisions));

        if (Se2Settings.GetBool(cfg, "hiddenWindow")) args.Add("-hiddenWindow");
        if (Se2Settings.GetBool(cfg, "noSplash")) args.Add("-nosplash");
        // These three are inverted: the flag is added when GetBool returns false, so turning the
        // setting on removes the flag.
        if (!Se2Settings.GetBool(cfg, "autoSave")) args.Add("-noAutosave");
        if (!Se2Settings.GetBool(cfg, "progression")) args.Add("-disableProgression");
        if (!Se2Settings.GetBool(cfg, "spawnPillars")) args.Add("-noPillars");

        // Any other value, including no value, adds neither flag and leaves the game's default.
        switch (Se2Settings.GetString(cfg, "serverThreading"))
        {
            case "parallel": args.Add("-parallelServerThread"); break;
            case "serial": args.Add("-noParallelServerThread"); break;
        }

        if (Se2Settings.GetBool(cfg, "experimentalNetworking"))
            args.Add("-useExperimentalNetworking");
        if (Se2Settings.GetBool(cfg, "infiniteResources")) args.Add("-infiniteResources");
        if (Se2Settings.GetBool(cfg, "startWithSpectator")) args.Add("-startWithSpectator");
        if (Se2Settings.GetBool(cfg, "useDefaultSeed")) args.Add("-useDefaultSeed");
        if (Se2Settings.GetBool(cfg, "skipDebugMenuWarnings")) args.Add("-skipDebugMenuWarnings");
        if (Se2Settings.GetBool(cfg, "skipNewerSaveWarnings")) args.Add("-skipNewerSaveWarnings");
        if (Se2Settings.GetBool(cfg, "allowCorruptedGrids")) args.Add("-allowCorruptedGrids");
        if (Se2Settings.GetBool(cfg, "forceEnableWatchdog")) args.Add("-forceEnableWatchdog");

        var appData = ResolveAppDataPath();
        // With no -appData flag, the rest of this class assumes the game uses
        // DefaultDedicatedAppDataPath.
        if (appData is not null) args.Add("-appData:" + appData);

        if (_bridge is not null)
        {
            var bridgePath = ResolveBridgePath();
            if (bridgePath is not null)
            {
                args.Add("-plugins:" + bridgePath);
                // The plugin and instance id are added only together and only when the assembly is
                // found, so a missing bridge file still starts the server without integration.
                args.Add("-igniteInstance:" + Definition.Id);
                if (logDecisions)
                    _logger.LogInformation("Injecting the Ignite bridge from {Path}.", bridgePath);
            }
            else if (logDecisions)
            {
                _logger.LogWarning("The Ignite bridge assembly was not found; starting without in-game integration. Process supervision and metrics still work.");
            }
        }

        // Appended after all generated flags, so user extras come last on the command line.
        args.AddRange(Definition.ExtraArguments);
        return args;
    }

    /// <summary>
    /// Priority is world, then worldContent, then -startLast. Whitespace-only values count as
    /// absent and others are trimmed, so world " Alpha " gives "-start:Alpha".
    /// </summary>
    private string SelectWorldArgument(bool logDecisions)
    {
        if (Definition.AdapterSettings.TryGetValue("world", out var world) && !string.IsNullOrWhiteSpace(world))
            return "-start:" + world.Trim();

        if (Definition.AdapterSettings.TryGetValue("worldContent", out var content) && !string.IsNullOrWhiteSpace(content))
            return "-startContent:" + content.Trim();

        if (logDecisions)
            _logger.LogInformation("No world is configured, so the most recent save will be loaded (-startLast).");
        return "-startLast";
    }

    /// <summary>
    /// appDataPath wins and is made absolute against the current directory. Otherwise the appData
    /// mode is used: "instance" gives DataPath/gamedata, "dedicated" gives null, and anything else,
    /// including no value, gives the roaming SpaceEngineers2 folder.
    /// </summary>
    private string? ResolveAppDataPath()
    {
        var cfg = Definition.AdapterSettings;

        var custom = Se2Settings.GetString(cfg, "appDataPath");
        if (custom is not null && !string.IsNullOrWhiteSpace(custom))
            return Path.GetFullPath(custom.Trim());

        return Se2Settings.GetString(cfg, "appData") switch
        {
            "instance" => Path.Combine(Definition.DataPath, "gamedata"),
            "dedicated" => null,
            _ => Path.Combine(AppDataFolder, "SpaceEngineers2"),
        };
    }

    private string? ResolveBridgePath()
    {
        // A configured path that does not exist is skipped without a message and the bundled copy
        // is tried instead.
        if (Definition.AdapterSettings.TryGetValue("bridgePath", out var explicitPath) && File.Exists(explicitPath))
            return Path.GetFullPath(explicitPath);

        var bundled = Path.Combine(AppContext.BaseDirectory, "bridge", "Ignite.Se2Bridge.dll");
        return File.Exists(bundled) ? bundled : null;
    }

    /// <summary>
    /// The final Stopped state is not set here for a live process. It comes from OnProcessExited
    /// when the supervisor reports the exit.
    /// </summary>
    public async Task StopAsync(TimeSpan graceTimeout, CancellationToken ct = default)
    {
        // Crashed is checked before IsLive so that a crashed instance can be acknowledged back to
        // Stopped.
        if (_state == GameServerState.Crashed)
        {
            // The process is gone and its exit already reported: only the state is left to settle.
            SetState(GameServerState.Stopped);
            return;
        }
        if (!_state.IsLive()) return;

        // Set before any request goes out, so an exit caused by the bridge shutdown below is
        // already classed as requested.
        _stopRequested = true;
        SetState(GameServerState.Stopping);

        if (_bridge is { IsConnected: true })
        {
            try
            {
                _logger.LogInformation("Requesting a graceful shutdown through the bridge.");
                await _bridge.RequestShutdownAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A failed graceful request is only logged. The supervisor stop below still runs.
                _logger.LogWarning(ex, "The bridge shutdown request failed; falling back to the process.");
            }
        }

        await _supervisor.StopAsync(graceTimeout, _spec, ct).ConfigureAwait(false);
        // OnProcessExited also disconnects the bridge, so this may be the second call for the same
        // run.
        if (_bridge is not null) await _bridge.DisconnectAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Runs strictly in sequence. If StopAsync throws, no start is attempted, and StartAsync's
    /// live-state guard applies to whatever state the stop left.
    /// </summary>
    public async Task RestartAsync(TimeSpan graceTimeout, CancellationToken ct = default)
    {
        await StopAsync(graceTimeout, ct).ConfigureAwait(false);
        await StartAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Synchronous work wrapped in a completed task. Player and tick figures come from the last
    /// bridge status and default to 0 when there is none.
    /// </summary>
    public Task<GameServerSnapshot> GetSnapshotAsync(CancellationToken ct = default)
    {
        var stats = SampleGameProcess();
        var status = _lastBridgeStatus;

        var extra = new Dictionary<string, string>
        {
            ["bridge"] = _bridge is null ? "disabled" : _bridge.IsConnected ? "connected" : "disconnected",
        };
        if (status?.WorldName is { } world) extra["world"] = world;
        if (stats is not null)
        {
            extra["pid"] = stats.ProcessId.ToString();
            // If the bridge reported PID 4200 and sampling it succeeded, stats.ProcessId is 4200
            // and the source is "game". If the sample failed, the supervisor's launcher stats are
            // used and the source is "launcher".
            extra["metricsSource"] = _bridge?.Hello?.ProcessId == stats.ProcessId ? "game" : "launcher";
        }

        // Surfacing the real flags here answers "which path ran?" without attaching a debugger.
        extra["arguments"] = string.Join(' ', BuildLaunchArguments());

        return Task.FromResult(new GameServerSnapshot
        {
            State = _state,
            CapturedAt = DateTimeOffset.UtcNow,
            SimulationSpeed = status?.SimulationSpeed,
            TickTimeMs = status?.TickTimeMs,
            PlayerCount = status?.PlayerCount ?? 0,
            MaxPlayers = status?.MaxPlayers ?? 0,
            MemoryBytes = stats?.WorkingSetBytes,
            CpuPercent = stats?.CpuPercent,
            Uptime = stats?.Uptime,
            Players = [.. _players.Values],
            Extra = extra,
        });
    }

    /// <summary>
    /// Metrics must come from the *game* process, and the two are not the same: the supervised
    /// launcher spawns the game and stays resident as its parent.
    ///
    /// The bridge reports its own PID as soon as it connects, so once that arrives we sample that
    /// process directly. Until then — and if sampling ever fails — we fall back to the launcher,
    /// which at least gives a live number rather than nothing.
    /// </summary>
    private ProcessStats? SampleGameProcess()
    {
        var gamePid = _bridge?.Hello?.ProcessId;
        // The "is > 0" pattern rejects both a missing Hello and a non-positive PID before
        // sampling.
        if (gamePid is > 0 && _sampler.Sample(gamePid.Value) is { } fromGameProcess)
            return fromGameProcess;

        return _supervisor.SampleStats();
    }

    /// <summary>
    /// Needs a bridge that is both enabled and connected. A failed result becomes an exception
    /// carrying its output, and a successful null output becomes an empty string.
    /// </summary>
    public async Task<string> ExecuteConsoleCommandAsync(string command, CancellationToken ct = default)
    {
        if (_bridge is null)
            throw new InvalidOperationException("The in-game bridge is disabled for this instance, so no commands can be sent.");
        if (!_bridge.IsConnected)
            throw new InvalidOperationException("The in-game bridge is not connected. The server may still be loading.");

        var result = await _bridge.ExecuteCommandAsync(command, ct).ConfigureAwait(false);
        if (!result.Success) throw new InvalidOperationException(result.Output ?? "The command failed.");
        return result.Output ?? string.Empty;
    }

    /// <summary>
    /// Like the three below, this throws at the call itself rather than returning a faulted task,
    /// because the method is not async.
    /// </summary>
    public Task SendChatAsync(string message, CancellationToken ct = default) =>
        throw new NotSupportedByBackendException("se2", GameCapabilities.ChatWrite);

    public Task KickPlayerAsync(string platformId, string? reason, CancellationToken ct = default) =>
        throw new NotSupportedByBackendException("se2", GameCapabilities.Kick);

    public Task BanPlayerAsync(string platformId, string? reason, CancellationToken ct = default) =>
        throw new NotSupportedByBackendException("se2", GameCapabilities.Ban);

    public Task UnbanPlayerAsync(string platformId, CancellationToken ct = default) =>
        throw new NotSupportedByBackendException("se2", GameCapabilities.Ban);

    public async Task SaveWorldAsync(CancellationToken ct = default)
    {
        // Only the request is awaited; nothing here confirms that the game finished writing the
        // save.
        if (_bridge is null || !_bridge.IsConnected)
            throw new InvalidOperationException("A world save needs the in-game bridge, which is not connected.");

        await _bridge.RequestSaveAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Starts the bundled client against this server. Only one may be alive at a time.
    /// </summary>
    public Task<TestClientInfo> LaunchTestClientAsync(CancellationToken ct = default)
    {
        // Only a client that has not exited blocks a new launch. An exited one is replaced.
        if (_testClient is { HasExited: false })
        {
            throw new InvalidOperationException(
                $"A test client is already running for this instance (PID {_testClient.Id}). " +
                "Close it before launching another.");
        }

        // A test client has no server to talk to unless one is up. Refusing early gives a clear
        // error instead of a client that starts, finds nothing, and just sits on the menu.
        if (_state != GameServerState.Running)
        {
            throw new InvalidOperationException(
                $"'{Definition.Name}' is {_state}. Start it and wait for the world to load, " +
                "or the client will find nothing to connect to.");
        }

        var exe = Path.Combine(Definition.InstallPath, "SpaceEngineers2.exe");
        if (!File.Exists(exe)) throw new FileNotFoundException($"SpaceEngineers2.exe was not found in {Definition.InstallPath}.", exe);

        var args = new List<string> { "-localDedicatedClient", "-useExperimentalNetworking", "-noDevPlugins", "-nosplash" };

        // The client bridge keeps the two argvs identical; without it the client would crash on
        // connect.
        var bridgePath = ResolveBridgePath()
            ?? throw new InvalidOperationException(
                "The Ignite bridge assembly was not found, so the client cannot be patched to match the server. " +
                "Launching it would crash on the world transfer.");

        args.Add("-plugins:" + bridgePath);
        // The "-client" suffix keeps the client's instance id distinct from the server's
        // Definition.Id.
        args.Add("-igniteInstance:" + Definition.Id + "-client");

        // Steam's in-game overlay is additional injection into a process we start deliberately.
        var environment = BuildEnvironment();
        // The indexer overwrites any value from the definition, unlike the TryAdd calls in
        // BuildEnvironment.
        environment["SteamNoOverlayUIDrawing"] = "1";

        var spec = new ProcessLaunchSpec
        {
            FileName = exe,
            Arguments = args,
            WorkingDirectory = Definition.InstallPath,
            Environment = environment,
        };

        // Built directly rather than through ProcessSupervisor: that type supervises a child of the
        // *caller* (killed with us, named after us). SE2 has to live and die on its own.
        var startInfo = new ProcessStartInfo
        {
            FileName = spec.FileName,
            WorkingDirectory = spec.WorkingDirectory,
            UseShellExecute = false,
        };
        foreach (var arg in spec.Arguments) startInfo.ArgumentList.Add(arg);
        // Entries here override variables inherited from this process's environment.
        foreach (var (key, value) in spec.Environment) startInfo.Environment[key] = value;

        _logger.LogInformation("Launching a test client: {File} {Args}", spec.FileName, string.Join(' ', spec.Arguments));
        var process = Process.Start(startInfo) ?? throw new InvalidOperationException("The test client process could not be started.");
        // The previous handle is disposed only after the new process started. Disposing a Process
        // releases the handle and does not end that process.
        _testClient?.Dispose();
        _testClient = process;

        var info = new TestClientInfo(
            process.Id,
            "127.0.0.1:27015",
            [
                "Press Ctrl+F12 first and accept the prompt: that enables developer mode, and without it the debug menu key does nothing. The combo is hardcoded and resets every launch.",
                "Then press F12 and open Multiplayer > Client to see the connection.",
                "If F12 only takes a Steam screenshot, change Steam's screenshot key: the developer-mode combo cannot be rebound.",
                "The client connects to 127.0.0.1 only; that address is hardcoded in the game.",
                "Nothing replicates: the client downloads the world once, then the two copies diverge. Players will not see each other.",
                "Ignite does not supervise this window. Close it yourself when you are done.",
            ]);
        return Task.FromResult(info);
    }

    /// <summary>
    /// Without a connected bridge, or when it returns an error or throws, the last cached list is
    /// returned. A missing or unreadable cache yields an empty list.
    /// </summary>
    public async Task<IReadOnlyList<GameWorld>> ListWorldsAsync(CancellationToken ct = default)
    {
        // Prefer the running game's own view.
        if (_bridge is { IsConnected: true })
        {
            try
            {
                var response = await _bridge.ListWorldsAsync(ct).ConfigureAwait(false);
                if (response.Error is not null)
                {
                    _logger.LogWarning("The bridge could not enumerate worlds: {Error}", response.Error);
                }
                else
                {
                    var worlds = response.Worlds.Select(ToGameWorld).ToList();
                    // Each successful bridge listing rewrites the cache, so the fallback reflects
                    // the last time the bridge answered.
                    await SaveWorldCacheAsync(worlds, ct).ConfigureAwait(false);
                    return worlds;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Requesting the world list failed; falling back to the cache.");
            }
        }

        return await LoadWorldCacheAsync(ct).ConfigureAwait(false);
    }

    private static GameWorld ToGameWorld(BridgeWorld w) => new(
        w.Id,
        w.Name,
        w.SavedAtUnixMs is { } ms ? DateTimeOffset.FromUnixTimeMilliseconds(ms) : null,
        w.SizeBytes,
        w.Detail);

    private string WorldCachePath => Path.Combine(Definition.DataPath, "worlds.json");

    /// <summary>
    /// Every failure, cancellation included, is logged at debug level and swallowed, so a cache
    /// problem never fails the listing.
    /// </summary>
    private async Task SaveWorldCacheAsync(IReadOnlyList<GameWorld> worlds, CancellationToken ct)
    {
        try
        {
            Directory.CreateDirectory(Definition.DataPath);
            await File.WriteAllTextAsync(WorldCachePath, JsonSerializer.Serialize(worlds, WorldCacheJson), ct).ConfigureAwait(false);
        }
        catch (Exception ex) { _logger.LogDebug(ex, "Could not write the world cache."); }
    }

    private async Task<IReadOnlyList<GameWorld>> LoadWorldCacheAsync(CancellationToken ct)
    {
        try
        {
            if (!File.Exists(WorldCachePath)) return [];
            var json = await File.ReadAllTextAsync(WorldCachePath, ct).ConfigureAwait(false);
            // A file containing JSON null also yields an empty list.
            return JsonSerializer.Deserialize<List<GameWorld>>(json, WorldCacheJson) ?? [];
        }
        catch (Exception ex) { _logger.LogDebug(ex, "Could not read the world cache."); return []; }
    }

    /// <summary>
    /// Shared by the writer and the reader, so property names round-trip in camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions WorldCacheJson = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>The user's application data folder, also before anything has made it.</summary>
    private static string AppDataFolder =>
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify);

    /// <summary>The dedicated server's default application data folder.</summary>
    private static string DefaultDedicatedAppDataPath() =>
        Path.Combine(AppDataFolder, "SpaceEngineers2.DedicatedServer");

    // --- events -------------------------------------------------------------------------------

    private void OnGameLogLine(object? sender, GameLogLine line) => LogLineReceived?.Invoke(this, line);

    /// <summary>
    /// Only Starting moves to Running. A late signal, after the bridge status got there first or
    /// after an exit, changes nothing.
    /// </summary>
    private void OnWorldLoaded(object? sender, EventArgs e)
    {
        lock (_stateGate)
        {
            if (_state != GameServerState.Starting) return;
            _logger.LogInformation("World finished loading; the server is now hosting.");
            SetState(GameServerState.Running);
        }
    }

    private void OnProcessOutput(object? sender, ProcessOutputLine line)
    {
        // SE2 logs to files in -appData, not stdout, so this is a thin fallback.
        var level = line.Stream == "stderr" ? GameLogLevel.Error : ParseLevel(line.Text);
        LogLineReceived?.Invoke(this, new GameLogLine(line.Timestamp, level, line.Text, line.Stream));
    }

    /// <summary>
    /// Error keywords are checked first, so "WARN: ERROR" is Error. "ERROR" ignores case but
    /// "Exception" must match exactly, and "Warning: retry" gives Warning.
    /// </summary>
    private static GameLogLevel ParseLevel(string text)
    {
        if (text.Contains("ERROR", StringComparison.OrdinalIgnoreCase) || text.Contains("Exception", StringComparison.Ordinal))
            return GameLogLevel.Error;
        if (text.Contains("WARN", StringComparison.OrdinalIgnoreCase)) return GameLogLevel.Warning;
        return GameLogLevel.Info;
    }

    private void OnProcessExited(object? sender, ProcessExitInfo info)
    {
        // A requested exit is one the supervisor initiated or one that arrived while StopAsync had
        // set the flag.
        var wasRequested = info.WasRequested || _stopRequested;
        _logger.LogInformation("Game process exited with code {Code}; treating it as {Kind}.",
            info.ExitCode, wasRequested ? "a normal shutdown" : "a crash");

        _logTail.Stop();
        _sampler.Reset();
        // Players are cleared without raising PlayerLeft for each of them.
        _players.Clear();
        // The next start dials the next run's bridge afresh.
        if (_bridge is not null) _ = _bridge.DisconnectAsync();
        lock (_stateGate)
            SetState(wasRequested ? GameServerState.Stopped : GameServerState.Crashed);
        // Cleared after the state change, so handlers of that change can still read the last
        // status.
        _lastBridgeStatus = null;
    }

    /// <summary>
    /// The status is stored before the check, so snapshots see it even when no transition follows.
    /// </summary>
    private void OnBridgeStatus(object? sender, BridgeStatus status)
    {
        _lastBridgeStatus = status;

        // The most reliable "the world is up" signal SE2 offers.
        lock (_stateGate)
            if (status.State == "running" && _state == GameServerState.Starting)
                SetState(GameServerState.Running);
    }

    /// <summary>
    /// Reuses the player mapping from the shared Space Engineers bridge client.
    /// </summary>
    private static PlayerInfo ToPlayerInfo(BridgePlayer p) => SpaceEngineersBridgeClient.ToPlayer(p);

    private void OnBridgePlayerJoined(object? sender, BridgePlayer player)
    {
        var info = ToPlayerInfo(player);
        // The indexer replaces an earlier entry, so a repeated join for one PlatformId keeps a
        // single player while PlayerJoined is raised again.
        _players[info.PlatformId] = info;
        PlayerJoined?.Invoke(this, info);
    }

    private void OnBridgePlayerLeft(object? sender, BridgePlayer player)
    {
        _players.TryRemove(player.PlatformId, out _);
        // PlayerLeft is raised even when the player was not in the dictionary.
        PlayerLeft?.Invoke(this, ToPlayerInfo(player));
    }

    private void OnBridgeChat(object? sender, BridgeChat chat) =>
        ChatReceived?.Invoke(this, new GameChatMessage(DateTimeOffset.UtcNow, chat.AuthorPlatformId, chat.AuthorName, chat.Message, chat.Channel, null, null));

    private void OnBridgeLog(object? sender, BridgeLog log)
    {
        // Lowercased first, so "WARN" and "Warning" both map to Warning. Any unknown level becomes
        // Info.
        var level = log.Level.ToLowerInvariant() switch
        {
            "error" => GameLogLevel.Error,
            "warning" or "warn" => GameLogLevel.Warning,
            "debug" => GameLogLevel.Debug,
            _ => GameLogLevel.Info,
        };

        LogLineReceived?.Invoke(this, new GameLogLine(DateTimeOffset.UtcNow, level, log.Message, "bridge"));
    }

    private void SetState(GameServerState next)
    {
        // Repeated signals for the same state raise StateChanged only once.
        if (_state == next) return;
        _logger.LogDebug("State {Previous} -> {Next}.", _state, next);
        _state = next;
        StateChanged?.Invoke(this, next);
    }

    /// <summary>
    /// Handlers are unhooked first so no events arrive during teardown. The test client's handle is
    /// released without ending that process.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _supervisor.OutputReceived -= OnProcessOutput;
        _supervisor.Exited -= OnProcessExited;
        _logTail.LineReceived -= OnGameLogLine;
        _logTail.WorldLoaded -= OnWorldLoaded;
        await _logTail.DisposeAsync().ConfigureAwait(false);

        if (_bridge is not null)
        {
            _bridge.StatusReceived -= OnBridgeStatus;
            _bridge.LogReceived -= OnBridgeLog;
            _bridge.PlayerJoined -= OnBridgePlayerJoined;
            _bridge.PlayerLeft -= OnBridgePlayerLeft;
            _bridge.ChatReceived -= OnBridgeChat;
            await _bridge.DisposeAsync().ConfigureAwait(false);
        }

        await _supervisor.DisposeAsync().ConfigureAwait(false);
        _testClient?.Dispose();
    }
}
