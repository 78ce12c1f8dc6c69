using System.Globalization;
using System.Text;

namespace SteamCmdStandIn;

/// <summary>
/// Stands in for Valve's SteamCMD, which cannot be had here. It runs the <c>+command args</c> line Ignite
/// gives it (<c>+force_install_dir</c>, <c>+login anonymous</c>, <c>+app_update &lt;id&gt; [validate]</c>,
/// <c>+app_info_update</c>, <c>+app_info_print &lt;id&gt;</c>, <c>+quit</c>) against a local depot: the folder
/// <c>STEAMCMD_DEPOT</c> names holds one folder per app id, and "downloading" an app copies its folder into the
/// install directory. An app's build id is the time its newest depot file was written (Unix seconds), so
/// changing the depot publishes a new build. It prints SteamCMD's progress lines, writes
/// <c>steamapps/appmanifest_&lt;id&gt;.acf</c> and keeps SteamCMD's console log in <c>logs/console_log.txt</c>
/// beside itself.
/// </summary>
internal static class Program
{
    private static StreamWriter? _consoleLog;

    public static int Main(string[] args)
    {
        var home = AppContext.BaseDirectory;
        Directory.CreateDirectory(Path.Combine(home, "logs"));
        using var consoleLog = new StreamWriter(
            new FileStream(Path.Combine(home, "logs", "console_log.txt"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete),
            new UTF8Encoding(false)) { AutoFlush = true };
        _consoleLog = consoleLog;

        var depot = Environment.GetEnvironmentVariable("STEAMCMD_DEPOT");
        string? installDir = null;
        var loggedIn = false;

        Say("Steam Console Client (c) Valve Corporation (Ignite's stand-in)");
        Say("-- type 'quit' to exit --");
        Say("Loading Steam API...OK");

        foreach (var (command, parameters) in Commands(args))
        {
            switch (command)
            {
                case "force_install_dir" when parameters.Count == 1:
                    installDir = Path.GetFullPath(parameters[0]);
                    break;

                case "login" when parameters.FirstOrDefault() == "anonymous":
                    Say("Connecting anonymously to Steam Public...OK");
                    Say("Waiting for client config...OK");
                    Say("Waiting for user info...OK");
                    loggedIn = true;
                    break;

                case "login":
                    Say($"Logging in user '{parameters.FirstOrDefault()}' to Steam Public...FAILED (Invalid Password)");
                    break;

                case "app_info_update":
                    break;

                case "app_info_print" when parameters.Count == 1 && loggedIn:
                    PrintAppInfo(parameters[0], AppFolder(depot, parameters[0]));
                    break;

                case "app_update" when parameters.Count >= 1 && loggedIn:
                    if (!Update(parameters[0], AppFolder(depot, parameters[0]), installDir))
                        return 8;
                    break;

                case "app_info_print" or "app_update":
                    Say($"ERROR! Failed to install app '{parameters.FirstOrDefault()}' (No Connection)");
                    return 8;

                case "quit":
                    return 0;

                default:
                    Say($"Command not found: {command}");
                    break;
            }
        }

        return 0;
    }

    /// <summary>The command line as its <c>+command</c>s, each with the words after it.</summary>
    private static IEnumerable<(string Command, List<string> Parameters)> Commands(string[] args)
    {
        for (var i = 0; i < args.Length; i++)
        {
            if (!args[i].StartsWith('+'))
                continue;

            var command = args[i][1..].ToLowerInvariant();
            var parameters = new List<string>();
            while (i + 1 < args.Length && !args[i + 1].StartsWith('+'))
                parameters.Add(args[++i]);

            yield return (command, parameters);
        }
    }

    /// <summary>The depot folder of an app, or null when the depot does not have it.</summary>
    private static string? AppFolder(string? depot, string appId) =>
        depot is not null && appId.All(char.IsAsciiDigit) && Directory.Exists(Path.Combine(depot, appId))
            ? Path.Combine(depot, appId)
            : null;

    /// <summary>The app's build: when its newest file was written.</summary>
    private static string BuildOf(string folder) =>
        Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .Select(File.GetLastWriteTimeUtc)
            .DefaultIfEmpty(Directory.GetLastWriteTimeUtc(folder))
            .Max()
            .Subtract(DateTime.UnixEpoch).TotalSeconds.ToString("0", CultureInfo.InvariantCulture);

    private static void PrintAppInfo(string appId, string? folder)
    {
        if (folder is null)
        {
            Say($"No app info for AppID {appId} found, requesting...");
            return;
        }

        Say($"AppID : {appId}, change number : 0/0, last change : {DateTime.UtcNow:ddd MMM d HH:mm:ss yyyy}");
        Say($"\"{appId}\"\n{{\n\t\"common\"\n\t{{\n\t\t\"name\"\t\t\"{Path.GetFileName(folder)}\"\n\t}}\n" +
            $"\t\"depots\"\n\t{{\n\t\t\"branches\"\n\t\t{{\n\t\t\t\"public\"\n\t\t\t{{\n\t\t\t\t\"buildid\"\t\t\"{BuildOf(folder)}\"\n\t\t\t}}\n\t\t}}\n\t}}\n}}");
    }

    /// <summary>Copies the app from the depot into the install directory and records it there.</summary>
    private static bool Update(string appId, string? folder, string? installDir)
    {
        if (installDir is null)
        {
            Say("ERROR! Failed to install app '" + appId + "' (Missing configuration): Please set the game install path with force_install_dir");
            return false;
        }

        if (folder is null)
        {
            Say($"ERROR! Failed to install app '{appId}' (No subscription)");
            return false;
        }

        var build = BuildOf(folder);
        var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories);
        var total = files.Sum(f => new FileInfo(f).Length);
        long done = 0;

        Say($" Update state (0x3) reconfiguring, progress: 0.00 (0 / {total})");
        foreach (var directory in Directory.GetDirectories(folder, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(installDir, Path.GetRelativePath(folder, directory)));

        foreach (var file in files)
        {
            var target = Path.Combine(installDir, Path.GetRelativePath(folder, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
            done += new FileInfo(file).Length;
            Say(string.Create(CultureInfo.InvariantCulture, $" Update state (0x61) downloading, progress: {Percent(done, total):0.00} ({done} / {total})"));
        }

        Say(string.Create(CultureInfo.InvariantCulture, $" Update state (0x81) verifying update, progress: 100.00 ({total} / {total})"));

        Directory.CreateDirectory(Path.Combine(installDir, "steamapps"));
        File.WriteAllText(Path.Combine(installDir, "steamapps", $"appmanifest_{appId}.acf"),
            $"\"AppState\"\n{{\n\t\"appid\"\t\t\"{appId}\"\n\t\"Universe\"\t\t\"1\"\n\t\"installdir\"\t\t\"{Path.GetFileName(installDir)}\"\n" +
            $"\t\"StateFlags\"\t\t\"4\"\n\t\"LastUpdated\"\t\t\"{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}\"\n\t\"SizeOnDisk\"\t\t\"{total}\"\n" +
            $"\t\"buildid\"\t\t\"{build}\"\n}}\n");

        Say($"Success! App '{appId}' fully installed.");
        return true;
    }

    private static double Percent(long done, long total) => total == 0 ? 100 : 100.0 * done / total;

    /// <summary>Prints a line, and keeps it in the console log with SteamCMD's timestamp.</summary>
    private static void Say(string text)
    {
        Console.WriteLine(text);
        foreach (var line in text.Split('\n'))
            _consoleLog?.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {line}");
    }
}
