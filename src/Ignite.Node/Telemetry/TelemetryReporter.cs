using System.Net.Http.Json;
using System.Security.Cryptography;
using Ignite.Configuration;
using Ignite.Core.Instances;
using Ignite.Node.Configuration;
using Ignite.Node.Updates;

namespace Ignite.Node.Telemetry;

/// <summary>
/// POSTs an anonymous periodic count to the configured telemetry endpoint. The install id is a
/// random 128-bit value generated once and stored in the node settings: it counts installs, it
/// does not identify anyone.
/// </summary>
public sealed class TelemetryReporter(
    NodeConfig config,
    InstanceManager instances,
    IConfigStore configStore,
    ILogger<TelemetryReporter> logger) : BackgroundService
{
    /// <summary>
    /// One client serves the whole process. A report slower than 20 seconds is dropped and logged,
    /// and the next try comes only at the next beat.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    protected override async Task ExecuteAsync(CancellationToken stopping)
    {
        if (!config.Telemetry.Enabled)
        {
            logger.LogDebug("Telemetry is off.");
            return;
        }
        await EnsureInstallIdAsync();
        // Wait answers false once the node stops, so a node stopped within its first five minutes
        // never reports.
        if (!await Wait(TimeSpan.FromMinutes(5), stopping)) return; // first beat after startup
        // Held to 1 to 168 hours: a setting of 0 beats hourly and 500 weekly, so no value can spin
        // the loop.
        var interval = TimeSpan.FromHours(Math.Clamp(config.Telemetry.IntervalHours, 1, 168));
        while (!stopping.IsCancellationRequested)
        {
            await ReportAsync(stopping);
            if (!await Wait(interval, stopping)) return;
        }
    }

    private async Task EnsureInstallIdAsync()
    {
        // A stored id is kept across restarts, and only a missing or blank one is replaced.
        if (!string.IsNullOrWhiteSpace(config.Telemetry.InstallId)) return;
        // 16 random bytes give 32 lowercase hex characters.
        config.Telemetry.InstallId = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        await configStore.SaveAsync(config, "node");
        logger.LogInformation(
            "Generated a telemetry install id. It is random and identifies this install only for " +
            "counting; delete it from config/node.yaml to start a new one.");
    }

    internal async Task ReportAsync(CancellationToken ct)
    {
        try
        {
            // platforms is sorted, so the same adapters always give the same string.
            var body = new
            {
                installId = config.Telemetry.InstallId,
                version = NodeVersion.Current,
                os = Describe(),
                platforms = string.Join(',', instances.Adapters.Select(a => a.Id).Order()),
                instances = instances.Instances.Count
            };
            using var response = await Http.PostAsJsonAsync(config.Telemetry.Endpoint, body, ct);
            if (response.IsSuccessStatusCode)
                logger.LogDebug("Reported telemetry.");
            else
                logger.LogDebug("Telemetry endpoint answered {Status}.", (int)response.StatusCode);
        }
        // The client's own timeout cancels too; only the node stopping ends the reporter.
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            logger.LogDebug(e, "Could not report telemetry.");
        }
    }

    private static string Describe()
    {
        var os = OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsLinux() ? "Linux" : OperatingSystem.IsMacOS() ? "macOS" : "Other";
        // What the notice at --telemetry on promises: the family and major version, nothing more.
        return $"{os} {Environment.OSVersion.Version.Major}";
    }

    /// <summary>
    /// True when the whole span passed, false when ct cancelled it.
    /// </summary>
    private static async Task<bool> Wait(TimeSpan span, CancellationToken ct)
    {
        try { await Task.Delay(span, ct); return true; }
        catch (OperationCanceledException) { return false; }
    }
}
