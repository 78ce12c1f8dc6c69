/*
 * Connects a Torch server to an Ignite node over a named pipe whose name comes from the
 * IGNITE_INSTANCE_ID environment variable, and stays idle when that variable is absent. Torch
 * session events attach and detach the player and chat handlers, and their events are forwarded up
 * the pipe. Envelopes coming down are dispatched by type in OnMessage. World reads and changes are
 * queued onto the game thread with Torch.InvokeAsync and answered with a commandResult carrying
 * the request's correlation id. Status snapshots go out on session changes, on ping, on connect
 * and periodically from Update.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using NLog;
using Torch;
using Torch.API;
using Torch.API.Managers;
using Torch.API.Plugins;
using Torch.API.Session;
using Ignite.Bridge;
using Ignite.SpaceEngineers.Shared;

namespace Ignite.TorchBridge
{
    /// <summary>
    /// Torch plugin whose working life runs from a successful Init to Dispose. All outgoing traffic
    /// passes through Send, so every message is silently dropped whenever _pipe is null.
    /// </summary>
    public sealed class IgniteBridgePlugin : TorchPluginBase
    {
        /// <summary>
        /// The value picks the pipe name through BridgeProtocol.PipeNameFor. When it is missing,
        /// Init returns before anything else is set up.
        /// </summary>
        public const string InstanceVariable = "IGNITE_INSTANCE_ID";

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Null until Init finds an instance id, and null again after Dispose. Send and
        /// RequestRestart copy it to a local, so the null check and the call use the same reference
        /// even if Dispose clears the field in between.
        /// </summary>
        private BridgePipeServer _pipe;
        private ITorchServer _server;
        /// <summary>
        /// _multiplayer and _chat are set by Hook when a session loads and cleared by Unhook.
        /// Handlers and commands test them for null because they are absent between sessions.
        /// </summary>
        private IMultiplayerManagerServer _multiplayer;
        private IChatManagerServer _chat;
        /// <summary>
        /// Uptime in Status is measured from this value, and Init resets it when the bridge
        /// actually starts.
        /// </summary>
        private DateTime _startedUtc = DateTime.UtcNow;
        /// <summary>
        /// Counts Update calls while a node is connected, and is reset after each periodic status.
        /// </summary>
        private int _statusTicks;

        /// <summary>
        /// Set only when Init starts the pipe. Dispose clears it only while it still points at this
        /// instance.
        /// </summary>
        internal static IgniteBridgePlugin Current { get; private set; }

        public override void Init(ITorchBase torch)
        {
            base.Init(torch);

            // The idle path returns before _server, Current and the pipe are set, so every later
            // member sees a null _pipe and does nothing.
            var instance = Environment.GetEnvironmentVariable(InstanceVariable);
            if (string.IsNullOrWhiteSpace(instance))
            {
                // A Torch server restarted outside Ignite has no Ignite node
                // to talk to. Say so once and stay out of its way.
                Log.Info("Ignite bridge idle: no IGNITE_INSTANCE_ID in the environment, " +
                         "so this server was not started by a node.");
                return;
            }

            // Null if the host is not an ITorchServer. In that case StateName reports running and
            // WorldLoaded stays false.
            _server = torch as ITorchServer;
            _startedUtc = DateTime.UtcNow;
            Current = this;

            var pipeName = BridgeProtocol.PipeNameFor(instance);
            _pipe = new BridgePipeServer(
                pipeName,
                OnMessage,
                (message, ex) => Log.Warn(ex, message));
            // Every client connection triggers SendHello, which announces the feature list and
            // re-sends the players already online.
            _pipe.ClientConnected += SendHello;
            _pipe.Start();

            // Nothing is subscribed to player or chat events until a session reaches Loaded and
            // Hook runs.
            torch.Managers.GetManager<ITorchSessionManager>().SessionStateChanged += OnSessionStateChanged;

            Log.Info($"Ignite bridge listening on pipe '{pipeName}'.");
        }

        // --- Session state ---

        private void OnSessionStateChanged(ITorchSession session, TorchSessionState state)
        {
            // Any state not listed here sends nothing.
            switch (state)
            {
                case TorchSessionState.Loaded:
                    // Hook runs before the status, so the privileges in that status can use the
                    // new session's multiplayer manager.
                    Hook(session);
                    SendStatus("running");
                    break;
                case TorchSessionState.Unloading:
                    // Unhook runs first, so no player or chat event is forwarded from a world that
                    // is being torn down.
                    Unhook();
                    SendStatus("stopping");
                    break;
                case TorchSessionState.Unloaded:
                    SendStatus("idle");
                    break;
            }
        }

        private void Hook(ITorchSession session)
        {
            // Either manager may be missing, and each one is hooked only if it is found.
            _multiplayer = session.Managers.GetManager<IMultiplayerManagerServer>();
            _chat = session.Managers.GetManager<IChatManagerServer>();

            if (_multiplayer != null)
            {
                _multiplayer.PlayerJoined += OnPlayerJoined;
                _multiplayer.PlayerLeft += OnPlayerLeft;
                _multiplayer.PlayerPromoted += OnPlayerPromoted;
            }
            if (_chat != null)
            {
                // Chat is only observed here: OnChat never sets consumed, so messages still reach
                // the game.
                _chat.MessageProcessing += OnChat;
            }
        }

        private void Unhook()
        {
            if (_multiplayer != null)
            {
                _multiplayer.PlayerJoined -= OnPlayerJoined;
                _multiplayer.PlayerLeft -= OnPlayerLeft;
                _multiplayer.PlayerPromoted -= OnPlayerPromoted;
                // Cleared so that commands arriving between sessions find no manager and are
                // ignored.
                _multiplayer = null;
            }
            if (_chat != null)
            {
                _chat.MessageProcessing -= OnChat;
                _chat = null;
            }
        }

        // --- Forwarding game events up to the Ignite node ---

        private void OnPlayerJoined(IPlayer player) => Send("playerJoined", Describe(player));

        private void OnPlayerLeft(IPlayer player) => Send("playerLeft", Describe(player));

        /// <summary>
        /// Promotions carry only a Steam id, so the name comes from NameOf rather than from an
        /// IPlayer.
        /// </summary>
        private void OnPlayerPromoted(ulong steamId, VRage.Game.ModAPI.MyPromoteLevel level) =>
            Send("playerPromoted", new BridgePlayer
            {
                PlatformId = steamId.ToString(),
                Name = NameOf(steamId),
                Privilege = PrivilegeOf(level)
            });

        private void OnChat(TorchChatMessage message, ref bool consumed)
        {
            // Null fields become empty strings, so these three are never null in the payload.
            var chat = new BridgeChat
            {
                AuthorPlatformId = message.AuthorSteamId.HasValue ? message.AuthorSteamId.Value.ToString() : "",
                AuthorName = message.Author ?? "",
                Message = message.Message ?? ""
            };
            // SeChat.Describe receives the same object that is sent next, together with the
            // message's channel and target.
            SeChat.Describe(chat, message.Channel, message.Target);
            Send("chat", chat);
        }

        // --- Commands coming the other way ---

        private void OnMessage(BridgeEnvelope envelope)
        {
            // A type not listed here falls through the switch and gets no reply at all.
            switch (envelope.Type)
            {
                case "ping":
                    // Ping is answered with a status message rather than a commandResult, so no
                    // correlation id is echoed.
                    OnGameThreadIfLoaded(() => SendStatus(StateName()));
                    break;

                case "sendChat":
                {
                    var chat = envelope.PayloadAs<BridgeChat>();
                    // sendChat never replies, so a missing payload or a missing chat manager is
                    // not reported back.
                    if (chat == null || _chat == null) break;
                    // An empty or null author name falls back to Server.
                    _chat.SendMessageAsOther(string.IsNullOrEmpty(chat.AuthorName) ? "Server" : chat.AuthorName,
                        chat.Message);
                    break;
                }

                case "kick":
                {
                    var kick = envelope.PayloadAs<BridgeKick>();
                    // Platform ids travel as strings. Anything that does not parse as a ulong is
                    // ignored without a reply.
                    if (kick == null || _multiplayer == null || !ulong.TryParse(kick.PlatformId, out var steamId)) break;
                    _multiplayer.KickPlayer(steamId);
                    break;
                }

                case "save":
                    Save(envelope.CorrelationId);
                    break;

                case "unload":
                    Unload(envelope.CorrelationId);
                    break;

                case "shutdown":
                    // No correlation id is used, because ShutDown ends the process.
                    ShutDown();
                    break;

                case "command":
                {
                    var command = envelope.PayloadAs<BridgeCommand>();
                    // A missing payload passes a null command, which RunCommand answers as an
                    // empty command.
                    RunCommand(command?.Command, envelope.CorrelationId);
                    break;
                }

                case "listPlugins":
                    // Plugin listings and config reads go straight through Answer, without a world
                    // check or the game thread.
                    Answer(envelope.CorrelationId, () => PluginSettings.List(Torch));
                    break;

                case "getPluginConfig":
                {
                    var request = envelope.PayloadAs<BridgePluginRequest>();
                    // A missing payload looks up the empty id rather than throwing here.
                    Answer(envelope.CorrelationId, () => PluginSettings.Describe(Torch, request == null ? "" : request.Id));
                    break;
                }

                case "setPluginConfig":
                    // A null payload is passed along, and SetPluginConfig refuses it.
                    SetPluginConfig(envelope.PayloadAs<BridgePluginRequest>(), envelope.CorrelationId);
                    break;

                case "getPluginUi":
                {
                    var request = envelope.PayloadAs<BridgePluginRequest>();
                    OnGameThread(envelope.CorrelationId, () => PluginPages.Describe(Torch, request == null ? "" : request.Id));
                    break;
                }

                case "pluginUiAction":
                {
                    // A missing payload becomes an empty request, so the log line and Act still
                    // get an object. Act's lookup then fails on the null id, and that error comes
                    // back as a failed reply.
                    var action = envelope.PayloadAs<BridgePluginUiRequest>() ?? new BridgePluginUiRequest();
                    Log.Info($"Ignite node: {action.Invoker ?? "someone"} ran '{action.Action}' on plugin " +
                             $"{action.Id}'s page.");
                    OnGameThread(envelope.CorrelationId, () => PluginPages.Act(Torch, action));
                    break;
                }

                case "listFactions":
                    // The method group fits Func<T>, so whatever the snapshot returns becomes the
                    // JSON Data of the reply.
                    OnGameThread(envelope.CorrelationId, SeFactions.Snapshot);
                    break;

                case "factionAction":
                {
                    var change = envelope.PayloadAs<BridgeFactionChange>();
                    // A null Func makes Change reply that no change was sent.
                    Change(envelope.CorrelationId, change == null ? null : () => SeFactions.Apply(change));
                    break;
                }

                case "listKnownPlayers":
                    OnGameThread(envelope.CorrelationId, SePlayers.Snapshot);
                    break;

                case "playerAction":
                {
                    var change = envelope.PayloadAs<BridgePlayerChange>();
                    Change(envelope.CorrelationId, change == null ? null : () => SePlayers.Apply(change));
                    break;
                }
            }
        }

        // --- World reads and changes ---

        /// <summary>
        /// Whether Space Engineers itself is loaded and simulating. After the
        /// game ends Torch stays up, so a reference often outlives the world
        /// it describes; reading past that runs game code against state the
        /// world owned.
        /// </summary>
        private bool WorldLoaded => _server != null && _server.State == ServerState.Running
                                    && Sandbox.Game.World.MySession.Static != null;

        /// <summary>Read the game on its thread and hand the result back.</summary>
        private void OnGameThread<T>(string correlationId, Func<T> read)
        {
            // The check happens before queuing, so no read is scheduled once the world is gone.
            if (!WorldLoaded)
            {
                Reply(correlationId, false, "The world is not loaded.");
                return;
            }
            // The continuation replies with the innermost exception's message on a fault.
            // Otherwise the result goes to Answer.
            Torch.InvokeAsync(read, "OnGameThread").ContinueWith(task =>
            {
                if (task.IsFaulted)
                {
                    Reply(correlationId, false, task.Exception.GetBaseException().Message);
                    return;
                }
                // The result is wrapped in a lambda so that Answer's try block also catches
                // serialization errors.
                Answer(correlationId, () => task.Result);
            });
        }

        /// <summary>Run a state change on the game's thread and say how it went.</summary>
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
            Torch.InvokeAsync(change, "Change").ContinueWith(task =>
            {
                if (task.IsFaulted)
                {
                    Reply(correlationId, false, task.Exception.GetBaseException().Message);
                    return;
                }
                // The string returned by the apply call is both logged and sent as the output.
                // This leaves a server-log line for each node-driven change.
                Log.Info($"Ignite node: {task.Result}");
                Reply(correlationId, true, task.Result);
            });
        }

        /// <summary>Answer a read command with any JSON-serializable value.</summary>
        private void Answer(string correlationId, Func<object> produce)
        {
            try
            {
                // produce() runs inside the try, so its exceptions are reported as failures too.
                // Serializing to a JsonElement lets any value sit in Data.
                var payload = JsonSerializer.SerializeToElement(produce(), BridgeProtocol.Json);
                Send("commandResult", new BridgeCommandResult { Success = true, Data = payload }, correlationId);
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Ignite bridge could not answer a request.");
                Reply(correlationId, false, ex.Message);
            }
        }

        /// <summary>
        /// Apply settings a plugin owns, on the game's thread.
        /// </summary>
        private void SetPluginConfig(BridgePluginRequest request, string correlationId)
        {
            // A request with an id but no values is refused before anything is queued.
            if (request == null || request.Values == null)
            {
                Reply(correlationId, false, "No settings were sent.");
                return;
            }

            // Unlike OnGameThread and Change, this queues the apply without checking WorldLoaded.
            Torch.InvokeAsync(() => PluginSettings.Apply(Torch, request.Id, request.Values),
                              "SetPluginConfig")
                 .ContinueWith(task =>
                 {
                     if (task.IsFaulted)
                     {
                         var ex = task.Exception.GetBaseException();
                         Log.Warn(ex, "Ignite bridge could not apply plugin settings.");
                         Reply(correlationId, false, ex.Message);
                         return;
                     }
                     // A null result from Apply counts as success with the output Saved. Any
                     // string counts as a failure and becomes the output.
                     Reply(correlationId, task.Result == null, task.Result ?? "Saved.");
                 });
        }

        // --- Server control ---

        private void Save(string correlationId)
        {
            // The continuation reports the outcome on whatever thread the save task completes on.
            Torch.Save().ContinueWith(task =>
            {
                // Success needs both a completed task and GameSaveResult.Success. For example, a
                // save that completes with any other GameSaveResult reports Save failed: followed
                // by that value's name.
                var successful = task.Status == TaskStatus.RanToCompletion
                                 && task.Result == GameSaveResult.Success;
                // A faulted or cancelled save has no result to name, and reading it would throw here,
                // leaving the node waiting out its timeout.
                var failure = task.IsFaulted ? task.Exception.GetBaseException().Message
                    : task.IsCanceled ? "cancelled" : task.Result.ToString();
                Send("commandResult", new BridgeCommandResult
                {
                    Success = successful,
                    Output = successful ? "Saved." : $"Save failed: {failure}"
                }, correlationId);
            });
        }

        private void Unload(string correlationId)
        {
            // StopGame blocks on the save's Result, so it runs on a pool thread instead of the
            // caller's.
            Task.Run(() =>
            {
                try
                {
                    StopGame();
                    Reply(correlationId, true, "Unloaded.");
                }
                catch (Exception ex)
                {
                    Log.Warn(ex, "Ignite bridge could not unload the world.");
                    Reply(correlationId, false, ex.Message);
                }
            });
        }

        private void ShutDown()
        {
            Task.Run(() =>
            {
                try
                {
                    StopGame();
                    // Destroy runs only if StopGame did not throw. Either way, the log is flushed
                    // and the process exits.
                    Torch.Destroy();
                }
                catch (Exception ex)
                {
                    Log.Warn(ex, "Ignite bridge could not shut Torch down cleanly.");
                }
                // Flush the log before the process goes
                NLog.LogManager.Flush();
                // The exit code is 0 even when stopping threw.
                Environment.Exit(0);
            });
        }

        /// <summary>Save and unload the world, so the process can stop without losing it.</summary>
        private void StopGame()
        {
            // With no running world there is nothing to save, and Unload still replies Unloaded.
            if (_server == null || _server.State != ServerState.Running) return;
            // Blocks until the save finishes. A result other than Success is only logged, and Stop
            // still runs.
            var save = Torch.Save().Result;
            if (save != GameSaveResult.Success)
            {
                Log.Warn($"Ignite bridge: save before stopping returned {save}.");
            }
            Torch.Stop();
        }

        /// <summary>
        /// Ask the node to restart the game rather than ending the process.
        /// Returns false when no node is connected.
        /// </summary>
        internal bool RequestRestart()
        {
            // Copied once, so the Connected check and the send use the same pipe.
            var pipe = _pipe;
            if (pipe == null || !pipe.Connected) return false;
            Log.Info("Ignite bridge: handing this restart to the Ignite node.");
            // The payload is an empty object; the message type alone carries the request.
            Send("restartRequested", new { });
            return true;
        }

        private void RunCommand(string command, string correlationId)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                Reply(correlationId, false, "Empty command.");
                return;
            }

            // A session is required because the command manager is looked up among its managers.
            var session = Torch.CurrentSession;
            if (session == null)
            {
                Reply(correlationId, false, "No session is loaded.");
                return;
            }

            // CommandManager lives in Torch.Commands and is not part of
            // Torch.API, so it is reached by name.
            object manager;
            MethodInfo execute;
            string line;
            try
            {
                // If the assembly-qualified lookup finds no type, that is reported the same way as
                // a missing manager.
                var managerType = Type.GetType("Torch.Commands.CommandManager, Torch");
                manager = managerType == null ? null : session.Managers.GetManager(managerType);
                if (manager == null)
                {
                    Reply(correlationId, false, "Torch's command manager is unavailable.");
                    return;
                }

                // Matches only a public instance overload that takes exactly one string.
                execute = manager.GetType().GetMethod("HandleCommandFromServer",
                    BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(string) }, null);
                if (execute == null)
                {
                    Reply(correlationId, false, "This Torch build does not accept server commands.");
                    return;
                }

                // The prefix is Torch's own ('!' by default); match whatever is
                // configured.
                var prefix = (manager.GetType().GetProperty("Prefix")?.GetValue(manager) as char?) ?? '!';
                // Trimming happens after the whitespace check, so line[0] always exists. For
                // example, with prefix '!', the input save becomes !save, and an input of " !save
                // " trims to !save and is left unchanged.
                line = command.Trim();
                if (line[0] != prefix) line = prefix + line;
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Ignite bridge could not find Torch's command manager.");
                Reply(correlationId, false, ex.Message);
                return;
            }

            // The manager and method found above are captured, so only the call itself runs on the
            // game thread.
            Torch.InvokeAsync(() => execute.Invoke(manager, new object[] { line }), "RunCommand")
                 .ContinueWith(task =>
                 {
                     if (task.IsFaulted)
                     {
                         var ex = task.Exception.GetBaseException();
                         // Reflection wraps the command's own exception; unwrapping it reports the
                         // command's message instead.
                         if (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
                         Log.Warn(ex, $"Ignite bridge could not run '{line}'.");
                         Reply(correlationId, false, ex.Message);
                         return;
                     }
                     if (task.IsCanceled)
                     {
                         Reply(correlationId, false, "The command was cancelled.");
                         return;
                     }
                     // The return is IEnumerable<TorchChatMessage>, or null when
                     // Torch does not know the command.
                     if (!(task.Result is IEnumerable<TorchChatMessage> response))
                     {
                         Reply(correlationId, false, $"Torch has no command '{line}'.");
                         return;
                     }
                     // Each response message becomes one line of output. An empty sequence gives
                     // empty output that still counts as success.
                     var output = string.Join(Environment.NewLine, System.Linq.Enumerable.Select(response, r => r.Message));
                     Reply(correlationId, true, output);
                 });
        }

        /// <summary>
        /// Command replies put their text in Output, while Answer puts its value in Data.
        /// </summary>
        private void Reply(string correlationId, bool success, string output) =>
            Send("commandResult", new BridgeCommandResult { Success = success, Output = output }, correlationId);

        // --- Snapshots ---

        public override void Update()
        {
            // Ticks are not counted while no node is connected. The first periodic status after a
            // connection comes only after 60 counted updates, so SendHello sends its own status.
            if (_pipe == null || !_pipe.Connected) return;
            // Status goes out once every 60 updates.
            if (++_statusTicks < 60) return;
            _statusTicks = 0;
            SendStatus(StateName());
        }

        private string StateName()
        {
            // Without an ITorchServer there is no state to read, so running is assumed.
            if (_server == null) return "running";
            switch (_server.State)
            {
                case ServerState.Starting: return "loading";
                case ServerState.Running: return "running";
                case ServerState.Stopped: return "idle";
                // The world failed and Torch stays up without one, as after an unload.
                case ServerState.Error: return "idle";
                // Any state not listed above is reported as stopping.
                default: return "stopping";
            }
        }

        private BridgeStatus Status(string state)
        {
            // PlayerCount is the number of players Online managed to read, so it drops if that
            // read fails partway.
            var online = Online();

            return new BridgeStatus
            {
                State = state,
                PlayerCount = online.Count,
                MaxPlayers = MaxPlayers(),
                WorldName = WorldName(),
                UptimeSeconds = (long)(DateTime.UtcNow - _startedUtc).TotalSeconds,
                SimulationSpeed = SimulationSpeed()
            };
        }

        private void SendStatus(string state) => Send("status", Status(state));

        private void SendHello()
        {
            // Hello carries the plugin assembly's version, Torch's version, this process id and
            // the feature names the node may rely on.
            Send("hello", new BridgeHello
            {
                BridgeVersion = typeof(IgniteBridgePlugin).Assembly.GetName().Version.ToString(),
                GameVersion = Torch.TorchVersion?.ToString(),
                ProcessId = Process.GetCurrentProcess().Id,
                Features = new List<string>
                {
                    "playerList", "chat", "chatWrite", "kick", "consoleCommands",
                    "save", "privileges", "serverLifecycle", "pluginConfig",
                    "pluginUi", "factions", "playerDirectory", "chatChannels"
                }
            });

            // A node connecting after players are already on lost the arrival
            // events; re-announce them.
            OnGameThreadIfLoaded(() =>
            {
                // Each online player is re-sent as playerJoined, followed by a fresh status, all
                // inside one read.
                foreach (var player in Online()) Send("playerJoined", player);
                SendStatus(StateName());
            });
        }

        /// <summary>
        /// Runs a read of the world on the game thread while one is loaded; with none loaded there is
        /// nothing to race with, so it runs here.
        /// </summary>
        private void OnGameThreadIfLoaded(Action read)
        {
            // With no world loaded, the read runs synchronously on the caller's thread.
            if (!WorldLoaded)
            {
                read();
                return;
            }
            // The action is wrapped to return a value so it fits InvokeAsync's Func. Only faults
            // are logged, at debug level, so a failed read sends nothing.
            Torch.InvokeAsync(() => { read(); return true; }, "OnGameThreadIfLoaded").ContinueWith(task =>
                Log.Debug(task.Exception, "Ignite bridge could not read the world."), TaskContinuationOptions.OnlyOnFaulted);
        }

        private List<BridgePlayer> Online()
        {
            var result = new List<BridgePlayer>();
            // With no session the list is empty. If reading the game throws partway, the players
            // collected so far are still returned.
            if (Torch.CurrentSession == null) return result;

            try
            {
                var online = Sandbox.Game.World.MySession.Static?.Players?.GetOnlinePlayers();
                if (online == null) return result;

                foreach (var player in online)
                {
                    var steamId = player.Id.SteamId;
                    result.Add(new BridgePlayer
                    {
                        PlatformId = steamId.ToString(),
                        Name = player.DisplayName ?? "",
                        Privilege = _multiplayer == null ? null : PrivilegeOf(_multiplayer.GetUserPromoteLevel(steamId))
                    });
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Ignite bridge could not read the player list.");
            }
            return result;
        }

        /// <summary>
        /// Privilege is null when no multiplayer manager is hooked, which differs from none for a
        /// player without a promotion.
        /// </summary>
        private BridgePlayer Describe(IPlayer player) => new BridgePlayer
        {
            PlatformId = player.SteamId.ToString(),
            Name = player.Name ?? "",
            Privilege = _multiplayer == null ? null : PrivilegeOf(_multiplayer.GetUserPromoteLevel(player.SteamId))
        };

        private string NameOf(ulong steamId)
        {
            // Without a manager, the id itself stands in as the name. A player not found falls
            // back to the Steam username, or to an empty string.
            if (_multiplayer == null) return steamId.ToString();
            var player = _multiplayer.GetPlayerBySteamId(steamId);
            return player != null ? player.DisplayName : (_multiplayer.GetSteamUsername(steamId) ?? "");
        }

        /// <summary>
        /// SpaceMaster and Moderator both map to moderator, and any other level maps to none.
        /// </summary>
        private static string PrivilegeOf(VRage.Game.ModAPI.MyPromoteLevel level)
        {
            switch (level)
            {
                case VRage.Game.ModAPI.MyPromoteLevel.Owner: return "owner";
                case VRage.Game.ModAPI.MyPromoteLevel.Admin: return "admin";
                case VRage.Game.ModAPI.MyPromoteLevel.SpaceMaster:
                case VRage.Game.ModAPI.MyPromoteLevel.Moderator: return "moderator";
                default: return "none";
            }
        }

        private int MaxPlayers()
        {
            // Each of these game reads catches everything and falls back, so a status can still be
            // built while the world is unloading: 0 for max players, and null for the name or the
            // speed.
            try { return Sandbox.Game.World.MySession.Static?.MaxPlayers ?? 0; }
            catch { return 0; }
        }

        private string WorldName()
        {
            try { return Sandbox.Game.World.MySession.Static?.Name; }
            catch { return null; }
        }

        private double? SimulationSpeed()
        {
            // The ratio is scaled to a percentage; for example, 0.95 becomes 95.
            try { return Sandbox.Engine.Physics.MyPhysics.SimulationRatio * 100; }
            catch { return null; }
        }

        /// <summary>
        /// With no pipe, every outgoing message is dropped.
        /// </summary>
        private void Send(string type, object payload, string correlationId = null)
        {
            var pipe = _pipe;
            if (pipe != null) pipe.Send(type, payload, correlationId);
        }

        public override void Dispose()
        {
            // The guard keeps the disposal of an older instance from clearing a newer Current.
            if (ReferenceEquals(Current, this)) Current = null;
            // Unhook tolerates null managers, so Dispose also works after an idle Init.
            Unhook();
            if (_pipe != null)
            {
                _pipe.Dispose();
                _pipe = null;
            }
            base.Dispose();
        }
    }
}
