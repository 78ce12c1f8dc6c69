// Stands in for Space Engineers 2's mock network component (Keen.Game2.Game.Networking), whose snapshots the Ignite bridge patches.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Keen.VRage.Core.Worlds;
using Keen.VRage.Library.Diagnostics;
using SpaceEngineers2StandIn;

namespace Keen.Game2.Game.Networking;

/// <summary>
/// The game's local network between a <c>-localDedicatedServer</c> and its <c>-localDedicatedClient</c> on the
/// same machine, over TCP at 127.0.0.1:27015, which the game hard-codes. A joining client says who it is (platform id, name); the server
/// makes it a player of the session and sends it the world's snapshot (<c>SerializeSnapshot</c>), which the
/// client reads back (<c>DeserializeSnapshot</c>); then the client sends its player's chat as lines of text, and the
/// player is in the session until the connection closes.
/// A snapshot travels as its length and its bytes.
/// </summary>
public sealed class MockNetworkComponent
{
    internal static readonly IPEndPoint ServerEndPoint = new(IPAddress.Loopback, 27015);
    private static readonly TimeSpan ChatPoll = TimeSpan.FromMilliseconds(250);

    private readonly World? _world;

    /// <summary>The server's component, over its <paramref name="world"/>, or a client's, with none.</summary>
    internal MockNetworkComponent(World? world = null) => _world = world;

    internal void SendSnapshot(Stream stream)
    {
        var bytes = SerializeSnapshot();
        using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
        writer.Write(bytes.Length);
        writer.Write(bytes);
    }

    internal World ReceiveSnapshot(Stream stream)
    {
        using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
        return DeserializeSnapshot(reader.ReadBytes(reader.ReadInt32()));
    }

    private byte[] SerializeSnapshot() => _world!.Snapshot();

    private World DeserializeSnapshot(byte[] bytes) => World.FromSnapshot(bytes);

    /// <summary>Lets clients join <paramref name="session"/> until <paramref name="stop"/>.</summary>
    internal static async Task HostAsync(WorldSession session, CancellationToken stop)
    {
        var listener = new TcpListener(ServerEndPoint);
        try
        {
            listener.Start();
        }
        catch (SocketException e)
        {
            Log.Warning($"Cannot host on {ServerEndPoint}: {e.Message} No client can join this server.");
            return;
        }

        var players = new List<Task>();
        try
        {
            while (!stop.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync(stop);
                players.Add(Task.Run(() => ServeAsync(client, session, stop)));
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            listener.Stop();
        }
        await Task.WhenAll(players);
    }

    private static async Task ServeAsync(TcpClient client, WorldSession session, CancellationToken stop)
    {
        using (client)
        {
            var stream = client.GetStream();
            Player player;
            using (var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true))
                player = new Player(reader.ReadUInt64(), reader.ReadString());

            session.Join(player);
            Log.Info($"{player.Name} ({player.PlatformId}) joined.");
            try
            {
                new MockNetworkComponent(session.World).SendSnapshot(stream);
                // What else comes from a client is its player's chat, a line at a time, until it leaves.
                using var chat = new StreamReader(stream);
                while (await chat.ReadLineAsync(stop) is { } line)
                    session.Chat(player, line);
            }
            catch (Exception e) when (e is IOException or OperationCanceledException)
            {
            }
            finally
            {
                session.Leave(player);
                Log.Info($"{player.Name} ({player.PlatformId}) left.");
            }
        }
    }

    /// <summary>
    /// Joins the server as this process's user, reads the world it sends and says in chat each line added to the
    /// file <paramref name="chat"/> from then on; returns when the server closes the session or at <paramref name="stop"/>.
    /// </summary>
    internal static async Task JoinAsync(string chat, CancellationToken stop)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(ServerEndPoint, stop);
        var stream = client.GetStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
        {
            writer.Write((ulong)Environment.ProcessId);
            writer.Write(Environment.UserName);
        }

        var world = new MockNetworkComponent().ReceiveSnapshot(stream);
        var said = File.Exists(chat) ? File.ReadAllLines(chat).Length : 0;
        Log.Info($"Joined '{world.Name}': its snapshot arrived whole.");
        var closed = stream.ReadAtLeastAsync(new byte[1], 1, throwOnEndOfStream: false, stop).AsTask();
        using var say = new StreamWriter(stream) { AutoFlush = true };
        try
        {
            while (await Task.WhenAny(closed, Task.Delay(ChatPoll)) != closed)
            {
                var lines = File.Exists(chat) ? File.ReadAllLines(chat) : [];
                foreach (var line in lines.Skip(said))
                    await say.WriteLineAsync(line);
                said = lines.Length;
            }
            await closed;
        }
        catch (Exception e) when (e is IOException or OperationCanceledException)
        {
        }
    }
}
