using System.Collections.Concurrent;
using Ignite.Bridge;
using Ignite.Core.Installation;
using Ignite.Core.Supervision;
using Ignite.Game.SpaceEngineers;
using Microsoft.Extensions.Logging;

namespace Ignite.Game.SE1;

/// <summary>
/// A Space Engineers dedicated server, run through the Ignite host and driven over
/// its bridge.
/// </summary>
public sealed class Se1GameInstance : IGameInstance, IAsyncDisposable
{
    private readonly ILogger<Se1GameInstance> _logger;
    private readonly ProcessSupervisor _supervisor;
    private readonly SpaceEngineersBridgeClient _bridge;
    /// <summary>
    /// Keyed by PlatformId, compared ordinally; a rejoin replaces the entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, PlayerInfo> _players = new(StringComparer.Ordinal);

    private GameServerState _state = GameServerState.Stopped;
    private BridgeStatus? _lastStatus;
    private DateTimeOffset? _startedAt;
    /// <summary>
    /// Volatile because stops set it while bridge and supervisor events read it from other threads.
    /// </summary>
    private volatile bool _stopRequested;

    // Cancels an in-flight start.
    private CancellationTokenSource? _preparing;

    // Completes when the current run's process exits. One per run, replaced on every
    // start, so a stop waits on the run it stopped.
    private TaskCompletionSource _exited = Completed();
    
    // Install progress while steamcmd runs.
    private volatile GameProgress? _progress;

    // What the attached host says it can do, from its hello; nothing while none is attached.
    private volatile IReadOnlyCollection<string> _features = [];

    // The Steam accounts seen on this server, which the save keeps only as hashes.
    private readonly KnownPlayerHistory _history;

    /// <summary>The install in flight, if any, so a start can wait for it.</summary>
    private Task? _install;

    /// <summary>The world directory resolved for the last start, or null.</summary>
    private string? _world;

    /// <summary>World management for a given install root, whose instance lives in
    /// its <c>Instance</c> folder.</summary>
    internal static DedicatedServerWorlds FolderOf(string root) =>
        new(root, "Instance");

    /// <summary>
    /// Evaluated at each use, so it follows the definition's install path.
    /// </summary>
    private DedicatedServerWorlds Folder => FolderOf(Definition.InstallPath);

    public Se1GameInstance(GameInstanceDefinition definition, ILoggerFactory loggerFactory)
    {
        Definition = definition;
        _logger = loggerFactory.CreateLogger<Se1GameInstance>();
        _supervisor = new ProcessSupervisor(loggerFactory.CreateLogger<ProcessSupervisor>());
        _bridge = new SpaceEngineersBridgeClient(definition.Id, "SE1 host", TimeSpan.FromSeconds(2), _logger);
        _history = KnownPlayerHistory.In(definition.DataPath);

        ConfigSections = [new DedicatedConfigSection(
            () => FolderOf(definition.InstallPath).InstancePath, () => _state)];
        // Entity enumeration over the bridge, only where the host announces it.
        Entities = new Se1Entities(_bridge, () => _features.Contains("entities"));

        // Factions, players and mods: asked of the host while it runs and announces them, read from
        // the save and the config when it is stopped.
        var server = new SpaceEngineersServer(_bridge, () => _state, () => WorldDirectory,
            () => Folder.ConfigPath, feature => _features.Contains(feature), _history, () => _players.Values);
        Factions = new SpaceEngineersFactions(server);
        KnownPlayers = new SpaceEngineersPlayers(server);
        Mods = new SpaceEngineersMods(server);

        _supervisor.OutputReceived += (_, line) => LogLineReceived?.Invoke(this,
            new GameLogLine(DateTimeOffset.UtcNow, LevelOf(line.Text), line.Text, "stdout"));

        _supervisor.Exited += (_, info) =>
        {
            _logger.LogInformation("The SE1 host exited with code {Code}.", info.ExitCode);
            _players.Clear();
            _startedAt = null;

            // Any exit that was neither requested of the supervisor nor preceded by a stop counts
            // as a crash, even with exit code zero.
            SetState(info.WasRequested || _stopRequested
                ? GameServerState.Stopped
                : GameServerState.Crashed);
            // Only unrequested non-zero exits get an explanation; a zero exit is a crash with
            // nothing more said.
            if (info is { ExitCode: not 0, WasRequested: false })
            {
                Explain(info.ExitCode);
            }

            // Whatever ended it, the run is over; a stop waiting on it can go on.
            _exited.TrySetResult();
        };

        _bridge.Hello += hello =>
        {
            _features = hello.Features ?? [];
            _logger.LogInformation("SE1 host {Bridge} attached, game {Version}, pid {Pid}.",
                hello.BridgeVersion, hello.GameVersion ?? "?", hello.ProcessId);
        };

        _bridge.Status += status =>
        {
            _lastStatus = status;
            // Once a stop is underway, late status reports are ignored so they cannot move the
            // state back from Stopping. Unknown state strings count as Running.
            if (!_stopRequested)
            {
                SetState(status.State switch
                {
                    "loading" => GameServerState.Starting,
                    "stopping" => GameServerState.Stopping,
                    "idle" => GameServerState.Idle,
                    _ => GameServerState.Running
                });
            }
        };

        _bridge.Log += log => Say(
            log.Level switch { "error" => GameLogLevel.Error, "warn" => GameLogLevel.Warning, _ => GameLogLevel.Info },
            log.Message);

        _bridge.RestartRequested += () => RestartRequested?.Invoke(this, EventArgs.Empty);
        _bridge.PlayerJoined += p => { var v = ToPlayer(p); _players[v.PlatformId] = v; _history.Seen(v.PlatformId, v.Name); PlayerJoined?.Invoke(this, v); };
        // The event carries a PlayerInfo built from the leave message, not the entry removed from
        // the list.
        _bridge.PlayerLeft += p => { _players.TryRemove(p.PlatformId, out _); _history.Seen(p.PlatformId, p.Name, leaving: true); PlayerLeft?.Invoke(this, ToPlayer(p)); };
        _bridge.Chat += c => ChatReceived?.Invoke(this, new GameChatMessage(
            DateTimeOffset.UtcNow, c.AuthorPlatformId, c.AuthorName, c.Message, c.Channel, c.ChannelId, c.ChannelName));

        _bridge.ConnectionChanged += connected =>
        {
            if (!connected)
            {
                // On disconnect the player list and features go, so Entities reports the host as
                // not attached until the next hello.
                _players.Clear();
                _features = [];
            }
        };
    }

    public GameInstanceDefinition Definition { get; }
    public GameServerState State => _state;

    public event EventHandler<GameServerState>? StateChanged; 
    public event EventHandler<GameLogLine>? LogLineReceived;
    public event EventHandler<PlayerInfo>? PlayerJoined;
    public event EventHandler<PlayerInfo>? PlayerLeft;
    public event EventHandler<GameChatMessage>? ChatReceived;
    public event EventHandler? RestartRequested;

    /// <summary>Install progress while steamcmd runs, or null.</summary>
    public GameProgress? Progress => _progress;

    /// <summary>The dedicated server's configuration, kept in its instance folder.</summary>
    public IReadOnlyList<IGameConfigSection> ConfigSections { get; }

    /// <summary>Entities, listed over the bridge.</summary>
    public IGameEntities Entities { get; }

    public IGameFactions Factions { get; }

    public IGamePlayerDirectory KnownPlayers { get; }

    /// <summary>The world's mods, which the server loads on its next start.</summary>
    public IGameMods Mods { get; }

    /// <summary>The game port and the Steam port, as the instance folder configures them.</summary>
    public IReadOnlyList<GameEndpoint> PublicEndpoints
    {
        get
        {
            var (game, query) = Folder.Ports();
            return
            [
                new GameEndpoint(game, true, "game", GameEndpointProbe.SteamQuery),
                new GameEndpoint(query, true, "Steam", GameEndpointProbe.SteamQuery)
            ];
        }
    }

    /// <summary>Updates of the dedicated server, through Steam; null when steamcmd does not manage the folder.</summary>
    public IGameUpdates? Updates =>
        SteamAppUpdates.For(GameInstall(), "the dedicated server", _logger, null);

    /// <summary>
    /// Where the dedicated server, its instance and the node write their logs.
    /// </summary>
    public IReadOnlyList<string> LogDirectories =>
        [Path.Combine(Definition.InstallPath, "Logs"), Folder.InstancePath, Definition.DataPath];

    /// <summary>The directory of the world this server loads.</summary>
    public string? WorldDirectory => Folder.CurrentWorld(Setting(Se1Settings.World));

    public Task InstallAsync(CancellationToken ct = default)
    {
        // While the host runs, the install is skipped and _install is left as it was.
        if (_supervisor.IsRunning)
        {
            return Task.CompletedTask;
        }

        // Kept so a start that comes while this runs waits for it rather than
        // starting a second download.
        var task = InstallCoreAsync(ct);
        // Also set when nothing needs downloading, so a start only waits on a short host refresh.
        _install = task;
        return task;
    }

    private async Task InstallCoreAsync(CancellationToken ct)
    {
        // Only those three exception types are softened to warnings; others propagate from the
        // refresh.
        if (!NeedsDownload())
        {
            // The files are here, so there is nothing to download. The host is still
            // worth refreshing - but a failure here must not stop an install that was
            // already complete.
            try
            {
                InstallHost();
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
            {
                Say(GameLogLevel.Warning, ex.Message);
            }
            return;
        }

        var preparing = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // _preparing is shared with StartAsync: while a start or another install prepares, this
        // returns at once without waiting for it.
        if (Interlocked.CompareExchange(ref _preparing, preparing, null) is not null)
        {
            preparing.Dispose();
            return;
        }

        SetState(GameServerState.Preparing);
        try
        {
            await EnsureInstalledAsync(preparing.Token);
            Say(GameLogLevel.Info, "The dedicated server is installed. The server is ready to start.");
        }
        catch (OperationCanceledException) when (preparing.IsCancellationRequested)
        {
            Say(GameLogLevel.Warning, "The install was stopped before it finished. The next start carries on from where it got to.");
        }
        catch (Exception ex)
        {
            Say(GameLogLevel.Error, $"The install failed: {ex.Message} The next start tries again.");
            throw;
        }
        finally
        {
            // Cleared only if it still holds this source.
            Interlocked.CompareExchange(ref _preparing, null, preparing);
            preparing.Dispose();
            _progress = null;
            // Only a state still at Preparing is reset. One the host has since moved on is left
            // alone.
            if (_state == GameServerState.Preparing)
            {
                SetState(GameServerState.Stopped);
            }
        }
    }

    /// <summary>
    /// Whether starting this instance will run steamcmd - the same test
    /// <see cref="EnsureInstalledAsync"/> makes, asked ahead of time so the two
    /// cannot disagree about what an install costs.
    /// </summary>
    private bool NeedsDownload()
    {
        var layout = Se1Layout.Inspect(Definition.InstallPath);
        // An absent or empty setting counts as "true", so installing is allowed by default.
        return layout.GameBinaries is null
            && Setting(Se1Settings.InstallGame, "true") == "true";
    }

    public async Task StartAsync(CancellationToken ct = default)
    {
        if (_supervisor.IsRunning)
        {
            return;
        }

        // Cleared before the wait, so a stop arriving during the download sets it and is caught
        // below.
        _stopRequested = false;

        // A start that comes while an install is running waits for it rather than
        // racing it.
        var install = _install;
        if (install is { IsCompleted: false })
        {
            Say(GameLogLevel.Info, "The dedicated server is still downloading; the server starts as soon as it is in.");
            try
            {
                // Considered from this side, so a stop does not leave the server
                // queued behind a download it no longer wants.
                await install.WaitAsync(ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // The download having failed is what this start is here to repair; reporting it
                // here as well would say the same thing twice and stop it being tried again.
            }

            if (_stopRequested)
            {
                return;
            }
        }

        var preparing = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (Interlocked.CompareExchange(ref _preparing, preparing, null) is not null)
        {
            // A second start while one is underway leaves the first to carry on
            // rather than racing it.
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
            // Cancelled by a stop. The server never launched, so this is not a failure.
            Say(GameLogLevel.Info, "Stopped before the server was launched.");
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
            Interlocked.CompareExchange(ref _preparing, null, preparing);
            preparing.Dispose();
            _progress = null;
        }

        // A fresh run, which must not inherit an earlier stop.
        _stopRequested = false;

        // RunContinuationsAsynchronously keeps a waiting StopAsync from running inline on the
        // thread that raises Exited.
        _exited = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Cleared so snapshots do not show the previous run's speed, players or world until the
        // new host reports.
        _lastStatus = null;
        SetState(GameServerState.Starting);
        // Uptime counts from here, before the process exists.
        _startedAt = DateTimeOffset.UtcNow;
        _bridge.Start();

        try
        {
            await _supervisor.StartAsync(new ProcessLaunchSpec
            {
                FileName = Path.Combine(Definition.InstallPath, Se1Layout.HostExe),
                Arguments = Arguments(),
                WorkingDirectory = Definition.InstallPath,
                Environment = new Dictionary<string, string>(Definition.Environment, StringComparer.OrdinalIgnoreCase)
                {
                    ["IGNITE_INSTANCE_ID"] = Definition.Id
                },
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

    /// <summary>
    /// What has to be in place before the server can start: the game, the host and
    /// the world.
    /// </summary>
    private async Task PreflightAsync(CancellationToken ct)
    {
        foreach (var warning in (await EnsureInstalledAsync(ct)).Warnings)
        {
            Say(GameLogLevel.Warning, warning);
        }

        // Sets _world, which Arguments reads at the launch.
        PrepareWorld();

        // Copying the host and preparing the world do not watch for a stop, so one that came
        // during them is noticed here, before the launch.
        ct.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Checks the prerequisites and fetches the game if it is missing. Separate from
    /// <see cref="PreflightAsync"/> so an explicit Install can do the provisioning without
    /// also launching the server.
    /// </summary>
    private async Task<Se1Layout> EnsureInstalledAsync(CancellationToken ct)
    {
        var missing = DedicatedServerPrerequisites.Missing();
        if (missing is { Count: > 0 })
        {
            foreach (var m in missing)
            {
                Say(GameLogLevel.Error, m.Message);
            }
            throw new InvalidOperationException(string.Join(" ", missing.Select(m => m.Message)));
        }

        // SteamCMD only runs when the game's files are absent and installing them is allowed.
        Directory.CreateDirectory(Definition.InstallPath);

        var layout = Se1Layout.Inspect(Definition.InstallPath);
        // Same condition as NeedsDownload; the two must change together.
        if (layout.GameBinaries is null && Setting(Se1Settings.InstallGame, "true") == "true")
        {
            Say(GameLogLevel.Info, "No dedicated server here yet, so Ignite is fetching it. " +
                "The first time this is a download of several gigabytes.");

            // Reported before steamcmd itself is set up, so the wait has a name from the start.
            var progress = new SteamCmdPreparation("the dedicated server");
            _progress = progress.Report(SteamCmdStep.SetUp, new GameProgress("Setting up steamcmd", null, null));
                
            await new SteamCmd(_logger).InstallAsync(GameInstall(), progress.Follow(
                detail => _progress = detail,
                line => Say(GameLogLevel.Info, line)), ct);

            // Inspected again so the blockers below reflect the downloaded files.
            layout = Se1Layout.Inspect(Definition.InstallPath);
        }

        if (layout.Blockers.Count > 0)
        {
            foreach (var blocker in layout.Blockers)
            {
                Say(GameLogLevel.Error, blocker);
            }
            throw new InvalidOperationException(string.Join(" ", layout.Blockers));
        }

        // The host is copied only once the game passes its checks.
        InstallHost();
        return layout;
    }

    /// <summary>
    /// Copies the host's files into the server's folder, from the configured build or
    /// the one shipped with this node. Without either, a host already there is used.
    /// </summary>
    private void InstallHost()
    {
        var setting = Setting(Se1Settings.HostPath);
        // An empty setting comes back null from Setting, so the shipped build is used.
        var source =
            setting is { Length: > 0 } ? setting
                : Se1HostFiles.Shipped();

        if (source is null)
        {
            if (!File.Exists(Path.Combine(Definition.InstallPath, Se1Layout.HostExe)))
            {
                throw new InvalidOperationException(
                    "This node was built without the SE1 host (no se1-host folder beside ignite.exe), and the server's folder has none either. Set 'Host build' to a folder holding Ignite.SE1Host.exe.");
            }

            return;
        }

        if (Se1HostFiles.IsCurrent(Definition.InstallPath, source))
        {
            return;
        }

        try
        {
            var copied = Se1HostFiles.Install(Definition.InstallPath, source);
            Say(GameLogLevel.Info, $"Installed the Ignite host: {string.Join(", ", copied)}.");
        }
        catch (IOException ex)
        {
            // Not fatal: the existing files, if any, are probably still good, and
            // refusing to start over a locked plugin DLL would say the wrong thing.
            Say(GameLogLevel.Warning, $"Could not update the host, so starting with the one installed: {ex.Message}");
        }
    }

    /// <summary>
    /// Resolves the chosen world - a save, or a premade scenario copied in - and selects
    /// it in the instance folder. Without one, the dedicated server loads its newest save.
    /// </summary>
    private void PrepareWorld()
    {
        var folder = Folder;
        // Cleared first, so a world that fails to resolve never passes the previous run's world to
        // Arguments.
        _world = null;

        var name = Setting(Se1Settings.World);
        if (string.IsNullOrEmpty(name))
        {
            var premade = folder.DefaultWorld();
            if (premade is null)
            {
                return;
            }

            name = premade;
            Say(GameLogLevel.Info,
                $"No world is chosen and this server has none yet, so it starts on the built-in " +
                $"'{DedicatedServerWorlds.NameOf(premade)}' scenario. Pick another under Settings > World.");
        }

        string source;
        try
        {
            // A premade scenario is copied into the instance folder. Any other name is taken as a
            // folder under the saves path.
            source = DedicatedServerWorlds.IsPremade(name) ? folder.Materialise(name)
                : Path.Combine(folder.SavesPath, name);
        }
        catch (Exception ex) when (ex is ArgumentException or DirectoryNotFoundException or IOException)
        {
            // A bad name, or a world that could not be copied in.
            Say(GameLogLevel.Warning, $"Could not prepare the world '{name}': {ex.Message}. The newest save loads instead.");
            return;
        }

        if (!Directory.Exists(source))
        {
            Say(GameLogLevel.Warning, $"No world at {source}. The newest save loads instead.");
            return;
        }

        folder.Select(source);
        _world = source;
        Say(GameLogLevel.Info, $"Loading {source}.");
    }

    private IReadOnlyList<string> Arguments()
    {
        // The watchdog defaults to 30 when the setting is absent or empty.
        var args = new List<string> { "-instance", Folder.InstancePath, "-watchdog", Setting(Se1Settings.WatchdogSeconds, "30") };

        // The resolved world, when there is one.
        if (_world is not null)
        {
            args.Add("-world");
            args.Add(_world);
        }

        // Extra arguments go last, after the ones built here.
        args.AddRange(Definition.ExtraArguments);
        return args;
    }

    private SteamCmdInstall GameInstall()
    {
        var configuredSteamCmd = Setting(Se1Settings.SteamCmdPath);
        return new SteamCmdInstall(
            AppId: DedicatedServer.AppId,
            InstallDirectory: Definition.InstallPath,
            Home: configuredSteamCmd is { Length: > 0 } configured
                ? configured
                : Path.Combine(Definition.DataPath, "tools", "steamcmd"),
            Title: "Space Engineers dedicated server",
            IsInstalled: () => Se1Layout.Inspect(Definition.InstallPath).HasGame);
    }

    /// <summary>
    /// A non-zero exit, turned into something readable, followed by whatever blocks the
    /// server in its folder. Without it, a server that never came up looks like a server
    /// that crashed.
    /// </summary>
    private void Explain(int exitCode)
    {
        // Exit codes 2 to 4 have messages. Any other code only lists the folder's blockers.
        var known = exitCode switch
        {
            2 => "The host was built without the game, or was given arguments it does not know.",
            3 => "The game stopped by itself, or the host could not find the game's files.",
            4 => "The game could not start its Steam services. Is steamclient64.dll beside DedicatedServer64?",
            _ => null
        };

        if (known is not null)
        {
            Say(GameLogLevel.Error, known);
        }

        var layout = Se1Layout.Inspect(Definition.InstallPath);
        foreach (var blocker in layout.Blockers)
        {
            Say(GameLogLevel.Error, blocker);
        }
    }

    public async Task StopAsync(TimeSpan graceTimeout, CancellationToken ct = default)
    {
        // A server that is still preparing holds no process, so the stop below has
        // nothing to send to - and, worse, would mark the instance Stopping while
        // the start carried on and brought it up moments later, which is the panel's
        // picture of it at odds with reality. Cancelling the preparation is the stop.
        if (CancelPreparation())
        {
            return;
        }

        // The exit of this run only; a later start replaces it.
        var exited = _exited;
        _stopRequested = true;

        SetState(GameServerState.Stopping);
        // A graceful shutdown is asked over the bridge first. The supervisor's stop after it uses
        // graceTimeout if the process lingers.
        if (_bridge.Connected)
        {
            try
            {
                await _bridge.SendAsync("shutdown", new { }, ct);
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException)
            {
                // The link is going with the game - which is what we came for.
                _logger.LogDebug(ex, "Could not ask the SE1 host to stop; falling back to the process.");
            }
        }

        await _supervisor.StopAsync(graceTimeout, ct: ct);

        try
        {
            // Gives the Exited handler time to record the exit; cancelling ct still throws.
            await exited.Task.WaitAsync(TimeSpan.FromSeconds(10), ct);
        }
        catch (TimeoutException)
        {
            // The exit was not reported; the server is treated as stopped anyway.
            _logger.LogDebug("The SE1 host's exit was not reported within ten seconds of it stopping.");
        }
        // Stopped is set even when the exit went unreported.
        _players.Clear();
        SetState(GameServerState.Stopped);
    }

    public async Task RestartAsync(TimeSpan graceTimeout, CancellationToken ct = default)
    {
        await StopAsync(graceTimeout, ct);
        await StartAsync(ct);
    }

    /// <summary>
    /// Cancels a start in progress, if there is one - returning whether there was. The
    /// start carries on to a stop on its own: PreflightAsync notices between steps.
    /// </summary>
    private bool CancelPreparation()
    {
        var source = Volatile.Read(ref _preparing);
        if (source is null)
        {
            return false;
        }

        // Set before cancelling, so a start waiting on an install sees the stop when the wait
        // ends.
        _stopRequested = true;
        try
        {
            source.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The source was disposed after being read, so that preparation had already ended and
            // the caller stops normally.
            return false;
        }

        Say(GameLogLevel.Info, "Cancelling the start in progress.");
        return true;
    }

    // ----- queries -----

    public Task<GameServerSnapshot> GetSnapshotAsync(CancellationToken ct = default)
    {
        // Either may be null: stats when no process is sampled, status before the host's first
        // report.
        var stats = _supervisor.SampleStats();
        var status = _lastStatus;

        var snapshot = new GameServerSnapshot
        {
            State = _state,
            CapturedAt = DateTimeOffset.UtcNow,
            SimulationSpeed = status?.SimulationSpeed,
            TickTimeMs = status?.TickTimeMs,
            PlayerCount = _players.Count,
            MaxPlayers = status?.MaxPlayers ?? 0,
            Players = _players.Values.ToList(),
            MemoryBytes = stats?.WorkingSetBytes,
            CpuPercent = stats?.CpuPercent,
            Uptime = _startedAt is { } started ? DateTimeOffset.UtcNow - started : null,
            Extra = status?.WorldName is { Length: > 0 } world
                ? new Dictionary<string, string> { ["world"] = world }
                : new Dictionary<string, string>()
        };

        return Task.FromResult(snapshot);
    }

    // ----- commands -----

    public async Task<string> ExecuteConsoleCommandAsync(string command, CancellationToken ct = default)
    {
        var result = await _bridge.AskAsync<BridgeCommand>("command", new() { Command = command },
            timeout: TimeSpan.FromSeconds(20), ct: ct);
        return !result.Success
            ? throw new InvalidOperationException(result.Output ?? "The command failed.")
            : result.Output ?? "";
    }

    public Task SendChatAsync(string message, CancellationToken ct = default) =>
        _bridge.SendAsync("sendChat", new BridgeChat { AuthorName = "Server", Message = message }, ct);

    public Task KickPlayerAsync(string platformId, string? reason, CancellationToken ct = default) =>
        _bridge.SendAsync("kick", new BridgeKick { PlatformId = platformId, Reason = reason }, ct);

    /// <summary>The game's own console has commands for these, so they go through it.</summary>
    public Task BanPlayerAsync(string platformId, string? reason, CancellationToken ct = default) =>
        ExecuteConsoleCommandAsync("ban " + RequireSteamId(platformId), ct);
    public Task UnbanPlayerAsync(string platformId, CancellationToken ct = default) =>
        ExecuteConsoleCommandAsync("unban " + RequireSteamId(platformId), ct);

    /// <summary>
    /// SteamIds only: anything else would be pasted into a console command.
    /// </summary>
    private static string RequireSteamId(string platformId)
    {
        // Anything that does not parse as a ulong is refused before it reaches the console.
        if (!ulong.TryParse(platformId, out _))
        {
            throw new ArgumentException($"'{platformId}' is not a Steam id.", nameof(platformId));
        }

        return platformId;
    }

    public async Task SaveWorldAsync(CancellationToken ct = default)
    {
        var result = await _bridge.AskAsync("save", new { },
            timeout: TimeSpan.FromMinutes(5), ct: ct);

        if (!result.Success)
        {
            throw new InvalidOperationException(result.Output ?? "The save failed.");
        }
    }

    public async Task<IReadOnlyList<GameWorld>> ListWorldsAsync(CancellationToken ct = default) =>
        await Task.Run(() => Folder.List(), ct);

    private string? Setting(string key, string? fallback = null) =>
        Definition.AdapterSettings.TryGetValue(key, out var value) && value.Length > 0
            ? value
            : fallback;

    private void SetState(GameServerState next)
    {
        // An unchanged state raises no event.
        if (_state == next)
        {
            return;
        }

        _state = next;
        StateChanged?.Invoke(this, next);
    }

    /// <summary>
    /// Node messages go out as stdout lines, alongside the process's own output.
    /// </summary>
    private void Say(GameLogLevel level, string text) =>
        LogLineReceived?.Invoke(this, new GameLogLine(DateTimeOffset.UtcNow, level, text, "stdout"));

    private static PlayerInfo ToPlayer(BridgePlayer player) => new(
        player.PlatformId,
        player.Name,
        null,
        DateTimeOffset.UtcNow,
        player.PingMs,
        player.Privilege switch
        {
            "owner" => PlayerPrivilege.Owner,
            "admin" => PlayerPrivilege.Admin,
            "moderator" => PlayerPrivilege.Moderator,
            _ => PlayerPrivilege.Player
        });

    internal static GameLogLevel LevelOf(string line) =>
        line.Contains("[ERROR]", StringComparison.Ordinal) ? GameLogLevel.Error :
        line.Contains("[WARN]", StringComparison.Ordinal) ? GameLogLevel.Warning :
        line.Contains("[DEBUG]", StringComparison.Ordinal) ? GameLogLevel.Debug :
        GameLogLevel.Info;

    private static TaskCompletionSource Completed()
    {
        var source = new TaskCompletionSource();
        source.SetResult();
        return source;
    }

    public async ValueTask DisposeAsync()
    {
        // A start in progress is cancelled before the bridge and supervisor go away.
        CancelPreparation();
        await _bridge.DisposeAsync();
        await _supervisor.DisposeAsync();
    }
}
