using System.Collections.Concurrent;
using Ignite.Bridge;
using Ignite.Core.Installation;
using Ignite.Core.Supervision;
using Ignite.Game.SpaceEngineers;
using Ignite.Game.Torch.Configuration;
using Ignite.Game.Torch.Installation;
using Ignite.Game.Torch.Plugins;
using Ignite.Game.Torch.Worlds;
using Microsoft.Extensions.Logging;

namespace Ignite.Game.Torch;

/// <summary>
/// A managed Torch host (github.com/TorchAPI/Torch) serving a Space Engineers world. Ignite starts
/// it unattended with <c>-nogui</c> and <c>-autostart</c>, and carries Ignite.TorchBridge in the
/// Torch process, which is what gives Ignite its player roster, chat and ability to unload a world
/// without taking Torch down with it.
/// </summary>
public sealed class TorchGameInstance : IGameInstance, IAsyncDisposable
{
    /// <summary>
    /// The steamcmd app that Updates and PreflightAsync install into InstallPath.
    /// </summary>
    private const int SpaceEngineersAppId = 298740;

    private readonly ILogger<TorchGameInstance> _logger;
    private readonly ProcessSupervisor _supervisor;
    private readonly SpaceEngineersBridgeClient _bridge;
    private readonly ConcurrentDictionary<string, PlayerInfo> _players = new(StringComparer.Ordinal);
    private GameServerState _state = GameServerState.Stopped;
    private BridgeStatus? _lastStatus;
    private DateTimeOffset? _startedAt;
    private volatile bool _stopRequested;
    private CancellationTokenSource? _preparing;

    // What the most recent prepare step reports while the host is being made ready. Null once
    // it is running.
    private volatile GameProgress? _progress;

    /// <inheritdoc />
    public GameProgress? Progress => _progress;

    // Completed until a start happens, so stopping a backend that was never launched does not
    // sit out a timeout waiting for an exit that will never come.
    private TaskCompletionSource _exited = Completed();

    // Populated from the bridge hello. A Torch host whose bridge lacks serverLifecycle can still
    // be hosted; it just cannot be stopped without the process.
    private volatile bool _bridgeCanUnload;
    private volatile bool _bridgeCanConfigure;
    private readonly TorchPluginFolder _pluginFolder;

    // What the attached bridge says it can do, from its hello; nothing while none is attached.
    private volatile IReadOnlyCollection<string> _features = [];

    // The Steam accounts seen on this server, which the save keeps only as hashes.
    private readonly KnownPlayerHistory _history;

    public TorchGameInstance(GameInstanceDefinition definition, ILoggerFactory loggerFactory)
    {
        Definition = definition;
        _logger = loggerFactory.CreateLogger<TorchGameInstance>();
        _supervisor = new ProcessSupervisor(loggerFactory.CreateLogger<ProcessSupervisor>());
        _bridge = new SpaceEngineersBridgeClient(definition.Id, "Torch plugin", TimeSpan.FromSeconds(2), _logger);
        _pluginFolder = new TorchPluginFolder(definition.InstallPath, definition.DataPath);

        // Lambdas, so the plugin manager reads the current state and bridge features on every
        // call.
        GamePlugins = new TorchGamePlugins(_pluginFolder, _bridge, () => _state, () => _bridgeCanConfigure);
        ConfigSections = TorchConfigSections.For(definition.InstallPath, () => _state);
        _history = KnownPlayerHistory.In(definition.DataPath);

        // Factions and players: asked of the bridge while Torch runs and announces them, read from
        // the save and the config when it is stopped.
        var server = new SpaceEngineersServer(_bridge, () => _state, () => WorldDirectory,
            () => TorchWorlds.For(definition.InstallPath).ConfigPath, feature => _features.Contains(feature),
            _history, () => _players.Values);
        Factions = new SpaceEngineersFactions(server);
        KnownPlayers = new SpaceEngineersPlayers(server);

        // Stdout lines take their level from Torch's markers; see LevelOf.
        _supervisor.OutputReceived += (_, line) => LogLineReceived?.Invoke(this,
            new GameLogLine(DateTimeOffset.UtcNow, LevelOf(line.Text), line.Text, "stdout"));

        _supervisor.Exited += (_, info) =>
        {
            _logger.LogInformation("Torch exited with code {Code}.", info.ExitCode);
            _players.Clear();
            _startedAt = null;
            // The exit counts as Stopped if the supervisor or Ignite asked for it, and as Crashed
            // otherwise. Only an unrequested non-zero exit gets the layout explained; an
            // unrequested zero exit is Crashed with no explanation.
            SetState(info.WasRequested || _stopRequested ? GameServerState.Stopped : GameServerState.Crashed);
            if (info is { ExitCode: not 0, WasRequested: false })
                Explain();
            // Completed last, so a StopAsync waiting on it resumes after the roster is cleared and
            // the new state is announced.
            _exited.TrySetResult();
        };

        _bridge.Hello += hello =>
        {
            // Each hello replaces the feature set. A disconnect clears it, so a reconnect from an
            // older bridge never keeps the previous bridge's features.
            _features = hello.Features ?? [];
            _bridgeCanUnload = _features.Contains("serverLifecycle");
            _bridgeCanConfigure = _features.Contains("pluginConfig");
            _logger.LogInformation("Torch {Version} attached, bridge {Bridge}, pid {Pid}.",
                hello.GameVersion ?? "?", hello.BridgeVersion, hello.ProcessId);
            if (!_bridgeCanUnload)
                Say(GameLogLevel.Warning,
                    "This Torch has an older Ignite bridge, so Stop will end the Torch process " +
                    "rather than leave it idle. Rebuild the bridge and copy it into " +
                    "Plugins\\IgniteBridge.");
        };
        _bridge.Status += status =>
        {
            _lastStatus = status;
            // Any status other than loading, stopping or idle reads as Running, unknown ones
            // included.
            SetState(status.State switch
            {
                "loading" => GameServerState.Starting,
                "stopping" => GameServerState.Stopping,
                "idle" => GameServerState.Idle,
                _ => GameServerState.Running
            });
        };
        _bridge.RestartRequested += () => RestartRequested?.Invoke(this, EventArgs.Empty);
        _bridge.PlayerJoined += p =>
        {
            var info = ToPlayer(p);
            // Keyed by PlatformId with ordinal comparison, so a second join with the same id
            // replaces the entry.
            _players[info.PlatformId] = info;
            _history.Seen(info.PlatformId, info.Name);
            PlayerJoined?.Invoke(this, info);
        };
        _bridge.PlayerLeft += p =>
        {
            _players.TryRemove(p.PlatformId, out _);
            _history.Seen(p.PlatformId, p.Name, leaving: true);
            PlayerLeft?.Invoke(this, ToPlayer(p));
        };
        // Only someone on the server is in the roster; a promotion of anyone else waits for their join.
        _bridge.PlayerPromoted += p =>
        {
            if (_players.TryGetValue(p.PlatformId, out var existing))
                _players[p.PlatformId] = existing with { Privilege = ToPrivilege(p.Privilege) };
        };
        _bridge.Chat += chat => ChatReceived?.Invoke(this, new GameChatMessage(
            DateTimeOffset.UtcNow, chat.AuthorPlatformId, chat.AuthorName, chat.Message, chat.Channel, chat.ChannelId, chat.ChannelName));
        _bridge.ConnectionChanged += connected =>
        {
            if (connected)
                return;
            // Only the roster and features are dropped here. The state is left to the supervisor's
            // Exited handler and to bridge statuses.
            _players.Clear();
            _features = [];
            _bridgeCanUnload = false;
            _bridgeCanConfigure = false;
        };
    }

    public GameInstanceDefinition Definition { get; }
    public GameServerState State => _state;
    public IGamePluginManager GamePlugins { get; }
    public IGameFactions Factions { get; }
    public IGamePlayerDirectory KnownPlayers { get; }

    public IReadOnlyList<GameEndpoint> PublicEndpoints
    {
        get
        {
            // Read from Torch's files on every access, so a port change shows without rebuilding
            // the instance.
            var (game, steam) = TorchWorlds.PortsOf(Definition.InstallPath);
            return
            [
                new(game, true, "game", GameEndpointProbe.SteamQuery),
                new(steam, true, "Steam", GameEndpointProbe.SteamQuery)
            ];
        }
    }
    public IReadOnlyList<IGameConfigSection> ConfigSections { get; }

    /// <inheritdoc />
    /// <remarks>
    /// Reinstalls the dedicated server under steamcmd, into Torch's install directory, which
    /// Torch reads the game assemblies from.
    /// </remarks>
    public IGameUpdates? Updates => SteamAppUpdates.For(
        new SteamCmdInstall(SpaceEngineersAppId, Definition.InstallPath, SteamCmdHome(),
            "Space Engineers dedicated server",
            () => TorchLayout.Inspect(Definition.InstallPath).HasGame),
        "the dedicated server", _logger,
        (line, ct) => new TorchInstaller(_logger).InstallGameAsync(Definition.InstallPath, SteamCmdHome(), line, ct));

    public IReadOnlyList<string> LogDirectories =>
    [
        Path.Combine(Definition.InstallPath, "Logs"),
        // Torch's per-instance directory.
        Path.Combine(Definition.InstallPath, TorchWorlds.InstancePathOf(Definition.InstallPath)),
        Definition.DataPath
    ];

    public string? WorldDirectory => TorchWorlds.CurrentWorldOf(Definition.InstallPath, Setting(TorchSettings.World));

    public event EventHandler<GameServerState>? StateChanged;
    public event EventHandler<GameLogLine>? LogLineReceived;
    public event EventHandler<PlayerInfo>? PlayerJoined;
    public event EventHandler<PlayerInfo>? PlayerLeft;
    public event EventHandler<GameChatMessage>? ChatReceived;
    public event EventHandler? RestartRequested;

    // ------------------------------------------------------------------ lifecycle

    public Task StartAsync(CancellationToken ct = default) => LaunchAsync(forceAutostart: false, ct);

    private async Task LaunchAsync(bool forceAutostart, CancellationToken ct)
    {
        if (_supervisor.IsRunning)
            return;

        // Installing the game and Torch is not something a second press of Start should
        // interrupt, but it is also a few gigabytes the operator can give up on. Stop cancels
        // this, and Stop can be reached while it runs.
        var preparing = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Only one prepare runs at a time. A second start disposes its own source and returns
        // without touching the state, so the running prepare keeps Preparing.
        if (Interlocked.CompareExchange(ref _preparing, preparing, null) is not null)
        {
            preparing.Dispose();
            Say(GameLogLevel.Info, "This server is already being prepared; that start carries on.");
            return;
        }
        SetState(GameServerState.Preparing);
        try
        {
            await PreflightAsync(preparing.Token);
        }
        catch (OperationCanceledException) when (preparing.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            // Stopping rather than the host shutting down: stand down and wait to be asked again.
            Say(GameLogLevel.Warning, "Stopped before Torch was launched.");
            SetState(GameServerState.Stopped);
            return;
        }
        catch
        {
            SetState(GameServerState.Stopped);
            throw;
        }
        finally
        {
            // Clears the field only if it still holds this run's source. From here on,
            // CancelPreparation sees null and Stop takes the process path. A CancelPreparation
            // that read the field just before the dispose gets ObjectDisposedException, which it
            // handles.
            Interlocked.CompareExchange(ref _preparing, null, preparing);
            preparing.Dispose();
            _progress = null;
        }

        var executable = Path.Combine(Definition.InstallPath, "Torch.Server.exe");
        // Reset per launch, so a Stop from an earlier run does not make this run's crash read as
        // Stopped.
        _stopRequested = false;
        // Replaced before the launch, so an exit during StartAsync completes this run's source
        // rather than the completed placeholder. Asynchronous continuations keep StopAsync's wait
        // from running inline inside the Exited handler.
        _exited = new(TaskCreationOptions.RunContinuationsAsynchronously);

        SetState(GameServerState.Starting);
        _startedAt = DateTimeOffset.UtcNow;
        _bridge.Start();

        try
        {
            await _supervisor.StartAsync(new ProcessLaunchSpec
            {
                FileName = executable,
                Arguments = Arguments(forceAutostart),
                WorkingDirectory = Definition.InstallPath,
                Environment = Environment(),
                RedirectStandardInput = false
            }, ct);
        }
        catch
        {
            // No process, so no exit will end this run.
            SetState(GameServerState.Stopped);
            _exited.TrySetResult();
            throw;
        }
    }

    // Covers everything that has to be true before a start, and offers to do it: the
    // prerequisite runtimes a dedicated server needs; Torch itself when the folder has no Torch
    // at all; and the game when the folder lacks it.
    private async Task PreflightAsync(CancellationToken ct)
    {
        var missing = DedicatedServerPrerequisites.Missing();
        if (missing is { Count: > 0 })
        {
            foreach (var item in missing)
                Say(GameLogLevel.Error, item.Message);
            throw new InvalidOperationException(string.Join(" ", missing.Select(m => m.Message)));
        }

        var installTorch = !File.Exists(Path.Combine(Definition.InstallPath, "Torch.Server.exe"))
                           && Setting(TorchSettings.InstallTorch, "false") == "true";
        var installGame = Setting(TorchSettings.InstallGame, "true") == "true";
        var layout = TorchLayout.Inspect(Definition.InstallPath);
        // The game step counts whenever Torch is being installed too, because before Torch exists
        // the layout cannot yet report CanInstallGame.
        var steps = new TorchPreparation(installTorch, installGame && (installTorch || layout.CanInstallGame));

        if (installTorch)
        {
            Say(GameLogLevel.Info,
                "No Torch here yet, so Ignite is fetching it, and then the dedicated server, " +
                "before the first start.");
            _progress = steps.Report(TorchStep.DownloadTorch, new("Preparing to download Torch"));
            await new TorchInstaller(_logger).InstallTorchAsync(Definition.InstallPath,
                line => Say(GameLogLevel.Info, line),
                progress => _progress = steps.Report(TorchStep.DownloadTorch, progress), ct);
            // Re-inspected after each install, so the later steps see the files it just wrote.
            layout = TorchLayout.Inspect(Definition.InstallPath);
        }

        if (layout.CanInstallGame && installGame)
        {
            Say(GameLogLevel.Info,
                "No dedicated server here yet, so Ignite is fetching it before starting Torch. " +
                "The first time this is a download of several gigabytes.");
            _progress = steps.Report(TorchStep.SetUpSteamCmd, new("Setting up steamcmd"));

            // steamcmd reports every few thousand files, which is hundreds of lines across
            // the download. The surface keeps a handful.
            var echo = new ProgressEcho();
            await new TorchInstaller(_logger).InstallGameAsync(Definition.InstallPath, SteamCmdHome(),
                line =>
                {
                    // Parsed lines always update the progress. The echo decides which of them also
                    // reach the log, and unparsed lines are always logged.
                    if (TorchInstaller.ParseUpdate(line) is var (progress, step))
                    {
                        _progress = steps.Report(step, progress);

                        if (!echo.Says(progress))
                            return;
                    }
                    Say(GameLogLevel.Info, line);
                }, ct);
            layout = TorchLayout.Inspect(Definition.InstallPath);
        }

        // The bridge plugin ships beside the console host, and a folder that already has Torch
        // will never be offered another install, so a newer bridge has to be copied in here.
        var shipped = Setting(TorchSettings.BridgePath);
        // A BridgePath setting wins over the bridge shipped beside the host. With neither, the
        // bridge is neither copied nor checked.
        var bridge = shipped is { Length: > 0 } ? shipped : ShippedBridge();
        if (bridge is not null && layout.HasTorchExe
            && !TorchInstaller.BridgeIsCurrent(Definition.InstallPath, bridge))
        {
            try
            {
                await new TorchInstaller(_logger).InstallBridgeAsync(Definition.InstallPath, bridge,
                    line => Say(GameLogLevel.Info, line), ct);
            }
            catch (IOException ex)
            {
                // The one already installed still works; this is upgrade-only.
                Say(GameLogLevel.Warning, "Could not update the bridge plugin, so starting with the one installed: " + ex.Message);
            }
            layout = TorchLayout.Inspect(Definition.InstallPath);
        }

        // Without binding redirects in Torch.Server.exe.config the bridge does not load at all
        // and Ignite has nothing to talk to. Written only while the bridge is there to need them.
        if (layout.HasBridgePlugin && layout.GameBinaries is { } game)
        {
            try
            {
                foreach (var change in TorchBindingRedirects.Ensure(Definition.InstallPath, game))
                    Say(GameLogLevel.Info, change);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Xml.XmlException)
            {
                Say(GameLogLevel.Warning, "Could not check Torch.Server.exe.config for the bridge's binding redirects: " + ex.Message);
            }
        }

        // Blockers are checked only after the installs, so a game fetched just now no longer
        // blocks.
        if (layout.Blockers.Count > 0)
        {
            foreach (var blocker in layout.Blockers)
                Say(GameLogLevel.Error, blocker);
            throw new InvalidOperationException(string.Join(" ", layout.Blockers));
        }

        foreach (var line in _pluginFolder.Reconcile())
            Say(GameLogLevel.Info, line);

        foreach (var warning in layout.Warnings)
        {
            _logger.LogWarning("{Warning}", warning);
            Say(GameLogLevel.Warning, warning);
        }

        // The world has to be put in place before Torch runs.
        PrepareWorld();
    }

    // Puts the world Torch will load in place, when one is chosen.
    private void PrepareWorld()
    {
        var chosen = Setting(TorchSettings.World);
        // With no world chosen and no default scenario, nothing is prepared and Torch picks a save
        // itself.
        if (string.IsNullOrEmpty(chosen))
        {
            if (TorchWorlds.DefaultWorld(Definition.InstallPath) is not { } @default)
                return;
            chosen = @default;
            Say(GameLogLevel.Info,
                $"No world is chosen and this server has none yet, so it starts on the built-in " +
                $"'{TorchWorlds.NameOf(@default)}' scenario. Pick another under Settings > World.");
        }

        string? world;
        try
        {
            // Premade scenarios are copied into the install. Any other choice is a folder name
            // under Torch's saves. Path and IO failures are reported and the start goes on without
            // selecting a world.
            world = TorchWorlds.IsPremade(chosen)
                ? TorchWorlds.Materialise(Definition.InstallPath, chosen!)
                : Path.Combine(TorchWorlds.SavesPathOf(Definition.InstallPath), chosen!);
        }
        catch (Exception ex) when (ex is ArgumentException or DirectoryNotFoundException or IOException)
        {
            _logger.LogWarning(ex, "Could not prepare the world {World}.", chosen);
            Say(GameLogLevel.Warning, $"Could not prepare the world '{chosen}': {ex.Message}");
            return;
        }

        if (!Directory.Exists(world))
        {
            Say(GameLogLevel.Warning,
                $"No world at {world}. Torch will load whichever save it finds first.");
            return;
        }
        if (TorchWorlds.IsPremade(chosen))
            Say(GameLogLevel.Info, $"Scenario '{TorchWorlds.NameOf(chosen!)}' is in place at {world}.");

        // Select returns false while Torch has not written its dedicated config. The save is then
        // left as the only one there.
        Say(GameLogLevel.Info, TorchWorlds.Select(Definition.InstallPath, world)
            ? $"Torch will load {world}."
            : $"{world} is ready. Torch has not written its dedicated config yet, so it will load that save as the only one there.");
    }

    // Asked only after a failed start, to report what in the layout stands in the way.
    private void Explain()
    {
        foreach (var blocker in TorchLayout.Inspect(Definition.InstallPath).Blockers)
        {
            _logger.LogError("{Blocker}", blocker);
            Say(GameLogLevel.Error, blocker);
        }
    }

    /// <summary>
    /// An empty or missing SteamCmdPath falls back to tools/steamcmd under the instance's data
    /// path.
    /// </summary>
    private string SteamCmdHome()
    {
        var custom = Setting(TorchSettings.SteamCmdPath);
        return custom is { Length: > 0 } ? custom : Path.Combine(Definition.DataPath, "tools", "steamcmd");
    }

    // The bridge next to the running console host, if a release placed one there.
    private static string? ShippedBridge()
    {
        // Looked up beside the running host. Null when no Ignite.TorchBridge.dll is there.
        var path = Path.Combine(AppContext.BaseDirectory, "torch-bridge");
        return File.Exists(Path.Combine(path, "Ignite.TorchBridge.dll")) ? path : null;
    }

    // Reaches the same surface as the server's output.
    private void Say(GameLogLevel level, string text) =>
        LogLineReceived?.Invoke(this, new GameLogLine(DateTimeOffset.UtcNow, level, text, "stdout"));

    private IReadOnlyList<string> Arguments(bool forceAutostart)
    {
        var args = new List<string> { "-nogui" };
        // Autostart defaults to true. StartServerAsync forces it, because the new process exists
        // only to serve a world.
        if (forceAutostart || Setting(TorchSettings.Autostart, "true") == "true")
            args.Add("-autostart");

        if (Setting(TorchSettings.NoUpdate, "false") == "true")
            args.Add("-noupdate");

        // Torch appends this to its data directory, which is what lets two world-serving
        // hosts share one install without overwriting each other's configuration.
        var instance = Setting(TorchSettings.Instance);
        if (instance is { Length: > 0 })
        {
            args.Add("-instancename");
            args.Add(instance);
        }

        // Extra arguments come last, after the ones Ignite builds.
        args.AddRange(Definition.ExtraArguments);
        return args;
    }

    private IReadOnlyDictionary<string, string> Environment()
    {
        // A copy with case-insensitive keys. IGNITE_INSTANCE_ID is written last, so it overrides a
        // user value of that name in any casing.
        return new Dictionary<string, string>(Definition.Environment, StringComparer.OrdinalIgnoreCase)
        {
            ["IGNITE_INSTANCE_ID"] = Definition.Id
        };
    }

    private static TaskCompletionSource Completed()
    {
        var source = new TaskCompletionSource();
        source.SetResult();
        return source;
    }

    // ------------------------------------------------------------------ world lifecycle

    public async Task StartServerAsync(CancellationToken ct = default)
    {
        if (_supervisor.IsRunning)
        {
            // With a world loaded there is nothing to start. Torch cannot load a world twice in
            // one process, so an unloaded world means a restarted process.
            if (_state != GameServerState.Idle)
                return;

            Say(GameLogLevel.Info,
                "Torch cannot load a world twice in one process, so Ignite is starting a fresh one.");
            await StopAsync(TimeSpan.FromSeconds(30), ct);
        }

        await LaunchAsync(forceAutostart: true, ct);
    }

    public async Task StopServerAsync(TimeSpan graceTimeout, CancellationToken ct = default)
    {
        // Before anything is downloaded, the host has no Torch to ask to unload a world.
        if (CancelPreparation())
            return;
        // Not running, or already Idle, leaves nothing to unload.
        if (!_supervisor.IsRunning || _state == GameServerState.Idle)
            return;

        // Without a connected bridge that announced serverLifecycle, the whole process is stopped
        // instead.
        if (!_bridge.Connected || !_bridgeCanUnload)
        {
            // Without the bridge, unloading means ending the whole process.
            Say(GameLogLevel.Warning, "The Ignite bridge cannot unload this world, so Torch is being shut down instead.");
            await StopAsync(graceTimeout, ct);
            return;
        }

        SetState(GameServerState.Stopping);
        var result = await _bridge.AskAsync("unload", new { }, graceTimeout, ct);
        if (!result.Success)
            throw new InvalidOperationException(result.Output ?? "Torch did not unload the world.");

        _players.Clear();

        // Torch still holds the process open, ready for the next world.
        SetState(GameServerState.Idle);
    }

    public async Task StopAsync(TimeSpan graceTimeout, CancellationToken ct = default)
    {
        // A start still being prepared has no process to shut down.
        if (CancelPreparation())
            return;

        // Captured before the request below, so an exit during it is not missed.
        var exited = _exited;
        // Set before the shutdown request. Torch quitting on the bridge's request then reads as
        // Stopped even when the supervisor did not ask for the exit.
        _stopRequested = true;
        SetState(GameServerState.Stopping);
        if (_bridge.Connected)
        {
            try
            {
                // A failed request is only logged. The supervisor's StopAsync then ends the
                // process after the grace timeout.
                await _bridge.SendAsync("shutdown", new { }, ct);
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException)
            {
                _logger.LogDebug(ex, "Could not ask Torch to stop; falling back to the process.");
            }
        }

        await _supervisor.StopAsync(graceTimeout, ct: ct);

        // Exit is reported by the supervisor's watcher task, which can land after StopAsync has
        // returned; waiting here keeps the host from retiring itself ahead of its own stopped event.
        try
        {
            // Waits up to ten seconds. On timeout the stop carries on and still forces Stopped
            // below.
            await exited.Task.WaitAsync(TimeSpan.FromSeconds(10), ct);
        }
        catch (TimeoutException)
        {
            _logger.LogDebug("Torch's exit was not reported within ten seconds of it stopping.");
        }

        _players.Clear();
        SetState(GameServerState.Stopped);
    }

    public async Task RestartAsync(TimeSpan graceTimeout, CancellationToken ct = default)
    {
        // StartAsync honours the Autostart setting, so a restart may come back without a world,
        // unlike StartServerAsync.
        await StopAsync(graceTimeout, ct);
        await StartAsync(ct);
    }

    // ------------------------------------------------------------------ observation

    public Task<GameServerSnapshot> GetSnapshotAsync(CancellationToken ct = default)
    {
        var stats = _supervisor.SampleStats();
        var status = _lastStatus;

        // Before any bridge status arrives, the world extra is empty, MaxPlayers is 0 and the
        // speed figures are null.
        var snapshot = new GameServerSnapshot
        {
            State = _state,
            CapturedAt = DateTimeOffset.UtcNow,
            SimulationSpeed = status?.SimulationSpeed,
            TickTimeMs = status?.TickTimeMs,
            PlayerCount = _players.Count,
            MaxPlayers = status?.MaxPlayers ?? 0,
            MemoryBytes = stats?.WorkingSetBytes,
            CpuPercent = stats?.CpuPercent,
            Uptime = _startedAt is { } started ? DateTimeOffset.UtcNow - started : null,
            Players = [.. _players.Values],
            Extra = string.IsNullOrEmpty(status?.WorldName)
                ? new Dictionary<string, string>()
                : new Dictionary<string, string> { ["world"] = status!.WorldName! }
        };
        return Task.FromResult(snapshot);
    }

    public async Task<string> ExecuteConsoleCommandAsync(string command, CancellationToken ct = default)
    {
        var result = await _bridge.AskAsync<BridgeCommand>("command", new BridgeCommand { Command = command },
            TimeSpan.FromSeconds(20), ct);
        if (!result.Success)
            throw new InvalidOperationException(result.Output ?? "The command failed.");
        return result.Output ?? "";
    }

    /// <summary>
    /// Reads the disk off the caller's thread. The token only prevents it from starting.
    /// </summary>
    public Task<IReadOnlyList<GameWorld>> ListWorldsAsync(CancellationToken ct = default) =>
        Task.Run<IReadOnlyList<GameWorld>>(() => TorchWorlds.List(Definition.InstallPath), ct);

    public Task SendChatAsync(string message, CancellationToken ct = default) =>
        _bridge.SendAsync("sendChat", new BridgeChat { AuthorName = "Server", Message = message }, ct);

    public Task KickPlayerAsync(string platformId, string? reason, CancellationToken ct = default) =>
        _bridge.SendAsync("kick", new BridgeKick { PlatformId = platformId, Reason = reason }, ct);

    // The bridge does not expose the game's ban list.
    public Task BanPlayerAsync(string platformId, string? reason, CancellationToken ct = default) =>
        throw new NotSupportedByBackendException("torch", GameCapabilities.Ban);

    public Task UnbanPlayerAsync(string platformId, CancellationToken ct = default) =>
        throw new NotSupportedByBackendException("torch", GameCapabilities.Ban);

    public async Task SaveWorldAsync(CancellationToken ct = default)
    {
        var result = await _bridge.AskAsync("save", new { }, TimeSpan.FromMinutes(5), ct);
        if (!result.Success)
            throw new InvalidOperationException(result.Output ?? "The save failed.");
    }

    // ------------------------------------------------------------------ plumbing

    private string? Setting(string key, string? fallback = null) =>
        Definition.AdapterSettings.TryGetValue(key, out var value) && value.Length > 0 ? value : fallback;

    private void SetState(GameServerState next)
    {
        // Unchanged states raise no event, so repeated bridge statuses stay quiet.
        if (_state == next)
            return;
        _state = next;
        StateChanged?.Invoke(this, next);
    }

    private static PlayerInfo ToPlayer(BridgePlayer player) => new(
        player.PlatformId, player.Name, null, DateTimeOffset.UtcNow, player.PingMs, ToPrivilege(player.Privilege));

    /// <summary>
    /// A null or unrecognised privilege maps to Player.
    /// </summary>
    private static PlayerPrivilege ToPrivilege(string? privilege) => privilege switch
    {
        "owner" => PlayerPrivilege.Owner,
        "admin" => PlayerPrivilege.Admin,
        "moderator" => PlayerPrivilege.Moderator,
        _ => PlayerPrivilege.Player
    };

    private static GameLogLevel LevelOf(string line)
    {
        // Matches Torch's |Level| markers regardless of case. Error and Fatal are checked before
        // Warn, and anything else is Info.
        if (line.Contains("|Error|", StringComparison.OrdinalIgnoreCase)
            || line.Contains("|Fatal|", StringComparison.OrdinalIgnoreCase))
            return GameLogLevel.Error;
        if (line.Contains("|Warn|", StringComparison.OrdinalIgnoreCase))
            return GameLogLevel.Warning;
        return GameLogLevel.Info;
    }

    public async ValueTask DisposeAsync()
    {
        // The prepare is cancelled first, so no download outlives the bridge and supervisor
        // disposed after it.
        CancelPreparation();
        await _bridge.DisposeAsync();
        await _supervisor.DisposeAsync();
    }

    // Cancels a start that is still downloading things. Returns whether there was one, so the
    // caller knows not to go on and ask for the process that does not yet exist.
    private bool CancelPreparation()
    {
        var preparing = Volatile.Read(ref _preparing);
        if (preparing is null)
            return false;

        _stopRequested = true;
        try
        {
            preparing.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // Disposed between the read and Cancel means the prepare has just ended. False sends
            // the caller on to stop a process instead.
            return false;
        }
        Say(GameLogLevel.Info, "Cancelling the start in progress.");
        return true;
    }
}
