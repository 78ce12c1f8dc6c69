using System.Collections.Concurrent;
using System.Globalization;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Ignite.Core.Installation;
using Ignite.Core.Supervision;

namespace Ignite.Game.Rust;

/// <summary>
/// A Rust dedicated server.
///
/// Saving, stopping, kicking and banning all go over WebRCON, so the
/// connection is retried from the moment the process is launched until it
/// answers.
///
/// Anything steamcmd and Oxide need to do first is reported through
/// <see cref="Progress"/> while the server is Preparing, and only one
/// preparation runs at a time.
/// </summary>
public sealed partial class RustGameInstance : IGameInstance, IAsyncDisposable
{
    /// <summary>
    /// The documented Steam AppId of the dedicated server.
    /// </summary>
    private const int AppId = 258550;

    /// <summary>
    /// How long a single RCON command may take. Saving a large world is the
    /// slow case; everything else answers in milliseconds.
    /// </summary>
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// How long a background poll waits for its answer.
    /// </summary>
    private static readonly TimeSpan PollTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// How often the connection loop retries while nothing is listening yet.
    /// </summary>
    private static readonly TimeSpan ConnectInterval = TimeSpan.FromSeconds(3);

    private readonly ILogger _log;
    private readonly ProcessSupervisor _supervisor;
    private readonly RustRcon _rcon;
    private readonly string _executable;
    private readonly Lock _gate = new();

    private GameServerState _state = GameServerState.Stopped;
    private volatile bool _stopRequested;
    private DateTimeOffset? _startedAt;
    private RustLogFollower? _follower;
    private CancellationTokenSource? _connecting;
    private RustProtocol.ServerInfo? _info;

    private CancellationTokenSource? _preparing;
    private volatile GameProgress? _progress;
    private readonly RustEntities _entities;

    /// <summary>
    /// Players as Ignite has seen them, keyed by their platform id. The log
    /// announces joins and leaves as they happen and the RCON playerlist
    /// confirms them on every poll.
    /// </summary>
    private readonly ConcurrentDictionary<string, PlayerInfo> _players = new(StringComparer.Ordinal);

    /// <summary>
    /// Creates the adapter without starting anything.
    /// </summary>
    public RustGameInstance(GameInstanceDefinition definition, string executable, ILoggerFactory loggerFactory)
    {
        Definition = definition;
        _executable = executable;
        _log = loggerFactory.CreateLogger<RustGameInstance>();
        _supervisor = new ProcessSupervisor(loggerFactory.CreateLogger<ProcessSupervisor>());
        _rcon = new RustRcon(_log);

        _supervisor.OutputReceived += OnOutput;
        _supervisor.Exited += OnExited;
        _rcon.Broadcast += OnBroadcast;
        _rcon.Disconnected += OnRconLost;

        // Each delegate reads settings and state when called, so a change to the Oxide setting
        // takes effect without rebuilding this instance. The console delegate returns null while
        // RCON is down instead of throwing.
        GamePlugins = new Oxide.OxidePlugins(
            definition,
            oxideOn: () => RustSettings.GetBool(Definition.AdapterSettings, RustSettings.Oxide),
            serverUp: () => _state == GameServerState.Running,
            console: async (command, ct) => _rcon.IsConnected ? await _rcon.RunAsync(command, CommandTimeout, ct).ConfigureAwait(false) : null);
        _entities = new RustEntities(
            definition,
            manages: () => RustSettings.GetBool(Definition.AdapterSettings, RustSettings.Oxide),
            available: () => _state == GameServerState.Running && _rcon.IsConnected,
            rconAsync: (command, timeout, ct) => _rcon.RunAsync(command, timeout, ct));
    }

    /// <inheritdoc />
    public IGameEntities Entities => _entities;

    /// <inheritdoc />
    public GameInstanceDefinition Definition { get; }

    /// <inheritdoc />
    public IGamePluginManager GamePlugins { get; }

    /// <inheritdoc />
    public GameServerState State => _state;

    /// <inheritdoc />
    public GameProgress? Progress => _progress;

    /// <inheritdoc />
    public event EventHandler<GameServerState>? StateChanged;

    /// <inheritdoc />
    public event EventHandler<GameLogLine>? LogLineReceived;

    /// <inheritdoc />
    public event EventHandler<PlayerInfo>? PlayerJoined;

    /// <inheritdoc />
    public event EventHandler<PlayerInfo>? PlayerLeft;

    /// <inheritdoc />
    public event EventHandler<GameChatMessage>? ChatReceived;

    private IReadOnlyDictionary<string, string> Settings => Definition.AdapterSettings;

    /// <inheritdoc />
    public IReadOnlyList<int> ReservedPorts
    {
        get
        {
            var ports = new List<int>(3)
            {
                RustSettings.ResolvePort(Settings),
                RustSettings.ResolveQueryPort(Settings),
                RustSettings.ResolveRconPort(Settings)
            };
            // The three fixed ports are always reserved. The app port is added only when it is
            // positive.
            var app = RustSettings.ResolveAppPort(Settings);
            if (app > 0) ports.Add(app);
            return ports;
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<GameEndpoint> PublicEndpoints
    {
        get
        {
            // The game port, the Steam query port and, when it is enabled,
            // the port the Rust+ companion app talks to.
            var endpoints = new List<GameEndpoint>(2)
            {
                new(RustSettings.ResolvePort(Settings), true, "game"),
                new(RustSettings.ResolveQueryPort(Settings), true, "Steam queries", GameEndpointProbe.SteamQuery)
            };

            // The Rust+ endpoint is listed only when an app port above zero is set.
            var app = RustSettings.ResolveAppPort(Settings);
            if (app > 0)
                endpoints.Add(new GameEndpoint(app, false, "Rust+", GameEndpointProbe.TcpConnect));

            return endpoints;
        }
    }

    /// <inheritdoc />
    public IGameUpdates? Updates => SteamAppUpdates.For(
        new SteamCmdInstall(AppId, Definition.InstallPath, RustInstall.SteamCmdHome(Definition),
            "Rust dedicated server",
            () => RustInstall.IsInstalled(Definition.InstallPath)),
        what: "the Rust server",
        _log);

    /// <inheritdoc />
    public string? WorldDirectory
    {
        get
        {
            // server.identity names the world folder directly, which is more
            // trustworthy than guessing which .map file is the active one.
            try { return Path.Combine(Definition.InstallPath, "server", RustSettings.ResolveIdentity(Definition)); }
            catch (ArgumentException) { return null; }
        }
    }

    private string LogFolder => Path.Combine(Definition.DataPath, "logs");

    private string LogPath => Path.Combine(LogFolder, "RustDedicated.log");

    /// <inheritdoc />
    public IReadOnlyList<string> LogDirectories => [LogFolder];

    /// <summary>
    /// Installs the server and Oxide where needed, reporting where the
    /// preparation stands while it happens, then launches the process and
    /// keeps connecting to RCON until it answers.
    /// </summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        if (_state is GameServerState.Preparing or GameServerState.Starting or GameServerState.Running)
            return;

        // A false result means the preparation was cancelled or another one already holds the
        // slot, and either way nothing is launched.
        if (!RustInstall.IsInstalled(Definition.InstallPath)
            && !await InstallServerAsync(ct).ConfigureAwait(false))
            return;

        if (RustSettings.GetBool(Settings, RustSettings.Oxide)
            && !await PrepareOxideAsync(ct).ConfigureAwait(false))
            return;

        // The password is settled, and written to disk if new, before the state changes. A failure
        // to write it then leaves the server Stopped.
        var password = Password();

        // The old log is copied before the follower opens the path and before the new process
        // writes to it.
        KeepPreviousLog();

        // The install and Oxide steps await, so another start can have launched or adopted the
        // process in the meantime. Checking again here keeps a second process from being started.
        if (_supervisor.IsRunning || _state == GameServerState.Running)
            return;

        var spec = BuildLaunchSpec(password);

        // This is cleared before Starting so that an unexpected exit of the new process counts as
        // a crash and not as a requested stop.
        _stopRequested = false;
        SetState(GameServerState.Starting);

        RustLogFollower? follower = null;
        bool adopted;
        try
        {
            // The follower starts before the process is launched or adopted, so the first lines of
            // a fresh log, including the startup line, are not missed.
            follower = await RustLogFollower.StartAsync(
                LogPath,
                OnLogLine,
                log: _log,
                cancellationToken: ct).ConfigureAwait(false);

            adopted = await _supervisor.AdoptOrStartAsync(spec, ct).ConfigureAwait(false);
        }
        catch
        {
            if (follower is not null)
                await follower.DisposeAsync().ConfigureAwait(false);
            SetState(GameServerState.Stopped);
            throw;
        }

        if (!adopted)
        {
            // A false result means nothing was adopted or started, so the follower started above
            // is released and the start is reported as Crashed.
            await follower.DisposeAsync().ConfigureAwait(false);
            SetState(GameServerState.Crashed);
            return;
        }

        // These are published under the same gate TearDownAsync uses to take them. A teardown
        // therefore sees either all of them or none.
        CancellationToken connecting;
        using (_gate.EnterScope())
        {
            _startedAt = DateTimeOffset.UtcNow;
            _follower = follower;
            _connecting = new CancellationTokenSource();
            connecting = _connecting.Token;
        }

        // The loop runs detached. Its token belongs to _connecting, so TearDownAsync is what ends
        // it, along with the process exiting.
        _ = Task.Run(() => ConnectLoopAsync(connecting));
    }

    /// <inheritdoc />
    public async Task StopAsync(TimeSpan graceTimeout, CancellationToken ct = default)
    {
        // During preparation there is no process yet. Cancelling is the whole stop, and
        // PrepareAsync itself moves the state to Stopped.
        if (CancelPreparation())
            return;

        _stopRequested = true;

        // Nothing is running, for example after a crash, but the follower and the socket may still
        // be held, so they are released anyway.
        if (!_supervisor.IsRunning)
        {
            await TearDownAsync().ConfigureAwait(false);
            SetState(GameServerState.Stopped);
            return;
        }

        SetState(GameServerState.Stopping);

        // quit is the console command that asks the server to shut down:
        // it saves the world and then exits.
        if (_rcon.IsConnected)
        {
            try
            {
                // Five seconds, not CommandTimeout, because the server usually exits without
                // replying. The supervisor stop below then waits out the grace period for the
                // exit.
                await _rcon.RunAsync("quit", TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or TimeoutException or InvalidOperationException or WebSocketException)
            {
                // The server exits without answering, which is the expected
                // way for this one to end and not something to surface.
                _log.LogDebug(exception, "No answer to quit, as expected while the server exits.");
            }
        }
        else
        {
            _log.LogWarning("'{Name}' has no RCON connection, so it cannot be asked to save and quit. " +
                            "It will be closed, and anything since the last autosave may be lost.",
                Definition.Name);
        }

        await _supervisor.StopAsync(graceTimeout, ct: ct).ConfigureAwait(false);
        await TearDownAsync().ConfigureAwait(false);
        SetState(GameServerState.Stopped);
    }

    /// <inheritdoc />
    public async Task RestartAsync(TimeSpan graceTimeout, CancellationToken ct = default)
    {
        await StopAsync(graceTimeout, ct).ConfigureAwait(false);
        await StartAsync(ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<GameServerSnapshot> GetSnapshotAsync(CancellationToken ct = default)
    {
        // Polling happens only while up and connected. Otherwise the snapshot uses the info last
        // stored, which teardown clears.
        if (_state == GameServerState.Running && _rcon.IsConnected)
            await RefreshAsync(ct).ConfigureAwait(false);

        var stats = _supervisor.SampleStats();
        var info = _info;
        var players = _players.Values
            .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return new GameServerSnapshot
        {
            State = _state,
            CapturedAt = DateTimeOffset.UtcNow,

            TickTimeMs = info?.TickTimeMs,

            PlayerCount = players.Length,
            MaxPlayers = info?.MaxPlayers ?? RustSettings.GetInt(Settings, RustSettings.MaxPlayers) ?? 50,

            MemoryBytes = stats?.WorkingSetBytes,
            CpuPercent = stats?.CpuPercent,
            Uptime = _startedAt.HasValue && _supervisor.IsRunning
                ? DateTimeOffset.UtcNow - _startedAt.Value
                : null,

            Players = players,
            Extra = info?.Extras() ?? new Dictionary<string, string>()
        };
    }

    /// <summary>
    /// Pulls serverinfo and playerlist from the console and folds them in.
    /// </summary>
    private async Task RefreshAsync(CancellationToken ct)
    {
        try
        {
            var serverLine = await _rcon.RunAsync("serverinfo", PollTimeout, ct).ConfigureAwait(false);
            var parsed = RustProtocol.ReadServerInfo(serverLine);
            // An answer that cannot be parsed keeps the previous info rather than blanking it.
            if (parsed is not null)
                _info = parsed;

            // The time is taken once before the playerlist call, so every player new in this poll
            // shares it as their join time.
            var now = DateTimeOffset.UtcNow;
            var playerLine = await _rcon.RunAsync("playerlist", PollTimeout, ct).ConfigureAwait(false);
            var current = RustProtocol.ReadPlayers(playerLine, now);

            Reconcile(current);
        }
        catch (Exception exception) when (exception is TimeoutException or IOException or InvalidOperationException or WebSocketException)
        {
            _log.LogDebug(exception, "Polling '{Name}' over RCON failed.", Definition.Name);
        }
    }

    /// <summary>
    /// Brings <see cref="_players"/> into line with what the server is
    /// currently reporting.
    ///
    /// Internal rather than private so the tests can hand it a list and not
    /// need a console behind it.
    /// </summary>
    internal void Reconcile(IReadOnlyList<PlayerInfo> current)
    {
        var present = current.Select(p => p.PlatformId).ToHashSet(StringComparer.Ordinal);

        // The stale set is copied first so the dictionary can be changed while walking it.
        // TryRemove makes sure that a player also removed by the log or by an exit raises
        // PlayerLeft only once.
        foreach (var gone in _players.Values.Where(p => !present.Contains(p.PlatformId)).ToList())
        {
            if (_players.TryRemove(gone.PlatformId, out var removed))
                PlayerLeft?.Invoke(this, removed);
        }

        foreach (var player in current)
        {
            var isNew = !_players.ContainsKey(player.PlatformId);
            // The stored JoinedAt of a known player is kept, and the polled one is used only when
            // the stored value is null.
            _players[player.PlatformId] = player with
            {
                // Keep the join time that was recorded first.
                JoinedAt = isNew ? player.JoinedAt : _players[player.PlatformId].JoinedAt ?? player.JoinedAt
            };

            if (isNew)
                PlayerJoined?.Invoke(this, player);
        }
    }

    /// <inheritdoc />
    public Task<string> ExecuteConsoleCommandAsync(string command, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(command))
            throw new ArgumentException("A command is required.", nameof(command));

        return RconAsync(command.Trim(), CommandTimeout, ct);
    }

    /// <inheritdoc />
    public Task SendChatAsync(string message, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(message))
            throw new ArgumentException("A message is required.", nameof(message));

        return RconAsync($"say {RustProtocol.Quote(message.Trim())}", CommandTimeout, ct);
    }

    /// <inheritdoc />
    public Task KickPlayerAsync(string platformId, string? reason, CancellationToken ct = default)
        => RconAsync($"kick {RustProtocol.SteamId(platformId)} {RustProtocol.Quote(reason ?? "")}", CommandTimeout, ct);

    /// <inheritdoc />
    public async Task BanPlayerAsync(string platformId, string? reason, CancellationToken ct = default)
    {
        var id = RustProtocol.SteamId(platformId);
        // The name is looked up under the normalised id because _players is keyed by platform id.
        // An unknown player is banned with an empty name.
        var name = _players.TryGetValue(id, out var player) ? player.Name : "";

        // The kick and ban reasons are quoted so that a reason with spaces stays one argument.
        await RconAsync($"banid {id} {RustProtocol.Quote(name)} {RustProtocol.Quote(reason ?? "")}", CommandTimeout, ct)
            .ConfigureAwait(false);

        // banid writes only to memory; without this the ban is gone the next
        // time the server starts.
        await RconAsync("server.writecfg", CommandTimeout, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task UnbanPlayerAsync(string platformId, CancellationToken ct = default)
    {
        await RconAsync($"unban {RustProtocol.SteamId(platformId)}", CommandTimeout, ct).ConfigureAwait(false);
        // Without writecfg the unban would last only until the next start, as with banid.
        await RconAsync("server.writecfg", CommandTimeout, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public Task SaveWorldAsync(CancellationToken ct = default)
        => RconAsync("server.save", TimeSpan.FromMinutes(3), ct);

    /// <summary>
    /// Routes a command through RCON, failing in a way that names what is
    /// actually wrong rather than reporting a dead socket.
    /// </summary>
    private Task<string> RconAsync(string command, TimeSpan timeout, CancellationToken ct)
    {
        // Failing here names the server's state instead of surfacing a closed socket from deep
        // inside the client.
        if (!_rcon.IsConnected)
            throw new InvalidOperationException(_state == GameServerState.Running
                ? $"'{Definition.Name}' is running but Ignite has lost its RCON connection. It reconnects by itself within a few seconds."
                : $"'{Definition.Name}' is {_state}. RCON is only there while the server is up.");

        return _rcon.RunAsync(command, timeout, ct);
    }

    /// <summary>
    /// Puts a Rust server on the machine, and reports that it is what is
    /// being waited for.
    ///
    /// Nothing else this adapter wants to do can be done until the files are
    /// there, and steamcmd's own output is the only sign of life while the
    /// supervisor is still showing nothing.
    /// </summary>
    private Task<bool> InstallServerAsync(CancellationToken ct)
    {
        Say(GameLogLevel.Info, "No Rust server here yet, so Ignite is fetching it with steamcmd before the first start. This is a download of several gigabytes.");

        var steps = new SteamCmdPreparation("the Rust server");
        return PrepareAsync(
            steps.Report(SteamCmdStep.SetUp, new GameProgress("Setting up steamcmd", null, null)),
            async token =>
            {
                await new SteamCmd(_log).InstallAsync(
                    new SteamCmdInstall(AppId, Definition.InstallPath, RustInstall.SteamCmdHome(Definition),
                        "Rust dedicated server",
                        () => RustInstall.IsInstalled(Definition.InstallPath)),
                    say: steps.Follow(progress => _progress = progress, line => Say(GameLogLevel.Info, line)),
                    ct: token).ConfigureAwait(false);

                Say(GameLogLevel.Info, $"Rust server installed in {Definition.InstallPath}.");
            },
            ct);
    }

    /// <summary>
    /// Puts the latest Oxide on the server if it is missing or out of date,
    /// reporting where Ignite is while it does.
    ///
    /// If the latest version cannot be looked up, a server that already has
    /// Oxide starts with that one; one that has none cannot start.
    /// </summary>
    private async Task<bool> PrepareOxideAsync(CancellationToken ct)
    {
        var installed = Oxide.OxideRelease.InstalledVersion(Definition.InstallPath, Definition.DataPath);

        string latest;
        try
        {
            latest = await Oxide.OxideRelease.LatestVersionAsync(ct).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or InvalidOperationException && !ct.IsCancellationRequested)
        {
            if (installed is null)
                throw new InvalidOperationException($"Oxide is set to run but could not be downloaded: {exception.Message}", exception);

            Say(GameLogLevel.Warning, $"Could not check for a newer Oxide ({exception.Message}); starting with {installed}.");
            return true;
        }

        // When the installed version is already the latest, there is no Preparing state and no
        // progress at all.
        if (installed == latest) return true;

        Say(GameLogLevel.Info, installed is null
            ? $"Putting Oxide {latest} on the server before it starts."
            : $"Updating Oxide from {installed} to {latest} before the server starts.");

        string[] labels = ["Download Oxide", "Install Oxide"];
        // Steps before step are Done, step itself is Current, and later ones are Pending. For
        // example, step 1 gives Download Done and Install Current.
        GameProgress BuildProgress(int step, string activity, double? percent) => new(activity, percent,
            labels.Select((label, i) => new GameProgressStep(label, i < step ? GameProgressStepState.Done
                : i == step ? GameProgressStepState.Current : GameProgressStepState.Pending)).ToArray());

        return await PrepareAsync(
            BuildProgress(0, "Downloading Oxide", null),
            async token =>
            {
                await Oxide.OxideRelease.InstallAsync(
                    Definition.InstallPath, Definition.DataPath, latest,
                    percent => _progress = percent >= 100
                        ? BuildProgress(1, "Installing Oxide", null)
                        : BuildProgress(0, "Downloading Oxide", percent),
                    token).ConfigureAwait(false);

                Say(GameLogLevel.Info, $"Oxide {latest} is on the server.");
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The shared frame around any one-off preparation: a linked token that
    /// lets StopAsync abort this particular step without touching anything
    /// else, and recovery from a cancel that belonged to the step itself.
    ///
    /// Claims <see cref="_preparing"/> before anything else; a second start
    /// that finds it taken reports and leaves.
    /// </summary>
    private async Task<bool> PrepareAsync(
        GameProgress first,
        Func<CancellationToken, Task> work,
        CancellationToken ct)
    {
        var preparing = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Only one preparation may hold the slot. The loser disposes its own source and leaves
        // _preparing alone, so the running preparation can still be cancelled by StopAsync.
        if (Interlocked.CompareExchange(ref _preparing, preparing, null) is not null)
        {
            preparing.Dispose();
            Say(GameLogLevel.Info, "This server is already being prepared; that start carries on.");
            return false;
        }

        _progress = first;
        SetState(GameServerState.Preparing);

        try
        {
            await work(preparing.Token).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException) when (preparing.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            // StopAsync cancelled the preparation.
            Say(GameLogLevel.Warning, "Stopped before the Rust server was launched.");
            SetState(GameServerState.Stopped);
            return false;
        }
        catch
        {
            SetState(GameServerState.Stopped);
            throw;
        }
        finally
        {
            // The slot is cleared only if it still holds this source, so a preparation that lost
            // the claim can never release another one's.
            Interlocked.CompareExchange(ref _preparing, null, preparing);
            preparing.Dispose();
            // Progress is cleared whatever the outcome, so Progress is null outside Preparing.
            _progress = null;
        }
    }

    /// <summary>
    /// Cancels a preparation in progress; true if there was one to cancel.
    /// </summary>
    private bool CancelPreparation()
    {
        var preparing = Volatile.Read(ref _preparing);
        if (preparing is null) return false;

        // Set before the cancel, so an exit that happens while the preparation unwinds is not
        // taken for a crash.
        _stopRequested = true;
        try
        {
            preparing.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The preparation finished and disposed its source between the read and the cancel.
            // Returning false lets StopAsync go on and stop a process that may now be launching.
            return false;
        }

        Say(GameLogLevel.Info, "Cancelling the preparation in progress.");
        return true;
    }

    private void Say(GameLogLevel level, string text)
        => LogLineReceived?.Invoke(this, new GameLogLine(DateTimeOffset.UtcNow, level, text, "stdout"));

    /// <summary>
    /// The full RustDedicated command line, built from the adapter settings.
    /// </summary>
    internal ProcessLaunchSpec BuildLaunchSpec(string password)
    {
        // Formatting with the invariant culture keeps the number independent of the host's culture
        // settings.
        static string Int(int value) => value.ToString(CultureInfo.InvariantCulture);

        var settings = Settings;

        var arguments = new List<string>
        {
            "-batchmode",
            "-nographics",
            "-logfile", LogPath,
            "+server.identity", RustSettings.ResolveIdentity(Definition),
            "+server.port", Int(RustSettings.ResolvePort(settings)),
            "+server.queryport", Int(RustSettings.ResolveQueryPort(settings)),
            "+rcon.port", Int(RustSettings.ResolveRconPort(settings)),
            "+rcon.ip", RustSettings.GetString(settings, RustSettings.RconIp) ?? "127.0.0.1",
            "+rcon.password", password,
            "+rcon.web", "1",
            "+app.port", Int(RustSettings.ResolveAppPort(settings)),
            "+server.hostname", RustSettings.GetString(settings, RustSettings.Hostname) ?? "Ignite Rust server",
            "+server.maxplayers", Int(RustSettings.GetInt(settings, RustSettings.MaxPlayers) ?? 50),
            "+server.level", RustSettings.GetString(settings, RustSettings.Level) ?? "Procedural Map",
            "+server.worldsize", Int(RustSettings.GetInt(settings, RustSettings.WorldSize) ?? 3500),
            "+server.saveinterval", Int(RustSettings.GetInt(settings, RustSettings.SaveInterval) ?? 600)
        };

        var seed = RustSettings.GetInt(settings, RustSettings.Seed);
        if (seed is { } seedValue)
            arguments.AddRange(["+server.seed", Int(seedValue)]);

        var description = RustSettings.GetString(settings, RustSettings.Description);
        if (description is not null)
            arguments.AddRange(["+server.description", description]);

        // Extra arguments are appended after every generated one.
        arguments.AddRange(Definition.ExtraArguments);

        // The environment is copied, so adding to it does not change the definition's own
        // dictionary.
        var environment = new Dictionary<string, string>(Definition.Environment);

        // The server's native libraries live in the install directory and
        // under RustDedicated_Data/Plugins/x86_64.
        if (!OperatingSystem.IsWindows())
        {
            var plugins = Path.Combine(Definition.InstallPath, "RustDedicated_Data", "Plugins", "x86_64");
            // An existing LD_LIBRARY_PATH is kept but placed after the server's folders, which are
            // searched first.
            environment["LD_LIBRARY_PATH"] = environment.TryGetValue("LD_LIBRARY_PATH", out var existing)
                ? $"{Definition.InstallPath}:{plugins}:{existing}"
                : $"{Definition.InstallPath}:{plugins}";
        }

        return new ProcessLaunchSpec
        {
            FileName = _executable,
            Arguments = arguments,
            WorkingDirectory = Definition.InstallPath,
            Environment = environment
        };
    }

    /// <summary>
    /// The RCON password: what the user set, or whatever a previous run left
    /// behind, or a fresh one kept where the process can be re-adopted from.
    ///
    /// Generated rather than required so a server works with nothing set at
    /// all, but kept on disk so an adopted process is still controllable after
    /// Ignite has been restarted.
    /// </summary>
    internal string Password()
    {
        var configured = RustSettings.GetString(Settings, RustSettings.RconPassword);
        if (configured is not null)
            return configured;

        var path = Path.Combine(Definition.DataPath, "rcon.password");

        try
        {
            if (File.Exists(path))
            {
                // A kept password shorter than 16 characters is treated as absent and replaced.
                // The generated one is 32, so it is always accepted on the next read.
                var kept = File.ReadAllText(path).Trim();
                if (kept.Length >= 16)
                    return kept;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _log.LogWarning(exception, "Could not read the kept RCON password; making a new one.");
        }

        // The alphabet leaves out I, O, l, o, 0 and 1, giving 56 symbols across 32 characters.
        var password = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789", 32);
        Directory.CreateDirectory(Definition.DataPath);
        File.WriteAllText(path, password);
        return password;
    }

    /// <summary>
    /// Copies the previous run's log aside before the new one writes its own
    /// over it.
    ///
    /// The previous file is kept rather than deleted so a crash that nobody
    /// was watching is still findable, but there is only ever one of it. It is
    /// copied, not moved, because a server adopted from an earlier run of
    /// Ignite goes on writing the file where it is.
    /// </summary>
    private void KeepPreviousLog()
    {
        Directory.CreateDirectory(LogFolder);

        // Without a log there is nothing to keep. The folder is still created above for the new
        // log.
        if (!File.Exists(LogPath)) return;

        try
        {
            File.Copy(LogPath, Path.Combine(LogFolder, "RustDedicated.previous.log"), overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A previous log that cannot be kept is no reason to refuse the start.
            _log.LogDebug(exception, "Could not keep the previous Rust log.");
        }
    }

    /// <summary>
    /// Keeps trying to connect to RCON until it gets in or the server stops.
    ///
    /// Attempting rather than waiting for a log line is the signal used,
    /// because the console does not exist yet while the world is still
    /// generating.
    /// </summary>
    private async Task ConnectLoopAsync(CancellationToken ct)
    {
        // RCON answers where rcon.ip binds it; 0.0.0.0 binds every address, loopback among them.
        var ip = RustSettings.GetString(Settings, RustSettings.RconIp) ?? "127.0.0.1";
        var address = RustRcon.AddressOf(ip == "0.0.0.0" ? "127.0.0.1" : ip, RustSettings.ResolveRconPort(Settings), Password());
        var warned = false;

        while (!ct.IsCancellationRequested && _supervisor.IsRunning)
        {
            // Once connected, the loop just sleeps and checks again. A dropped socket is picked up
            // here on the next pass, since OnRconLost only logs.
            if (!_rcon.IsConnected)
            {
                try
                {
                    await _rcon.ConnectAsync(address, TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
                    _log.LogInformation("Connected to '{Name}' over RCON.", Definition.Name);
                    // The flag is reset so that a later failure after this connection is warned
                    // about once again.
                    warned = false;

                    // This runs after every connect but acts only while the state is still
                    // Starting.
                    await MarkRunningIfLogIsSilentAsync(ct).ConfigureAwait(false);
                }
                catch (Exception exception) when ((exception is WebSocketException or OperationCanceledException or IOException) && !ct.IsCancellationRequested)
                {
                    // The expected outcome while the world is still being
                    // loaded. Once the server is already up, a failure is
                    // worth saying once.
                    if (_state == GameServerState.Running && !warned)
                    {
                        _log.LogWarning(exception, "'{Name}' is up but its RCON is not answering on {Port}.",
                            Definition.Name, RustSettings.ResolveRconPort(Settings));
                        warned = true;
                    }
                }
            }

            try
            {
                // Cancellation during the wait is the normal way out of the loop.
                await Task.Delay(ConnectInterval, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Gives a starting server that has no log file, or an adopted one whose
    /// log said it was up before it was followed from its end, a Running
    /// state once it answers serverinfo over RCON, since no log line will
    /// ever announce that it is up.
    /// </summary>
    private async Task MarkRunningIfLogIsSilentAsync(CancellationToken ct)
    {
        // Because && binds tighter than ||, this goes on only while Starting and when there is
        // either no log file or a log that already holds the startup line. That second case is an
        // adopted server whose follower began at the end of the file and so will never see the
        // line. A log that exists but has not said so yet is left to OnLogLine.
        if (_state != GameServerState.Starting || File.Exists(LogPath) && !LogSaysStartupComplete())
            return;

        try
        {
            var answer = await _rcon.RunAsync("serverinfo", PollTimeout, ct).ConfigureAwait(false);
            if (RustProtocol.ReadServerInfo(answer) is not null)
                SetState(GameServerState.Running);
        }
        catch (Exception exception) when (exception is TimeoutException or IOException or InvalidOperationException or WebSocketException)
        {
            // The next reconnect will try again.
        }
    }

    /// <summary>
    /// Whether the log as it stands has the line that says the server is up,
    /// read alongside the server that still writes it.
    /// </summary>
    private bool LogSaysStartupComplete()
    {
        // The file is opened with ReadWrite and Delete sharing because the server still holds it
        // open for writing.
        using var reader = new StreamReader(new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        while (reader.ReadLine() is { } line)
        {
            if (RustProtocol.IsStartupComplete(line))
                return true;
        }

        return false;
    }

    /// <summary>
    /// One line of the server's log file.
    ///
    /// Called from a background thread, so it raises and returns; nothing here
    /// can block behind a command waiting on its reply.
    /// </summary>
    internal void OnLogLine(string text)
    {
        LogLineReceived?.Invoke(this, new GameLogLine(DateTimeOffset.UtcNow, RustProtocol.LevelOf(text), text, "log"));

        // Only the Starting state moves to Running on this line. In any other state the line is
        // just logged.
        if (_state == GameServerState.Starting && RustProtocol.IsStartupComplete(text))
            SetState(GameServerState.Running);

        if (JoinedLine().Match(text) is { Success: true } joined)
        {
            var player = new PlayerInfo(
                joined.Groups["id"].Value,
                joined.Groups["name"].Value,
                JoinedAt: DateTimeOffset.UtcNow);

            // TryAdd means a player already picked up by a poll raises no second PlayerJoined.
            if (_players.TryAdd(player.PlatformId, player))
                PlayerJoined?.Invoke(this, player);

            // A join line is never also a leave line, so there is nothing more to check.
            return;
        }

        // PlayerLeft is raised only for a player who was known.
        if (LeftLine().Match(text) is { Success: true } left
            && _players.TryRemove(left.Groups["id"].Value, out var leaving))
        {
            PlayerLeft?.Invoke(this, leaving);
        }
    }

    /// <summary>
    /// A pushed RCON message, which is how in-game chat arrives.
    /// </summary>
    private void OnBroadcast(RconMessage message)
    {
        // Only Chat messages that have a body are read; every other push is ignored.
        if (!string.Equals(message.Type, "Chat", StringComparison.OrdinalIgnoreCase) || message.Message is null)
            return;

        if (RustProtocol.ReadChat(message.Message, DateTimeOffset.UtcNow) is { } chat)
            ChatReceived?.Invoke(this, chat);
    }

    /// <summary>
    /// The socket dropped. Expected during every restart, so it is only
    /// logged when no stop was requested.
    /// </summary>
    private void OnRconLost()
    {
        if (!_stopRequested)
            _log.LogInformation("Lost the RCON connection to '{Name}'; reconnecting.", Definition.Name);
    }

    private void OnOutput(object? sender, ProcessOutputLine line)
        => _log.LogTrace("[{Name} {Stream}] {Text}", Definition.Name, line.Stream, line.Text);

    /// <summary>
    /// The process ended, either because Ignite asked it to or on its own.
    /// </summary>
    private void OnExited(object? sender, ProcessExitInfo info)
    {
        // Every remaining player is reported as leaving. TryRemove keeps each to a single event if
        // a poll or a log line races this.
        foreach (var player in _players.Values.ToList())
        {
            if (_players.TryRemove(player.PlatformId, out var removed))
                PlayerLeft?.Invoke(this, removed);
        }

        // Event handlers are synchronous, so the teardown is started and not awaited.
        _ = TearDownAsync();

        // An exit that follows quit over RCON counts as requested through _stopRequested even when
        // the supervisor did not end the process itself. Only an exit nobody asked for becomes
        // Crashed.
        var requested = info.WasRequested || _stopRequested;
        if (!requested)
            _log.LogWarning("'{Name}' exited unexpectedly with code {Code}.", Definition.Name, info.ExitCode);

        SetState(requested ? GameServerState.Stopped : GameServerState.Crashed);
    }

    /// <summary>
    /// Releases the sockets and the log reader without touching the process.
    /// </summary>
    private async Task TearDownAsync()
    {
        CancellationTokenSource? connecting;
        RustLogFollower? follower;
        // Taking and clearing both fields under the gate means that when OnExited and StopAsync
        // tear down at the same time, only one of them cancels and disposes each object.
        using (_gate.EnterScope())
        {
            connecting = _connecting;
            follower = _follower;
            _connecting = null;
            _follower = null;
        }

        if (connecting is not null)
        {
            await connecting.CancelAsync().ConfigureAwait(false);
            connecting.Dispose();
        }

        await _rcon.CloseAsync().ConfigureAwait(false);

        if (follower is not null)
            await follower.DisposeAsync().ConfigureAwait(false);

        // Cleared so that a snapshot after a stop does not show the last tick time or player
        // limit.
        _info = null;
    }

    /// <summary>
    /// Changes state and raises the event, doing nothing when nothing changed.
    /// </summary>
    private void SetState(GameServerState next)
    {
        // The compare and the set share the gate, so only one caller sees a given change. The
        // event is raised after the gate is released.
        using (_gate.EnterScope())
        {
            if (_state == next)
                return;

            _state = next;
        }

        StateChanged?.Invoke(this, next);
    }

    /// <summary>
    /// Stops watching the supervisor without stopping the server.
    ///
    /// A running Rust process is the state that must survive Ignite restarting,
    /// so this never asks it to shut down; StopAsync is the method that does.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // The handlers are detached first, so closing the socket and the supervisor cannot raise
        // events into this instance during disposal.
        _supervisor.OutputReceived -= OnOutput;
        _supervisor.Exited -= OnExited;
        _rcon.Broadcast -= OnBroadcast;
        _rcon.Disconnected -= OnRconLost;

        await TearDownAsync().ConfigureAwait(false);
        await _rcon.DisposeAsync().ConfigureAwait(false);
        await _supervisor.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// A player joining, as the log announces it.
    /// </summary>
    [GeneratedRegex("""(?:^|\s)\d{1,3}(?:\.\d{1,3}){3}:\d+/(?<id>\d{15,20})/(?<name>.+?) joined \[""")]
    private static partial Regex JoinedLine();

    /// <summary>
    /// A player leaving, as the log announces it.
    /// </summary>
    [GeneratedRegex("""(?:^|\s)\d{1,3}(?:\.\d{1,3}){3}:\d+/(?<id>\d{15,20})/(?<name>.+?) disconnecting: """)]
    private static partial Regex LeftLine();
}
