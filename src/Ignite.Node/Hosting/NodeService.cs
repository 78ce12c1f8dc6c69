using System.Diagnostics;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Security.Principal;

using Ignite.Node.Configuration;

using Microsoft.Extensions.Hosting.WindowsServices;

using Spectre.Console;
using Spectre.Console.Rendering;

namespace Ignite.Node.Hosting;

/// <summary>Installing the node as a Windows service, and removing it.</summary>
/// <remarks>
/// <para>
/// A service runs when nobody is signed in, which is what most servers want: Space Engineers keeps running
/// when you close the console window or log out. It also has no desktop, which is what Space Engineers 2
/// does not have - the game host is the game's own client and needs one. So services install has two
/// shapes, and SE2 is the reason for the other one:
/// </para>
/// <list type="bullet">
/// <item><c>ignite service install</c> - a Windows service, as <c>LocalSystem</c>. For every game but SE2.
/// Needs an administrator prompt, once.</item>
/// <item><c>ignite service install --at-logon</c> - a scheduled task running at sign-in, in your session, so
/// the game gets a desktop. For SE2, and for anything run from a desktop. Needs none of the above, and
/// closing the window it starts in stops the node.</item>
/// </list>
/// <para>
/// The service runs <i>the installed program</i>, not the one you ran: copy the program (or the node's data
/// folder, which is what matters) somewhere that stays put and install from there, because the service keeps
/// pointing at the file you gave it.
/// </para>
/// </remarks>
public static class NodeService
{
    /// <summary>The name it is installed under, and shown in <c>services.msc</c> / the Task Scheduler.</summary>
    public const string DefaultName = "IgniteNode";

    /// <summary>True when this process was started by the service control manager.</summary>
    public static bool IsService => OperatingSystem.IsWindows() && WindowsServiceHelpers.IsWindowsService();

    /// <summary>Handles <c>service &lt;...&gt;</c>. Windows only - the orchestrator runs under systemd elsewhere.</summary>
    public static int Run(string[] args, string dataDirectory)
    {
        // Exits with 2, the same code Usage returns for a command that cannot be served.
        if (!OperatingSystem.IsWindows())
        {
            AnsiConsole.MarkupLine("[red]Services are installed this way on Windows only.[/]"
                + " On Linux, use the systemd unit in docs/DEPLOY.md.");
            return 2;
        }

        // No verb gives "", which falls through to Usage. Lower-casing lets "INSTALL" work.
        var verb = args.Length > 0 ? args[0].ToLowerInvariant() : "";
        var options = ServiceOptions.Parse(args.Skip(1).ToArray());

        // Uninstall and status pick between the service and the task by --at-logon. They must be
        // given the same --at-logon and --name that were used at install.
        return verb switch
        {
            "install" => options.AtLogon ? InstallTask(options, dataDirectory) : InstallService(options, dataDirectory),
            "uninstall" => options.AtLogon
                ? Exec("schtasks.exe", "/Delete", "/TN", TaskName(options.Name), "/F")
                : Uninstall(options),
            "status" => options.AtLogon
                ? Exec("schtasks.exe", "/Query", "/TN", TaskName(options.Name), "/V", "/FO", "LIST")
                : Exec("sc.exe", "queryex", options.Name),
            _ => Usage(),
        };
    }

    // ---- The Windows service ----------------------------------------------------------------

    /// <summary>Starts the service again after about five seconds, from a separate command prompt.</summary>
    [SupportedOSPlatform("windows")]
    public static void ScheduleRestart(string serviceName)
    {
        // The name is written unescaped into a cmd.exe line. So only letters, digits, space,
        // hyphen, underscore and period are allowed. Any other character returns silently without
        // scheduling a restart.
        if (serviceName is not null
            && !serviceName.All(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '_' or '.'))
        {
            return;
        }
        // Written out whole: cmd.exe reads its command line as it stands, so an argument list's \" escapes would
        // reach sc.exe as part of the name.
        var psi = new ProcessStartInfo("cmd.exe") { UseShellExecute = false, CreateNoWindow = true };
        // Six pings a second apart give roughly five seconds. "&" runs sc.exe whatever ping
        // returns. The cmd process is not waited on.
        psi.Arguments = $"/c ping -n 6 127.0.0.1 >nul & sc.exe start \"{serviceName}\"";
        Process.Start(psi);
    }

    [SupportedOSPlatform("windows")]
    private static int InstallService(ServiceOptions options, string dataDirectory)
    {
        // Checked before anything runs, so a non-elevated prompt leaves nothing half-installed.
        if (!IsAdministrator())
        {
            AnsiConsole.MarkupLine("[red]Installing a service needs an administrator prompt.[/]"
                + " Open one (right-click Terminal, Run as administrator) and run this again.");
            return 1;
        }
        var exe = Environment.ProcessPath;
        if (exe is null)
        {
            AnsiConsole.MarkupLine("[red]Cannot tell where ignite.exe is.[/]");
            return 1;
        }
        // Only warns; the install carries on even when SE2 instances are found.
        WarnAboutDesktopGames(dataDirectory);

        // Only the service form carries --service-name; the at-logon task is built without it.
        var binPath = CommandLine(exe, dataDirectory, options, service: true);

        // `sc create` wants a leading space after each of these equals signs, and will carry on quietly
        // without one - leaving you under LocalSystem with no description.
        var created = Exec("sc.exe", "create", options.Name, "binPath=", binPath, "start=",
            "delayed-auto", "DisplayName=", "Ignite node");
        // If creation fails, for example because the name is already taken, sc's own error has
        // been shown. Its exit code is returned, and the existing service is not touched.
        if (created != 0)
        {
            return created;
        }
        // The exit codes of description and failure are ignored; neither stops the install. In the
        // failure settings, reset=86400 seconds means the failure count starts over after a day
        // without failures.
        Exec("sc.exe", "description", options.Name, $"Ignite: supervises game servers from {dataDirectory}."
            + " Web UI and API as configured in config/node.yaml.");

        // If the node itself fails, Windows starts it again: after ten seconds twice, then after a minute.
        Exec("sc.exe", "failure", options.Name, "reset=", "86400", "actions=",
            "restart/10000/restart/10000/restart/60000");

        // The start result becomes the command's exit code, so "installed but not started" still
        // reports failure.
        var started = Exec("sc.exe", "start", options.Name);
        AnsiConsole.MarkupLine(started == 0
            ? $"[green]Installed and started the service '{options.Name.EscapeMarkup()}'.[/] It starts with Windows,"
                + " and keeps your servers running when this window is closed."
            : $"Installed the service '{options.Name.EscapeMarkup()}', but it did not start; see above.");
        AnsiConsole.MarkupLine("It runs as the Local System account. Servers it starts run as that account too"
            + " - change it under services.msc > Log On if they need your own.");
        return started;
    }

    [SupportedOSPlatform("windows")]
    private static int Uninstall(ServiceOptions options)
    {
        if (!IsAdministrator())
        {
            AnsiConsole.MarkupLine("[red]Removing a service needs an administrator prompt.[/]");
            return 1;
        }
        try
        {
            // Reading Status of a service that does not exist throws InvalidOperationException,
            // which is caught below.
            using var service = new ServiceController(options.Name);
            if (service.Status is not ServiceControllerStatus.Stopped)
            {
                // A stop already under way is not requested again; it is only waited on.
                if (service.Status is not ServiceControllerStatus.StopPending)
                {
                    AnsiConsole.MarkupLine($"Stopping '{options.Name.EscapeMarkup()}' and the servers it runs...");
                    service.Stop();
                }
                // This waits up to 120 seconds. On timeout the deletion still goes ahead.
                service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(120));
            }
        }
        catch (InvalidOperationException)
        {
            // Not installed - which is exactly what is being asked for.
        }
        catch (System.ServiceProcess.TimeoutException)
        {
            AnsiConsole.MarkupLine("[yellow]It is still stopping after two minutes.[/] Removing it anyway;"
                + " Windows finishes the removal once it has stopped.");
        }
        return Exec("sc.exe", "delete", options.Name);
    }

    /// <summary>The command a service is installed to run: this executable, bound to its data folder.</summary>
    public static string CommandLine(string exe, string dataDirectory, ServiceOptions options, bool service)
    {
        // Example: exe C:\Ignite\ignite.exe, data D:\My Data\, name IgniteNode, pass-through
        // --port 8477 gives C:\Ignite\ignite.exe --data "D:\My Data\\" --service-name IgniteNode
        // --port 8477.
        var parts = new List<string> { Quote(exe), "--data", Quote(dataDirectory) };
        if (service)
        {
            parts.AddRange(["--service-name", Quote(options.Name)]);
        }
        // Pass-through arguments are quoted the same way, in their given order. An empty one
        // becomes "" so it is not lost.
        parts.AddRange(options.PassThrough.Select(Quote));
        return string.Join(' ', parts);
    }

    // ---- The scheduled task -----------------------------------------------------------------

    [SupportedOSPlatform("windows")]
    private static int InstallTask(ServiceOptions options, string dataDirectory)
    {
        // No administrator check: the task belongs to the signed-in user.
        var exe = Environment.ProcessPath;
        if (exe is null)
        {
            AnsiConsole.MarkupLine("[red]Cannot tell where ignite.exe is.[/]");
            return 1;
        }
        var command = CommandLine(exe, dataDirectory, options, service: false);

        // Runs at logon, as the signed-in user, with their limited token - so it gets a desktop, which a
        // service does not, and Space Engineers 2 will run. Belongs to the user, so no administrator
        // prompt.
        var created = Exec("schtasks.exe", "/Create", "/TN", TaskName(options.Name), "/SC", "ONLOGON",
            "/RU", Environment.UserName, "/TR", command, "/RL", "LIMITED", "/F");
        // /F replaces an existing task of the same name, so installing again overwrites it. On
        // failure only schtasks's own output explains why.
        if (created == 0)
        {
            AnsiConsole.MarkupLine($"[green]The node starts when {Environment.UserName.EscapeMarkup()} signs in[/], in that session"
                + " - which is what Space Engineers 2 needs. It is a normal window: closing it stops the node.");
        }
        return created;
    }

    /// <summary>The scheduled task's name, in an Ignite folder of the Task Scheduler.</summary>
    public static string TaskName(string name) => $"Ignite\\{name}";

    // ---- Help -------------------------------------------------------------------------------

    /// <summary>Quotes an argument for the Windows command line, so a data folder with a space in it survives;
    /// backslashes it ends in are doubled, or the last would escape the closing quote.</summary>
    private static string Quote(string value)
        => value.Length > 0 && !value.Any(c => char.IsWhiteSpace(c) || c == '"')
            ? value
            : "\"" + value.Replace("\"", "\\\"") + new string('\\', value.Length - value.TrimEnd('\\').Length) + "\"";

    /// <summary>Warns, rather than silently no-op'ing, when installing a service for a node that runs SE2.</summary>
    private static void WarnAboutDesktopGames(string dataDirectory)
    {
        // Without an instances folder there is nothing to warn about.
        var instances = Path.Combine(dataDirectory, "config", "instances");
        if (!Directory.Exists(instances))
        {
            return;
        }
        // A file matches only when a whole trimmed line equals "adapterId: se2", ignoring case. A
        // quoted value, extra spacing or a trailing comment is not recognised.
        var se2 = Directory.EnumerateFiles(instances, "*.yaml")
            .Where(file => File.ReadLines(file).Any(line => line.Trim().Equals("adapterId: se2",
                StringComparison.OrdinalIgnoreCase)))
            .ToList();
        if (se2.Count == 0)
        {
            return;
        }
        AnsiConsole.MarkupLine($"[yellow]This node has {se2.Count} Space Engineers 2 server(s).[/] SE2 runs the"
            + " game client, which needs a signed-in desktop, and a service has none - they will not start."
            + " Use [green]ignite service install --at-logon[/] for a node hosting SE2.");
    }

    // ---- Native process helpers --------------------------------------------------------------

    /// <summary>Whether this process may install a service: the Administrators group token, elevated.</summary>
    [SupportedOSPlatform("windows")]
    private static bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        // Under UAC a non-elevated administrator is not in this role, so this needs an elevated
        // prompt.
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>Runs a native tool with its output showing - the operator wants the real error from sc/schtasks.</summary>
    private static int Exec(string file, params string[] arguments)
    {
        // Output is not redirected, so sc and schtasks write straight to this console.
        // ArgumentList quotes each argument on its own.
        var psi = new ProcessStartInfo(file) { UseShellExecute = false };
        foreach (var argument in arguments)
        {
            psi.ArgumentList.Add(argument);
        }
        using var process = Process.Start(psi) ?? throw new InvalidOperationException($"{file} would not start.");
        // Waits with no timeout.
        process.WaitForExit();
        return process.ExitCode;
    }

    private static int Usage()
    {
        AnsiConsole.Write(new Spectre.Console.Markup(
            "[bold]ignite service[/] - keep the node running in the background\n\n"
            + "  ignite service install [grey][[--name <name>]] [[--data <dir>]] [[node options...]][/]\n"
            + "      A Windows service: starts with Windows, survives closing the console.\n"
            + "      Needs an administrator prompt. Not for Space Engineers 2.\n"
            + "  ignite service install --at-logon [grey][[--name <name>]] [[--data <dir>]][/]\n"
            + "      Start the node when you sign in, in your session. For Space Engineers 2.\n"
            + "  ignite service uninstall [grey][[--at-logon]] [[--name <name>]][/]\n"
            + "  ignite service status [grey][[--at-logon]] [[--name <name>]][/]\n\n"
            + "Node options after the service ones - [green]--port 8477[/], [green]--adapters torch[/] - are passed to it\n"
            + "each time it starts. The data folder is the one given, or the current one, made absolute.\n"));
        return 2;
    }

    public sealed record ServiceOptions(string Name, bool AtLogon, IReadOnlyList<string> PassThrough)
    {
        /// <summary>
        /// Unknown arguments are passed through in order. --name or --data as the last argument has
        /// no value, so it is passed through as is. With repeated --name, the last wins.
        /// </summary>
        public static ServiceOptions Parse(string[] args)
        {
            var name = DefaultName;
            var atLogon = false;
            var passThrough = new List<string>();
            for (var i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--name" when i + 1 < args.Length:
                        name = args[++i];
                        break;
                    case "--at-logon":
                        atLogon = true;
                        break;
                    case "--data" when i + 1 < args.Length:
                        // The value after --data is dropped here because the caller supplies the
                        // data folder.
                        i++; // skipped here; the data folder is passed in separately
                        break;
                    default:
                        passThrough.Add(args[i]);
                        break;
                }
            }
            return new ServiceOptions(name, atLogon, passThrough);
        }
    }
}
