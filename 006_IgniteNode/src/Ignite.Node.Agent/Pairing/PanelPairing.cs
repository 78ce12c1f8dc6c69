using Ignite.Protocol;

namespace Ignite.Node.Agent;

/// <summary>
/// Pairing this node with a panel: where it stands (<see cref="PairingView"/>), and the panel on this
/// machine that can be paired with, named by the local panel file (<see cref="LocalPanelFile"/>).
/// </summary>
public sealed class PanelPairing
{
    /// <summary>The pairing in progress, or <see cref="PairingView.Idle"/>.</summary>
    public PairingView Current { get; private set; } = PairingView.Idle;

    /// <summary>The panel on this machine, or null where no local panel file is there.</summary>
    public LocalPanelView? FindLocalPanel() =>
        LocalPanelFile.TryRead(LocalPanelFile.ResolvePath()) is { } file ? new LocalPanelView(file.Url, file.Tenant) : null;
}
