using Ignite.Protocol;
using Microsoft.AspNetCore.SignalR;

namespace IgnitePanelStandIn;

/// <summary>
/// The hub nodes dial at <c>/hubs/node</c>. <c>Register</c> takes a node by its secret
/// (<c>X-Ignite-Node-Secret</c>) or makes one for a claim code (<c>X-Ignite-Claim</c>), answering the free
/// entitlement set and, for a claim, the node's new secret; the other methods keep what the node reports.
/// </summary>
public sealed class NodeHub(PanelState panel, ILogger<NodeHub> logger) : Hub
{
    public NodeRegistration Register(NodeHello hello)
    {
        var headers = Context.GetHttpContext()!.Request.Headers;
        var secret = headers["X-Ignite-Node-Secret"].ToString();
        var claim = headers["X-Ignite-Claim"].ToString();

        var node = secret.Length > 0 ? panel.Nodes.GetValueOrDefault(secret)
            : claim.Length > 0 ? panel.Claim(claim, hello.NodeId)
            : null;
        if (node is null)
        {
            var reason = secret.Length > 0 ? "This panel does not know that node secret."
                : claim.Length > 0 ? "That claim code was used by another node."
                : "Send a claim code or a node secret.";
            logger.LogWarning("Refused node {Node} ({Name}): {Reason}", hello.NodeId, hello.NodeName, reason);
            return new NodeRegistration { Accepted = false, RejectionReason = reason };
        }

        node.NodeId = hello.NodeId;
        node.NodeName = hello.NodeName;
        node.ConnectionId = Context.ConnectionId;
        Context.Items[typeof(PanelNode)] = node;
        logger.LogInformation("Registered node {Node} ({Name}) by its {How}.", hello.NodeId, hello.NodeName,
            secret.Length > 0 ? "secret" : "claim code");

        return new NodeRegistration
        {
            Accepted = true,
            TenantName = PanelState.Tenant,
            Entitlements = EntitlementSet.Free,
            // Only a claim is answered with the secret; a node that sent its secret already has it.
            NodeSecret = secret.Length > 0 ? null : node.Secret,
        };
    }

    public void ReportState(NodeStateReport report) => Registered().State = report;

    public void Heartbeat(NodeHeartbeat heartbeat) => Registered().Heartbeat = heartbeat;

    public void ReportCommandResult(PanelCommandResult result)
    {
        Registered();
        panel.Results.GetOrAdd(result.CommandId, _ => new()).TrySetResult(result);
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        if (Context.Items.TryGetValue(typeof(PanelNode), out var item) && item is PanelNode node
            && node.ConnectionId == Context.ConnectionId)
            node.ConnectionId = null;
        return base.OnDisconnectedAsync(exception);
    }

    private PanelNode Registered() =>
        Context.Items.TryGetValue(typeof(PanelNode), out var node) ? (PanelNode)node! : throw new HubException("Register first.");
}
