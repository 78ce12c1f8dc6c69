/*
 * Checks two pieces of node hosting: the banner printed at start, and the command line a Windows
 * service is installed to run. The banner test swaps the global AnsiConsole for a plain-text
 * console that writes into a StringWriter. It restores the original console in a finally block, so
 * a failure cannot leave later tests writing to the wrong console. Square brackets in the name,
 * data folder and panel URL must print as literal text rather than being read as console markup.
 */
using Ignite.Core;
using Ignite.Node.Configuration;
using Ignite.Node.Hosting;
using Spectre.Console;

namespace Ignite.Node.Tests;

/// <summary>What the node's start prints, and the command line a service is installed to run.</summary>
public sealed class HostingTests
{
    [Fact]
    public void TheBannerShowsANameAndDataFolderWithBrackets()
    {
        var config = new NodeConfig { NodeName = "lab [2]", NodeId = "n1" };
        config.Panel.Enabled = true;
        config.Panel.Url = "http://[::1]:5901";
        var output = new StringWriter();
        var console = AnsiConsole.Console;
        // Ansi is off and the width is 200 so the output has no escape codes and no wrapped lines,
        // and plain substring checks can find each value.
        AnsiConsole.Console = AnsiConsole.Create(new AnsiConsoleSettings { Ansi = AnsiSupport.No, Out = new AnsiConsoleOutput(output) });
        AnsiConsole.Console.Profile.Width = 200;
        try
        {
            IgniteBanner.Print(config, new IgniteNodePaths("/srv/[ignite]"), null);
        }
        finally
        {
            AnsiConsole.Console = console;
        }

        Assert.Contains("lab [2] (n1)", output.ToString());
        Assert.Contains("[ignite]", output.ToString());
        Assert.Contains("http://[::1]:5901", output.ToString());
    }

    [Fact]
    public void AServicesDataFolderEndingInABackslashKeepsItsClosingQuote()
    {
        var options = new NodeService.ServiceOptions("IgniteNode", false, ["--port", "8477"]);

        // The data path ends in a backslash, so the expected line doubles it; a single backslash
        // would escape the closing quote and merge the rest of the line into the path.
        Assert.Equal(@"C:\Ignite\ignite.exe --data ""D:\Game Servers\\"" --service-name IgniteNode --port 8477",
            NodeService.CommandLine(@"C:\Ignite\ignite.exe", @"D:\Game Servers\", options, service: true));
    }
}
