using System.Text;
using System.Text.Json;
using Ignite.Bridge;

namespace Ignite.Game.SpaceEngineers;

/// <summary>
/// The node's side of one bridge connection: newline-delimited envelopes read off the stream and
/// written onto it, the same framing <see cref="BridgePipeServer"/> uses on the game's side.
///
/// Blank lines are skipped and lines that are not an envelope dropped, so one bad message does not
/// take the link down. Writes are taken one at a time, since requests come from any thread.
/// </summary>
public sealed class BridgeChannel : IAsyncDisposable
{
    readonly StreamReader _reader;
    readonly StreamWriter _writer;
    /// <summary>
    /// One permit: calls to SendAsync from different threads would otherwise interleave their lines
    /// on the one writer.
    /// </summary>
    readonly SemaphoreSlim _writing = new(1, 1);

    public BridgeChannel(Stream stream, bool leaveOpen = false)
    {
        // UTF-8 without a byte-order mark, as the game side writes it.
        var utf8 = new UTF8Encoding(false);
        _reader = new StreamReader(stream, utf8, false, 8192, leaveOpen);
        // AutoFlush stays off because SendAsync flushes once a whole line is written, while it
        // still holds the lock.
        _writer = new StreamWriter(stream, utf8, 8192, leaveOpen) { AutoFlush = false };
    }

    /// <summary>The next envelope, or <c>null</c> when the other side has closed the stream.</summary>
    public async Task<BridgeEnvelope?> ReceiveAsync(CancellationToken ct = default)
    {
        while (await _reader.ReadLineAsync(ct) is { } line)
        {
            if (string.IsNullOrWhiteSpace(line))
                continue;
            try
            {
                // A line that is not valid JSON, or that deserialises to null, is skipped, and
                // reading goes on to the next line.
                if (JsonSerializer.Deserialize<BridgeEnvelope>(line, BridgeProtocol.Json) is { } envelope)
                    return envelope;
            }
            catch (JsonException)
            {
            }
        }
        // The stream has ended.
        return null;
    }

    /// <summary>Writes one envelope and flushes it, so the game sees it at once.</summary>
    public async Task SendAsync<T>(string type, T payload, string? correlationId, CancellationToken ct = default)
    {
        // The payload is serialised before waiting, so the lock covers only the write and the
        // flush.
        var line = JsonSerializer.Serialize(BridgeEnvelope.Create(type, payload, correlationId!), BridgeProtocol.Json);
        await _writing.WaitAsync(ct);
        try
        {
            await _writer.WriteLineAsync(line.AsMemory(), ct);
            await _writer.FlushAsync(ct);
        }
        finally
        {
            _writing.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            await _writer.DisposeAsync();
        }
        catch (IOException)
        {
            // the pipe is already gone, and what was left unwritten with it
        }
        // The writer goes first, so anything still buffered is written before the shared stream is
        // closed.
        _reader.Dispose();
        _writing.Dispose();
    }
}
