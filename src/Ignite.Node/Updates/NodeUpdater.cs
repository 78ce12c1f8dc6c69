using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Ignite.Node.Configuration;
using Ignite.Node.Hosting;
using Serilog;

namespace Ignite.Node.Updates;

/// <summary>
/// The node's self-update, run once at start: asks <see cref="UpdatesConfig.Endpoint"/> for the newest node,
/// and when it is newer than this one, downloads its zip, checks its SHA-256, puts its files over this
/// program's and starts the new version in its place. Skipped with <c>--no-update</c>,
/// <c>IGNITE_NO_UPDATE</c> or <c>updates.enabled: false</c>; a hub that cannot be reached lets the start go on.
/// </summary>
public static class NodeUpdater
{
    /// <summary>
    /// The same 15 seconds also bounds the package download. Running out raises
    /// TaskCanceledException, which RunAsync answers by starting this version.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Web defaults match property names case-insensitively, so camelCase JSON fields fill
    /// NodeRelease.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <returns>Null to go on starting; otherwise the exit code to end this process with.</returns>
    public static async Task<int?> RunAsync(NodeConfig config, NodeCommandLine cli, string[] args)
    {
        if (cli.NoUpdate || !config.Updates.Enabled)
        {
            Log.Debug("Not looking for a newer node this start.");
            return null;
        }

        var latest = await FindUpdateAsync(config.Updates.Endpoint);
        if (latest is null)
        {
            return null;
        }

        // Taken before the update: once this program's file is moved aside, the path names the old one.
        var program = Environment.ProcessPath!;
        Log.Information("Updating this node from {Current} to {Latest}.", NodeVersion.Current, latest.Version);
        try
        {
            // A relative Download is resolved against the endpoint, taking the place of its last
            // path segment. An absolute one is used as given.
            await ApplyAsync(latest, new Uri(new Uri(config.Updates.Endpoint), latest.Download));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException
                                       or UnauthorizedAccessException or InvalidDataException)
        {
            Log.Warning("The update to {Latest} failed ({Reason}); starting this version.", latest.Version, ex.Message);
            return null;
        }

        return Relaunch(program, cli, args);
    }

    /// <summary>
    /// The newer node <paramref name="endpoint"/> offers, or null, logged in one line, when this one is the
    /// newest or the hub cannot be asked.
    /// </summary>
    internal static async Task<NodeRelease?> FindUpdateAsync(string endpoint)
    {
        NodeRelease? latest;
        try
        {
            latest = await Http.GetFromJsonAsync<NodeRelease>(endpoint, Json);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            Log.Information("Could not ask {Endpoint} for a newer node ({Reason}); starting this one.", endpoint, ex.Message);
            return null;
        }

        // Each of these counts as newest: a JSON null, an equal or older version, or a version
        // Version.TryParse cannot read. IsNewer drops any -suffix and +suffix first, so 1.4.0-beta
        // is not newer than 1.4.0.
        if (latest is null || !IsNewer(latest.Version, NodeVersion.Current))
        {
            Log.Information("This node ({Version}) is the newest.", NodeVersion.Current);
            return null;
        }
        return latest;
    }

    /// <summary>Whether <paramref name="latest"/> is a later version than <paramref name="current"/>.</summary>
    internal static bool IsNewer(string latest, string current) =>
        Version.TryParse(latest.Split('-', '+')[0], out var l)
        && Version.TryParse(current.Split('-', '+')[0], out var c)
        && l > c;

    private static async Task ApplyAsync(NodeRelease release, Uri download)
    {
        var package = await Http.GetByteArrayAsync(download);
        // ToHexString gives uppercase, hence the case-insensitive compare. A mismatch throws
        // before any file is touched.
        if (!Convert.ToHexString(SHA256.HashData(package)).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("the package's SHA-256 does not match the one the hub gave");

        // Each file is written beside its old self and moved over it: a running program's files can be
        // renamed where they cannot be overwritten.
        var root = Path.GetFullPath(AppContext.BaseDirectory);
        using var zip = new ZipArchive(new MemoryStream(package));
        // The files put in place so far, and whether each had an old self, to put back if a later one fails.
        var replaced = new List<(string Target, bool HadOld)>();
        try
        {
            // Entries with an empty Name are folders, and CreateDirectory below makes the folders
            // each file needs.
            foreach (var entry in zip.Entries.Where(e => e.Name.Length > 0))
            {
                var target = Path.GetFullPath(Path.Combine(root, entry.FullName));
                // An entry whose full path leaves the node's folder is refused, whether through ..
                // parts or a rooted name. The compare is case-sensitive.
                if (!target.StartsWith(root, StringComparison.Ordinal))
                    throw new InvalidDataException($"'{entry.FullName}' would land outside the node's folder");

                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Overwriting lets a .new file left by an earlier failed attempt be replaced.
                entry.ExtractToFile(target + ".new", overwrite: true);
                var hadOld = File.Exists(target);
                if (hadOld)
                    File.Move(target, target + ".old", overwrite: true);
                // Recorded before the final move, so if that move fails the rollback still puts
                // the .old file back.
                replaced.Add((target, hadOld));
                File.Move(target + ".new", target);
            }
        }
        catch
        {
            // Half an update is undone, so that this version starts as it was.
            foreach (var (target, hadOld) in replaced)
            {
                if (hadOld)
                    File.Move(target + ".old", target, overwrite: true);
                else if (File.Exists(target))
                    File.Delete(target);
            }
            // Rethrown so RunAsync logs it and, for the types it catches, starts this version.
            throw;
        }
    }

    /// <summary>Starts the updated node: the service again, or the same command line in this console.</summary>
    private static int Relaunch(string program, NodeCommandLine cli, string[] args)
    {
        // ScheduleRestart is left to bring up the new version, and this process ends with 0.
        if (OperatingSystem.IsWindows() && NodeService.IsService)
        {
            NodeService.ScheduleRestart(cli.ServiceName ?? NodeService.DefaultName);
            return 0;
        }

        var start = new ProcessStartInfo(program) { UseShellExecute = false };
        // Run through the dotnet host, the program is its first argument.
        if (Path.GetFileNameWithoutExtension(program) == "dotnet")
            start.ArgumentList.Add(typeof(NodeUpdater).Assembly.Location);
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        // The new version has just been fetched; it need not look again.
        start.ArgumentList.Add("--no-update");

        // The new node writes the same log files.
        Log.Information("Starting the updated node.");
        // After this, Serilog's static Log writes nowhere, so this process logs nothing more.
        Log.CloseAndFlush();
        // Ctrl+C reaches the new node as well; this one waits for it to shut down and hands on its exit code.
        Console.CancelKeyPress += (_, e) => e.Cancel = true;
        // The new node shares this console, and this process blocks until it exits.
        using var node = Process.Start(start)!;
        node.WaitForExit();
        return node.ExitCode;
    }

    /// <summary>What the hub's <c>node/latest</c> answers.</summary>
    internal sealed record NodeRelease(string Version, string Download, string Sha256);
}
