using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace Ignite.Bridge
{
    /// Versioned JSON message envelopes over a named pipe.
    public static class BridgeProtocol
    {
        /// <summary>
        /// A const is compiled into whatever uses it, so both ends must be rebuilt for a change to
        /// reach them.
        /// </summary>
        public const int Version = 1;

        /// One pipe per server instance: several servers share a machine, and a shared
        /// name would let them talk to each other.
        public static string PipeNameFor(string instanceId)
        {
            // The id is used as given, e.g. "ignite-bridge-7" for instance "7".
            return "ignite-bridge-" + instanceId;
        }

        /// One options object for the whole bridge, so both ends agree about how a payload
        /// is spelled. null fields are absent, not "null".
        public static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip
        };

        /// A plugin's own page and its answers: spelled as Json, but enums travel as their
        /// names, because the node reads them by name and the plugin declares its own copies.
        public static readonly JsonSerializerOptions PluginUiJson = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
            Converters = { new JsonStringEnumConverter() }
        };
    }

    /// The single fixed frame. Every other message family rides in payload, so adding
    /// one never changes the wire shape.
    public sealed class BridgeEnvelope
    {
        /// <summary>
        /// A frame with no type reads as "", not null.
        /// </summary>
        public string Type { get; set; } = "";
        /// <summary>
        /// Null unless given; WhenWritingNull then leaves it off the wire.
        /// </summary>
        public string CorrelationId { get; set; }
        public JsonElement? Payload { get; set; }

        public static BridgeEnvelope Create<T>(string type, T payload, string correlationId = null)
        {
            // The payload is written with BridgeProtocol.Json, so its enums travel as numbers;
            // plugin UI payloads that must carry enum names need PluginUiJson instead.
            return new BridgeEnvelope
            {
                Type = type,
                CorrelationId = correlationId,
                Payload = JsonSerializer.SerializeToElement(payload, BridgeProtocol.Json)
            };
        }

        public T PayloadAs<T>()
        {
            // A missing payload gives default(T), null for classes and zero for values, not an
            // error.
            if (Payload == null) return default(T);
            // A payload of the wrong shape throws JsonException; inside a message handler
            // SafeDispatch catches and reports it.
            return JsonSerializer.Deserialize<T>(Payload.Value.GetRawText(), BridgeProtocol.Json);
        }
    }

    /// The game side's first word on every connection: who it is and which messages it
    /// understands, so the node can leave alone what an older bridge lacks.
    public sealed class BridgeHello
    {
        public string BridgeVersion { get; set; } = "";
        public string GameVersion { get; set; }
        public int ProcessId { get; set; }
        /// <summary>
        /// Left out of the JSON, it stays empty, so a bridge that sends no features is treated as
        /// having none.
        /// </summary>
        public List<string> Features { get; set; } = new List<string>();
    }

    /// The payload of a request that needs none.
    public sealed class BridgeEmpty
    {
    }

    public sealed class BridgeEntityList
    {
        public List<BridgeEntity> Entities { get; set; } = new List<BridgeEntity>();
        public string Error { get; set; }
    }

    /// One grid group. No position when the game could not say where it is.
    public sealed class BridgeEntity
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Kind { get; set; } = "";
        public string OwnerId { get; set; }
        public string OwnerName { get; set; }
        public double? X { get; set; }
        public double? Y { get; set; }
        public double? Z { get; set; }
        public Dictionary<string, double> Stats { get; set; } = new Dictionary<string, double>();
    }

    public sealed class BridgeEntityAction
    {
        public string Action { get; set; } = "";
        public List<string> Ids { get; set; } = new List<string>();
    }

    public sealed class BridgeFactionList
    {
        public List<BridgeFaction> Factions { get; set; } = new List<BridgeFaction>();
        public string Error { get; set; }
    }

    public sealed class BridgeFaction
    {
        public string Id { get; set; } = "";
        public string Tag { get; set; } = "";
        public string Name { get; set; } = "";
        public string Description { get; set; }
        public string PrivateInfo { get; set; }
        public bool IsNpc { get; set; }
        public List<BridgeFactionMember> Members { get; set; } = new List<BridgeFactionMember>();
    }

    public sealed class BridgeFactionMember
    {
        public string PlayerId { get; set; } = "";
        public string Name { get; set; } = "";
        public string SteamId { get; set; }
        /// "founder", "leader", "member" or "applicant".
        public string Rank { get; set; } = "";
    }

    /// One change to a faction. Fields left null are not changed.
    public sealed class BridgeFactionChange
    {
        public string Action { get; set; } = "";
        public string FactionId { get; set; } = "";
        public string PlayerId { get; set; }
        public string Tag { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string PrivateInfo { get; set; }
    }

    public sealed class BridgeKnownPlayerList
    {
        public List<BridgeKnownPlayer> Players { get; set; } = new List<BridgeKnownPlayer>();
        public List<string> Banned { get; set; } = new List<string>();
        public string Error { get; set; }
    }

    public sealed class BridgeKnownPlayer
    {
        public string IdentityId { get; set; } = "";
        public string Name { get; set; } = "";
        public string SteamId { get; set; }
        public bool Online { get; set; }
        public string Rank { get; set; }
        public string FactionId { get; set; }
        public string FactionTag { get; set; }
        public long? LastLoginUnixMs { get; set; }
        public long? LastLogoutUnixMs { get; set; }
    }

    public sealed class BridgePlayerChange
    {
        public string Action { get; set; } = "";
        public string SteamId { get; set; } = "";
        public string Rank { get; set; }
    }

    /// An online player. Privilege is "owner", "admin", "moderator" or "none".
    public sealed class BridgePlayer
    {
        public string PlatformId { get; set; } = "";
        public string Name { get; set; } = "";
        public string Privilege { get; set; }
        public int? PingMs { get; set; }
    }

    /// A chat line, either way. Channel is "global", "faction", "private" or the game's own
    /// name for it; ChannelId and ChannelName say which faction or player.
    public sealed class BridgeChat
    {
        public string AuthorPlatformId { get; set; } = "";
        public string AuthorName { get; set; } = "";
        public string Message { get; set; } = "";
        /// <summary>
        /// A line that names no channel is global.
        /// </summary>
        public string Channel { get; set; } = "global";
        public string ChannelId { get; set; }
        public string ChannelName { get; set; }
    }

    public sealed class BridgeStatus
    {
        /// <summary>
        /// "loading" until the game reports a state.
        /// </summary>
        public string State { get; set; } = "loading";
        public double? SimulationSpeed { get; set; }
        public double? TickTimeMs { get; set; }
        public int PlayerCount { get; set; }
        public int MaxPlayers { get; set; }
        public string WorldName { get; set; }
        public long? UptimeSeconds { get; set; }
    }

    public sealed class BridgeLog
    {
        /// <summary>
        /// A line without a level is info.
        /// </summary>
        public string Level { get; set; } = "info";
        public string Message { get; set; } = "";
    }

    public sealed class BridgeCommand
    {
        public string Command { get; set; } = "";
    }

    public sealed class BridgeCommandResult
    {
        public bool Success { get; set; }
        public string Output { get; set; }
        public JsonElement? Data { get; set; }

        public T DataAs<T>()
        {
            // As PayloadAs: no data gives default(T).
            if (Data == null) return default(T);
            return JsonSerializer.Deserialize<T>(Data.Value.GetRawText(), BridgeProtocol.Json);
        }
    }

    public sealed class BridgePluginList
    {
        public List<BridgePluginInfo> Plugins { get; set; } = new List<BridgePluginInfo>();
    }

    public sealed class BridgePluginInfo
    {
        public string Id { get; set; } = "";
    }

    public sealed class BridgePluginRequest
    {
        public string Id { get; set; } = "";
        public Dictionary<string, string> Values { get; set; }
    }

    /// An action on a plugin's own page. The plugin reads it as its own request type, so
    /// beside Id and Invoker it carries what that type holds: the action, and the row and
    /// form values it was taken on.
    public sealed class BridgePluginUiRequest
    {
        public string Id { get; set; } = "";
        public string Action { get; set; } = "";
        public string Row { get; set; }
        public Dictionary<string, string> Values { get; set; }
        /// Who asked, for the game's log. May be null.
        public string Invoker { get; set; }
    }

    public sealed class BridgePluginConfig
    {
        public List<BridgeSettingField> Fields { get; set; } = new List<BridgeSettingField>();
        public Dictionary<string, string> Values { get; set; } = new Dictionary<string, string>();
        public string Location { get; set; }
        public int Unsupported { get; set; }
        /// Set when the settings could not be read or written.
        public string Error { get; set; }
    }

    /// One field of a plugin's settings. Kind is "boolean", "integer", "number", "choice"
    /// or "text"; Choices lists the values of a "choice".
    public sealed class BridgeSettingField
    {
        public string Key { get; set; } = "";
        public string Label { get; set; } = "";
        /// <summary>
        /// A field with no kind is free text.
        /// </summary>
        public string Kind { get; set; } = "text";
        public string Description { get; set; }
        public string Group { get; set; }
        public List<string> Choices { get; set; } = new List<string>();
    }

    public sealed class BridgeWorldList
    {
        public List<BridgeWorld> Worlds { get; set; } = new List<BridgeWorld>();
        public string Error { get; set; }
    }

    public sealed class BridgeWorld
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public long? SavedAtUnixMs { get; set; }
        public long? SizeBytes { get; set; }
        public string Detail { get; set; }
    }

    public sealed class BridgeKick
    {
        /// The platform's own id of whoever is to go: the Steam id on Space Engineers.
        public string PlatformId { get; set; } = "";
        /// What they are told. May be null.
        public string Reason { get; set; }
    }

    /// Owns the pipe to one game process: accepts one connection, reads newline-delimited
    /// envelopes off it, and writes queued envelopes back. Blank lines are skipped and
    /// unparseable lines dropped: one bad message must not take the link down.
    internal sealed class BridgePipeServer : IDisposable
    {
        private readonly string _pipeName;
        private readonly Action<BridgeEnvelope> _onMessage;
        private readonly Action<string, Exception> _onError;

        /// A node that stops reading must not cost the host unbounded memory: the oldest
        /// queued status is replaced rather than piled up, and anything past the cap is
        /// dropped and counted.
        private const int MaxQueued = 1000;
        /// <summary>
        /// Only touched under _queueGate; reset when the writer reports it and whenever the queue
        /// is cleared.
        /// </summary>
        private long _dropped;

        private NamedPipeServerStream _pipe;
        /// <summary>
        /// Volatile because Send reads it without a lock from other threads.
        /// </summary>
        private volatile StreamWriter _writer;
        private Thread _thread;
        private Thread _writerThread;
        private readonly CancellationTokenSource _stopping = new CancellationTokenSource();

        private readonly object _queueGate = new object();
        /// <summary>
        /// A linked list so a queued status can be taken out of the middle.
        /// </summary>
        private readonly LinkedList<Pending> _queue = new LinkedList<Pending>();

        /// Held while a batch is written, so the reader does not dispose the writer under it.
        private readonly object _writeGate = new object();

        public BridgePipeServer(string pipeName, Action<BridgeEnvelope> onMessage, Action<string, Exception> onError)
        {
            _pipeName = pipeName;
            _onMessage = onMessage;
            _onError = onError;
        }

        public bool Connected { get; private set; }
        public event Action ClientConnected;

        public void Start()
        {
            // Background threads, so neither keeps the process alive at exit.
            _thread = new Thread(Loop) { IsBackground = true, Name = "ignite-bridge" };
            _thread.Start();
            _writerThread = new Thread(WriteLoop) { IsBackground = true, Name = "ignite-bridge-writer" };
            _writerThread.Start();
        }

        private void Loop()
        {
            // One connection at a time; when the node disconnects, wait for the next one.
            while (!_stopping.IsCancellationRequested)
            {
                try { Accept(); }
                catch (Exception e)
                {
                    // Dispose closing the pipe throws out of the wait; that is a stop, not a
                    // failure.
                    if (_stopping.IsCancellationRequested) break;
                    _onError("Bridge pipe failed; retrying.", e);
                    // With one pipe instance allowed, a second host on the same name fails here
                    // and retries every 5 seconds.
                    Thread.Sleep(5000);
                }
            }
        }

        private void Accept()
        {
            // One instance: only one node can be connected at a time.
            using (var pipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            {
                // Kept before the wait, so Dispose can close a pipe no node has connected to yet.
                _pipe = pipe;
                // Blocks until a node connects, or throws once Dispose closes the pipe.
                pipe.WaitForConnection();
                // Other exceptions reach Loop, which reports them and waits before accepting
                // again.
                try { Serve(pipe); }
                catch (IOException) { /* the node went away mid-conversation */ }
            }
        }

        private void Serve(NamedPipeServerStream pipe)
        {
            // UTF-8 without a byte-order mark. Reader and writer leave the pipe open, so
            // closing one does not close the pipe under the other.
            using (var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 8192, leaveOpen: true))
            using (var writer = new StreamWriter(pipe, new UTF8Encoding(false), 8192, leaveOpen: true) { AutoFlush = false })
            {
                // Cleared before the writer is published, so nothing queued for the last
                // connection reaches the new one; the handler's own sends go to the new one.
                ClearQueue();
                _writer = writer;
                Connected = true;
                // Copied first, so an unsubscribe between the check and the call cannot leave a
                // null.
                var handler = ClientConnected;
                if (handler != null) handler();

                try
                {
                    string line;
                    // ReadLine gives null at end of stream, when the node disconnects.
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        BridgeEnvelope envelope = null;
                        // A line reading just "null" gives a null envelope and is skipped too.
                        try { envelope = JsonSerializer.Deserialize<BridgeEnvelope>(line, BridgeProtocol.Json); }
                        catch (JsonException) { continue; }
                        if (envelope != null) SafeDispatch(envelope);
                    }
                }
                finally
                {
                    Connected = false;
                    // Under _writeGate, so a batch being written finishes before the using block
                    // disposes the writer.
                    lock (_writeGate) _writer = null;
                    _pipe = null;
                    // A Send racing this may still queue after the clear; the clear on the next
                    // connection removes it.
                    ClearQueue();
                }
            }
        }

        // A handler throwing must not take the bridge down with it.
        private void SafeDispatch(BridgeEnvelope envelope)
        {
            try { _onMessage(envelope); }
            catch (Exception e) { _onError("Bridge handler for '" + envelope.Type + "' threw.", e); }
        }

        /// <summary>
        /// Callable from any thread; it only queues and never waits on the pipe.
        /// </summary>
        public void Send(string type, object payload, string correlationId = null)
        {
            // With no node connected messages are lost, not held for later.
            if (_writer == null) return;
            // Keep only the freshest status: if the node is slow, old numbers are useless.
            var pending = new Pending { Type = type, CorrelationId = correlationId, Payload = payload };
            lock (_queueGate)
            {
                // The new status goes to the back of the queue, behind anything queued since the
                // old one.
                if (type == "status")
                {
                    for (var node = _queue.First; node != null; node = node.Next)
                    {
                        if (node.Value.Type != "status") continue;
                        _queue.Remove(node);
                        break;
                    }
                }
                // At the cap the oldest entry goes, whatever its type: a new message on a full
                // queue of 1000 drops the first.
                if (_queue.Count >= MaxQueued)
                {
                    _queue.RemoveFirst();
                    _dropped++;
                }
                _queue.AddLast(pending);
                Monitor.Pulse(_queueGate);
            }
        }

        /// Pending messages are discarded rather than drained when a connection begins or ends.
        private void ClearQueue()
        {
            lock (_queueGate)
            {
                _queue.Clear();
                // Drops from an ended connection are not reported against the next one.
                _dropped = 0;
            }
        }

        // Serialisation happens here, off the game thread; dropped messages are reported
        // through the error callback.
        private void WriteLoop()
        {
            // Reused each round to avoid a new list per batch.
            var batch = new List<Pending>();
            while (true)
            {
                long lost;
                lock (_queueGate)
                {
                    // Looped so a wake with nothing queued waits again; Dispose's cancel and
                    // PulseAll end it.
                    while (_queue.Count == 0 && !_stopping.IsCancellationRequested)
                        Monitor.Wait(_queueGate);
                    // On stop, anything still queued is not written.
                    if (_stopping.IsCancellationRequested) break;
                    // The whole queue is taken at once, so Send is not held up while the batch is
                    // serialised and written.
                    batch.AddRange(_queue);
                    _queue.Clear();
                    lost = _dropped;
                    _dropped = 0;
                }
                // Reported outside the queue lock, so the callback cannot block Send.
                if (lost > 0)
                    _onError("Ignite bridge: the node was not reading, so " + lost + " message(s) were dropped.", null);
                lock (_writeGate) Write(batch);
                batch.Clear();
            }
        }

        private void Write(List<Pending> batch)
        {
            // Null here means the node left after the batch was taken; the batch is then dropped.
            var writer = _writer;
            if (writer == null) return;
            try
            {
                foreach (var pending in batch)
                {
                    string line;
                    try
                    {
                        // A payload that cannot be serialised skips only its own message.
                        line = JsonSerializer.Serialize(new BridgeEnvelope
                        {
                            Type = pending.Type,
                            CorrelationId = pending.CorrelationId,
                            Payload = JsonSerializer.SerializeToElement(pending.Payload, BridgeProtocol.Json)
                        }, BridgeProtocol.Json);
                    }
                    catch (Exception e)
                    {
                        _onError("Ignite bridge could not send '" + pending.Type + "'.", e);
                        continue;
                    }
                    // The serializer writes unindented JSON with newlines in strings escaped, so
                    // each envelope stays on one line as the reader expects.
                    writer.WriteLine(line);
                }
                // One flush per batch, since AutoFlush is off.
                writer.Flush();
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                // Disconnected underneath us: the accept loop will see it on read too.
            }
        }

        public void Dispose()
        {
            // Cancel before the pulse, so the woken writer sees the stop and exits.
            _stopping.Cancel();
            lock (_queueGate) Monitor.PulseAll(_queueGate);
            // Closing the pipe breaks the reader out of WaitForConnection or ReadLine.
            try { _pipe?.Dispose(); }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException) { }
            _stopping.Dispose();
        }

        /// <summary>
        /// The payload is kept as the caller's object and serialised later on the writer thread, so
        /// it must not be changed after Send.
        /// </summary>
        private sealed class Pending
        {
            public string Type;
            public string CorrelationId;
            public object Payload;
        }
    }
}
