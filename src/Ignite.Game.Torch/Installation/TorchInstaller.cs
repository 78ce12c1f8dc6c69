using Ignite.Core.Installation;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;

namespace Ignite.Game.Torch.Installation;

/// <summary>
/// Installs Torch - the Space Engineers dedicated server wrapper - and what it
/// runs: the wrapper's own zip from Torch's build server, the dedicated server
/// behind it through steamcmd, and the Ignite bridge plugin the wrapper loads.
/// </summary>
public sealed class TorchInstaller
{
    /// <summary>
    /// One client is shared by every installer. Its 10-minute timeout covers a whole zip download,
    /// not just the headers.
    /// </summary>
    private static readonly HttpClient Download = Http.Create(TimeSpan.FromMinutes(10), followRedirects: true);
    private ILogger _logger;

    /// <summary>
    /// Steam's app id for the Space Engineers dedicated server that Torch
    /// wraps. The wrapper itself is not a Steam app - it is a zip extracted
    /// into a directory.
    /// </summary>
    public const int AppId = 298740;

    /// <summary>
    /// Torch's build server: the job on the master branch, with each good
    /// build kept under its number.
    /// </summary>
    private const string TorchJob = "https://build.torchapi.com/job/Torch/job/master";

    /// <summary>
    /// A copy of the bridge's contracts an older install left beside the
    /// plugin. It is removed on install, and while it is there the bridge is
    /// not current.
    /// </summary>
    private const string StaleContracts = "Ignite.Bridge.Contracts.dll";

    /// <summary>The files a bridge build consists of.</summary>
    private static readonly string[] BridgeParts =
    [
        "Ignite.TorchBridge.dll",
        "manifest.xml",
    ];

    public TorchInstaller(ILogger logger) => _logger = logger;

    /// <summary>
    /// Downloads the Torch wrapper into <paramref name="root"/> - the one zip,
    /// extracted in place - and returns the build number it downloaded, or
    /// <c>null</c> where that could not be read and the latest build was taken
    /// instead.
    /// </summary>
    public async Task<int?> InstallTorchAsync(string root, Action<string>? say = null, Action<GameProgress>? progress = null, CancellationToken ct = default)
    {
        Directory.CreateDirectory(root);

        // The build number, so the download and its messages can name it.
        var build = await LatestTorchBuildAsync(ct);
        // With no build number, the latest successful build is fetched under that name, so the
        // result is reported as null.
        var url = build is null
            ? $"{TorchJob}/lastSuccessfulBuild/artifact/bin/torch-server.zip"
            : $"{TorchJob}/{build}/artifact/bin/torch-server.zip";

        say?.Invoke(build is null ? "Downloading the latest Torch build." : $"Downloading Torch build {build}.");
        _logger.LogInformation("Downloading Torch from {Url} into {Root}.", url, root);

        // Downloaded to a file first, so that a download failing midway
        // leaves nothing half-extracted in the install directory.
        var zip = Path.Combine(Path.GetTempPath(), $"ignite-torch-{Guid.NewGuid():N}.zip");

        try
        {
            // Only the headers are awaited, so the body streams to disk instead of being buffered
            // whole in memory.
            using (var response = await Download.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                var total = response.Content.Headers.ContentLength;

                await using var source = await response.Content.ReadAsStreamAsync(ct);
                await using var file = File.Create(zip);

                var buffer = new byte[81920];
                var read = 0L;

                while (await source.ReadAsync(buffer, ct) is { } count and > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, count), ct);
                    read += count;
                    // The percentage appears only when the server sent a non-zero length; 40 MB
                    // read of 80 MB gives 50. Without a length the progress is indeterminate.
                    progress?.Invoke(new GameProgress("Downloading Torch", total > 0 ? 100.0 * read / total.Value : null));
                }
            }

            progress?.Invoke(new GameProgress("Extracting Torch", null));

            // The wrapper's archive holds Torch.Server.exe at its top level, so
            // it lands directly in the install directory.
            ZipFile.ExtractToDirectory(zip, root, overwriteFiles: true);
        }
        finally
        {
            // The temporary zip is removed whether extraction succeeded or not; a file still
            // locked is left behind.
            try { File.Delete(zip); } catch (IOException) { }
        }

        // The check runs after extraction, so a wrong archive has already overwritten files in
        // root before this throws.
        if (!File.Exists(Path.Combine(root, "Torch.Server.exe")))
        {
            throw new FileNotFoundException($"The Torch archive from {url} held no Torch.Server.exe at its top level.", Path.Combine(root, "Torch.Server.exe"));
        }

        say?.Invoke($"Torch{(build is null ? "" : $" build {build}")} is in place.");
        return build;
    }

    /// <summary>Torch's latest good build number, or <c>null</c> where it could not be read.</summary>
    private async Task<int?> LatestTorchBuildAsync(CancellationToken ct)
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The build number is only a label, so its query gets 15 seconds at most, linked to
            // the caller's token.
            timeout.CancelAfter(TimeSpan.FromSeconds(15));

            var json = await Download.GetStringAsync($"{TorchJob}/lastSuccessfulBuild/api/json?tree=number", timeout.Token);
            using var document = JsonDocument.Parse(json);

            return document.RootElement.TryGetProperty("number", out var number) && number.TryGetInt32(out var value)
                ? value
                : null;
        }
        catch (Exception x) when (x is HttpRequestException or JsonException || x is TaskCanceledException && !ct.IsCancellationRequested)
        {
            _logger.LogDebug(x, "Could not read Torch's latest build number.");
            return null;
        }
    }

    /// <summary>
    /// Installs the dedicated server for the Torch install at
    /// <paramref name="root"/> through steamcmd, with steamcmd's own files
    /// kept at <paramref name="steamCmdHome"/>.
    /// </summary>
    public async Task InstallGameAsync(string root, string steamCmdHome, Action<string>? say = null, CancellationToken ct = default)
    {
        // The Torch install must already exist; this method never creates root.
        if (!Directory.Exists(root))
        {
            throw new DirectoryNotFoundException($"No Torch install at {root}.");
        }

        // steamcmd will not install into a directory that contains steamcmd
        // itself, so its home may not lie inside the install.
        SteamCmd.RefuseInside(root, steamCmdHome, "steamCmdHome");

        // Before steamcmd, so that it installs through the junction this lays;
        // and copies of steamcmd Torch left inside the install are moved out
        // of its way.
        PrepareRelocatedBinaries(root, say);
        // An existing steamcmd is moved out before the install, so steamcmd is not downloaded
        // again and the install directory no longer contains it.
        AdoptTorchSteamCmd(root, steamCmdHome, say);

        await new SteamCmd(_logger).InstallAsync(
            new SteamCmdInstall(AppId, root, steamCmdHome, "Space Engineers dedicated server", () => TorchLayout.Inspect(root).HasGame),
            say,
            ct);

        var layout = TorchLayout.Inspect(root);
        _logger.LogInformation("Dedicated server installed into {Binaries}.", layout.GameBinaries);
        say?.Invoke($"Dedicated server ready at {layout.GameBinaries}.");
    }

    /// <summary>
    /// Reads one line of steamcmd's output into the progress it reports, or
    /// <c>null</c> where it reports none.
    /// </summary>
    public static GameProgress? ParseProgress(string line) => ParseUpdate(line)?.progress;

    /// <summary>
    /// Reads one line of steamcmd's output into the progress it reports and
    /// the preparation step it belongs to, or <c>null</c> where it reports
    /// no progress.
    /// </summary>
    public static (GameProgress progress, TorchStep? step)? ParseUpdate(string line)
    {
        if (SteamCmd.ParseUpdate(line, "the dedicated server") is not (var progress, var step))
        {
            return null;
        }

        // A steamcmd step with no Torch counterpart keeps its progress but has no step.
        var torchStep = step switch
        {
            SteamCmdStep.SetUp => TorchStep.SetUpSteamCmd,
            SteamCmdStep.Download => TorchStep.DownloadGame,
            SteamCmdStep.CheckFiles => TorchStep.CheckFiles,
            SteamCmdStep.InstallFiles => TorchStep.InstallFiles,
            _ => (TorchStep?)null,
        };

        return (progress, torchStep);
    }

    /// <summary>
    /// Whether the bridge installed under <paramref name="root"/> is the build
    /// <paramref name="source"/> contains, byte for byte, so that a start can
    /// skip copying it again.
    /// </summary>
    public static bool BridgeIsCurrent(string root, string source)
    {
        var directory = Path.Combine(root, "Plugins", "IgniteBridge");

        foreach (var part in BridgeParts)
        {
            var from = Path.Combine(source, part);
            var to = Path.Combine(directory, part);

            // A build missing a part gives false, so the install runs and reports which part is
            // missing.
            if (!File.Exists(from))
            {
                // No build to compare against.
                return false;
            }

            if (!File.Exists(to))
            {
                // Never installed here.
                return false;
            }

            try
            {
                if (!File.ReadAllBytes(from).AsSpan().SequenceEqual(File.ReadAllBytes(to)))
                {
                    return false;
                }
            }
            catch (IOException)
            {
                // Locked, as by a running plugin - taken as current, since it
                // could not be replaced now anyway.
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return true;
            }
        }

        // Even with every part matching, a leftover contracts file makes the bridge not current,
        // so the next install runs and deletes it.
        return !File.Exists(Path.Combine(directory, StaleContracts));
    }

    /// <summary>
    /// Copies a bridge build from <paramref name="source"/> into
    /// <c>Plugins/IgniteBridge</c>, replacing the one that was there, and
    /// removes the stale contracts an older install left beside it.
    /// </summary>
    public Task InstallBridgeAsync(string root, string source, Action<string>? say = null, CancellationToken ct = default)
    {
        if (!Directory.Exists(source))
        {
            throw new DirectoryNotFoundException($"No bridge plugin build at {source}.");
        }

        // Every part is checked before any is copied, so an incomplete build never replaces a
        // working one.
        var missing = BridgeParts.Where(part => !File.Exists(Path.Combine(source, part))).ToList();
        if (missing.Count > 0)
        {
            throw new FileNotFoundException($"{source} is not a bridge plugin build; it has no {string.Join(" or ", missing)}.");
        }

        var directory = Path.Combine(root, "Plugins", "IgniteBridge");
        Directory.CreateDirectory(directory);

        foreach (var part in BridgeParts)
        {
            // Cancellation is checked only between files, so a cancelled install can leave old and
            // new parts side by side.
            ct.ThrowIfCancellationRequested();
            File.Copy(Path.Combine(source, part), Path.Combine(directory, part), overwrite: true);
        }

        var stale = Path.Combine(directory, StaleContracts);
        if (File.Exists(stale))
        {
            File.Delete(stale);
        }

        _logger.LogInformation("Bridge plugin copied from {Source} to {Target}.", source, directory);
        say?.Invoke($"Bridge plugin installed into {directory}.");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Where there is no steamcmd at <paramref name="home"/> yet, moves a copy
    /// Torch left inside the install there instead, since steamcmd will not
    /// install into a directory that contains it.
    /// </summary>
    private void AdoptTorchSteamCmd(string root, string home, Action<string>? say)
    {
        // A steamcmd already at home is kept, and any copies inside the install are left where
        // they are.
        if (File.Exists(SteamCmd.ExecutableIn(home)))
        {
            return;
        }

        foreach (var existing in TorchSteamCmds(root))
        {
            if (Adopt(existing, home, say))
            {
                return;
            }
        }
    }

    /// <summary>The copies of steamcmd an install's directory already holds.</summary>
    private static IEnumerable<string> TorchSteamCmds(string root)
    {
        // Torch's steam/steamcmd location is tried first, and only the first copy that moves is
        // adopted.
        foreach (var directory in new[] { Path.Combine(root, "steam", "steamcmd"), Path.Combine(root, "steamcmd") })
        {
            if (File.Exists(Path.Combine(directory, "steamcmd.exe")))
            {
                yield return directory;
            }
        }
    }

    /// <summary>
    /// Moves an existing copy of steamcmd to <paramref name="home"/>.
    /// </summary>
    /// <param name="existing">Where a copy of steamcmd was found.</param>
    /// <returns>false where it could not be moved, leaving the install to
    /// download a copy after all.</returns>
    private bool Adopt(string existing, string home, Action<string>? say)
    {
        try
        {
            // The home's parent may not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(home)!);
            // If home already exists as a directory, the move fails with an IOException, which is
            // caught below.
            Directory.Move(existing, home);
            _logger.LogInformation("Adopted the steamcmd at {Existing}, now at {Home}.", existing, home);
            say?.Invoke($"Using the steamcmd Torch downloaded, moved out of {existing} - steamcmd will not install into a directory that contains it.");
            return true;
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
            // The copy stays put and steamcmd is downloaded after all.
            _logger.LogDebug(x, "Could not adopt the steamcmd at {Existing}.", existing);
            return false;
        }
    }

    /// <summary>
    /// On Windows, links <c>DedicatedServer64</c> in the install onto an empty
    /// <c>game/DedicatedServer64</c>, where there is nothing at
    /// <c>DedicatedServer64</c> yet, so that the server installed there lands
    /// in the directory behind the junction.
    /// </summary>
    private void PrepareRelocatedBinaries(string root, Action<string>? say)
    {
        // Junctions exist only on Windows; elsewhere steamcmd installs straight into root.
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        var junction = Path.Combine(root, "DedicatedServer64");
        var holder = Path.Combine(root, "game", "DedicatedServer64");

        // Anything already at DedicatedServer64, whether a real folder or an earlier junction, is
        // left as it is.
        if (Directory.Exists(junction) || !Directory.Exists(holder))
        {
            return;
        }

        // Only an empty holder is linked, ahead of steamcmd filling it
        // through the junction.
        if (Directory.EnumerateFileSystemEntries(holder).Any())
        {
            return;
        }

        try
        {
            // mklink is built into cmd, so it runs through cmd.exe; ArgumentList quotes paths that
            // contain spaces.
            using var creator = Process.Start(new ProcessStartInfo("cmd.exe")
            {
                ArgumentList = { "/c", "mklink", "/J", junction, holder },
                UseShellExecute = false,

                // mklink's own reply is not wanted on the console.
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });

            creator?.WaitForExit();

            // Success is judged by the junction existing, not by the exit code, so a failed mklink
            // passes silently.
            if (Directory.Exists(junction))
            {
                say?.Invoke($"Linked {junction} onto {holder}, which this Torch build wants.");
            }
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
            _logger.LogDebug(x, "Could not create the DedicatedServer64 junction.");
        }
    }
}
