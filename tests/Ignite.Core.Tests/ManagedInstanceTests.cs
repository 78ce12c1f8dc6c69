/*
 * Builds a ManagedInstance around CrashingGame, a fake game whose first four starts crash at once.
 * The test drives its state by hand with Raise and counts how many starts the restart policy makes
 * after a crash. Only the definition, the state and StateChanged take part; the other members do
 * nothing or throw.
 */
using Ignite.Core.Events;
using Ignite.Core.Instances;
using Ignite.Core.Plugins;
using Ignite.Game;
using Microsoft.Extensions.Logging.Abstractions;

namespace Ignite.Core.Tests;

/// <summary>The restarts a managed server gets after it crashes, as its restart policy allows.</summary>
public sealed class ManagedInstanceTests
{
    [Fact]
    public async Task RestartsThatCrashBeforeRunningStopAtTheMaximumAfterALongRun()
    {
        var game = new CrashingGame(new GameInstanceDefinition
        {
            Id = "one", Name = "one", AdapterId = "sim", InstallPath = "", DataPath = "",
            RestartPolicy = new(MaxAttempts: 1, InitialDelay: TimeSpan.FromMilliseconds(1),
                ResetAfter: TimeSpan.FromMilliseconds(1)),
        });
        // A crash restart reads neither the adapter nor the plugin loader.
        await using var instance = new ManagedInstance(game, null!,
            new InstancePlugins(null!, game, GameCapabilities.None, NullLogger.Instance),
            new EventBus(NullLogger<EventBus>.Instance), InstanceRetention.Default, NullLogger.Instance);

        // A run longer than the reset window, then a crash: one restart, which crashes while starting.
        game.Raise(GameServerState.Running);
        // 20 ms is well beyond the 1 ms ResetAfter, so the run before the crash is long enough to
        // reset the attempt count.
        await Task.Delay(20);
        game.Raise(GameServerState.Crashed);
        // Waits up to 100 × 50 ms for the restart, then 300 ms more so that any further restart
        // would show up.
        for (var i = 0; game.Starts == 0 && i < 100; i++)
            await Task.Delay(50);
        await Task.Delay(300);

        // The restart's own crash follows no run, so the count stays at 1, which MaxAttempts 1
        // does not exceed; a second start would make Starts 2.
        Assert.Equal((1, 1), (game.Starts, instance.RestartAttempts));
    }

    /// <summary>A game whose starts crash before it is running, the first few times.</summary>
    private sealed class CrashingGame(GameInstanceDefinition definition) : IGameInstance
    {
        /// <summary>
        /// Counts StartAsync calls, incremented atomically through Interlocked.
        /// </summary>
        public int Starts;

        public GameInstanceDefinition Definition => definition;
        public GameServerState State { get; private set; }

        public event EventHandler<GameServerState>? StateChanged;
        /// <summary>
        /// These events accept and drop handlers and are never raised.
        /// </summary>
        public event EventHandler<GameLogLine>? LogLineReceived { add { } remove { } }
        public event EventHandler<PlayerInfo>? PlayerJoined { add { } remove { } }
        public event EventHandler<PlayerInfo>? PlayerLeft { add { } remove { } }
        public event EventHandler<GameChatMessage>? ChatReceived { add { } remove { } }

        public void Raise(GameServerState state)
        {
            State = state;
            // Invoked synchronously, so a crash raised from StartAsync reaches the instance before
            // StartAsync returns.
            StateChanged?.Invoke(this, state);
        }

        public Task StartAsync(CancellationToken ct = default)
        {
            // Starts 1 to 4 crash before running; from the fifth on it returns without changing
            // state.
            if (Interlocked.Increment(ref Starts) < 5)
                Raise(GameServerState.Crashed);
            return Task.CompletedTask;
        }

        public Task StopAsync(TimeSpan graceTimeout, CancellationToken ct = default) => Task.CompletedTask;
        public Task RestartAsync(TimeSpan graceTimeout, CancellationToken ct = default) => Task.CompletedTask;
        public Task<GameServerSnapshot> GetSnapshotAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public Task<string> ExecuteConsoleCommandAsync(string command, CancellationToken ct = default) => throw new NotSupportedException();
        public Task SendChatAsync(string message, CancellationToken ct = default) => Task.CompletedTask;
        public Task KickPlayerAsync(string platformId, string? reason, CancellationToken ct = default) => Task.CompletedTask;
        public Task BanPlayerAsync(string platformId, string? reason, CancellationToken ct = default) => Task.CompletedTask;
        public Task UnbanPlayerAsync(string platformId, CancellationToken ct = default) => Task.CompletedTask;
        public Task SaveWorldAsync(CancellationToken ct = default) => Task.CompletedTask;
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
