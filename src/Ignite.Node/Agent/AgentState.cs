namespace Ignite.Node.Agent;

/// <summary>
/// The link to the panel.
/// </summary>
public enum AgentState
{
    /// <summary>There is nothing to connect to: no pairing.</summary>
    Disabled,
    /// <summary>Looking for the panel.</summary>
    Connecting,
    /// <summary>Answering the panel's challenge.</summary>
    Registering,
    /// <summary>Paired and answering the panel.</summary>
    Connected,
    /// <summary>The panel turned the node away.</summary>
    Rejected,
    /// <summary>The connection dropped and is being reopened.</summary>
    Reconnecting
}
