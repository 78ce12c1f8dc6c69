using System.Collections.Concurrent;
using System.Security.Cryptography;
using Ignite.Protocol;

namespace IgnitePanelStandIn;

/// <summary>
/// All the stand-in panel knows, in memory: the nodes it issued a secret to (by claim code, by an approved
/// pairing code or by the local pairing secret), what each last reported, the pairing codes waiting for
/// approval, and the results of the commands it sent.
/// </summary>
public sealed class PanelState
{
    public const string Tenant = "stand-in";

    private readonly Dictionary<string, PanelNode> _claims = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The nodes, by the secret each proves itself with.</summary>
    public ConcurrentDictionary<string, PanelNode> Nodes { get; } = new();

    public ConcurrentDictionary<string, PanelPairingCode> Pairings { get; } = new(StringComparer.OrdinalIgnoreCase);

    public ConcurrentDictionary<string, TaskCompletionSource<PanelCommandResult>> Results { get; } = new();

    /// <summary>What a node on this machine pairs with, as written to the local panel file.</summary>
    public string LocalSecret { get; } = NewSecret();

    public PanelNode Add()
    {
        var node = new PanelNode(NewSecret());
        Nodes[node.Secret] = node;
        return node;
    }

    /// <summary>The node a claim code makes, or the one it made before if the same node presents it again.</summary>
    public PanelNode? Claim(string code, string nodeId)
    {
        lock (_claims)
        {
            if (_claims.TryGetValue(code, out var claimed))
                return claimed.NodeId == nodeId ? claimed : null;
            var node = Add();
            node.NodeId = nodeId;
            return _claims[code] = node;
        }
    }

    /// <summary>The node with that id that is connected now.</summary>
    public PanelNode? Connected(string nodeId) =>
        Nodes.Values.FirstOrDefault(n => n.NodeId == nodeId && n.ConnectionId is not null);

    private static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
}

/// <summary>One node as the panel sees it: who it said it is, its connection, and its last reports.</summary>
public sealed class PanelNode(string secret)
{
    public string Secret { get; } = secret;
    public string? NodeId { get; set; }
    public string? NodeName { get; set; }
    public string? ConnectionId { get; set; }
    public NodeStateReport? State { get; set; }
    public NodeHeartbeat? Heartbeat { get; set; }
}

/// <summary>A code shown to the user, the token the node asks about it with, and the node its approval made.</summary>
public sealed record PanelPairingCode(string Code, string PollToken, DateTimeOffset ExpiresAt, string? NodeName)
{
    public PanelNode? Approved { get; set; }
}
