namespace Ignite.Node.Configuration;

/// <summary>The node's configuration, with the defaults a new node starts from.</summary>
public sealed class NodeConfig
{
    public string NodeId { get; set; } = "";
    /// <summary>Shown in the panel next to this node. Defaults to the machine name.</summary>
    public string NodeName { get; set; } = Environment.MachineName;
    /// <summary>
    /// Each section starts as its own instance, so a config that leaves a section out still gets
    /// that section's defaults.
    /// </summary>
    public WebConfig Web { get; set; } = new();
    public PanelConfig Panel { get; set; } = new();
    public LoggingConfig Logging { get; set; } = new();
    public TelemetryConfig Telemetry { get; set; } = new();
    public UpdatesConfig Updates { get; set; } = new();
    public BackupsConfig Backups { get; set; } = new();
    public GameUpdatesConfig GameUpdates { get; set; } = new();
    /// <summary>Where a plugin's files are fetched from once its hash is pinned - the package catalogue IS the plugin repository.</summary>
    public HubPluginsConfig HubPlugins { get; set; } = new();
}

/// <summary>Where plugins come from - published versions in the package catalogue, hash-pinned at install.</summary>
public sealed class HubPluginsConfig
{
    public string Endpoint { get; set; } = "https://hub.example/api/v1";
}

public sealed class UpdatesConfig
{
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// This shares its base address with the plugin endpoint but is set separately; changing one
    /// does not move the other.
    /// </summary>
    public string Endpoint { get; set; } = "https://hub.example/api/v1/node/latest";
}

public sealed class BackupsConfig
{
    /// <summary>Scheduled backups to keep per server. Manual and pre-update backups are never pruned.</summary>
    public int Keep { get; set; } = 20;
}

public sealed class GameUpdatesConfig
{
    public int CheckMinutes { get; set; }
    public bool Automatic { get; set; }
    public List<int> WarnMinutes { get; set; } = [15, 5];
    public bool BackupFirst { get; set; } = true;
    public int StopGraceSeconds { get; set; } = 90;
}

public sealed class WebConfig
{
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Loopback by default: the node is unreachable from outside this machine until this is changed.
    /// </summary>
    public string BindAddress { get; set; } = "127.0.0.1";
    public int Port { get; set; } = 8080;
    public List<ApiTokenConfig> ApiTokens { get; set; } = [];
    /// <summary>The web UI's own users. Passwords are hashed; the web tokens above are how a program uses the API.</summary>
    public List<NodeUserConfig> Users { get; set; } = [];
    public int SessionHours { get; set; } = 12;
    /// <summary>Whether a browser on this machine may use the UI without signing in.</summary>
    public bool AllowAnonymousLoopback { get; set; } = true;
    public List<string> CorsOrigins { get; set; } = [];
}

public sealed class ApiTokenConfig
{
    public string Name { get; set; } = "";
    public string Prefix { get; set; } = "";
    public string Hash { get; set; } = "";
    public string Salt { get; set; } = "";
    /// <summary>
    /// A token with no role set gets "owner", unlike a UI user, whose default is "viewer".
    /// </summary>
    public string Role { get; set; } = "owner";
    /// <summary>
    /// The default is taken when the object is constructed, so an entry read without this value
    /// carries the time it was loaded, not when it was made.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? ExpiresAt { get; set; }
}

/// <summary>A login to the web UI, with the role it can act as.</summary>
public sealed class NodeUserConfig
{
    public string Name { get; set; } = "";
    public string Hash { get; set; } = "";
    public string Salt { get; set; } = "";
    public string Role { get; set; } = "viewer";
    /// <summary>Set at setup, so the UI forces a new password before anything else.</summary>
    public bool MustChangePassword { get; set; }
    /// <summary>
    /// As with tokens, a user read without this value gets the time of loading.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>Diagnostics sent to the telemetry endpoint at an interval; off by default.</summary>
public sealed class TelemetryConfig
{
    public bool Enabled { get; set; }
    public string Endpoint { get; set; } = "https://hub.example/api/v1/telemetry";
    public string InstallId { get; set; } = "";
    public int IntervalHours { get; set; } = 24;
}

/// <summary>Where the node identifies itself to a panel, and how it hears back - see <see cref="PanelConfig.Enabled"/>.</summary>
public sealed class PanelConfig
{
    public string Url { get; set; } = "";
    public string LicenseKey { get; set; } = "";
    /// <summary>The code printed at startup, kept so the panel can be handed it again after a restart.</summary>
    public string ClaimCode { get; set; } = "";
    /// <summary>
    /// What the node proves itself with once it has redeemed its claim code. Kept so the next connection
    /// needs no licence key at all.
    /// </summary>
    public string NodeSecret { get; set; } = "";
    /// <summary>Which claimed node the secret above is for - a second claim replaces both.</summary>
    public string RedeemedClaim { get; set; } = "";
    public bool StreamLogs { get; set; } = true;
    public bool AcceptRemoteCommands { get; set; } = true;
    public int ReconnectSeconds { get; set; } = 15;

    /// <summary>
    /// Whether the node asks a panel for anything at all. Off unless connecting was asked for - a panel's
    /// address in the config file is there ready for asking, not a request to send everything there.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>The fingerprint a claim code is recognised by: its letters and digits, upper-cased, hashed with SHA-256.</summary>
    public static string Fingerprint(string claimCode)
    {
        // Stripping everything but letters and digits and upper-casing invariantly means
        // "abcd-1234" and "ABCD 1234" give the same fingerprint. A null code throws before any
        // hashing.
        var clean = new string(claimCode.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        // Convert.ToHexString writes upper-case hex, 64 characters for a SHA-256 digest, so a
        // stored fingerprint must be compared in that form.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(clean)));
    }
}

/// <summary>The log level, and how many days of log files are kept.</summary>
public sealed class LoggingConfig
{
    public string Level { get; set; } = "Information";
    public int RetainDays { get; set; } = 14;
}
