/*
 * Immutable records describe a pairing request, a local panel, and pairing progress, where only
 * the phase is required.
 */
namespace Ignite.Node.Agent;

public sealed record PairRequest(string PanelUrl, bool Local = false);
public sealed record LocalPanelView(string Url, string Tenant);

public sealed record PairingView(
    string Phase,
    string? Code = null,
    string? ApproveUrl = null,
    string? PanelUrl = null,
    DateTimeOffset? ExpiresAt = null,
    string? Tenant = null,
    string? Error = null)
{
    /// <summary>
    /// One shared instance, with phase "idle" and every optional field null.
    /// </summary>
    public static PairingView Idle { get; } = new("idle");
}
