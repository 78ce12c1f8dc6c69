/*
 * Connects the SE1 host to the Ignite node over a named pipe. Start opens the pipe only when an
 * instance id was given, and each new connection triggers a hello, a replay of the players already
 * online and a status. Host events are forwarded through Send, which drops messages while the pipe
 * is null. Requests from the node arrive in OnMessage, which dispatches on the envelope type.
 * World reads and changes are queued onto the game thread through the host's InvokeAsync, and
 * their continuations answer with a commandResult carrying the request's correlation id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json;
using Ignite.Bridge;
using Ignite.SE1;
using Ignite.SpaceEngineers.Shared;

namespace Ignite.SE1Host.Bridge
{
    /// <summary>
    /// The host's end of the bridge to the Ignite node: the pipe the node dials, what the server
    /// tells the node (hello, status, players, chat, log, restart requests) and the answers to
    /// what the node asks of it.
    /// </summary>
    /// <remarks>
    /// Without an instance id, which a host started by hand has none of, there is no pipe and every
    /// send is dropped. Reads and changes of the world run on the game thread.
    /// </remarks>
    internal sealed class NodeLink : IDisposable
    {
        /// <summary>
        /// Supplies the state, players, command registry and game-thread dispatcher that every
        /// status and answer reads from.
        /// </summary>
        private readonly Host _host;
        private readonly string _instanceId;
        private readonly HostLog _log;
        /// <summary>
        /// Stays null until Start runs with an instance id, and becomes null again after Dispose;
        /// Send, Reannounce and RequestRestart all test it before use.
        /// </summary>
        private BridgePipeServer _pipe;

        public NodeLink(Host host, string instanceId, HostLog log)
        {
            _host = host;
            _instanceId = instanceId;
            _log = log;
        }

        /// <summary>Opens the pipe for the node, when there is a node to report to.</summary>
        public void Start()
        {
            // A blank or whitespace-only id leaves _pipe null, so every later send becomes a no-op
            // instead of an error.
            if (string.IsNullOrWhiteSpace(_instanceId))
            {
                _log.Info("No Ignite node to report to (no -node and no IGNITE_INSTANCE_ID).");
                return;
            }

            var name = BridgeProtocol.PipeNameFor(_instanceId);
            // Pipe warnings keep the pipe's own message and append only the innermost exception's
            // message, when there is an exception.
            _pipe = new BridgePipeServer(name, OnMessage,
                (message, e) => _log.Warn(e == null ? message : message + " " + e.GetBaseException().Message));
            // The handler is attached before Start, so a node that connects at once still gets its
            // hello.
            _pipe.ClientConnected += SendHello;
            _pipe.Start();
            _log.Info($"Listening for the Ignite node on pipe '{name}'.");
        }

        // --- What the server tells the node ---

        /// <summary>Says hello again, now that the game's version is known.</summary>
        public void Reannounce()
        {
            // Does nothing when no node is connected; a node that connects later gets a fresh
            // hello from the ClientConnected handler anyway.
            if (_pipe != null && _pipe.Connected) SendHello();
        }

        public void SendStatus() => Send("status", Status());

        /// <summary>Puts a line in the node's log of this server: level "info", "warn" or "error".</summary>
        public void SendLog(string level, string message) =>
            Send("log", new BridgeLog { Level = level, Message = message });

        /// <summary>Asks the node to restart the server. False when no node is connected to ask.</summary>
        public bool RequestRestart(string reason)
        {
            // Connected is checked here so the caller learns that the request went nowhere, since
            // Send alone would drop it silently.
            if (_pipe == null || !_pipe.Connected) return false;
            _log.Info($"Asking the Ignite node to restart the server ({reason}).");
            Send("restartRequested", new BridgeEmpty());
            return true;
        }

        public void PlayerJoined(Player player) => Send("playerJoined", Describe(player));

        public void PlayerLeft(Player player) => Send("playerLeft", Describe(player));

        public void Chat(ChatMessage message)
        {
            // A null author name or text becomes an empty string, and the Steam id is sent as its
            // decimal text.
            var chat = new BridgeChat
            {
                AuthorPlatformId = message.AuthorSteamId.ToString(),
                AuthorName = message.AuthorName ?? "",
                Message = message.Text ?? ""
            };
            SeChat.Describe(chat, message.Channel, message.TargetId);
            Send("chat", chat);
        }

        private void SendHello()
        {
            // The Features list tells the node which requests this host answers; GameVersion is
            // whatever the host knows at connect time, which is why Reannounce exists.
            Send("hello", new BridgeHello
            {
                BridgeVersion = typeof(NodeLink).Assembly.GetName().Version.ToString(),
                GameVersion = _host.GameVersion,
                ProcessId = Process.GetCurrentProcess().Id,
                Features = new List<string>
                {
                    "playerList", "chat", "chatWrite", "kick", "consoleCommands", "save",
                    "privileges", "entities", "factions", "playerDirectory", "chatChannels"
                }
            });

            // A node that connects after players are on missed their arrivals.
            foreach (var player in _host.Players) PlayerJoined(player);
            // The status goes after the player replay, so the node's player list and count arrive
            // together.
            SendStatus();
        }

        private BridgeStatus Status()
        {
            // Speed and tick time are sent only while running and are null in every other state.
            // For example, a ratio of 0.9876 becomes 98.8.
            var running = _host.State == ServerState.Running;
            return new BridgeStatus
            {
                State = StateWord(_host.State),
                // The node shows a percentage; the host measures a ratio.
                SimulationSpeed = running ? Math.Round(_host.SimulationSpeed * 100.0, 1) : (double?)null,
                TickTimeMs = running ? Math.Round(_host.LastTickMs, 2) : (double?)null,
                PlayerCount = _host.Players.Count,
                MaxPlayers = _host.MaxPlayers,
                WorldName = _host.WorldName,
                UptimeSeconds = (long)_host.Uptime.TotalSeconds
            };
        }

        /// <summary>
        /// Maps the host state to the node's words; any state not listed is reported as "loading".
        /// </summary>
        private static string StateWord(ServerState state)
        {
            switch (state)
            {
                case ServerState.Running: return "running";
                case ServerState.Stopping: return "stopping";
                // The node calls a stopped server "idle".
                case ServerState.Stopped: return "idle";
                default: return "loading";
            }
        }

        /// <summary>
        /// Both players joining and players leaving are described this way, with the Steam id sent
        /// as decimal text.
        /// </summary>
        private static BridgePlayer Describe(Player player) => new BridgePlayer
        {
            PlatformId = player.SteamId.ToString(),
            Name = player.Name ?? "",
            Privilege = PrivilegeWord(player.Privilege)
        };

        /// <summary>
        /// Host becomes "owner"; any privilege not listed is reported as "none".
        /// </summary>
        private static string PrivilegeWord(Privilege privilege)
        {
            switch (privilege)
            {
                case Privilege.Host: return "owner";
                case Privilege.Administrator: return "admin";
                case Privilege.Moderator: return "moderator";
                default: return "none";
            }
        }

        // --- What the node asks ---

        private void OnMessage(BridgeEnvelope envelope)
        {
            // A type that is not listed falls through the switch and gets no reply at all.
            switch (envelope.Type)
            {
                case "command":
                {
                    // A missing payload or a missing command yields null, which the blank check
                    // below catches.
                    var line = envelope.PayloadAs<BridgeCommand>()?.Command;
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        Reply(envelope.CorrelationId, false, "Empty command.");
                        break;
                    }
                    _log.Info($"Ignite node: {line}");
                    // Node commands run under the name "Ignite" with id 0 and Host privilege, and
                    // the registry's success flag and output are sent back unchanged.
                    var result = _host.CommandRegistry.Execute(line, 0, "Ignite", Privilege.Host);
                    Reply(envelope.CorrelationId, result.Success, result.Output);
                    break;
                }

                case "sendChat":
                {
                    var chat = envelope.PayloadAs<BridgeChat>();
                    if (chat == null) break;
                    // A blank author is shown as "Server". No commandResult is sent for sendChat.
                    _host.SendChat(string.IsNullOrEmpty(chat.AuthorName) ? "Server" : chat.AuthorName, chat.Message);
                    break;
                }

                case "kick":
                {
                    var kick = envelope.PayloadAs<BridgeKick>();
                    // A missing payload or an id that is not a valid ulong is dropped without a
                    // reply.
                    if (kick == null || !ulong.TryParse(kick.PlatformId, out var steamId)) break;
                    // The game tells a kicked player nothing, so the reason is only logged.
                    _log.Info($"Ignite node kicks {steamId}" + (string.IsNullOrEmpty(kick.Reason) ? "." : $": {kick.Reason}"));
                    _host.Kick(steamId);
                    break;
                }

                case "save":
                {
                    // The correlation id is copied before the save starts, so the continuation can
                    // answer the right request.
                    var correlationId = envelope.CorrelationId;
                    _host.SaveAsync().ContinueWith(task =>
                    {
                        // A faulted or cancelled save counts as failed, as does a completed one
                        // that returns false. Result is read only after RanToCompletion, so it
                        // cannot rethrow.
                        var saved = task.Status == System.Threading.Tasks.TaskStatus.RanToCompletion && task.Result;
                        Reply(correlationId, saved, saved ? "Saved." : "The save failed; see the server log.");
                    });
                    break;
                }

                case "shutdown":
                    // Sends no reply; the stop is asked to save first.
                    _host.RequestStop(save: true, why: "asked by the Ignite node");
                    break;

                case "listEntities":
                    // The snapshot method runs on the game thread, and its result is sent back as
                    // Data.
                    OnGameThread(envelope.CorrelationId, GridEntities.Snapshot);
                    break;

                case "entityAction":
                {
                    var action = envelope.PayloadAs<BridgeEntityAction>();
                    if (action == null)
                    {
                        Reply(envelope.CorrelationId, false, "No action was sent.");
                        break;
                    }
                    ApplyToEntities(envelope.CorrelationId, action);
                    break;
                }

                case "listFactions":
                    OnGameThread(envelope.CorrelationId, SeFactions.Snapshot);
                    break;

                case "factionAction":
                {
                    var change = envelope.PayloadAs<BridgeFactionChange>();
                    // A missing payload passes null, which Change answers with its own message.
                    Change(envelope.CorrelationId, change == null ? null : (Func<string>)(() => SeFactions.Apply(change)));
                    break;
                }

                case "listKnownPlayers":
                    OnGameThread(envelope.CorrelationId, SePlayers.Snapshot);
                    break;

                case "playerAction":
                {
                    var change = envelope.PayloadAs<BridgePlayerChange>();
                    Change(envelope.CorrelationId, change == null ? null : (Func<string>)(() => SePlayers.Apply(change)));
                    break;
                }
            }
        }

        /// <summary>Whether a world is loaded, which every read and change of it needs.</summary>
        private bool WorldLoaded => _host.State == ServerState.Running && Sandbox.Game.World.MySession.Static != null;

        /// <summary>Reads the game on its thread and answers with what was read.</summary>
        private void OnGameThread<T>(string correlationId, Func<T> read)
        {
            // This check runs on the thread that delivered the message, before anything is queued.
            if (!WorldLoaded)
            {
                Reply(correlationId, false, "The world is not loaded.");
                return;
            }
            // A faulted read is answered with the innermost exception's message; a successful one
            // has no output and sends the snapshot as Data.
            _host.InvokeAsync(read).ContinueWith(task =>
            {
                if (task.IsFaulted)
                {
                    Reply(correlationId, false, task.Exception.GetBaseException().Message);
                    return;
                }
                // Answer serializes the snapshot into the Data of the result.
                Answer(correlationId, true, null, task.Result);
            });
        }

        /// <summary>Runs a change on the game thread and says how it went.</summary>
        private void Change(string correlationId, Func<string> change)
        {
            if (change == null)
            {
                Reply(correlationId, false, "No change was sent.");
                return;
            }
            if (!WorldLoaded)
            {
                Reply(correlationId, false, "The world is not loaded.");
                return;
            }
            // The string the change returns becomes both the log line and the reply's output.
            _host.InvokeAsync(change).ContinueWith(task =>
            {
                if (task.IsFaulted)
                {
                    Reply(correlationId, false, task.Exception.GetBaseException().Message);
                    return;
                }
                _log.Info($"Ignite node: {task.Result}");
                Reply(correlationId, true, task.Result);
            });
        }

        /// <summary>Deletes or stops grids on the game thread; the answer says how many were affected.</summary>
        private void ApplyToEntities(string correlationId, BridgeEntityAction action)
        {
            if (!WorldLoaded)
            {
                Reply(correlationId, false, "The world is not loaded.");
                return;
            }
            // Apply returns a (message, count) pair, read below through task.Result.
            _host.InvokeAsync(() => GridEntities.Apply(action.Action, action.Ids)).ContinueWith(task =>
            {
                if (task.IsFaulted)
                {
                    Reply(correlationId, false, task.Exception.GetBaseException().Message);
                    return;
                }
                _log.Info($"Ignite node: {task.Result.message}");
                // The count goes out as a one-entry dictionary under the key "affected", so
                // deleting three grids sends 3 there.
                Answer(correlationId, true, task.Result.message, new Dictionary<string, int> { ["affected"] = task.Result.count });
            });
        }

        private void Answer(string correlationId, bool success, string output, object data)
        {
            // Serializing the data can throw; in that case the node still gets a failure reply
            // with the same correlation id.
            try
            {
                Send("commandResult", new BridgeCommandResult
                {
                    Success = success,
                    Output = output,
                    Data = JsonSerializer.SerializeToElement(data, BridgeProtocol.Json)
                }, correlationId);
            }
            catch (Exception e)
            {
                _log.Warn($"Could not answer the Ignite node: {e.Message}");
                Reply(correlationId, false, e.Message);
            }
        }

        private void Reply(string correlationId, bool success, string output) =>
            Send("commandResult", new BridgeCommandResult { Success = success, Output = output }, correlationId);

        private void Send(string type, object payload, string correlationId = null)
        {
            // The field is read once, so a Dispose that clears it between the check and the call
            // cannot cause a null dereference.
            var pipe = _pipe;
            if (pipe != null) pipe.Send(type, payload, correlationId);
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // The field is cleared before the pipe is disposed, so sends made after this point are
            // dropped.
            var pipe = _pipe;
            _pipe = null;
            pipe?.Dispose();
        }
    }
}
