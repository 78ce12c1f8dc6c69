using Ignite.Configuration;
using Ignite.Node.Configuration;
using Ignite.Node.Web;
using Ignite.Security;

using Role = Ignite.Security.Role;

namespace Ignite.Node.Hosting;

/// <summary>
/// First-run bootstrap for the node.
///
/// Confirms the node id, mints an initial API token and applies command-line
/// overrides. The plaintext token is handed back for the console banner and is
/// never written to disk.
/// </summary>
public static class NodeBootstrap
{
    /// <summary>
    /// Loads state that should exist before the heavy subsystems start, and
    /// returns what just happened so the caller can report it.
    /// </summary>
    public static async Task<FirstRunInfo?> EnsureConfiguredAsync(
        NodeConfig config,
        IConfigStore store,
        NodeCommandLine cli)
    {
        // A node with no saved id counts as new. The id set below is saved with everything else,
        // so only the first start reports IsNewNode.
        bool isFirstRun = string.IsNullOrEmpty(config.NodeId);
        bool changed = false;

        string? tokenPlaintext = null;

        if (isFirstRun)
        {
            // The "N" format is 32 hex digits with no hyphens. The slice keeps the first 16, which
            // is 64 random bits.
            config.NodeId = Guid.NewGuid().ToString("N")[..16];
            changed = true;
        }

        // A fresh node gets a token up front so the local web UI and managed
        // commands work without a login round-trip.
        if (config.Web.ApiTokens.Count == 0)
        {
            var (plaintext, record) = ApiTokens.Create("initial", "owner");
            config.Web.ApiTokens.Add(record);
            tokenPlaintext = plaintext;
            changed = true;
        }

        // A null flag means it was not given, so the saved value is kept. The equality checks
        // avoid a save when nothing actually differs.
        if (cli.BindAddress is not null && config.Web.BindAddress != cli.BindAddress)
        {
            config.Web.BindAddress = cli.BindAddress;
            changed = true;
        }

        if (cli.Port is { } port && config.Web.Port != port)
        {
            config.Web.Port = port;
            changed = true;
        }

        // This only ever turns the web UI off. Leaving the flag off on a later start does not turn
        // a saved disabled UI back on.
        if (cli.NoWeb && config.Web.Enabled) { config.Web.Enabled = false; changed = true; }

        // The notice prints only when the saved value changes. Passing "--telemetry on" again on
        // every start prints nothing.
        if (cli.Telemetry is { } telemetryOn && config.Telemetry.Enabled != telemetryOn)
        {
            config.Telemetry.Enabled = telemetryOn;
            changed = true;

            // Say exactly what this turns on, the first time it is turned on.
            // A flag that silently begins reporting information is not a
            // social-contract opt-in, it is a quiet collection.
            if (telemetryOn)
            {
                Console.WriteLine();
                Console.WriteLine("Anonymous usage reporting is on. Once a day this node sends:");
                Console.WriteLine("  a random install id, generated here and tied to nothing else");
                Console.WriteLine("  the Ignite version");
                Console.WriteLine("  the operating system family and major version");
                Console.WriteLine("  which game backends are registered");
                Console.WriteLine("  how many instances exist");
                Console.WriteLine();
                Console.WriteLine("Not sent: node or instance names, world names, addresses,");
                Console.WriteLine("licence or tenant, player data, or anything about your worlds.");
                Console.WriteLine();
                Console.WriteLine("Turn it off at any time with --telemetry off.");
                Console.WriteLine();
            }
            else
            {
                Console.WriteLine("Anonymous usage reporting is off.");
            }
        }

        // A command-line URL wins over the saved one, so a reinstall or a moved
        // panel does not require editing files on the node.
        if (cli.PanelUrl is not null) { config.Panel.Url = cli.PanelUrl; config.Panel.Enabled = true; changed = true; }
        if (cli.LicenseKey is not null) { config.Panel.LicenseKey = cli.LicenseKey; changed = true; }

        if (cli.ClaimCode is not null)
        {
            // A code that was already redeemed only ever matches its own
            // fingerprint. Taking it as a new claim here would wipe the node's
            // secret, the user would have to mint a code, and the result would
            // be the same node reachable twice. So treat it as already spent.
            if (config.Panel.NodeSecret.Length > 0
                && PanelConfig.Fingerprint(cli.ClaimCode) == config.Panel.RedeemedClaim)
            {
                Console.WriteLine("This node already joined the panel with that claim code, so --claim is ignored. Leave it off from now on.");
            }
            else
            {
                config.Panel.ClaimCode = cli.ClaimCode;
                config.Panel.NodeSecret = "";   // force a redeem on next connect
                config.Panel.Enabled = true;
                changed = true;
            }
        }

        // A node reachable beyond loopback with no user and anonymous loopback
        // access would be wide open to anyone who can reach the port. That is
        // not a recoverable state to leave implicit, so this node gets a
        // first-run owner even though it never asked for users.
        string? adminPassword = null;

        // This runs after the bind and no-web overrides, so it judges the address this start will
        // actually use.
        bool needsOwner = !IsLoopbackBind(config.Web.BindAddress);
        if (config.Web.Enabled && needsOwner && config.Web.Users.Count == 0)
        {
            adminPassword = NodeUsers.GeneratePassword();

            var user = NodeUsers.Create("admin", adminPassword, Role.Owner.Name);
            // Forced, because the password has to be typed from this console
            // and would otherwise stay in terminal scrollback afterwards.
            user.MustChangePassword = true;

            config.Web.Users.Add(user);
            changed = true;
        }

        // One save covers every change above. An unchanged config is not rewritten.
        if (changed)
            await store.SaveAsync(config, "node");

        // Null means there is nothing to report. The token and password are non-null only on the
        // call that created them, so a restart never shows them again.
        return (isFirstRun || tokenPlaintext is not null || adminPassword is not null)
            ? new FirstRunInfo(isFirstRun, tokenPlaintext, adminPassword)
            : null;
    }

    private static bool IsLoopbackBind(string bind) =>
        bind is "127.0.0.1" or "::1" or "localhost";
}

public sealed record FirstRunInfo(bool IsNewNode, string? ApiToken, string? AdminPassword = null);
