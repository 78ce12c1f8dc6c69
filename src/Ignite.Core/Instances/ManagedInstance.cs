using Ignite.Core.Plugins;
using Ignite.Events;
using Ignite.Game;
using Microsoft.Extensions.Logging;

namespace Ignite.Core.Instances;

/// <summary>
/// One configured server as the node runs it: the adapter's <see cref="IGameInstance"/>, the node plugins
/// enabled for it, the recent log and chat, the last snapshot, and the restarts after a crash.
/// </summary>
/// <remarks>
/// Everything the game reports is passed on to the event bus. A crash is followed by a restart when the
/// definition's <see cref="RestartPolicy"/> allows it; a start by an operator counts the attempts from zero.
/// </remarks>
public sealed class ManagedInstance : IAsyncDisposable
{
    /// <summary>How often a live server's snapshot is taken.</summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);

    private readonly IGameAdapter _adapter;
    private readonly IEventBus _events;
    private readonly InstanceRetention _retention;
    private readonly ILogger _logger;
    private readonly Lock _gate = new();
    private readonly Queue<GameLogLine> _log = new();
    private readonly Queue<GameChatMessage> _chat = new();
    private readonly CancellationTokenSource _disposed = new();
    /// <summary>
    /// Replaced by ReplaceAsync; the members above read through it so they follow the swap.
    /// </summary>
    private IGameInstance _game;
    /// <summary>
    /// Set only while a crash restart waits; swapped with Interlocked so it is cancelled once.
    /// </summary>
    private CancellationTokenSource? _pendingRestart;
    private DateTimeOffset? _startedAt;
    /// <summary>
    /// Counts every line ever received and never goes down, while _log drops its oldest lines.
    /// </summary>
    private long _logCursor;

    internal ManagedInstance(
        IGameInstance game,
        IGameAdapter adapter,
        InstancePlugins plugins,
        IEventBus events,
        InstanceRetention retention,
        ILogger logger)
    {
        _game = game;
        _adapter = adapter;
        Plugins = plugins;
        _events = events;
        _retention = retention;
        _logger = logger;
        Attach(game);
        // Runs until disposal; not awaited, and ends quietly when cancelled.
        _ = PollWhileLiveAsync(_disposed.Token);
    }

    public string Id => Definition.Id;
    public GameInstanceDefinition Definition => _game.Definition;
    public GameServerState State => _game.State;
    public GameCapabilities Capabilities => _adapter.Capabilities;

    /// <summary>Whether the game server runs inside a host process that can stay up without it.</summary>
    public bool HasServerLifecycle => Capabilities.HasFlag(GameCapabilities.ServerLifecycle);

    /// <summary>The node plugins enabled for this server, loaded and refused.</summary>
    public InstancePlugins Plugins { get; private set; }

    public GameServerSnapshot? LastSnapshot { get; private set; }

    /// <summary>Refuses a launch that would clash with another server, such as on a port.</summary>
    internal Action<ManagedInstance>? RefuseLaunch { get; init; }

    /// <summary>Restarts after a crash since an operator last started the server.</summary>
    public int RestartAttempts { get; private set; }

    public GameProgress? Progress => _game.Progress;
    public IReadOnlyList<GameEndpoint> PublicEndpoints => _game.PublicEndpoints;
    public IReadOnlyList<int> ReservedPorts => _game.ReservedPorts;
    public IReadOnlyList<string> LogDirectories => _game.LogDirectories;
    public string? WorldDirectory => _game.WorldDirectory;
    public IReadOnlyList<IGameConfigSection> ConfigSections => _game.ConfigSections;
    public IGameUpdates? Updates => _game.Updates;
    public IGamePluginManager? GamePlugins => _game.GamePlugins;
    public IGameEntities? Entities => _game.Entities;
    public IGameFactions? Factions => _game.Factions;
    public IGamePlayerDirectory? KnownPlayers => _game.KnownPlayers;
    public IGameMods? Mods => _game.Mods;

    /// <summary>How many log lines have arrived since the node started watching this server.</summary>
    public long LogCursor
    {
        get { lock (_gate) return _logCursor; }
    }

    public IReadOnlyList<GameLogLine> LogTail(int count)
    {
        lock (_gate) return _log.Skip(Math.Max(0, _log.Count - count)).ToList();
    }

    /// <summary>The lines that arrived after <paramref name="cursor"/> (as far as they are still kept), and the cursor to ask with next.</summary>
    public (IReadOnlyList<GameLogLine> Lines, long Cursor) LogsSince(long cursor)
    {
        lock (_gate)
        {
            // How many lines arrived after the cursor, capped at what is still kept. For example,
            // cursor 90, _logCursor 100, 5 kept gives the last 5 lines. A cursor ahead of
            // _logCursor gives none. The clamp keeps the int cast in range.
            var missed = Math.Clamp(_logCursor - cursor, 0, _log.Count);
            return (_log.Skip(_log.Count - (int)missed).ToList(), _logCursor);
        }
    }

    public IEnumerable<GameChatMessage> ChatTail(int count)
    {
        lock (_gate) return _chat.Skip(Math.Max(0, _chat.Count - count)).ToList();
    }

    /// <summary>Takes a fresh snapshot, or keeps the last one when the server cannot give one.</summary>
    public async Task<GameServerSnapshot?> PollAsync(CancellationToken ct)
    {
        try
        {
            var snapshot = await _game.GetSnapshotAsync(ct);
            LastSnapshot = snapshot;
            await _events.PublishAsync(new SnapshotEvent { InstanceId = Id, Snapshot = snapshot }, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "Could not take a snapshot of {Instance}.", Definition.Name);
        }

        // Null until a snapshot has ever succeeded.
        return LastSnapshot;
    }

    /// <summary>Starts the server as an operator asked: the crash restarts are counted from zero again.</summary>
    public async Task StartServerAsync(CancellationToken ct)
    {
        // Cancelled first so a waiting crash restart cannot start the server as well. A refused
        // launch throws before the attempts are reset.
        CancelPendingRestart();
        RefuseLaunch?.Invoke(this);
        RestartAttempts = 0;
        await _game.StartServerAsync(ct);
    }

    public async Task StopServerAsync(TimeSpan graceTimeout, CancellationToken ct)
    {
        CancelPendingRestart();
        await _game.StopServerAsync(graceTimeout, ct);
    }

    public async Task RestartServerAsync(TimeSpan graceTimeout, CancellationToken ct)
    {
        CancelPendingRestart();
        // Checked like a start, but the crash restart count is left as it is.
        RefuseLaunch?.Invoke(this);
        await _game.RestartAsync(graceTimeout, ct);
    }

    /// <summary>Stops the whole server, host process and all; a zero grace kills it.</summary>
    public async Task StopAsync(TimeSpan graceTimeout, CancellationToken ct)
    {
        CancelPendingRestart();
        await _game.StopAsync(graceTimeout, ct);
    }

    public Task InstallAsync(CancellationToken ct) => _game.InstallAsync(ct);
    public Task<TestClientInfo> LaunchTestClientAsync(CancellationToken ct) => _game.LaunchTestClientAsync(ct);
    public Task<string> ExecuteConsoleCommandAsync(string command, CancellationToken ct) => _game.ExecuteConsoleCommandAsync(command, ct);
    public Task SendChatAsync(string message, CancellationToken ct) => _game.SendChatAsync(message, ct);
    public Task KickPlayerAsync(string platformId, string? reason, CancellationToken ct) => _game.KickPlayerAsync(platformId, reason, ct);
    public Task BanPlayerAsync(string platformId, string? reason, CancellationToken ct) => _game.BanPlayerAsync(platformId, reason, ct);
    public Task UnbanPlayerAsync(string platformId, CancellationToken ct) => _game.UnbanPlayerAsync(platformId, ct);
    public Task SaveWorldAsync(CancellationToken ct) => _game.SaveWorldAsync(ct);
    public Task<IReadOnlyList<GameWorld>> ListWorldsAsync(CancellationToken ct) => _game.ListWorldsAsync(ct);

    /// <summary>
    /// Puts a server made from a changed definition in place of the current one. The old plugins are unloaded
    /// before the new ones load, as they share their commands and data folder.
    /// </summary>
    internal async Task ReplaceAsync(IGameInstance game, Func<IGameInstance, Task<InstancePlugins>> loadPlugins)
    {
        // Detached first so the old game's events no longer reach this instance. The old plugins
        // go before the old game, and the new game is attached before its plugins load.
        Detach(_game);
        await Plugins.DisposeAsync();
        await _game.DisposeAsync();
        _game = game;
        Attach(game);
        Plugins = await loadPlugins(game);
    }

    public async ValueTask DisposeAsync()
    {
        CancelPendingRestart();
        // Cancelled before teardown so polling, a waiting restart and pending publishes stop
        // first.
        await _disposed.CancelAsync();
        Detach(_game);
        await Plugins.DisposeAsync();
        await _game.DisposeAsync();
        _disposed.Dispose();
    }

    private void Attach(IGameInstance game)
    {
        game.StateChanged += OnStateChanged;
        game.LogLineReceived += OnLogLine;
        game.PlayerJoined += OnPlayerJoined;
        game.PlayerLeft += OnPlayerLeft;
        game.ChatReceived += OnChat;
        game.RestartRequested += OnRestartRequested;
    }

    private void Detach(IGameInstance game)
    {
        game.StateChanged -= OnStateChanged;
        game.LogLineReceived -= OnLogLine;
        game.PlayerJoined -= OnPlayerJoined;
        game.PlayerLeft -= OnPlayerLeft;
        game.ChatReceived -= OnChat;
        game.RestartRequested -= OnRestartRequested;
    }

    private void OnStateChanged(object? sender, GameServerState state)
    {
        if (state == GameServerState.Running)
            _startedAt = DateTimeOffset.UtcNow;

        // The process is gone, and with it its players, speed, memory and uptime.
        if (state.IsTerminal())
            LastSnapshot = new GameServerSnapshot { State = state, MaxPlayers = LastSnapshot?.MaxPlayers ?? 0 };
        if (state == GameServerState.Crashed)
            _ = RecoverAsync();
    }

    private void OnLogLine(object? sender, GameLogLine line)
    {
        lock (_gate)
        {
            _log.Enqueue(line);
            _logCursor++;
            // Trimmed to the retention limit; the cursor still counts lines that were dropped.
            while (_log.Count > _retention.LogLines)
                _log.Dequeue();
        }

        Publish(new ServerLogEvent { InstanceId = Id, Line = line });
    }

    private void OnPlayerJoined(object? sender, PlayerInfo player) =>
        Publish(new PlayerJoinedEvent { InstanceId = Id, Player = player });

    private void OnPlayerLeft(object? sender, PlayerInfo player) =>
        Publish(new PlayerLeftEvent { InstanceId = Id, Player = player });

    /// <summary>
    /// Kept only after the chat event is published, since a handler may cancel it.
    /// </summary>
    private void OnChat(object? sender, GameChatMessage message) => _ = RecordChatAsync(message);

    private void OnRestartRequested(object? sender, EventArgs e) =>
        _ = Guard(() => RestartServerAsync(TimeSpan.FromSeconds(60), _disposed.Token), "restart on the server's request");

    /// <summary>A chat line a handler cancelled is not kept.</summary>
    private async Task RecordChatAsync(GameChatMessage message)
    {
        var chat = new ChatMessageEvent { InstanceId = Id, Message = message };
        // A failed publish is logged and the message is still kept unless a handler cancelled it.
        await Guard(() => _events.PublishAsync(chat, _disposed.Token), "publish a chat message");
        if (chat.IsCancelled)
            return;

        lock (_gate)
        {
            _chat.Enqueue(message);
            while (_chat.Count > _retention.ChatMessages)
                _chat.Dequeue();
        }
    }

    /// <summary>Reports the crash and, as the restart policy allows, starts the server again after its delay.</summary>
    private async Task RecoverAsync()
    {
        await Guard(() => _events.PublishAsync(new ServerCrashedEvent
        {
            InstanceId = Id,
            // The game reports the crash, not the process's exit code.
            ExitCode = -1,
            LogTail = LogTail(50).Select(l => l.Message).ToList(),
        }, _disposed.Token), "publish a crash");

        var policy = Definition.RestartPolicy;
        // A run that lasted at least ResetAfter starts the count again. E.g. with ResetAfter 10
        // min, a crash after 15 min counts as attempt 1. A zero ResetAfter never resets.
        if (_startedAt is { } started && policy.ResetAfter > TimeSpan.Zero
            && DateTimeOffset.UtcNow - started >= policy.ResetAfter)
            RestartAttempts = 0;
        // Only a run that reaches the running state again counts towards the next reset.
        _startedAt = null;

        // A MaxAttempts of 0 means a crash is never restarted.
        if (!policy.Enabled || RestartAttempts >= policy.MaxAttempts)
        {
            _logger.LogWarning("{Instance} crashed and is left stopped after {Attempts} restart(s).", Definition.Name, RestartAttempts);
            return;
        }

        // Attempts are 1-based when passed to DelayFor.
        var attempt = ++RestartAttempts;
        var delay = policy.DelayFor(attempt);
        var pending = new CancellationTokenSource();
        // At most one restart waits at a time; a newer crash cancels the older wait.
        Interlocked.Exchange(ref _pendingRestart, pending)?.Cancel();
        _logger.LogWarning("{Instance} crashed; restart {Attempt} of {Max} in {Delay}.", Definition.Name, attempt, policy.MaxAttempts, delay);
        await Guard(() => _events.PublishAsync(new RestartScheduledEvent { InstanceId = Id, Attempt = attempt, Delay = delay }, _disposed.Token),
            "publish a restart");

        try
        {
            // Either an operator action (through CancelPendingRestart) or disposal ends the wait.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(pending.Token, _disposed.Token);
            await Task.Delay(delay, linked.Token);
            // A port conflict throws here and is logged as a failed restart; the attempt stays
            // counted.
            RefuseLaunch?.Invoke(this);
            // Calls the game directly: StartServerAsync would reset the attempts and cancel this
            // very restart.
            await _game.StartServerAsync(linked.Token);
        }
        catch (OperationCanceledException)
        {
            // Stopped, started or removed meanwhile.
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Restarting {Instance} failed.", Definition.Name);
        }
    }

    private void CancelPendingRestart() => Interlocked.Exchange(ref _pendingRestart, null)?.Cancel();

    private async Task PollWhileLiveAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(PollInterval);
        try
        {
            // The first tick comes after one interval; snapshots are taken only while the server
            // is live.
            while (await timer.WaitForNextTickAsync(ct))
            {
                if (State.IsLive())
                    await PollAsync(ct);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void Publish<TEvent>(TEvent evt) where TEvent : IIgniteEvent =>
        _ = Guard(() => _events.PublishAsync(evt, _disposed.Token), "publish " + typeof(TEvent).Name);

    /// <summary>
    /// Never throws, so tasks started without awaiting cannot fail unobserved; cancellation is not
    /// logged.
    /// </summary>
    private async Task Guard(Func<Task> work, string what)
    {
        try
        {
            await work();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not {What} for {Instance}.", what, Definition.Name);
        }
    }
}
