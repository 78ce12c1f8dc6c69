using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace RustDedicatedStandIn;

/// <summary>
/// Stands in for Facepunch's RustDedicated, the Rust dedicated server (Steam app 258550), which cannot be
/// had here. It takes RustDedicated's command line (<c>-logfile path</c> and <c>+convar value</c> pairs),
/// writes its log file, and answers WebRCON (<c>+rcon.web 1</c>) at
/// <c>ws://rcon.ip:rcon.port/rcon.password</c> from the state <see cref="RustServer"/> keeps in the folder it
/// runs in. <c>quit</c> over RCON saves and ends it with exit code 0.
/// </summary>
internal static class Program
{
    public static async Task<int> Main(string[] args)
    {
        string? logFile = null;
        var convars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "-logfile" && i + 1 < args.Length)
                logFile = args[++i];
            else if (args[i].StartsWith('+') && i + 1 < args.Length)
                convars[args[i][1..]] = args[++i];
        }

        using var log = new ServerLog(logFile);
        var server = new RustServer(convars, Environment.CurrentDirectory, log);
        var rcon = new WebRcon(server, log);
        server.Broadcast = rcon.Broadcast;

        var password = convars.GetValueOrDefault("rcon.password", "");
        if (password.Length == 0)
            log.Write("RCON is off: rcon.password is not set.");
        else
            rcon.Start(convars.GetValueOrDefault("rcon.ip", "0.0.0.0"), int.Parse(convars.GetValueOrDefault("rcon.port", "28016")), password);

        log.Write("Server startup complete");
        await server.RunAsync();
        log.Write("Quitting");
        return 0;
    }
}

/// <summary>
/// The log RustDedicated writes at <c>-logfile</c>, one line per event, also echoed to stdout.
/// </summary>
internal sealed class ServerLog : IDisposable
{
    private readonly StreamWriter? _file;
    private readonly Lock _gate = new();

    public ServerLog(string? path)
    {
        if (path is null)
            return;

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        _file = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete),
            new UTF8Encoding(false)) { AutoFlush = true };
    }

    public void Write(string line)
    {
        using (_gate.EnterScope())
        {
            Console.WriteLine(line);
            _file?.WriteLine(line);
        }
    }

    public void Dispose() => _file?.Dispose();
}

/// <summary>
/// WebRCON: a WebSocket at <c>/password</c> (any other path is refused) taking
/// <c>{"Identifier":n,"Message":"command","Name":"WebRcon"}</c> frames and answering each with one frame of
/// the same Identifier; chat is pushed to every connection with Identifier -1.
/// </summary>
internal sealed class WebRcon(RustServer server, ServerLog log)
{
    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<WebSocket, SemaphoreSlim> _clients = new();

    public void Start(string ip, int port, string password)
    {
        _listener.Prefixes.Add($"http://{(ip is "0.0.0.0" or "" ? "*" : ip)}:{port}/");
        _listener.Start();
        _ = Task.Run(() => AcceptAsync(password));
        log.Write($"RCon Started on {port}");
    }

    /// <summary>Pushes a message to every connection, as Rust does with chat.</summary>
    public void Broadcast(string type, string message)
    {
        foreach (var (socket, sending) in _clients)
            _ = SendAsync(socket, sending, -1, type, message);
    }

    private async Task AcceptAsync(string password)
    {
        while (true)
        {
            var context = await _listener.GetContextAsync();
            var given = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath.TrimStart('/'));
            if (!context.Request.IsWebSocketRequest || given != password)
            {
                context.Response.StatusCode = 401;
                context.Response.Close();
                continue;
            }

            var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            _ = Task.Run(() => ServeAsync(socket));
        }
    }

    private async Task ServeAsync(WebSocket socket)
    {
        var sending = new SemaphoreSlim(1, 1);
        _clients[socket] = sending;
        var buffer = new byte[64 * 1024];
        using var frame = new MemoryStream();

        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var received = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (received.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    break;
                }

                frame.Write(buffer, 0, received.Count);
                if (!received.EndOfMessage)
                    continue;

                int identifier;
                string command;
                try
                {
                    using var request = JsonDocument.Parse(frame.ToArray());
                    identifier = request.RootElement.GetProperty("Identifier").GetInt32();
                    command = request.RootElement.GetProperty("Message").GetString() ?? "";
                }
                catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
                {
                    // Rust ignores a frame that is not a command.
                    continue;
                }
                finally
                {
                    frame.SetLength(0);
                }

                await SendAsync(socket, sending, identifier, "Generic", server.Run(command));
                if (server.Quitting)
                    server.Exit();
            }
        }
        catch (WebSocketException)
        {
            // The client went away.
        }
        finally
        {
            _clients.TryRemove(socket, out _);
        }
    }

    private static async Task SendAsync(WebSocket socket, SemaphoreSlim sending, int identifier, string type, string message)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new { Message = message, Identifier = identifier, Type = type, Stacktrace = "" });
        await sending.WaitAsync();
        try
        {
            if (socket.State == WebSocketState.Open)
                await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (WebSocketException)
        {
            // The client went away.
        }
        finally
        {
            sending.Release();
        }
    }
}
