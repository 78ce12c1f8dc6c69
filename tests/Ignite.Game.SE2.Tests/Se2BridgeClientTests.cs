/*
 * Plays the game side of the bridge pipe with a NamedPipeServerStream to show that one
 * Se2BridgeClient can serve two runs of the game in a row. Each pass opens a new pipe server, lets
 * the client connect and sends a hello with that run's process id. It then answers one status
 * command, disconnects, and checks that the client has dropped the hello.
 */
using System.IO.Pipes;
using Ignite.Bridge;
using Ignite.Game.SpaceEngineers;
using Ignite.Tests;
using Microsoft.Extensions.Logging.Abstractions;

namespace Ignite.Game.SE2.Tests;

/// <summary>Se2BridgeClient against a pipe that plays the bridge inside the game.</summary>
public sealed class Se2BridgeClientTests
{
    [Fact]
    public async Task AfterADisconnectTheClientConnectsToTheNextRunOfTheGame()
    {
        // A random suffix gives each test run a pipe name of its own.
        var id = "se2-test-" + Guid.NewGuid().ToString("N")[..8];
        await using var client = new Se2BridgeClient(id, NullLogger<Se2BridgeClient>.Instance);

        foreach (var pid in new[] { 101, 202 })
        {
            // Only one server instance is allowed, so the second pass's pipe is created after the
            // first is disposed at the end of the loop body.
            await using var pipe = new NamedPipeServerStream(BridgeProtocol.PipeNameFor(id), PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            // BeginConnect does not wait for the connection, so the test waits on the server side
            // instead.
            client.BeginConnect();
            await pipe.WaitForConnectionAsync().WaitAsync(TimeSpan.FromSeconds(15));
            await using var game = new BridgeChannel(pipe, leaveOpen: true);
            await game.SendAsync("hello", new BridgeHello { ProcessId = pid }, null);
            await TestNode.Until(() => client.Hello?.ProcessId == pid, "the hello of run " + pid);

            var asking = client.ExecuteCommandAsync("status", CancellationToken.None);
            var request = await game.ReceiveAsync();
            Assert.Equal("status", request!.PayloadAs<BridgeCommand>().Command);
            // The reply carries the request's CorrelationId, which pairs it with the pending
            // ExecuteCommandAsync.
            await game.SendAsync("commandResult", new BridgeCommandResult { Success = true, Output = "run " + pid }, request.CorrelationId);
            Assert.Equal("run " + pid, (await asking).Output);

            await client.DisconnectAsync();
            Assert.False(client.IsConnected);
            Assert.Null(client.Hello);
        }
    }
}
