using System.Text.Json;
using System.Threading.Channels;
using Ignite.Bridge;

namespace Ignite.Game.SpaceEngineers.Tests;

/// <summary>
/// The game's side of the bridge in a test: the project's own <see cref="BridgePipeServer"/> on the
/// instance's pipe. It says hello when the node attaches, answers requests through the test's
/// handler, and keeps every message the node sent so a test can wait for one.
/// </summary>
internal sealed class GamePeer : IDisposable
{
    /// <summary>
    /// Shared bound for every wait in these tests, so a message or event that never comes fails the
    /// test after ten seconds instead of hanging it.
    /// </summary>
    public static readonly TimeSpan Patience = TimeSpan.FromSeconds(10);

    private readonly BridgePipeServer _server;
    /// <summary>
    /// Unbounded, so the server's callback never waits on a reader and TryWrite always succeeds;
    /// messages no test asks for just stay queued.
    /// </summary>
    private readonly Channel<BridgeEnvelope> _received = Channel.CreateUnbounded<BridgeEnvelope>();

    /// <param name="hello">A <see cref="BridgeHello"/>, or the JSON of one as an older bridge wrote it.</param>
    /// <param name="answer">The answer to a request, or null to leave it unanswered.</param>
    public GamePeer(string instanceId, object hello, Func<BridgeEnvelope, BridgeCommandResult?> answer,
        params (string Type, object Payload)[] onAttach)
    {
        _server = new BridgePipeServer(BridgeProtocol.PipeNameFor(instanceId), envelope =>
        {
            _received.Writer.TryWrite(envelope);
            // Only a request with a correlation id gets a commandResult. A null answer leaves it
            // pending, so the node's own timeout can be tested.
            if (envelope.CorrelationId != null && answer(envelope) is { } result)
                _server!.Send("commandResult", result, envelope.CorrelationId);
        }, (_, _) => { });
        // Runs on each connection: hello goes first, then the onAttach messages in the order
        // given.
        _server.ClientConnected += () =>
        {
            _server.Send("hello", hello);
            foreach (var (type, payload) in onAttach) _server.Send(type, payload);
        };
        _server.Start();
    }

    public void Send(string type, object payload) => _server.Send(type, payload);

    /// <summary>The next message of this type the node sent.</summary>
    public async Task<BridgeEnvelope> NextAsync(string type)
    {
        using var patience = new CancellationTokenSource(Patience);
        while (true)
        {
            // Messages of other types are read and dropped while looking, so waits for different
            // types must come in the order the node sends them.
            var envelope = await _received.Reader.ReadAsync(patience.Token);
            if (envelope.Type == type) return envelope;
        }
    }

    public static BridgeCommandResult Ok(string output, object? data = null) => new()
    {
        Success = true,
        Output = output,
        Data = data == null ? null : JsonSerializer.SerializeToElement(data, BridgeProtocol.Json)
    };

    public void Dispose() => _server.Dispose();
}

/// <summary>The first value an event raises, waited for with patience.</summary>
internal static class Raised
{
    public static Task<T> First<T>(Action<Action<T>> subscribe)
    {
        // Continuations run asynchronously, so the thread raising the event does not go on to run
        // test code.
        var raised = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe(value => raised.TrySetResult(value));
        // Throws TimeoutException if the event is not raised within Patience.
        return raised.Task.WaitAsync(GamePeer.Patience);
    }
}
