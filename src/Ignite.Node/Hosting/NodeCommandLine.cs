using Spectre.Console;

namespace Ignite.Node.Hosting;

/// <summary>
/// Command-line arguments accepted by the node host. Kept separate from the
/// CLI application's command line because the node is a service-style process
/// that must start cleanly under a service manager with no console.
/// </summary>
public sealed record NodeCommandLine
{
    public string? DataDirectory { get; init; }
    public bool ShowHelp { get; init; }
    public int? Port { get; init; }
    public string? BindAddress { get; init; }

    /// <summary>Base URL of a hosted Ignite panel to connect out to.</summary>
    public string? PanelUrl { get; init; }

    /// <summary>Licence key, sent on connect so the panel can identify the tenant.</summary>
    public string? LicenseKey { get; init; }

    public bool NoWeb { get; init; }

    /// <summary>Do not contact the release feed this start. Also IGNITE_NO_UPDATE.</summary>
    public bool NoUpdate { get; init; }

    /// <summary>
    /// Turn anonymous telemetry on or off. This is how a node is switched off
    /// without editing the file.
    /// </summary>
    public bool? Telemetry { get; init; }

    /// <summary>
    /// Game backends this node should offer, by adapter id. Empty means all
    /// of what was found.
    /// </summary>
    public IReadOnlyList<string>? Adapters { get; init; }

    /// <summary>
    /// One-time code from the portal. Redeemed for a long-lived node secret on
    /// first connect and ignored afterwards.
    /// </summary>
    public string? ClaimCode { get; init; }

    /// <summary>
    /// Set by `ignite service install`.
    /// </summary>
    public string? ServiceName { get; init; }

    /// <summary>
    /// Malformed input never throws here. Unknown arguments are skipped, and a repeated flag keeps
    /// its last value.
    /// </summary>
    public static NodeCommandLine Parse(string[] args)
    {
        string? data = null;
        bool help = false;
        int? port = null;
        string? bind = null;
        string? panel = null;
        string? license = null;
        string? claim = null;
        string? serviceName = null;
        bool noWeb = false;
        bool noUpdate = false;
        string? adapters = null;
        bool? telemetry = null;

        // A value flag given as the last argument fails its guard, matches no case and is silently
        // ignored.
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "-h" or "--help":
                    help = true;
                    break;

                // The ++i consumes the next argument whatever it is. "--data --no-web" takes
                // "--no-web" as the directory.
                case "--data" when i + 1 < args.Length:
                    data = args[++i];
                    break;

                case "--port" when i + 1 < args.Length:
                    // A non-numeric value yields null, which keeps the saved port, and also clears
                    // an earlier valid --port. The range is not checked, so 0 or 70000 pass
                    // through.
                    port = int.TryParse(args[++i], out int p) ? p : null;
                    break;

                case "--bind" when i + 1 < args.Length:
                    bind = args[++i];
                    break;

                case "--panel" when i + 1 < args.Length:
                    panel = args[++i];
                    break;

                case "--license" when i + 1 < args.Length:
                    license = args[++i];
                    break;

                case "--claim" when i + 1 < args.Length:
                    claim = args[++i];
                    break;

                case "--service-name" when i + 1 < args.Length:
                    serviceName = args[++i];
                    break;

                case "--adapters" when i + 1 < args.Length:
                    adapters = args[++i];
                    break;

                case "--telemetry" when i + 1 < args.Length:
                    // Any other word, such as "maybe", means off rather than unset. Matching is
                    // case-insensitive.
                    string mode = args[++i].ToLowerInvariant();
                    telemetry = mode is "on" or "true" or "yes" or "1";
                    break;

                case "--no-web":
                    noWeb = true;
                    break;

                case "--no-update":
                    noUpdate = true;
                    break;
            }
        }

        // Flags win over environment variables. Only panel, licence, claim, no-update and adapters
        // have an environment fallback.
        return new NodeCommandLine
        {
            DataDirectory = data,
            ShowHelp = help,
            Port = port,
            BindAddress = bind,
            PanelUrl = panel ?? Env("IGNITE_PANEL_URL"),
            LicenseKey = license ?? Env("IGNITE_LICENSE"),
            ClaimCode = claim ?? Env("IGNITE_CLAIM"),
            ServiceName = serviceName,
            NoWeb = noWeb,
            NoUpdate = noUpdate || Env("IGNITE_NO_UPDATE") is not null,
            Telemetry = telemetry,
            Adapters = ParseAdapters(adapters),
        };
    }

    /// <summary>
    /// A blank or whitespace-only variable is treated as unset.
    /// </summary>
    private static string? Env(string name) =>
        Environment.GetEnvironmentVariable(name) is { } v && !string.IsNullOrWhiteSpace(v) ? v : null;

    /// <summary>
    /// Accepts a comma-separated list, from the flag or the environment.
    ///
    /// <para>
    /// An environment variable because this runs as a service and under a
    /// container, where editing a file is more friction than setting one line.
    /// Empty means “offer everything found”, which is what the setting has
    /// always meant, so the unset case is unchanged.
    /// </para>
    /// </summary>
    private static IReadOnlyList<string>? ParseAdapters(string? raw)
    {
        // The variable is read only when the flag is absent. "--adapters ''" is non-null, so the
        // variable is skipped and the result is null.
        raw ??= Env("IGNITE_ADAPTERS");
        if (string.IsNullOrWhiteSpace(raw)) return null;

        // For example, " Sim, sim ,,x" gives ["sim", "x"]. Ids are lowercased before duplicates
        // are removed, so case variants collapse.
        string[] ids = raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(static id => id.ToLowerInvariant())
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        // Input made only of commas ends up empty and is reported as null, the same as "offer
        // everything".
        return ids.Length > 0 ? ids : null;
    }

    public static void PrintHelp()
    {
        // In this markup a literal bracket must be doubled. "[[options]]" renders as "[options]",
        // and a single bracket would be read as a style tag.
        AnsiConsole.Write(new Markup("""
            [bold]ignite[/] - Space Engineers server manager

            [bold]Usage:[/]
              ignite [grey][[options]][/]

            [bold]Options:[/]
              --data <dir>      Node data directory (default: current directory)
              --bind <address>  Web UI bind address (default: 127.0.0.1)
              --port <n>        Web UI port (default: 8080)
              --no-web          Run headless, without the web UI
              --no-update       Do not look for a newer release this start.
                                Also [green]IGNITE_NO_UPDATE[/].
              --telemetry on|off  Anonymous usage reporting. Off by default; prints
                                exactly what it sends when you turn it on.
              --adapters <ids>  Comma-separated backends to offer, e.g. [green]sim[/].
                                Default: all. Also [green]IGNITE_ADAPTERS[/].
              --panel <url>     Connect to a hosted Ignite panel. Also [green]IGNITE_PANEL_URL[/]
              --license <key>   License key for the panel. Also [green]IGNITE_LICENSE[/]
              --claim <code>    One-time code from the portal. Also [green]IGNITE_CLAIM[/]
              -h, --help        Show this help

            [bold]Background:[/]
              ignite service install   Run as a Windows service. [green]ignite service[/] for more.

            [bold]First run[/] creates config/, plugins/ and instances/ under the data
            directory, and prints a one-time API token for the web UI.

            """));
    }
}
