using System.Net.Http.Json;
using System.Runtime.InteropServices;
using Ignite.Configuration;
using Ignite.Node.Configuration;
using Ignite.Node.Updates;
using Ignite.Protocol;
using Microsoft.Extensions.Logging;

namespace Ignite.Node.Agent;

/// <summary>
/// Pairing this node with a panel: where it stands (<see cref="PairingView"/>), and the panel on this
/// machine that can be paired with, named by the local panel file (<see cref="LocalPanelFile"/>).
/// A remote panel hands out a code for its user to approve at its approval page, and the node's secret once
/// approved; the local panel hands the secret over for the secret in its file. Either way the panel's URL and
/// the secret are saved and the panel link is started.
/// </summary>
public sealed class PanelPairing(NodeConfig config, IConfigStore store, PanelAgent agent, ILogger<PanelPairing> logger)
{
    /// <summary>
    /// One client serves every pairing request and poll, and the 30-second timeout applies to each
    /// of those requests on its own.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>The pairing in progress, or <see cref="PairingView.Idle"/>.</summary>
    public PairingView Current { get; private set; } = PairingView.Idle;

    /// <summary>The panel on this machine, or null where no local panel file is there.</summary>
    public LocalPanelView? FindLocalPanel() =>
        LocalPanelFile.TryRead(LocalPanelFile.ResolvePath()) is { } file ? new LocalPanelView(file.Url, file.Tenant) : null;

    /// <summary>
    /// Pairs with the local panel, or asks the panel the request names for a code and waits for its approval
    /// in the background. Answers where the pairing stands.
    /// </summary>
    public async Task<PairingView> StartAsync(PairRequest request, CancellationToken ct)
    {
        // The link reads its URL and credential once, when it starts.
        if (agent.State != AgentState.Disabled)
            return Current = new("failed", Error: $"The panel link is already {agent.State}. To pair anew, set panel.enabled to false in config/node.yaml and restart the node.");
        // Only a remote pairing needs a URL; the local one takes its URL from the local panel
        // file.
        if (!request.Local && string.IsNullOrWhiteSpace(request.PanelUrl))
            return Current = new("failed", Error: "Give the panel's URL.");

        // A failed request, a refusal or an empty answer ends in a "failed" view rather than an
        // exception.
        try
        {
            if (request.Local)
                return Current = await PairLocallyAsync(ct);

            var url = request.PanelUrl.Trim().TrimEnd('/');
            var code = await ReadAsync<PairingCode>(
                await Http.PostAsJsonAsync($"{url}/api/pairing", new { config.NodeId, config.NodeName }, ct), ct);
            // Current must hold this exact view before the wait starts, because the wait runs only
            // while Current is this instance.
            var waiting = Current = new PairingView("waiting", code.Code, code.ApproveUrl, url, code.ExpiresAt);
            // Not awaited, so the caller gets the code to show at once. It takes no token; it ends
            // when the code expires, the pairing fails or Current is replaced.
            _ = WaitForApprovalAsync(waiting, code.PollToken);
            return waiting;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // The caller's own cancellation is not caught here and reaches the caller.
            return Current = new("failed", PanelUrl: request.PanelUrl, Error: $"The panel could not pair this node: {ex.Message}");
        }
    }

    private async Task<PairingView> PairLocallyAsync(CancellationToken ct)
    {
        var path = LocalPanelFile.ResolvePath();
        if (LocalPanelFile.TryRead(path) is not { } file)
            return new("failed", Error: $"No panel on this machine: {path} is missing.");

        // The secret and tenant come from the same file read as the URL.
        var url = file.Url.TrimEnd('/');
        var answer = await ReadAsync<PairingAnswer>(await Http.PostAsJsonAsync($"{url}/api/local/pair",
            new LocalPairRequest(file.Secret, config.NodeName, RuntimeInformation.OSDescription, NodeVersion.Current), ct), ct);
        // The panel's tenant is used where it names one, else the tenant in the local panel file.
        return await PairedAsync(url, answer.NodeSecret!, answer.Tenant ?? file.Tenant, ct);
    }

    /// <summary>Asks the panel every two seconds whether the code was approved, until it expires or another pairing starts.</summary>
    private async Task WaitForApprovalAsync(PairingView waiting, string pollToken)
    {
        try
        {
            // Compared by reference because PairingView is a record: a newer pairing with the same
            // values would count as equal and keep this loop alive.
            while (ReferenceEquals(Current, waiting))
            {
                // The two-second wait comes before the first poll, so the panel is not asked
                // straight after it hands out the code.
                await Task.Delay(TimeSpan.FromSeconds(2));
                var answer = await Http.GetFromJsonAsync<PairingAnswer>($"{waiting.PanelUrl}/api/pairing/{pollToken}");
                // Checked again after the delay and the request, since another pairing may have
                // started in between; its result must not be overwritten.
                if (!ReferenceEquals(Current, waiting) || answer?.Status == "pending")
                    continue;
                // An approval without a secret, a null answer or any status other than "pending"
                // ends as expired. Setting Current ends the loop either way.
                Current = answer is { Status: "approved", NodeSecret.Length: > 0 }
                    ? await PairedAsync(waiting.PanelUrl!, answer.NodeSecret, answer.Tenant, CancellationToken.None)
                    : waiting with { Phase = "expired", Error = "The code was not approved in time." };
            }
        }
        catch (Exception ex)
        {
            // Errors from the background loop are logged here, since no caller is left to see
            // them.
            logger.LogWarning("Pairing with {Panel} failed: {Message}", waiting.PanelUrl, ex.Message);
            // A failure is recorded only if no newer pairing has replaced this one.
            if (ReferenceEquals(Current, waiting))
                Current = waiting with { Phase = "failed", Error = ex.Message };
        }
    }

    private async Task<PairingView> PairedAsync(string url, string secret, string? tenant, CancellationToken ct)
    {
        // The URL and secret are set before the save so both are written together. The claim
        // fields are cleared and the link is enabled in the same save.
        config.Panel.Url = url;
        config.Panel.NodeSecret = secret;
        config.Panel.ClaimCode = "";
        config.Panel.RedeemedClaim = "";
        config.Panel.Enabled = true;
        // The config is saved before the link is activated, because the link reads its URL and
        // credential once, when it starts.
        await store.SaveAsync(config, "node", ct);
        logger.LogInformation("Paired with the panel at {Panel} (tenant '{Tenant}'); its credential has been saved.", url, tenant);

        // This runs only after a successful save; if the save throws, the link stays off and the
        // pairing reports failed.
        agent.Activate();
        return new PairingView("paired", PanelUrl: url, Tenant: tenant);
    }

    /// <summary>The panel's refusal text rather than only its status code.</summary>
    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken ct)
    {
        // The response is disposed on both the refusal path and the success path.
        using (response)
        {
            // The body is put into the exception so the panel's refusal text reaches the user,
            // e.g. "403 Pairing is closed".
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"{(int)response.StatusCode} {await response.Content.ReadAsStringAsync(ct)}");
            // A body of JSON null counts as a failure rather than a null result.
            return await response.Content.ReadFromJsonAsync<T>(ct) ?? throw new HttpRequestException("The panel answered nothing.");
        }
    }

    /// <summary>The panel's answer to a pairing request: the code to show, and the token to ask about it with.</summary>
    private sealed record PairingCode(string Code, string ApproveUrl, DateTimeOffset ExpiresAt, string PollToken);

    /// <summary>Where a pairing stands at the panel: pending, expired, or approved with the node's secret.</summary>
    private sealed record PairingAnswer(string Status, string? Tenant, string? NodeSecret);
}
