/*
 * Runs a one-client named-pipe server that exchanges newline-delimited JSON envelopes with a node
 * process. A reader thread creates the pipe, waits for a node, and passes each parsed line to the
 * message callback. After a failure it reports the error and retries five seconds later. Send,
 * callable from any thread, only appends to a bounded queue guarded by _queueGate. A separate
 * writer thread drains that queue in batches under _writeGate. The queue is cleared on every
 * connect and disconnect, and Dispose cancels the token, wakes the writer and closes the live pipe
 * so both loops end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace Ignite.Bridge
{
    internal sealed class BridgePipeServer : IDisposable
    {
        private readonly string _pipeName;
        private readonly Action<BridgeEnvelope> _onMessage;
        private readonly Action<string, Exception> _onError;

        // Caps memory if the node stops reading while the game keeps emitting. The newest entries
        // are the ones that matter, so overflow drops from the front, never the incoming message.
        private const int MaxQueued = 1000;
        /// <summary>
        /// Counts entries evicted by the size cap since the writer last reported. It is read and
        /// reset only under _queueGate.
        /// </summary>
        private long _dropped;

        /// <summary>
        /// The pipe currently waiting or serving, kept so Dispose can close it and unblock
        /// WaitForConnection or ReadLine. It is null between connections.
        /// </summary>
        private NamedPipeServerStream _pipe;
        /// <summary>
        /// Volatile because Send reads it without a lock to decide whether a node is attached.
        /// </summary>
        private volatile StreamWriter _writer;
        private Thread _thread;
        private Thread _writerThread;
        private readonly CancellationTokenSource _stopping = new CancellationTokenSource();

        private readonly object _queueGate = new object();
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
            // Both threads are background threads, so they do not keep the process alive if
            // Dispose is never called.
            _thread = new Thread(Loop) { IsBackground = true, Name = "ignite-bridge" };
            _thread.Start();
            _writerThread = new Thread(WriteLoop) { IsBackground = true, Name = "ignite-bridge-writer" };
            _writerThread.Start();
        }

        private void Loop()
        {
            // Each pass serves one connection and returns when that node disconnects, and the next
            // pass creates a fresh pipe instance.
            while (!_stopping.IsCancellationRequested)
            {
                try
                {
                    Accept();
                }
                catch (Exception ex)
                {
                    // Dispose closing the pipe makes the blocked call throw. This check turns that
                    // into a quiet exit instead of an error report and a five-second sleep.
                    if (_stopping.IsCancellationRequested) break;
                    _onError("Bridge pipe failed; retrying.", ex);
                    Thread.Sleep(5000);
                }
            }
        }

        private void Accept()
        {
            // A limit of one server instance means only one node can be attached at a time.
            using (var pipe = new NamedPipeServerStream(
                _pipeName, PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            {
                // Held before the wait, so Dispose can close a pipe no node has connected to yet.
                _pipe = pipe;
                pipe.WaitForConnection();
                // A broken pipe ends serving quietly. The using then disposes this instance, and
                // Loop opens a new one.
                try { Serve(pipe); }
                catch (IOException) { /* node disconnected */ }
            }
        }

        private void Serve(NamedPipeServerStream pipe)
        {
            // leaveOpen stops the reader and writer from closing the pipe, which the outer using
            // in Accept owns. With AutoFlush off, a whole batch goes out with one Flush.
            using (var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 8192, leaveOpen: true))
            using (var writer = new StreamWriter(pipe, new UTF8Encoding(false), 8192, leaveOpen: true)
            {
                AutoFlush = false
            })
            {
                // Anything queued while no client was attached is stale by the time one arrives.
                ClearQueue();
                // The writer is published only after the clear, so Send accepts nothing until the
                // stale entries are gone.
                _writer = writer;
                Connected = true;
                ClientConnected?.Invoke();
                try
                {
                    string line;
                    // ReadLine returns null when the node closes its end, which ends the loop
                    // normally.
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        BridgeEnvelope envelope = null;
                        // A malformed line is skipped without dropping the connection. The literal
                        // line null deserializes to null and is skipped as well.
                        try { envelope = JsonSerializer.Deserialize<BridgeEnvelope>(line, BridgeProtocol.Json); }
                        catch (JsonException) { continue; }
                        if (envelope != null) SafeDispatch(envelope);
                    }
                }
                finally
                {
                    Connected = false;
                    // The writer is nulled under _writeGate so it is never pulled from under a
                    // batch being written. The using disposes it right after this block.
                    lock (_writeGate) _writer = null;
                    _pipe = null;
                    ClearQueue();
                }
            }
        }

        private void SafeDispatch(BridgeEnvelope envelope)
        {
            // A throwing handler is reported, and reading continues with the next line.
            try { _onMessage(envelope); }
            catch (Exception ex) { _onError("Bridge handler for '" + envelope.Type + "' threw.", ex); }
        }

        public void Send(string type, object payload, string correlationId = null)
        {
            // Messages sent while no node is attached are discarded rather than queued.
            if (_writer == null) return; // no node attached

            var entry = new Pending { Type = type, CorrelationId = correlationId, Payload = payload };
            lock (_queueGate)
            {
                if (type == "status")
                {
                    // Only the newest status matters: the queued one is dropped and the new one goes
                    // to the back, so it never jumps ahead of the events queued before it.
                    for (var node = _queue.First; node != null; node = node.Next)
                    {
                        if (node.Value.Type == "status") { _queue.Remove(node); break; }
                    }
                }
                // For example, with 1000 entries queued, a new event removes the oldest, raises
                // _dropped to 1 and is appended, so the count stays at 1000.
                if (_queue.Count >= MaxQueued)
                {
                    _queue.RemoveFirst();
                    _dropped++;
                }
                _queue.AddLast(entry);
                // Wakes the writer thread blocked in Monitor.Wait in WriteLoop.
                Monitor.Pulse(_queueGate);
            }
        }

        private void ClearQueue()
        {
            lock (_queueGate)
            {
                _queue.Clear();
                _dropped = 0;
            }
        }

        /// <summary>
        /// Owns the pipe writer. Everything the game thread sends lands here, so a slow
        /// or stuck node can only ever pause this thread, never the simulation.
        /// </summary>
        private void WriteLoop()
        {
            var batch = new List<Pending>();
            while (true)
            {
                long dropped;
                lock (_queueGate)
                {
                    // The loop re-checks after every wake, so a pulse that finds the queue empty
                    // goes back to waiting.
                    while (_queue.Count == 0 && !_stopping.IsCancellationRequested)
                        Monitor.Wait(_queueGate);
                    // On shutdown, any entries still queued are abandoned unwritten.
                    if (_stopping.IsCancellationRequested) return;

                    // The entries are moved out and the lock is released before any serialization
                    // or pipe I/O, so Send never waits on a slow node.
                    batch.AddRange(_queue);
                    _queue.Clear();
                    dropped = _dropped;
                    _dropped = 0;
                }

                if (dropped > 0)
                    _onError("Ignite bridge: the node was not reading, so " + dropped + " message(s) were dropped.", null);

                // Holding _writeGate keeps Serve from nulling the writer while this batch is being
                // written.
                lock (_writeGate) Write(batch);
                batch.Clear();
            }
        }

        private void Write(List<Pending> batch)
        {
            // A local copy is used; if the node has already left, the batch is dropped.
            var writer = _writer;
            if (writer == null) return;
            try
            {
                foreach (var item in batch)
                {
                    string json;
                    try
                    {
                        // The payload is turned into a JsonElement first, so a payload that cannot
                        // serialize is reported and skipped without aborting the rest of the
                        // batch.
                        json = JsonSerializer.Serialize(new BridgeEnvelope
                        {
                            Type = item.Type,
                            CorrelationId = item.CorrelationId,
                            Payload = JsonSerializer.SerializeToElement(item.Payload, BridgeProtocol.Json)
                        }, BridgeProtocol.Json);
                    }
                    catch (Exception ex)
                    {
                        _onError("Ignite bridge could not send '" + item.Type + "'.", ex);
                        continue;
                    }
                    writer.WriteLine(json);
                }
                // A single flush per batch, which pairs with AutoFlush being off.
                writer.Flush();
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
                // Node disconnected mid-write; the queue is discarded on the next connection.
            }
        }

        private sealed class Pending
        {
            public string Type;
            public string CorrelationId;
            public object Payload;
        }

        public void Dispose()
        {
            _stopping.Cancel();
            // PulseAll wakes the writer so it sees the cancellation and returns. Disposing the
            // pipe unblocks the reader thread.
            lock (_queueGate) Monitor.PulseAll(_queueGate);
            try { _pipe?.Dispose(); }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException) { }
            _stopping.Dispose();
        }
    }
}
