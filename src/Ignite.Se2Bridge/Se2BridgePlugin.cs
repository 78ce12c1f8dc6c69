using System.Text.Json;
using HarmonyLib;
using Ignite.Bridge;
using Ignite.Se2Bridge.Game;
using Keen.VRage.Core.Engine;
using Keen.VRage.Core.Worlds;
using Keen.VRage.Library.Diagnostics;

namespace Ignite.Se2Bridge;

/// <summary>
/// The bridge's start: the plugin Space Engineers 2 creates when Ignite names this assembly with
/// <c>-plugins:</c>.
/// </summary>
/// <remarks>
/// It reads the instance id from <c>-igniteInstance:&lt;id&gt;</c>, applies the snapshot and toolbar
/// patches, and serves the pipe <c>ignite-bridge-&lt;id&gt;</c> the node dials.  On each connection it says
/// hello and sends the status; then status, players and chat as they change, the game's speed and tick
/// time looked at each second.  It answers <c>command</c>
/// (its own few: players, save), <c>save</c> and <c>listWorlds</c> with a <c>commandResult</c>, and quits
/// the game on <c>shutdown</c>.  Its own lines go to the game's log, which the node follows.
/// </remarks>
public sealed class Se2BridgePlugin : IPlugin
{
	private const string InstanceArgument = "-igniteInstance:";
	private static readonly TimeSpan PaceCheck = TimeSpan.FromSeconds(1);

	private BridgePipeServer _pipe = null!;
	private Timer? _paceCheck;
	private (double? Speed, double? TickTimeMs) _sentPace;

	public void Init()
	{
		// The first argument with the prefix wins, in any case; whatever follows the prefix is the
		// id.
		var instance = Environment.GetCommandLineArgs()
			.FirstOrDefault(a => a.StartsWith(InstanceArgument, StringComparison.OrdinalIgnoreCase))?[InstanceArgument.Length..];
		// An empty id counts as absent. No patches are applied and no pipe is opened.
		if (string.IsNullOrWhiteSpace(instance))
		{
			Log.Info("Ignite bridge idle: there is no -igniteInstance: on the command line, so no node started this game.");
			return;
		}

		var harmony = new Harmony("ignite.se2bridge");
		// Each patch is tried on its own, so one failing leaves the other in.
		Patch("snapshot transfer", () => SnapshotTransferPatch.Apply(harmony, Log.Info));
		Patch("toolbar guard", () => ToolbarAnalyticsPatch.Apply(harmony, Log.Info));

		var pipeName = BridgeProtocol.PipeNameFor(instance);
		_pipe = new BridgePipeServer(pipeName, OnMessage, (text, ex) => Log.Warning(ex is null ? text : text + " " + ex.Message));
		// Runs on every connection, so a node that reconnects again gets hello followed by the
		// current status.
		_pipe.ClientConnected += () =>
		{
			_pipe.Send("hello", new BridgeHello
			{
				BridgeVersion = typeof(Se2BridgePlugin).Assembly.GetName().Version?.ToString() ?? "",
				GameVersion = typeof(GameEngine).Assembly.GetName().Version?.ToString(),
				ProcessId = Environment.ProcessId,
			});
			SendStatus();
		};
		GameEngine.SessionLoaded += session =>
		{
			session.PlayerJoined += player => SendPlayer("playerJoined", player);
			session.PlayerLeft += player => SendPlayer("playerLeft", player);
			session.ChatMessageReceived += (player, text) => _pipe.Send("chat",
				new BridgeChat { AuthorPlatformId = player.PlatformId.ToString(), AuthorName = player.Name, Message = text });
			SendStatus();
		};
		// Speed and tick time change without an event: the status goes again when their rounded values have.
		_paceCheck = new Timer(_ => { if (Pace(GameEngine.Session) != _sentPace) SendStatus(); }, null, PaceCheck, PaceCheck);
		_pipe.Start();
		Log.Info($"Ignite bridge listening on pipe '{pipeName}'.");
	}

	/// <summary>One patch that cannot be applied costs only its own fix.</summary>
	private static void Patch(string what, Action apply)
	{
		try { apply(); }
		catch (Exception ex) { Log.Warning($"Ignite bridge: the {what} patch could not be applied: {ex.Message}"); }
	}

	private void OnMessage(BridgeEnvelope envelope)
	{
		// A message of any other type is ignored and gets no answer.
		switch (envelope.Type)
		{
			case "command":
				var line = envelope.PayloadAs<BridgeCommand>()?.Command ?? "";
				// Answer turns a missing session into a failed result rather than an exception on
				// the reading thread.
				Answer(envelope.CorrelationId, () => Task.FromResult(Run(line)));
				break;
			case "save":
				Answer(envelope.CorrelationId, () => Task.FromResult(Save()));
				break;
			case "listWorlds":
				Answer(envelope.CorrelationId, async () => new BridgeCommandResult
				{
					Success = true,
					Data = JsonSerializer.SerializeToElement(await WorldEnumerator.ListAsync(), BridgeProtocol.Json),
				});
				break;
			case "shutdown":
				Log.Info("Ignite bridge: the node asked the game to quit.");
				GameEngine.Quit();
				// The node gets a status right after the request; it reads "stopping" once the
				// engine reports that it is quitting.
				SendStatus();
				break;
		}
	}

	/// <summary>Works off the pipe's reading thread and sends what came of it, a failure included.</summary>
	private void Answer(string correlationId, Func<Task<BridgeCommandResult>> work) =>
		_ = Task.Run(async () =>
		{
			BridgeCommandResult result;
			try { result = await work(); }
			catch (Exception ex) { result = new BridgeCommandResult { Success = false, Output = ex.Message }; }
			// The node's correlation id is echoed back so it can match this result, a failure
			// included, to its request.
			_pipe.Send("commandResult", result, correlationId);
		});

	private static BridgeCommandResult Run(string line)
	{
		// Matched after trimming and lowercasing, so " Players " works too.
		switch (line.Trim().ToLowerInvariant())
		{
			case "players":
				var players = Loaded().Players;
				return new BridgeCommandResult
				{
					Success = true,
					Output = players.Count == 0
						? "No players online."
						: $"{players.Count} online: " + string.Join(", ", players.Select(p => $"{p.Name} ({p.PlatformId})")),
				};
			case "save":
				return Save();
			default:
				return new BridgeCommandResult { Success = false, Output = $"Unknown command '{line}'. The SE2 bridge knows: players, save." };
		}
	}

	private static BridgeCommandResult Save()
	{
		var session = Loaded();
		session.Save();
		return new BridgeCommandResult { Success = true, Output = $"Saved '{session.Name}'." };
	}

	private static WorldSession Loaded() =>
		GameEngine.Session ?? throw new InvalidOperationException("The world is still loading.");

	private void SendPlayer(string type, Player player)
	{
		_pipe.Send(type, new BridgePlayer { PlatformId = player.PlatformId.ToString(), Name = player.Name });
		SendStatus();
	}

	private void SendStatus()
	{
		var session = GameEngine.Session;
		// Recorded on every send, event-driven ones included, so the timer does not send the same
		// values again.
		var pace = _sentPace = Pace(session);
		_pipe.Send("status", new BridgeStatus
		{
			State = GameEngine.IsQuitting ? "stopping" : session is null ? "loading" : "running",
			SimulationSpeed = pace.Speed,
			TickTimeMs = pace.TickTimeMs,
			PlayerCount = session?.Players.Count ?? 0,
			MaxPlayers = session?.MaxPlayers ?? 0,
			WorldName = session?.Name,
		});
	}

	/// <summary>The game's speed (the node shows a percentage; the game measures a ratio) and tick time, rounded as sent.</summary>
	private static (double? Speed, double? TickTimeMs) Pace(WorldSession? session) =>
		session is null ? (null, null) : (Math.Round(session.SimulationSpeed * 100, 1), Math.Round(session.TickTimeMs, 1));
}
