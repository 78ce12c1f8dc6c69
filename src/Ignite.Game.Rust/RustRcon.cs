using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Ignite.Game.Rust;

/// <summary>
/// One frame of Rust's WebRCON, either way: a command Ignite sends, or an answer or a pushed message
/// the server sends. Type is Generic, Error, Warning, Chat, Report and so on.
/// </summary>
internal sealed record RconMessage(int Identifier, string? Message, string Type = "Generic", string? Stacktrace = null);

/// <summary>
/// A WebRCON client for a Rust server (<c>+rcon.web 1</c>): a WebSocket at <c>ws://host:port/password</c>
/// that takes commands as JSON frames and answers each with a frame carrying the command's identifier.
/// Frames that answer no command (chat, the server's own log) are raised as <see cref="Broadcast"/>.
/// </summary>
internal sealed class RustRcon(ILogger log) : IAsyncDisposable
{
    private readonly ConcurrentDictionary<int, TaskCompletionSource<string>> _pending = new();
    private readonly SemaphoreSlim _sending = new(1, 1);
    private readonly Lock _gate = new();

    private ClientWebSocket? _socket;
    private CancellationTokenSource? _receiving;

    /// <summary>
    /// Rust itself pushes with 0 and -1, so commands count up from 1.
    /// </summary>
    private int _lastIdentifier;

    /// <summary>A message that answers no command, such as chat.</summary>
    public event Action<RconMessage>? Broadcast;

    /// <summary>The connection dropped from the server's side.</summary>
    public event Action? Disconnected;

    public bool IsConnected => _socket?.State == WebSocketState.Open;

    /// <summary>The address of a server's WebRCON.</summary>
    public static Uri AddressOf(string host, int port, string password) =>
        new($"ws://{host}:{port}/{Uri.EscapeDataString(password)}");

    /// <summary>
    /// Connects, replacing any earlier connection. Fails with <see cref="WebSocketException"/> when nothing
    /// answers or the password is refused, and with <see cref="OperationCanceledException"/> after
    /// <paramref name="timeout"/>.
    /// </summary>
    public async Task ConnectAsync(Uri address, TimeSpan timeout, CancellationToken ct)
    {
        await CloseAsync().ConfigureAwait(false);

        var socket = new ClientWebSocket();
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(timeout);

        try
        {
            await socket.ConnectAsync(address, limit.Token).ConfigureAwait(false);
        }
        catch
        {
            socket.Dispose();
            throw;
        }

        var receiving = new CancellationTokenSource();
        using (_gate.EnterScope())
        {
            _socket = socket;
            _receiving = receiving;
        }

        _ = Task.Run(() => ReceiveAsync(socket, receiving.Token), CancellationToken.None);
    }

    /// <summary>
    /// Runs one console command and returns what it printed. Throws <see cref="TimeoutException"/> when no
    /// answer comes in time, and <see cref="InvalidOperationException"/> or <see cref="IOException"/> when
    /// there is no connection or it drops first.
    /// </summary>
    public async Task<string> RunAsync(string command, TimeSpan timeout, CancellationToken ct)
    {
        var socket = _socket;
        if (socket is null || socket.State != WebSocketState.Open)
            throw new InvalidOperationException("There is no RCON connection.");

        var identifier = Interlocked.Increment(ref _lastIdentifier);
        var answer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[identifier] = answer;

        try
        {
            var frame = JsonSerializer.SerializeToUtf8Bytes(new { Identifier = identifier, Message = command, Name = "WebRcon" });

            // A WebSocket takes one send at a time.
            await _sending.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                await socket.SendAsync(frame, WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
            }
            finally
            {
                _sending.Release();
            }

            return await answer.Task.WaitAsync(timeout, ct).ConfigureAwait(false);
        }
        finally
        {
            _pending.TryRemove(identifier, out _);
        }
    }

    /// <summary>Closes the connection, if any; never throws.</summary>
    public async Task CloseAsync()
    {
        ClientWebSocket? socket;
        CancellationTokenSource? receiving;
        using (_gate.EnterScope())
        {
            socket = _socket;
            receiving = _receiving;
            _socket = null;
            _receiving = null;
        }

        if (receiving is not null)
        {
            await receiving.CancelAsync().ConfigureAwait(false);
            receiving.Dispose();
        }

        if (socket is null)
            return;

        try
        {
            using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            if (socket.State == WebSocketState.Open)
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, limit.Token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException or IOException or ObjectDisposedException)
        {
            log.LogDebug(exception, "Closing the RCON connection did not go cleanly.");
        }
        finally
        {
            socket.Dispose();
        }
    }

    public async ValueTask DisposeAsync()
    {
        await CloseAsync().ConfigureAwait(false);
        _sending.Dispose();
    }

    /// <summary>
    /// Reads frames until the socket closes, answering waiting commands and raising the rest. A drop the
    /// server caused fails the waiting commands and raises <see cref="Disconnected"/>.
    /// </summary>
    private async Task ReceiveAsync(ClientWebSocket socket, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        using var frame = new MemoryStream();

        try
        {
            while (true)
            {
                var received = await socket.ReceiveAsync(buffer, ct).ConfigureAwait(false);
                if (received.MessageType == WebSocketMessageType.Close)
                    break;

                frame.Write(buffer, 0, received.Count);
                if (!received.EndOfMessage)
                    continue;

                Dispatch(Encoding.UTF8.GetString(frame.GetBuffer(), 0, (int)frame.Length));
                frame.SetLength(0);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Closed from this side.
            return;
        }
        catch (Exception exception) when (exception is WebSocketException or IOException or ObjectDisposedException)
        {
            log.LogDebug(exception, "The RCON connection dropped.");
        }

        if (ct.IsCancellationRequested)
            return;

        foreach (var waiting in _pending.Values)
            waiting.TrySetException(new IOException("The RCON connection dropped before the answer came."));

        Disconnected?.Invoke();
    }

    private void Dispatch(string text)
    {
        RconMessage? message;
        try
        {
            message = JsonSerializer.Deserialize<RconMessage>(text);
        }
        catch (JsonException exception)
        {
            log.LogDebug(exception, "Ignored an RCON frame that is not WebRCON JSON: {Text}", text);
            return;
        }

        if (message is null)
            return;

        if (message.Identifier > 0 && _pending.TryGetValue(message.Identifier, out var waiting))
            waiting.TrySetResult(message.Message ?? "");
        else
            Broadcast?.Invoke(message);
    }
}
