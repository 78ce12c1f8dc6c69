/*
 * Dials the game-side plugin over a local named pipe and keeps reconnecting, turning each message
 * it pushes into an event and matching replies to pending requests. Start launches a single
 * background loop that connects, publishes the channel in _channel, reads until the pipe closes,
 * then clears state and waits retryDelay before dialling again. AskAsync and Complete share the
 * _pending map under _pendingGate: a waiter is registered under a fresh correlation id before
 * sending, and it ends with the reply, a timeout, a disconnect or disposal. DisposeAsync cancels
 * the loop, waits for it, then fails whatever is still waiting.
 */
using System.IO.Pipes;
using Ignite.Bridge;
using Microsoft.Extensions.Logging;

namespace Ignite.Game.SpaceEngineers;

/// <summary>
/// The Ignite end of the pipe the companion plugin listens on.
///
/// The node dials, because the plugin cannot: its pipe lives inside the game, and the node is a
/// separate process that can come and go underneath it. So this connects, holds the channel, and
/// tries again whenever it drops.
///
/// Whatever the plugin pushes — chat, players joining and leaving, the game's own log — is
/// raised here as an event.
/// </summary>
public sealed class SpaceEngineersBridgeClient : IAsyncDisposable, ISpaceEngineersBridge
{
    /// <summary>
    /// instanceId only feeds BridgeProtocol.PipeNameFor; peer only appears in log and error text.
    /// </summary>
    string instanceId, peer;
    /// <summary>
    /// Cancelled by DisposeAsync; its token ends the connect, the read and the retry delay alike.
    /// </summary>
    readonly CancellationTokenSource _stopping = new();

    /// <summary>
    /// Waited after every attempt that ends, whether the dial failed or a live connection dropped.
    /// </summary>
    TimeSpan retryDelay;
    ILogger logger;

    /// <summary>
    /// Non-null only while a connection is held; SendAsync and AskAsync refuse to run while it is
    /// null.
    /// </summary>
    BridgeChannel? _channel;
    Task? _loop;
    /// <summary>
    /// One waiter per AskAsync in flight, keyed by its correlation id; every read and write of it
    /// happens under _pendingGate, because the read loop and callers reach it from different
    /// threads.
    /// </summary>
    readonly Dictionary<string, TaskCompletionSource<BridgeCommandResult>> _pending = [];
    readonly System.Threading.Lock _pendingGate = new();

    public bool Connected { get; private set; }

    public SpaceEngineersBridgeClient(
        string instanceId, string peer, TimeSpan retryDelay, ILogger logger)
    {
        this.instanceId = instanceId;
        this.peer = peer;
        this.retryDelay = retryDelay;
        this.logger = logger;
    }

    public event Action<BridgeHello>? Hello;
    public event Action<BridgeStatus>? Status;
    public event Action<BridgePlayer>? PlayerJoined;
    public event Action<BridgePlayer>? PlayerLeft;
    public event Action<BridgePlayer>? PlayerPromoted;
    public event Action<BridgeChat>? Chat;
    public event Action<BridgeLog>? Log;
    public event Action<bool>? ConnectionChanged;
    public event Action? RestartRequested;

    /// <summary>
    /// The ??= keeps a second call from starting a second loop once one exists.
    /// </summary>
    public void Start() => _loop ??= Task.Run(() => RunAsync(_stopping.Token));

    async Task RunAsync(CancellationToken ct)
    {
        var pipeName = BridgeProtocol.PipeNameFor(instanceId);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // A fresh pipe each attempt; "." is the local machine, and await using disposes it
                // however the attempt ends.
                await using var pipe = new NamedPipeClientStream(
                    ".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                await pipe.ConnectAsync(ct);

                // leaveOpen leaves the pipe to its own await using; the channel, declared later,
                // is disposed first.
                await using var channel = new BridgeChannel(pipe, leaveOpen: true);
                // _channel is set before ConnectionChanged fires, so a handler reacting to true
                // can already send.
                _channel = channel;
                Connected = true;
                ConnectionChanged?.Invoke(true);
                logger.LogInformation("Attached to the {Peer} on '{Pipe}'.", peer, pipeName);

                // Returns when the plugin closes its end; the finally then resets state and the
                // loop dials again.
                await ReadAsync(channel, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // The plugin is simply not there yet — launching the game is slow, and it is
                // usually the game that loads it.
                logger.LogTrace(ex, "The {Peer} is not reachable yet.", peer);
            }
            finally
            {
                // The guard makes ConnectionChanged(false) follow only a true, not every failed
                // dial.
                if (Connected)
                {
                    Connected = false;
                    ConnectionChanged?.Invoke(false);
                }
                _channel = null;
                // Runs after every attempt, so an AskAsync waiting on a dropped channel gets an
                // IOException at once instead of waiting out its timeout.
                FailPending("The " + peer + " disconnected.");
            }

            try
            {
                await Task.Delay(retryDelay, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    async Task ReadAsync(BridgeChannel channel, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // A null envelope means the stream ended, which ends this connection.
            var envelope = await channel.ReceiveAsync(ct);
            if (envelope == null)
                return;

            // Types not listed here fall through and are ignored.
            switch (envelope.Type)
            {
                case "hello":
                    Raise(Hello, envelope.PayloadAs<BridgeHello>());
                    break;
                case "status":
                    Raise(Status, envelope.PayloadAs<BridgeStatus>());
                    break;
                case "playerJoined":
                    Raise(PlayerJoined, envelope.PayloadAs<BridgePlayer>());
                    break;
                case "playerLeft":
                    Raise(PlayerLeft, envelope.PayloadAs<BridgePlayer>());
                    break;
                case "playerPromoted":
                    Raise(PlayerPromoted, envelope.PayloadAs<BridgePlayer>());
                    break;
                case "chat":
                    Raise(Chat, envelope.PayloadAs<BridgeChat>());
                    break;
                case "log":
                    Raise(Log, envelope.PayloadAs<BridgeLog>());
                    break;
                case "commandResult":
                    // Replies go to the waiter of the matching AskAsync rather than to an event.
                    Complete(envelope.CorrelationId, envelope.PayloadAs<BridgeCommandResult>());
                    break;
                case "restartRequested":
                    // This message carries no payload; the envelope stands in as one so Raise's
                    // null check and exception guard still apply, and the lambda ignores it.
                    Raise(e => RestartRequested?.Invoke(), envelope);
                    break;
            }
        }
    }

    void Raise<T>(Action<T>? handler, T payload)
    {
        // A message nobody listens to, or whose payload is null, is dropped silently.
        if (handler == null || payload == null)
            return;
        try
        {
            // Handlers run on the read loop, so a slow one delays every later message.
            handler(payload);
        }
        catch (Exception ex)
        {
            // A listener crashing must not take the whole bridge down with it.
            logger.LogWarning(ex, "A handler for the {Peer} threw.", peer);
        }
    }

    public async Task SendAsync<T>(string type, T payload, CancellationToken ct = default)
    {
        // Sends with no correlation id, so nothing waits for any reply.
        var channel = _channel ?? throw new InvalidOperationException("The " + peer + " is not connected.");
        await channel.SendAsync(type, payload, null, ct);
    }

    public async Task<BridgeCommandResult> AskAsync<T>(
        string type, T payload, TimeSpan timeout, CancellationToken ct = default)
    {
        var channel = _channel ?? throw new InvalidOperationException("The " + peer + " is not connected.");
        // Format "N" gives 32 hex digits; Complete matches the reply's CorrelationId against it.
        var id = Guid.NewGuid().ToString("N");
        // RunContinuationsAsynchronously keeps Complete, which runs under the lock on the read
        // loop, from running the caller's continuation inline there.
        var waiter = new TaskCompletionSource<BridgeCommandResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before sending, so a reply arriving immediately still finds its waiter.
        lock (_pendingGate)
            _pending[id] = waiter;

        try
        {
            await channel.SendAsync(type, payload, id, ct);

            // The caller giving up is a cancellation, not the game being slow.
            using var deadline = new CancellationTokenSource(timeout);
            // The timer starts only after the send completes. When it fires, the waiter fails with
            // TimeoutException, which is distinct from the OperationCanceledException that
            // WaitAsync throws when ct fires.
            await using var registration = deadline.Token.Register(
                () => waiter.TrySetException(new TimeoutException(
                    "The " + peer + " did not answer in time.")));

            return await waiter.Task.WaitAsync(ct);
        }
        finally
        {
            // Runs on every outcome; the Remove does nothing when Complete or FailPending already
            // took the entry.
            lock (_pendingGate)
                _pending.Remove(id);
        }
    }

    public async Task<string> CommandAsync(string command, CancellationToken ct = default)
    {
        var result = await AskAsync("command",
            new BridgeCommand { Command = command }, TimeSpan.FromSeconds(20), ct);
        // A failed result becomes an exception carrying the plugin's output as its message.
        if (!result.Success)
            throw new InvalidOperationException(result.Output ?? "The command failed.");
        return result.Output ?? "";
    }

    public Task SayAsync(string message, CancellationToken ct = default) =>
        SendAsync("sendChat",
            new BridgeChat { AuthorName = "Server", Message = message }, ct);

    public Task KickAsync(string platformId, string reason,
        CancellationToken ct = default) =>
        SendAsync("kick", new BridgeKick { PlatformId = platformId, Reason = reason }, ct);

    public async Task SaveAsync(CancellationToken ct = default)
    {
        // Saves get five minutes, where CommandAsync allows 20 seconds.
        var result = await AskAsync("save", new BridgeEmpty(), TimeSpan.FromMinutes(5), ct);
        if (!result.Success)
            throw new InvalidOperationException(result.Output ?? "The save failed.");
    }

    public static PlayerInfo ToPlayer(BridgePlayer player) =>
        new(player.PlatformId, player.Name, null, DateTimeOffset.UtcNow,
            player.PingMs, ToPrivilege(player.Privilege));

    /// <summary>
    /// Matching is case-sensitive; null, "Admin" or any unknown text maps to Player.
    /// </summary>
    public static PlayerPrivilege ToPrivilege(string? privilege) => privilege switch
    {
        "owner" => PlayerPrivilege.Owner,
        "admin" => PlayerPrivilege.Admin,
        "moderator" => PlayerPrivilege.Moderator,
        _ => PlayerPrivilege.Player
    };

    /// <summary>
    /// Missing inputs degrade rather than fail: no status gives MaxPlayers 0 and world "", and no
    /// startedAt gives a null Uptime; started two hours ago gives an Uptime of about two hours.
    /// </summary>
    public static GameServerSnapshot Snapshot(
        GameServerState state, BridgeStatus? status, ICollection<PlayerInfo> players,
        DateTimeOffset? startedAt, long? memoryBytes, double? cpuPercent) => new()
        {
            State = state,
            CapturedAt = DateTimeOffset.UtcNow,
            SimulationSpeed = status?.SimulationSpeed,
            TickTimeMs = status?.TickTimeMs,
            PlayerCount = players.Count,
            MaxPlayers = status?.MaxPlayers ?? 0,
            MemoryBytes = memoryBytes,
            CpuPercent = cpuPercent,
            Uptime = startedAt is { } started ? DateTimeOffset.UtcNow - started : null,
            Players = [.. players],
            Extra = new Dictionary<string, string>
            {
                ["world"] = status?.WorldName ?? ""
            }
        };

    void Complete(string? correlationId, BridgeCommandResult? result)
    {
        // Results without a correlation id or payload cannot be matched and are dropped.
        if (correlationId == null || result == null)
            return;

        lock (_pendingGate)
        {
            // Removing while completing delivers each result at most once; a late reply after a
            // timeout finds no entry.
            if (_pending.Remove(correlationId, out var waiter))
                waiter.TrySetResult(result);
        }
    }

    void FailPending(string why)
    {
        lock (_pendingGate)
        {
            // TrySetException leaves waiters that have already finished unchanged.
            foreach (var waiter in _pending.Values)
                waiter.TrySetException(new IOException(why));
            _pending.Clear();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first makes the loop leave whatever await it is in.
        await _stopping.CancelAsync();
        if (_loop is { } loop)
        {
            try
            {
                // The loop breaks on cancellation itself; the catch covers a cancellation that
                // surfaces from the task instead.
                await loop;
            }
            catch (OperationCanceledException)
            {
            }
        }
        // Covers asks still registered once the loop has ended.
        FailPending("The node is shutting down.");
        // Disposed last, after nothing can still use its token.
        _stopping.Dispose();
    }
}
