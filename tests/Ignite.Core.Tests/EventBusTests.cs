/*
 * Publishes test events through EventBus and records which subscribed handlers run, and in what
 * order, across priorities, a failing handler, unsubscribing and cancellation.
 */
using Ignite.Core.Events;
using Ignite.Events;
using Microsoft.Extensions.Logging.Abstractions;

namespace Ignite.Core.Tests;

public class EventBusTests
{
    private readonly EventBus _bus = new(NullLogger<EventBus>.Instance);

    [Fact]
    public async Task Handlers_run_highest_priority_first_past_a_failing_one_until_unsubscribed()
    {
        var ran = new List<string>();
        _bus.Subscribe<Ping>(_ => ran.Add("low"), priority: -5);
        _bus.Subscribe<Ping>(_ => ran.Add("normal"));
        // Although it yields, its entry lands before "high, later", so each handler is awaited
        // before the next one starts.
        _bus.Subscribe<Ping>(async (_, _) =>
        {
            await Task.Yield();
            ran.Add("high");
        }, priority: 10);
        // Its exception does not stop the others: "high, later" still runs after it.
        _bus.Subscribe<Ping>(_ => throw new InvalidOperationException("broken"), priority: 10);
        IDisposable later = _bus.Subscribe<Ping>(_ => ran.Add("high, later"), priority: 10);
        _bus.Subscribe<Pong>(_ => ran.Add("other event"));

        await _bus.PublishAsync(new Ping());
        later.Dispose();
        await _bus.PublishAsync(new Ping());

        // Equal priority 10 runs in subscription order, the default priority falls between 10 and
        // -5, and the Pong handler never runs.
        Assert.Equal(["high", "high, later", "normal", "low", "high", "normal", "low"], ran);
    }

    [Fact]
    public async Task A_cancelled_event_skips_the_lower_priority_handlers()
    {
        var ran = new List<string>();
        _bus.Subscribe<Ping>(p => p.IsCancelled = true, priority: 5);
        _bus.Subscribe<Ping>(_ => ran.Add("before"), priority: 10);
        // It ranks below the cancelling handler at 5, so it is skipped once IsCancelled is set.
        _bus.Subscribe<Ping>(_ => ran.Add("after"));

        var ping = new Ping();
        await _bus.PublishAsync(ping);

        Assert.True(ping.IsCancelled);
        Assert.Equal(["before"], ran);
    }

    /// <summary>
    /// A cancellable event: handlers set IsCancelled on this same instance, which the test reads
    /// back after publishing.
    /// </summary>
    private sealed record Ping : ICancellableEvent
    {
        public DateTimeOffset Timestamp { get; } = DateTimeOffset.UtcNow;
        public bool IsCancelled { get; set; }
        public string? CancelReason { get; set; }
    }

    private sealed record Pong : IIgniteEvent
    {
        public DateTimeOffset Timestamp { get; } = DateTimeOffset.UtcNow;
    }
}
