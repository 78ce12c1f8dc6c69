/*
 * Runs a game server as a child process through ProcessSupervisor and presents it as a game
 * instance. Settings become command-line arguments, and each output line is parsed into an event
 * that drives state, the player roster, stats and chat events. StartAsync only moves the state to
 * Starting; Running comes later, when a Ready line arrives, and an exit ends in Stopped or Crashed
 * depending on whether a stop was asked for. Console commands share _pending with the output
 * handler: each command registers a PendingCommand under its lowercased verb, and Collect fills
 * and completes it as its start, body and end lines arrive.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using Ignite.Core.Supervision;
using Microsoft.Extensions.Logging;

namespace Ignite.Game.Sim;

/// <summary>
/// A game server, backed by a real process.
///
/// The supervisor, the redirected output pipes and the console input all
/// behave exactly as they would in front of any other executable, which is
/// the whole reason to use one. Process ownership, graceful stops and
/// hung-child termination end up being tested against something with the
/// failure modes of a process rather than the failure modes of a test
/// double.
///
/// What it stops short of is protocol fidelity. The line format is this
/// project's own.
/// </summary>
public sealed class SimGameInstance : IGameInstance, IAsyncDisposable
{
    private readonly ILogger<SimGameInstance> _log;
    /// <summary>
    /// Owns the child; its OutputReceived and Exited events are the only path by which output and
    /// exit reach this class, hooked in the constructor and unhooked in DisposeAsync.
    /// </summary>
    private readonly ProcessSupervisor _supervisor;
    private readonly string _executable;

    private GameServerState _state;
    /// <summary>
    /// Set before any stop, so that OnExited reports Stopped rather than Crashed even when the
    /// supervisor does not mark the exit as requested.
    /// </summary>
    private bool _stopRequested;
    private DateTimeOffset? _startedAt;
    private int _maxPlayers;
    /// <summary>
    /// The last figures seen on Stat lines; a Stat line that omits one keeps the previous value.
    /// Speed and tick time are cleared on exit, but memory is not, so a snapshot can fall back to
    /// it.
    /// </summary>
    private double? _simulationSpeed;
    private double? _tickTimeMs;
    private long? _reportedMemory;

    private readonly ConcurrentDictionary<string, PlayerInfo> _players =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Commands awaiting a reply, keyed by lowercased verb, which allows at most one command per
    /// verb in flight at a time.
    /// </summary>
    private readonly ConcurrentDictionary<string, PendingCommand> _pending =
        new(StringComparer.Ordinal);

    public SimGameInstance(
        GameInstanceDefinition definition,
        string executable,
        ILoggerFactory loggerFactory)
    {
        Definition = definition;
        _executable = executable;
        _log = loggerFactory.CreateLogger<SimGameInstance>();
        _supervisor = new ProcessSupervisor(loggerFactory.CreateLogger<ProcessSupervisor>());
        // Uses the same default as --max-players in BuildLaunchSpec, so snapshots show the launch
        // limit until the server reports its own.
        _maxPlayers = SimSettings.GetInt(definition.AdapterSettings, SimSettings.MaxPlayers) ?? 16;

        _supervisor.OutputReceived += OnOutput;
        _supervisor.Exited += OnExited;
    }

    public GameInstanceDefinition Definition { get; }

    public GameServerState State => _state;

    public event EventHandler<GameServerState>? StateChanged;
    public event EventHandler<GameLogLine>? LogLineReceived;
    public event EventHandler<PlayerInfo>? PlayerJoined;
    public event EventHandler<PlayerInfo>? PlayerLeft;
    public event EventHandler<GameChatMessage>? ChatReceived;

    /// <summary>
    /// Resolved from settings on every read, so the reserved port, the public endpoint, the
    /// snapshot and the --port argument all agree.
    /// </summary>
    public int Port => SimSettings.ResolvePort(Definition.AdapterSettings);

    public IReadOnlyList<int> ReservedPorts => [Port];

    public IReadOnlyList<GameEndpoint> PublicEndpoints =>
        [new(Port, false, "game")];

    /// <summary>
    /// The "default" fallback matches the --world argument, so this points at the folder the child
    /// was told to use.
    /// </summary>
    public string WorldDirectory =>
        Path.Combine(Definition.DataPath, "worlds",
            SimSettings.GetString(Definition.AdapterSettings, SimSettings.World) ?? "default");

    public async Task StartAsync(CancellationToken ct = default)
    {
        if (_supervisor.IsRunning)
        {
            throw new InvalidOperationException($"'{Definition.Name}' is already running.");
        }

        // Replies and players left over from a previous run are dropped before the new child
        // starts.
        _players.Clear();
        _pending.Clear();
        _stopRequested = false;
        // Running is not set here; only a Ready line from the child promotes the state.
        SetState(GameServerState.Starting);

        Directory.CreateDirectory(Definition.DataPath);

        try
        {
            await _supervisor.StartAsync(BuildLaunchSpec(), ct).ConfigureAwait(false);
            _startedAt = DateTimeOffset.UtcNow;
        }
        catch
        {
            SetState(GameServerState.Stopped);
            throw;
        }
    }

    public async Task StopAsync(TimeSpan graceTimeout, CancellationToken ct = default)
    {
        if (!_supervisor.IsRunning)
        {
            // With nothing running, the state is still forced to Stopped, which also clears a
            // Crashed state left by an unexpected exit.
            _stopRequested = true;
            SetState(GameServerState.Stopped);
            return;
        }

        // The flag is set before the stop so that OnExited, which may fire during the await,
        // treats the exit as requested.
        _stopRequested = true;
        SetState(GameServerState.Stopping);
        // The spec is rebuilt rather than stored; it carries "stop" as the GracefulStopCommand.
        await _supervisor.StopAsync(graceTimeout, BuildLaunchSpec(), ct).ConfigureAwait(false);
        // If OnExited has already set Stopped, SetState sees no change and raises no second event.
        SetState(GameServerState.Stopped);
    }

    public async Task RestartAsync(TimeSpan graceTimeout, CancellationToken ct = default)
    {
        // If the stop throws, no start is attempted.
        await StopAsync(graceTimeout, ct).ConfigureAwait(false);
        await StartAsync(ct).ConfigureAwait(false);
    }

    public Task<GameServerSnapshot> GetSnapshotAsync(CancellationToken ct = default)
    {
        // Null when the child cannot be sampled, for example after it has exited.
        var stats = _supervisor.SampleStats();
        // Sorted by name with ordinal comparison, so repeated snapshots list players in a stable
        // order.
        var players = _players.Values.OrderBy(p => p.Name, StringComparer.Ordinal).ToArray();

        var snapshot = new GameServerSnapshot
        {
            State = _state,
            CapturedAt = DateTimeOffset.UtcNow,
            SimulationSpeed = _simulationSpeed,
            TickTimeMs = _tickTimeMs,
            PlayerCount = players.Length,
            MaxPlayers = _maxPlayers,

            // A child that cannot be sampled (it died a moment ago) keeps
            // the last line's figure rather than going null.
            MemoryBytes = stats?.WorkingSetBytes ?? _reportedMemory,
            CpuPercent = stats?.CpuPercent,
            Uptime = _startedAt is { } at && _supervisor.IsRunning
                ? DateTimeOffset.UtcNow - at
                : null,

            Players = players,
            Extra = new Dictionary<string, string>
            {
                ["port"] = Port.ToString(CultureInfo.InvariantCulture),
                ["world"] = SimSettings.GetString(Definition.AdapterSettings, SimSettings.World) ?? "default",
                ["pid"] = _supervisor.ProcessId?.ToString(CultureInfo.InvariantCulture) ?? "-",
            },
        };

        return Task.FromResult(snapshot);
    }

    /// <summary>Sends a raw console line and returns its output.</summary>
    public async Task<string> ExecuteConsoleCommandAsync(string command, CancellationToken ct = default)
    {
        // The success flag is discarded, so a refused command returns its text (or the failure
        // reason) instead of throwing.
        var (output, _) = await RunAsync(command, ct).ConfigureAwait(false);
        return output;
    }

    private async Task RunOrThrowAsync(string command, CancellationToken ct)
    {
        var (output, succeeded) = await RunAsync(command, ct).ConfigureAwait(false);
        // Only an explicit false fails; an end line that carries no result (null) counts as
        // success.
        if (succeeded is false)
        {
            throw new InvalidOperationException(output.Length > 0 ? output : $"The server refused '{command}'.");
        }
    }

    /// <summary>
    /// Line endings in a value become spaces, so each command stays a single console line. Null
    /// passes through and concatenates as an empty string.
    /// </summary>
    private static string? SingleLine(string? value) => value?.ReplaceLineEndings(" ");

    private async Task<(string Output, bool? Succeeded)> RunAsync(string command, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            throw new ArgumentException("A command is required.", nameof(command));
        }

        // Commands are accepted while Starting as well, before the Ready line has arrived.
        if (_state is not (GameServerState.Starting or GameServerState.Running))
        {
            throw new InvalidOperationException($"'{Definition.Name}' is {_state}.");
        }

        // The verb is lowercased to key the reply; the line itself is sent
        // the way it arrived.
        var verb = command.Trim().Split(' ', 2)[0].ToLowerInvariant();

        // For example, "Kick Bob spam" registers under "kick". Registration happens before
        // sending, so a reply cannot arrive before its entry exists.
        var pending = new PendingCommand();
        if (!_pending.TryAdd(verb, pending))
        {
            // Two replies cannot be told apart by verb alone, so the second
            // caller is turned away rather than handed someone else's lines.
            throw new InvalidOperationException($"A '{verb}' command is already in flight.");
        }

        try
        {
            // Sends the trimmed line. A false result means the supervisor could not write console
            // input.
            var sent = await _supervisor.SendInputAsync(command.Trim(), ct).ConfigureAwait(false);
            if (!sent)
            {
                throw new InvalidOperationException("The server is not accepting console input.");
            }

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // A ten-second limit, linked to the caller's token so either one can end the wait.
            timeout.CancelAfter(TimeSpan.FromSeconds(10));

            try
            {
                // Succeeded is read after completion; Collect sets it before completing the task.
                return (await pending.Completion.Task.WaitAsync(timeout.Token).ConfigureAwait(false), pending.Succeeded);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Only the timeout becomes a TimeoutException. Cancellation by the caller
                // propagates as OperationCanceledException.
                throw new TimeoutException($"The server did not answer '{verb}' within 10 seconds.");
            }
        }
        finally
        {
            // Removed in every outcome so the verb is free again; an end line arriving after a
            // timeout then finds no entry and is ignored.
            _pending.TryRemove(verb, out _);
        }
    }

    public async Task SendChatAsync(string message, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            throw new ArgumentException("A message is required.", nameof(message));
        }

        await RunOrThrowAsync("say " + SingleLine(message.Trim()), ct).ConfigureAwait(false);
    }

    public async Task KickPlayerAsync(string platformId, string? reason, CancellationToken ct = default)
    {
        // The reason is trimmed but the id is not; kicking "abc" with " griefing " sends "kick abc
        // griefing".
        var line = string.IsNullOrWhiteSpace(reason)
            ? "kick " + SingleLine(platformId)
            : "kick " + SingleLine(platformId) + " " + SingleLine(reason.Trim());

        await RunOrThrowAsync(line, ct).ConfigureAwait(false);
    }

    public async Task BanPlayerAsync(string platformId, string? reason, CancellationToken ct = default)
    {
        // Built the same way as a kick line.
        var line = string.IsNullOrWhiteSpace(reason)
            ? "ban " + SingleLine(platformId)
            : "ban " + SingleLine(platformId) + " " + SingleLine(reason.Trim());

        await RunOrThrowAsync(line, ct).ConfigureAwait(false);
    }

    public async Task UnbanPlayerAsync(string platformId, CancellationToken ct = default)
    {
        await RunOrThrowAsync("unban " + SingleLine(platformId), ct).ConfigureAwait(false);
    }

    public async Task SaveWorldAsync(CancellationToken ct = default)
    {
        await RunOrThrowAsync("save", ct).ConfigureAwait(false);
    }

    public Task<IReadOnlyList<GameWorld>> ListWorldsAsync(CancellationToken ct = default)
    {
        // Each subdirectory under worlds counts as a world, and its folder name serves as both id
        // and display name.
        var root = Path.Combine(Definition.DataPath, "worlds");
        if (!Directory.Exists(root))
        {
            return Task.FromResult<IReadOnlyList<GameWorld>>(Array.Empty<GameWorld>());
        }

        var worlds = new List<GameWorld>();
        foreach (var directory in Directory.EnumerateDirectories(root))
        {
            // The world.json marker's write time stands in for LastPlayed and its length for
            // SizeBytes; a folder without one gets null for both.
            var marker = Path.Combine(directory, "world.json");
            var name = Path.GetFileName(directory);

            worlds.Add(new GameWorld(
                Id: name,
                Name: name,
                LastPlayed: File.Exists(marker) ? new DateTimeOffset(File.GetLastWriteTimeUtc(marker), TimeSpan.Zero) : null,
                SizeBytes: File.Exists(marker) ? new FileInfo(marker).Length : null,
                Detail: null));
        }

        // Newest first; worlds without a marker sort last because they are compared as
        // DateTimeOffset.MinValue.
        return Task.FromResult<IReadOnlyList<GameWorld>>(
            worlds.OrderByDescending(w => w.LastPlayed ?? DateTimeOffset.MinValue).ToArray());
    }

    private ProcessLaunchSpec BuildLaunchSpec()
    {
        var settings = Definition.AdapterSettings;

        // Defaults: world "default", 16 players, tick rate 60, 3 load seconds, autosave every 300
        // seconds, joins every 20 and chat every 45.
        var arguments = new List<string>
        {
            "--port", Port.ToString(CultureInfo.InvariantCulture),
            "--data", Definition.DataPath,
            "--world", SimSettings.GetString(settings, SimSettings.World) ?? "default",
            "--max-players", (SimSettings.GetInt(settings, SimSettings.MaxPlayers) ?? 16).ToString(CultureInfo.InvariantCulture),
            "--tick-rate", (SimSettings.GetInt(settings, SimSettings.TickRate) ?? 60).ToString(CultureInfo.InvariantCulture),
            "--load-seconds", (SimSettings.GetInt(settings, SimSettings.LoadSeconds) ?? 3).ToString(CultureInfo.InvariantCulture),
            "--autosave-seconds", (SimSettings.GetInt(settings, SimSettings.AutosaveSeconds) ?? 300).ToString(CultureInfo.InvariantCulture),

            // The population script stays scriptable rather than fixed, so a
            // test can open the server empty, flood it, or leave it to drift.
            "--join-interval", (SimSettings.GetInt(settings, SimSettings.JoinInterval) ?? 20).ToString(CultureInfo.InvariantCulture),
            "--chat-interval", (SimSettings.GetInt(settings, SimSettings.ChatInterval) ?? 45).ToString(CultureInfo.InvariantCulture),
        };

        // A seed is passed only when one is configured.
        if (SimSettings.GetInt(settings, SimSettings.Seed) is { } seed)
        {
            arguments.AddRange(["--seed", seed.ToString(CultureInfo.InvariantCulture)]);
        }

        // A zero or negative value means no crash, and the flag is left off.
        if (SimSettings.GetInt(settings, SimSettings.CrashAfter) is { } crash && crash > 0)
        {
            // A crash chosen at launch, which a test can drive at will without
            // reaching for the shell the way it would to kill a real process.
            arguments.AddRange(["--crash-after", crash.ToString(CultureInfo.InvariantCulture)]);
        }

        if (SimSettings.GetBool(settings, SimSettings.IgnoreStop))
        {
            arguments.Add("--ignore-stop");
        }

        // Definition arguments come last, after every generated flag.
        arguments.AddRange(Definition.ExtraArguments);

        // Input redirection is what lets SendInputAsync deliver console commands, including the
        // "stop" command.
        return new ProcessLaunchSpec
        {
            FileName = _executable,
            Arguments = arguments,
            WorkingDirectory = Definition.InstallPath,
            Environment = Definition.Environment,

            RedirectStandardInput = true,

            GracefulStopCommand = "stop",
        };
    }

    private void OnOutput(object? sender, ProcessOutputLine line)
    {
        SimEvent parsed;
        try
        {
            // Parses the line into an event.
            parsed = SimLogParser.Parse(line.Text);
        }
        catch (Exception ex)
        {
            // A line the parser cannot read is still a line the console wants
            // to show. It is demoted to a message rather than dropped, which
            // is the difference between a parse failure in a demo and a log
            // that has gone quiet without a word.
            _log.LogDebug(ex, "Could not parse server output: {Line}", line.Text);
            parsed = new SimEvent { Kind = SimEventKind.Log, Level = GameLogLevel.Debug, Message = line.Text };
        }

        // Every line, command replies included, is raised as a log line before any other handling.
        LogLineReceived?.Invoke(this, new GameLogLine(line.Timestamp, parsed.Level, parsed.Message, line.Stream));

        // Reply collection runs before the switch, so a command's body is gathered whatever kind
        // of event the line also is.
        Collect(parsed);

        switch (parsed.Kind)
        {
            case SimEventKind.Ready:
                SetState(GameServerState.Running);
                break;

            // A repeated join for the same platform id replaces the entry and raises PlayerJoined
            // again.
            case SimEventKind.PlayerJoined when parsed.Player is { } joined:
                _players[joined.PlatformId] = joined;
                PlayerJoined?.Invoke(this, joined);
                break;

            case SimEventKind.PlayerPromoted when parsed.Player is { } promoted:
                // For a known player only the privilege changes; an unknown player is added
                // without raising PlayerJoined.
                _players.AddOrUpdate(promoted.PlatformId, promoted, (_, existing) => existing with { Privilege = promoted.Privilege });
                break;

            case SimEventKind.PlayerLeft when parsed.Player is { } left:
                // PlayerLeft is raised even if the player was not in the roster.
                _players.TryRemove(left.PlatformId, out _);
                PlayerLeft?.Invoke(this, left);
                break;

            case SimEventKind.Chat when parsed.ChatAuthor is { } author:
                // The platform id is found by matching the author's name against the roster, with
                // the name itself as the fallback when no player matches.
                ChatReceived?.Invoke(this, new GameChatMessage(
                    line.Timestamp,
                    _players.Values.FirstOrDefault(p => p.Name == author)?.PlatformId ?? author,
                    author,
                    parsed.ChatMessage ?? "",
                    "global",
                    null,
                    null));
                break;

            case SimEventKind.Stat:
                // Each figure is updated only when the line reports it.
                _simulationSpeed = parsed.SimulationSpeed ?? _simulationSpeed;
                _tickTimeMs = parsed.TickTimeMs ?? _tickTimeMs;
                _maxPlayers = parsed.MaxPlayers ?? _maxPlayers;
                _reportedMemory = parsed.MemoryBytes ?? _reportedMemory;
                break;
        }
    }

    /// <summary>
    /// Attributes a line to the command it answers, where there is enough to
    /// go on.
    ///
    /// A reply's "end" marker names its verb and completes that command. Any
    /// other line is collected only when exactly one command is in flight;
    /// with more than one they cannot be told apart, and a line is lost
    /// rather than handed to the wrong caller.
    /// </summary>
    private void Collect(SimEvent parsed)
    {
        // An end line completes the command named by its verb, if one is pending; either way, the
        // line goes no further.
        if (parsed.Kind == SimEventKind.CommandEnd && parsed.Command is { } verb)
        {
            if (_pending.TryGetValue(verb, out var end))
            {
                end.Succeeded = parsed.Succeeded;
                // Trailing whitespace is trimmed, including the final line break added by
                // AppendLine.
                var answer = end.Output.ToString().TrimEnd();
                // A failure with no collected output yields the parser's Reason, otherwise text
                // such as "'kick' failed."
                end.Completion.TrySetResult(parsed.Succeeded == false && answer.Length == 0
                    ? parsed.Reason ?? $"'{verb}' failed."
                    : answer);
            }
            return;
        }

        if (parsed.Kind == SimEventKind.CommandStart)
        {
            // Opened, waiting for its body: what came before the echo is not its answer.
            if (parsed.Command is { } opened && _pending.TryGetValue(opened, out var start))
            {
                start.Echoed = true;
            }
            return;
        }

        // With zero pending commands, or two or more, a body line is not attributed.
        if (_pending.Count != 1)
        {
            return;
        }

        // Lines that arrive before the start echo are skipped.
        foreach (var pending in _pending.Values.Where(p => p.Echoed))
        {
            pending.Output.AppendLine(parsed.Message);
        }
    }

    private void OnExited(object? sender, ProcessExitInfo info)
    {
        // The roster is cleared because it describes only the child that just exited.
        _players.Clear();
        _simulationSpeed = null;
        _tickTimeMs = null;

        // Waiting callers fail at once rather than running into their ten-second timeout.
        foreach (var pending in _pending.Values)
        {
            pending.Completion.TrySetException(
                new InvalidOperationException("The server exited before it answered."));
        }
        _pending.Clear();

        // Either the supervisor's own record or this class's stop flag is enough to count the exit
        // as requested.
        var wasRequested = info.WasRequested || _stopRequested;
        if (!wasRequested)
        {
            _log.LogWarning("'{Name}' exited unexpectedly with code {Code}.", Definition.Name, info.ExitCode);
        }

        SetState(wasRequested ? GameServerState.Stopped : GameServerState.Crashed);
    }

    private void SetState(GameServerState next)
    {
        // Repeated states raise no event, so both StopAsync and OnExited can set Stopped.
        if (_state == next)
        {
            return;
        }

        _state = next;
        StateChanged?.Invoke(this, next);
    }

    public async ValueTask DisposeAsync()
    {
        // Handlers are removed before disposal, so no output or exit reaches this instance while
        // the supervisor is shutting down.
        _supervisor.OutputReceived -= OnOutput;
        _supervisor.Exited -= OnExited;
        await _supervisor.DisposeAsync().ConfigureAwait(false);
    }

    private sealed class PendingCommand
    {
        /// <summary>
        /// Null until an end line reports a result.
        /// </summary>
        public bool? Succeeded { get; set; }
        public bool Echoed { get; set; }
        public StringBuilder Output { get; } = new();
        /// <summary>
        /// Continuations run asynchronously, so the awaiting caller does not resume inside the
        /// output handler that completed it.
        /// </summary>
        public TaskCompletionSource<string> Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
