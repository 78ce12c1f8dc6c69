using Ignite.Bridge;
using Ignite.Game.SpaceEngineers;
using Microsoft.Extensions.Logging;

namespace Ignite.Game.SE2;

/// <summary>
/// The node's end of the pipe to the Ignite bridge inside Space Engineers 2: the Space Engineers bridge
/// client, named as the SE2 instance calls it. Every start connects anew and every stop lets go, so each
/// run of the game gets a client of its own; the last <c>hello</c> of the current run is kept.
/// </summary>
public sealed class Se2BridgeClient(string instanceId, ILogger<Se2BridgeClient> logger) : IAsyncDisposable
{
    /// <summary>
    /// Two seconds between dial attempts while the game is starting or after the pipe drops.
    /// </summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Listing worlds gets longer than a command, since the game has to read its saves to answer.
    /// </summary>
    private static readonly TimeSpan ListTimeout = TimeSpan.FromSeconds(30);

    private readonly Lock _gate = new();
    private SpaceEngineersBridgeClient? _client;

    public event EventHandler<BridgeStatus>? StatusReceived;
    public event EventHandler<BridgeLog>? LogReceived;
    public event EventHandler<BridgePlayer>? PlayerJoined;
    public event EventHandler<BridgePlayer>? PlayerLeft;
    public event EventHandler<BridgeChat>? ChatReceived;

    /// <summary>What the bridge of the running game said when it connected, or <c>null</c> before it has.</summary>
    public BridgeHello? Hello { get; private set; }

    public bool IsConnected => _client?.Connected == true;

    /// <summary>Starts dialling the game's pipe, and again whenever it drops, until <see cref="DisconnectAsync"/>.</summary>
    public void BeginConnect()
    {
        lock (_gate)
        {
            // A client that already exists is kept, so repeated calls while dialling or connected
            // do nothing.
            if (_client is not null) return;

            var client = new SpaceEngineersBridgeClient(instanceId, "SE2 bridge", RetryDelay, logger);
            client.Hello += hello => Hello = hello;
            client.ConnectionChanged += connected =>
            {
                // A dropped pipe clears the hello, so Hello never describes a run that has gone.
                if (!connected) Hello = null;
            };
            client.Status += status => StatusReceived?.Invoke(this, status);
            client.Log += log => LogReceived?.Invoke(this, log);
            client.PlayerJoined += player => PlayerJoined?.Invoke(this, player);
            client.PlayerLeft += player => PlayerLeft?.Invoke(this, player);
            client.Chat += chat => ChatReceived?.Invoke(this, chat);
            _client = client;
            client.Start();
        }
    }

    /// <summary>Drops the connection and stops dialling; <see cref="BeginConnect"/> may start again.</summary>
    public async Task DisconnectAsync()
    {
        SpaceEngineersBridgeClient? client;
        lock (_gate)
        {
            // The client is taken out under the lock and disposed outside it, because the dispose
            // is awaited and no await may happen while the lock is held.
            client = _client;
            _client = null;
        }

        Hello = null;
        if (client is not null) await client.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>Asks the game to save and quit.</summary>
    public Task RequestShutdownAsync(CancellationToken ct) => Connected().SendAsync("shutdown", new BridgeEmpty(), ct);

    /// <summary>Runs a console command in the game and returns its result as the game gave it.</summary>
    public Task<BridgeCommandResult> ExecuteCommandAsync(string command, CancellationToken ct) =>
        Connected().AskAsync("command", new BridgeCommand { Command = command }, CommandTimeout, ct);

    /// <summary>Saves the world; throws when the game could not.</summary>
    public Task RequestSaveAsync(CancellationToken ct) => Connected().SaveAsync(ct);

    /// <summary>The saves the game knows, newest first.</summary>
    public async Task<BridgeWorldList> ListWorldsAsync(CancellationToken ct)
    {
        var reply = await Connected().AskAsync("listWorlds", new BridgeEmpty(), ListTimeout, ct).ConfigureAwait(false);
        // A failed or empty reply becomes a list carrying an error instead of an exception, so
        // callers can fall back quietly.
        return reply.Success && reply.DataAs<BridgeWorldList>() is { } list
            ? list
            : new BridgeWorldList { Error = reply.Output ?? "The game did not list its worlds." };
    }

    /// <summary>
    /// This checks only that dialling has begun, not that the pipe is up; callers that need a live
    /// connection check IsConnected first.
    /// </summary>
    private SpaceEngineersBridgeClient Connected() =>
        _client ?? throw new InvalidOperationException("The SE2 bridge is not connected.");

    public ValueTask DisposeAsync() => new(DisconnectAsync());
}
