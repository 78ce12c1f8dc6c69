using Ignite.Core;
using Ignite.Node.Configuration;
using Ignite.Node.Updates;

using Spectre.Console;

namespace Ignite.Node.Hosting;

/// <summary>
/// Startup banner shown when the node is running attached to the console.
/// </summary>
public static class IgniteBanner
{
    /// <summary>
    /// Order on screen: logo, the summary grid, the one-time secrets, the exposure warning, then
    /// the help line. Secrets appear only when firstRun carries them, so a null firstRun prints
    /// none of the middle panels.
    /// </summary>
    public static void Print(NodeConfig config, IgniteNodePaths paths, FirstRunInfo? firstRun)
    {
        // The mark alone carries the brand. The product name is not repeated in
        // text, which also keeps the legal trademark question contained to one
        // decision rather than appearing on every start of every server.
        AnsiConsole.Write(new Markup(
            "[orange1] ___ ___ _  _ ___ _____ ___ [/]\n" +
            "[orange1]|_ _/ __| \\| |_ _|_   _| __|[/]\n" +
            "[orange1] | | (_ | .` || |  | | | _| [/]\n" +
            "[orange1]|___\\___|_|\\_|___| |_| |___|[/]\n"));

        string version = NodeVersion.Current;

        var grid = new Grid()
            .AddColumn().AddColumn();

        grid.AddRow("[grey]Version[/]", version);
        // Config values are escaped because Spectre treats square brackets as markup tags. A node
        // name or path containing them would otherwise fail to render. The literal
        // "[grey]disabled[/]" style fallbacks are deliberately left unescaped.
        grid.AddRow("[grey]Node[/]", $"{config.NodeName.EscapeMarkup()} [grey]({config.NodeId.EscapeMarkup()})[/]");
        grid.AddRow("[grey]Data[/]", paths.Root.EscapeMarkup());
        grid.AddRow("[grey]Web UI[/]",
            config.Web.Enabled ? $"http://{config.Web.BindAddress}:{config.Web.Port}".EscapeMarkup() : "[grey]disabled[/]");
        grid.AddRow("[grey]Panel[/]", config.Panel.Enabled ? config.Panel.Url.EscapeMarkup() : "[grey]standalone[/]");
        AnsiConsole.Write(grid);
        AnsiConsole.WriteLine();

        // The null-conditional also covers a null firstRun. The token and the password panels are
        // independent, so either, both or neither may show.
        if (firstRun?.ApiToken is not null)
        {
            AnsiConsole.Write(new Panel(new Markup(
                "[bold]This token is shown once and cannot be recovered.[/]\n\n" +
                $"[green]{firstRun.ApiToken.EscapeMarkup()}[/]\n\n" +
                "[grey]Use it as[/] Authorization: Bearer <token> [grey]against the API.[/]\n" +
                "[grey]Lost it? Delete the entry in config/node.yaml and restart to mint a new one.[/]"))
            {
                Header = new PanelHeader(" API token "),
                BorderStyle = new Style(Color.Green),
            });
            AnsiConsole.WriteLine();
        }

        if (firstRun?.AdminPassword is not null)
        {
            AnsiConsole.Write(new Panel(new Markup(
                "[bold]This node is reachable beyond loopback, so an account was created.[/]\n\n" +
                $"[grey]Sign in :[/] [green]admin[/]\n" +
                $"[grey]Password:[/] [green]{firstRun.AdminPassword.EscapeMarkup()}[/]\n\n" +
                "[grey]Shown once. Change it after signing in.[/]"))
            {
                Header = new PanelHeader(" Administrator account "),
                BorderStyle = new Style(Color.Green),
            });
            AnsiConsole.WriteLine();
        }

        // Make the exposure visible. Anonymous loopback access only applies
        // when the node is actually bound to loopback, so calling this out is
        // the thing that stops "--bind 0.0.0.0" from looking safe.
        if (config.Web is { Enabled: true, AllowAnonymousLoopback: true }
            && config.Web.BindAddress is not ("127.0.0.1" or "::1" or "localhost"))
        {
            // The loopback test is an exact, case-sensitive string match. So "LOCALHOST", "[::1]"
            // or any other 127.x address still counts as exposed and gets this panel.
            AnsiConsole.Write(new Panel(new Markup(
                $"The web UI is bound to [yellow]{config.Web.BindAddress.EscapeMarkup()}[/], not loopback.\n" +
                "Anonymous loopback access is ignored in this configuration, so every request needs a token.\n" +
                "[grey]Put a TLS-terminating reverse proxy in front before exposing this publicly.[/]"))
            {
                Header = new PanelHeader(" Network exposure "),
                BorderStyle = new Style(Color.Yellow),
            });
            AnsiConsole.WriteLine();
        }

        AnsiConsole.MarkupLine("[grey]Type[/] help [grey]for commands, or[/] quit [grey]to shut down.[/]");
        AnsiConsole.WriteLine();
    }
}
