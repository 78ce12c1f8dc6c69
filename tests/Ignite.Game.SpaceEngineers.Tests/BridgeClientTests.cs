/*
 * Pairs SpaceEngineersBridgeClient with a GamePeer on the pipe named for a fresh instance id, so
 * each test has a pipe of its own. Events are captured with Raised.First before Start, so nothing
 * raised on attach is missed. Commands answers 'command' requests: help succeeds and anything else
 * fails. Every other request is left unanswered, which the time-out and disconnect tests rely on.
 */
using Ignite.Bridge;
using Microsoft.Extensions.Logging.Abstractions;

namespace Ignite.Game.SpaceEngineers.Tests;

/// <summary>
/// The node's end of the bridge against the game's end, <see cref="BridgePipeServer"/>, over a real
/// named pipe: what each side pushes, requests and their answers, time-outs, and attaching again.
/// </summary>
public sealed class BridgeClientTests
{
    private static string NewId() => Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// The client takes the same id as the GamePeer, so both use the same pipe.
    /// </summary>
    private static SpaceEngineersBridgeClient Client(string id) =>
        new(id, "test game", TimeSpan.FromMilliseconds(100), NullLogger.Instance);

    private static BridgeCommandResult? Commands(BridgeEnvelope request) => request.Type switch
    {
        "command" when request.PayloadAs<BridgeCommand>().Command == "help" => GamePeer.Ok("ran help"),
        "command" => new BridgeCommandResult { Success = false, Output = "no such command" },
        _ => null
    };

    [Fact]
    public async Task Client_and_game_talk_both_ways()
    {
        var id = NewId();
        // On attach the peer sends hello with process id 42, then the status passed here.
        using var game = new GamePeer(id, new BridgeHello { ProcessId = 42, Features = { "factions" } }, Commands,
            ("status", new BridgeStatus { State = "running", MaxPlayers = 8 }));
        await using var client = Client(id);
        var hello = Raised.First<BridgeHello>(h => client.Hello += h);
        var status = Raised.First<BridgeStatus>(h => client.Status += h);
        var joined = Raised.First<BridgePlayer>(h => client.PlayerJoined += h);
        var chat = Raised.First<BridgeChat>(h => client.Chat += h);
        client.Start();

        Assert.Equal(42, (await hello).ProcessId);
        Assert.Equal(8, (await status).MaxPlayers);
        game.Send("playerJoined", new BridgePlayer { PlatformId = "76561198000000001", Name = "Ann", Privilege = "admin" });
        game.Send("chat", new BridgeChat { AuthorName = "Ann", Message = "hi" });
        // ToPlayer turns the bridge's 'admin' privilege string into PlayerPrivilege.Admin.
        Assert.Equal(PlayerPrivilege.Admin, SpaceEngineersBridgeClient.ToPlayer(await joined).Privilege);
        Assert.Equal("hi", (await chat).Message);

        await client.SayAsync("welcome");
        Assert.Equal("welcome", (await game.NextAsync("sendChat")).PayloadAs<BridgeChat>().Message);
        Assert.Equal("ran help", await client.CommandAsync("help"));
        // A failed command result surfaces as InvalidOperationException carrying the game's
        // output.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => client.CommandAsync("nope"));
        Assert.Equal("no such command", refused.Message);
    }

    [Fact]
    public async Task An_unanswered_request_times_out_and_a_caller_giving_up_cancels_it()
    {
        var id = NewId();
        using var game = new GamePeer(id, new BridgeHello(), Commands);
        await using var client = Client(id);
        var hello = Raised.First<BridgeHello>(h => client.Hello += h);
        client.Start();
        await hello;

        // 'save' is never answered, so the 200 ms time-out ends the request with TimeoutException.
        await Assert.ThrowsAsync<TimeoutException>(() =>
            client.AskAsync("save", new BridgeEmpty(), TimeSpan.FromMilliseconds(200)));
        // Here the time-out is a minute, but the token cancels after 200 ms, and the request ends
        // as cancelled.
        using var givingUp = new CancellationTokenSource(200);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            client.AskAsync("save", new BridgeEmpty(), TimeSpan.FromMinutes(1), givingUp.Token));
    }

    [Fact]
    public async Task The_client_fails_what_is_pending_when_the_game_goes_and_attaches_again_when_it_returns()
    {
        var id = NewId();
        var first = new GamePeer(id, new BridgeHello { ProcessId = 1 }, Commands);
        await using var client = Client(id);
        var hello = Raised.First<BridgeHello>(h => client.Hello += h);
        client.Start();
        await hello;

        // Subscribed before the peer goes away; a value of false reports the dropped connection.
        var dropped = Raised.First<bool>(h => client.ConnectionChanged += h);
        // Left pending on purpose: disposing the peer must fail it with IOException rather than
        // leave it waiting the full minute.
        var pending = client.AskAsync("save", new BridgeEmpty(), TimeSpan.FromMinutes(1));
        first.Dispose();
        Assert.False(await dropped);
        await Assert.ThrowsAsync<IOException>(() => pending);

        var again = Raised.First<BridgeHello>(h => client.Hello += h);
        // A new peer on the same pipe name. The client attaches again without being told and
        // raises Hello with process id 2.
        using var second = new GamePeer(id, new BridgeHello { ProcessId = 2 }, Commands);
        Assert.Equal(2, (await again).ProcessId);
        Assert.True(client.Connected);
    }
}
