using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Ignite.Game;
using Microsoft.Extensions.Logging;

namespace Ignite.Core.Installation;

/// <summary>
/// Installs a dedicated game server with steamcmd, the tool Valve already
/// maintains and every game server host already uses.
/// </summary>
/// <remarks>
/// steamcmd updates itself on first run, so that run is made on its own
/// before any install, and what it reports is not treated as a failure.
///
/// The install runs with <c>-force_install_dir</c> so steamcmd writes into the
/// chosen directory rather than the Steam library it keeps by default, which is
/// why no Steam installation is needed.
/// </remarks>
public sealed partial class SteamCmd(ILogger logger)
{
    private static readonly HttpClient Download = Http.Create(TimeSpan.FromMinutes(10), true);

    public const string ArchiveUrl = "https://steamcdn-a.akamaihd.net/client/installer/steamcmd.zip";

    private const int KeptLines = 40;

    /// <summary>
    /// steamcmd's own progress report: what it is doing and how far it has got.
    /// </summary>
    private static readonly Regex ProgressLine = new(
        @"Update state \(0x[0-9a-f]+\) (?<what>[a-z ]+), progress: (?<percent>\d+(?:\.\d+)?)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Where steamcmd lives, as <see cref="SteamCmdInstall.Home"/> asks.
    /// </summary>
    public static string ExecutableIn(string home) => Path.Combine(home, "steamcmd.exe");

    /// <summary>
    /// Installs the dedicated server described by <paramref name="install"/>.
    /// </summary>
    /// <param name="say">
    /// Called with what steamcmd says while it works. A long download produces
    /// no other sign of itself.
    /// </param>
    /// <exception cref="InvalidOperationException">The install directory holds no server afterwards.</exception>
    /// <exception cref="ArgumentException"><paramref name="install"/>.Home lies inside its directory.</exception>
    public async Task InstallAsync(SteamCmdInstall install, Action<string>? say = null,
        CancellationToken ct = default)
    {
        // Refused before anything is created or downloaded.
        RefuseInside(install.InstallDirectory, install.Home, nameof(install.Home));

        Directory.CreateDirectory(install.InstallDirectory);
        string exe = await EnsureAsync(install.Home, say, ct);
        // steamcmd's self-update run comes before the install, so it cannot interrupt it.
        await InitialiseAsync(exe, say, ct);

        string? failure = await UpdateAsync(exe, install, say, ct);

        // steamcmd stops the first time its connection drops, which on a slow
        // link happens to a download that is nearly complete. Run it once more.
        if (failure is not null)
        {
            say?.Invoke("That attempt failed. Trying once more.");
            logger.LogWarning("steamcmd failed, retrying once: {Failure}", failure);
            // The second attempt's failure replaces the first.
            failure = await UpdateAsync(exe, install, say, ct);
        }

        // Success is judged by what is on disk, not by the failure text. An install that reported
        // an error but landed still passes.
        if (!install.IsInstalled())
            throw new InvalidOperationException(
                $"The dedicated server is still not installed in {install.InstallDirectory}. {failure}");
    }

    /// <summary>
    /// Downloads steamcmd into <paramref name="home"/> unless it is already
    /// there, and returns the path of its executable.
    /// </summary>
    public async Task<string> EnsureAsync(string home, Action<string>? say, CancellationToken ct)
    {
        string exe = ExecutableIn(home);
        // An existing executable is reused as it is.
        if (File.Exists(exe))
            return exe;

        // Only reached when the executable is missing, so placing steamcmd in home yourself works
        // on any platform.
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException(
                $"Ignite can only fetch steamcmd on Windows so far. Install the server with your own steamcmd, or put steamcmd at {home}.");

        Directory.CreateDirectory(home);
        say?.Invoke("Downloading steamcmd.");
        logger.LogInformation("Downloading steamcmd into {Home}.", home);
        string zip = Path.Combine(home, "steamcmd.zip");

        // Both streams are closed before extraction reads the archive.
        await using (Stream response = await Download.GetStreamAsync(ArchiveUrl, ct))
        await using (FileStream file = File.Create(zip))
            await response.CopyToAsync(file, ct);

        // Overwrite, so files left by an earlier interrupted extract do not stop this one.
        ZipFile.ExtractToDirectory(zip, home, overwriteFiles: true);
        // If anything above throws, the archive stays behind. The next call downloads it again,
        // since the executable is still missing and File.Create truncates the old archive.
        File.Delete(zip);

        if (!File.Exists(exe))
            throw new FileNotFoundException("The steamcmd archive held no steamcmd.exe.", exe);
        return exe;
    }

    /// <summary>
    /// What steamcmd is doing with a game's own files, and how far it has got,
    /// named for people rather than after the chunks it moves.
    /// </summary>
    /// <param name="what">
    /// What those files are for, in the words of whoever is asking. steamcmd
    /// names a chunk of the work, never the thing the chunk is for.
    /// </param>
    public static GameProgress? ParseProgress(string line, string what = "the dedicated server")
        => ParseUpdate(line, what)?.Progress;

    /// <summary>
    /// <see cref="ParseProgress"/>, with the step the report belongs to as well
    /// as how far it had got.
    /// </summary>
    public static (GameProgress Progress, SteamCmdStep? Step)? ParseUpdate(
        string line, string what = "the dedicated server")
    {
        Match match = ProgressLine.Match(line);
        if (!match.Success) return null;

        // Invariant culture, so "12.5" parses the same on every locale.
        if (!double.TryParse(match.Groups["percent"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double percent))
            return null;

        (string Activity, SteamCmdStep? Step)? named = match.Groups["what"].Value.Trim().ToLowerInvariant() switch
        {
            "unknown" => null,

            "downloading" => ($"Downloading {what}", SteamCmdStep.Download),
            "verifying install" or "verifying update" => ($"Checking {what}'s files", SteamCmdStep.CheckFiles),

            "preallocating" => ($"Making room for {what}", SteamCmdStep.Download),
            "reconfiguring" => ($"Getting ready to download {what}", SteamCmdStep.Download),
            "committing" => ("Finishing the install", SteamCmdStep.InstallFiles),

            _ => ($"Installing {what} ({match.Groups["what"].Value.Trim().ToLowerInvariant()})", null),
        };
        // The "unknown" state drops the whole report. Any other unlisted state keeps steamcmd's
        // own word and carries no step. Percent is clamped into 0 to 100.
        return named is not { } found ? null : (new GameProgress(found.Activity, Math.Clamp(percent, 0, 100), null), found.Step);
    }

    /// <summary>
    /// The build steam is currently putting out for an app, read from the
    /// public branch rather than from <c>app_info_print</c> as a whole, where
    /// other branches carry build ids too.
    /// </summary>
    public async Task<string> LatestBuildAsync(int appId, string home, CancellationToken ct = default)
    {
        string exe = await EnsureAsync(home, say: null, ct);
        string app = appId.ToString(CultureInfo.InvariantCulture);
        var output = new StringBuilder();
        // A lock, because stdout and stderr are pumped at once and both append here.
        Lock gate = new();

        await RunAsync(exe, ["+login", "anonymous", "+app_info_update", "1", "+app_info_print", app, "+quit"],
            line => { using Lock.Scope _ = gate.EnterScope(); output.AppendLine(line); }, ct);

        return ParseLatestBuild(output.ToString())
               ?? throw new InvalidOperationException(
                   $"steamcmd did not say which build of app {appId} is current. It may be updating " +
                   "itself; checking again in a minute usually works.");
    }

    /// <summary>
    /// The public branch's build id, looked for only after the
    /// <c>branches</c> section begins.
    /// </summary>
    public static string? ParseLatestBuild(string appInfo)
    {
        // Null when there is no branches section at all.
        int branches = appInfo.IndexOf("\"branches\"", StringComparison.OrdinalIgnoreCase);
        if (branches < 0) return null;

        // The search starts at "branches". [^{}] keeps the match inside the public block: from
        // "public" { "buildid" "123" } it takes "123", and it never takes a buildid from another
        // branch.
        Match match = PublicBuild().Match(appInfo, branches);
        return match.Success ? match.Groups["id"].Value : null;
    }

    /// <summary>
    /// The build id recorded in an install's own manifest, or null for an
    /// install steamcmd knows nothing about. The manifest's first
    /// <c>buildid</c> is the one taken.
    /// </summary>
    public static string? InstalledBuild(string installDirectory, int appId)
    {
        string manifest = Path.Combine(installDirectory, "steamapps", $"appmanifest_{appId}.acf");
        // Inside the try, because the file can vanish or be locked between the check and the read.
        try
        {
            if (!File.Exists(manifest)) return null;

            Match match = ManifestBuild().Match(File.ReadAllText(manifest));
            return match.Success ? match.Groups["id"].Value : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable manifest is treated like a missing one.
            return null;
        }
    }

    /// <summary>
    /// Whether an install holds a manifest for this app, which is how to tell
    /// a directory steamcmd wrote from a folder somebody assembled by hand.
    /// </summary>
    public static bool ManagesInstall(string installDirectory, int appId)
        => File.Exists(Path.Combine(installDirectory, "steamapps", $"appmanifest_{appId}.acf"));

    [GeneratedRegex("""
                    "public"\s*\{[^{}]*?"buildid"\s+"(?<id>\d+)"
                    """, RegexOptions.IgnoreCase)]
    private static partial Regex PublicBuild();

    [GeneratedRegex(@"""buildid""\s+""(?<id>\d+)""", RegexOptions.IgnoreCase)]
    private static partial Regex ManifestBuild();

    private async Task<string?> UpdateAsync(string exe, SteamCmdInstall install, Action<string>? say,
        CancellationToken ct)
    {
        say?.Invoke($"Installing {install.Title} ({install.AppId}) into {install.InstallDirectory}.");

        // The console log is followed during the update, so the caller hears
        // what it says. validate runs on every install and every update.
        var (code, kept) = await RunAsync(exe,
            ["+force_install_dir", install.InstallDirectory, "+login", "anonymous",
             "+app_update", install.AppId.ToString(CultureInfo.InvariantCulture), "validate", "+quit"],
            say, ct, followLog: true);

        // steamcmd reports trouble through its exit code only when it refuses
        // to start at all; everything after that arrives as log lines.
        string? reported = kept.LastOrDefault(line =>
            line.StartsWith("Error!", StringComparison.OrdinalIgnoreCase) ||
            line.Contains("Please set the game install path", StringComparison.OrdinalIgnoreCase));

        if (reported is not null)
            return $"steamcmd said: {reported}";

        return code == 0 ? null : $"steamcmd exited with code {code}.";
    }

    private static async Task InitialiseAsync(string exe, Action<string>? say, CancellationToken ct)
    {
        say?.Invoke("Preparing steamcmd.");
        // Its output is discarded and its exit code ignored, as the self-update often reports
        // oddly.
        await RunAsync(exe, ["+login", "anonymous", "+quit"], say: null, ct);
    }

    /// <summary>
    /// Runs steamcmd to completion, returning its exit code and the last lines
    /// it wrote, which is where it reports a failure its exit code does not.
    /// </summary>
    private static async Task<(int Code, List<string> Lines)> RunAsync(string exe, string[] arguments,
        Action<string>? say, CancellationToken ct, bool followLog = false)
    {
        // steamcmd's console log, followed only when asked and only when
        // somebody is listening. Reading starts from where the log ends now.
        string consoleLog = Path.Combine(Path.GetDirectoryName(exe)!, "logs", "console_log.txt");
        // The start offset is taken before the process starts, so only this run's lines are read.
        SteamCmdConsoleLog? log = followLog && say is not null ? SteamCmdConsoleLog.FromEnd(consoleLog) : null;

        ProcessStartInfo startInfo = new(exe)
        {
            WorkingDirectory = Path.GetDirectoryName(exe)!,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,

            StandardOutputEncoding = Encoding.ASCII,
            StandardErrorEncoding = Encoding.ASCII,
        };
        // ArgumentList passes each argument whole, so an install directory containing spaces stays
        // one argument.
        foreach (string argument in arguments)
            startInfo.ArgumentList.Add(argument);

        using Process process = Process.Start(startInfo) ??
            throw new InvalidOperationException("steamcmd would not start.");

        // Kills the whole tree on cancel. A process that has already exited throws
        // InvalidOperationException, which is ignored.
        await using CancellationTokenRegistration killOnCancel = ct.Register(() =>
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        });

        var kept = new List<string>();
        Lock gate = new();
        var logSpoke = false;
        using var stopFollowing = CancellationTokenSource.CreateLinkedTokenSource(ct);

        void remember(string text)
        {
            using (Lock.Scope _ = gate.EnterScope())
            {
                // At KeptLines (40), the oldest line is dropped before the new one is added.
                if (kept.Count >= KeptLines) kept.RemoveAt(0);
                kept.Add(text);
            }

            // Once the console log has spoken, it is what the caller hears;
            // until then, steamcmd's own output is.
            if (!Volatile.Read(ref logSpoke))
                say?.Invoke(text);
        }

        void echo()
        {
            foreach (string text in log!.ReadNew())
            {
                // Set before speaking. From the log's first line on, remember stops passing on
                // stdout, so the caller never hears both.
                Volatile.Write(ref logSpoke, true);
                // say is not null here, since a log is only followed when someone listens.
                say!(text);
            }
        }

        async Task FollowAsync(CancellationToken stop)
        {
            if (log is null) return;

            while (!stop.IsCancellationRequested)
            {
                echo();
                // The log is polled every 250 ms.
                try { await Task.Delay(TimeSpan.FromMilliseconds(250), stop); }
                catch (OperationCanceledException) { break; }
            }
        }

        // Followed on a task of its own until both readers and the process are done.
        Task following = log is null ? Task.CompletedTask : Task.Run(() => FollowAsync(stopFollowing.Token), CancellationToken.None);

        try
        {
            // Both pipes are read at once. Reading one to its end first can block steamcmd once
            // the other pipe's buffer fills.
            Task stdout = PumpAsync(process.StandardOutput, remember, ct);
            Task stderr = PumpAsync(process.StandardError, remember, ct);
            await Task.WhenAll(stdout, stderr);
            // Waited for after both pipes close, so ExitCode is valid below.
            await process.WaitForExitAsync(ct);
        }
        finally
        {
            // Stops the follower even on cancel or an exception. It is awaited before the last
            // echo because ReadNew changes the log's offset and buffer and must not run on two
            // threads.
            await stopFollowing.CancelAsync();
            await following;
        }

        // Whatever the log gained after the last check.
        if (log is not null) echo();

        return (process.ExitCode, kept);
    }

    /// <summary>
    /// Reads text a chunk at a time, ending a line at a newline <b>or</b> a
    /// carriage return: steamcmd redraws its download progress with the
    /// latter, and waiting for a newline that never comes would delay every
    /// one of those.
    /// </summary>
    private static async Task PumpAsync(StreamReader reader, Action<string> line, CancellationToken ct)
    {
        var buffer = new char[512];
        var pending = new StringBuilder();
        int read;

        // ReadAsync returns 0 only at the end of the stream.
        while ((read = await reader.ReadAsync(buffer, ct)) > 0)
        {
            for (int i = 0; i < read; i++)
            {
                char c = buffer[i];
                // "\r\n" yields an empty line between the two characters, which Flush drops.
                if (c is '\n' or '\r')
                    Flush(pending, line);
                else
                    pending.Append(buffer[i]);
            }
        }

        // Text after the last line break is still delivered.
        Flush(pending, line);
    }

    private static void Flush(StringBuilder pending, Action<string> line)
    {
        // Whitespace-only lines are never passed on.
        string text = pending.ToString().Trim();
        pending.Clear();
        if (text.Length > 0) line(text);
    }

    /// <summary>
    /// Whether <paramref name="outer"/> is, or contains, <paramref name="inner"/>.
    /// </summary>
    /// <remarks>
    /// Plain string prefixing matches <c>C:\Games</c> against
    /// <c>C:\GamesExtra</c> and a sibling's child, so comparison has to respect
    /// directory boundaries. Both are normalised first so a trailing separator
    /// or a <c>.</c> segment does not change the answer.
    /// </remarks>
    public static bool Contains(string outer, string inner)
    {
        // Relative paths resolve against the current directory. C:\Games contains
        // C:\Games\steamcmd but not C:\GamesExtra. Case is ignored.
        string parent = Path.TrimEndingDirectorySeparator(Path.GetFullPath(outer));
        string child = Path.TrimEndingDirectorySeparator(Path.GetFullPath(inner));

        return string.Equals(child, parent, StringComparison.OrdinalIgnoreCase)
               || child.StartsWith(parent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Refuses a steamcmd home that lies inside the install directory, since
    /// steamcmd will not install into a directory that contains it.
    /// </summary>
    public static void RefuseInside(string installDirectory, string home, string paramName)
    {
        if (!Contains(installDirectory, home)) return;

        throw new ArgumentException(
            $"steamcmd would live at {home}, inside the install directory {installDirectory}. " +
            "steamcmd refuses to install a game into any directory containing steamcmd, so this has to sit outside it.",
            paramName);
    }
}

/// <summary>
/// steamcmd's console log, read as it grows: what was written since the last
/// read. Opened per read, so a log recreated underneath is followed rather
/// than left behind.
/// </summary>
public sealed class SteamCmdConsoleLog
{
    private readonly string path;
    private long offset;

    // The timestamp at the start of each line of the console log.
    private static readonly Regex Stamp = new(@"^\[\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\]", RegexOptions.Compiled);

    private SteamCmdConsoleLog(string path, long offset)
    {
        this.path = path;
        this.offset = offset;
    }

    public static SteamCmdConsoleLog FromEnd(string path)
    {
        var info = new FileInfo(path);
        // A log that does not exist yet starts at 0, so its first lines are read once it appears.
        return new SteamCmdConsoleLog(path, info.Exists ? info.Length : 0);
    }

    public IReadOnlyList<string> ReadNew()
    {
        var lines = new List<string>();

        // A missing or locked log reads as nothing new. The offset is unchanged, so the next poll
        // tries again.
        try
        {
            // Shared for write and delete, so steamcmd can keep writing and can replace the file
            // while it is open.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);

            // Shorter than where it was last read: it has been recreated.
            if (stream.Length < offset)
            {
                // A partial line or character from the old file must not be joined to the new one.
                offset = 0;
                pending.Clear();
                decoder.Reset();
            }

            if (stream.Length == offset) return lines;

            stream.Seek(offset, SeekOrigin.Begin);
            var raw = new byte[stream.Length - offset];
            stream.ReadExactly(raw);
            // The offset advances by bytes, even when the decoder still holds part of a character.
            offset += raw.Length;

            // flush false keeps a UTF-8 sequence split across two reads in the decoder until the
            // next read.
            var chars = new char[decoder.GetCharCount(raw, flush: false)];
            decoder.GetChars(raw, chars, flush: false);

            foreach (char c in chars)
                if (c is '\n' or '\r') Flush(lines); else pending.Append(c);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }

        return lines;
    }

    private void Flush(List<string> lines)
    {
        // The timestamp is cut, so a log line reads like the matching stdout line.
        string text = Stamp.Replace(pending.ToString(), "").Trim();
        pending.Clear();
        if (text.Length > 0) lines.Add(text);
    }

    private readonly System.Text.Decoder decoder = Encoding.UTF8.GetDecoder();
    /// <summary>
    /// A line without its break yet waits here until a later read ends it.
    /// </summary>
    private readonly StringBuilder pending = new();
}

/// <summary>
/// The steps of a steamcmd install, laid out as progress a caller can show.
/// </summary>
public sealed class SteamCmdPreparation(string what)
{
    /// <summary>
    /// The steps in the order the work goes in.
    /// </summary>
    private static readonly SteamCmdStep[] Steps =
    [
        SteamCmdStep.SetUp,
        SteamCmdStep.Download,
        SteamCmdStep.CheckFiles,
        SteamCmdStep.InstallFiles,
    ];

    public string Label(SteamCmdStep step) => step switch
    {
        SteamCmdStep.SetUp => "Set up steamcmd",
        SteamCmdStep.Download => $"Download {what}",
        SteamCmdStep.CheckFiles => "Check the files",
        SteamCmdStep.InstallFiles => "Install the files",

        _ => step.ToString(),
    };

    /// <summary>
    /// <paramref name="progress"/> with where it sits: every step before this
    /// one finished, and every one after waits. A report that names no step
    /// continues whichever is moving.
    /// </summary>
    public GameProgress Report(SteamCmdStep? step, GameProgress progress)
    {
        // A null step keeps the current one. A step missing from Steps gives -1, and all steps
        // show as pending.
        if (step is { } named) _current = Array.IndexOf(Steps, named);

        // With _current at 2: Done, Done, Current, Pending.
        return progress with
        {
            Steps = Steps.Select((s, i) =>
                    new GameProgressStep(Label(s), i < _current ? GameProgressStepState.Done
                        : i == _current ? GameProgressStepState.Current
                        : GameProgressStepState.Pending))
                .ToArray(),
        };
    }

    /// <summary>
    /// A consumer of raw steamcmd output, which turns it into progress and
    /// passes on only what says something new.
    /// </summary>
    /// <remarks>
    /// steamcmd reports a percentage many times in any one state, so echoing
    /// every one of those would hide everything else. A progress line is passed
    /// on only when its activity or its tenth of the way has changed; every
    /// other line is passed on as it is.
    /// </remarks>
    public Action<string> Follow(Action<GameProgress> progress, Action<string> say)
    {
        // Each consumer gets its own echo, so two followers do not silence each other.
        var echo = new ProgressEcho();
        return line =>
        {
            // Progress is reported on every parsed line; only what is said is thinned. Unparsed
            // lines, including the "unknown" state, are said as they are.
            if (SteamCmd.ParseUpdate(line, what) is (var parsed, var step))
            {
                progress(Report(step, parsed));

                if (!echo.Says(parsed)) return;
            }

            say(line);
        };
    }

    /// <summary>
    /// -1 until a named step arrives, so every step shows as pending. One preparation serves one
    /// install, since Report and every Follow share this value.
    /// </summary>
    private int _current = -1;
}

/// <summary>
/// Remembers what was last said, so repeats of the same progress can be withheld.
/// </summary>
public sealed class ProgressEcho
{
    public bool Says(GameProgress progress)
    {
        // Ten percentage points rather than one: an exact value would speak on
        // nearly every report.
        var state = (progress.Activity, (int) (progress.Percent ?? 0) / 10);
        // Buckets of ten: 43.7 and 49.9 both fall in bucket 4 and stay silent after the first,
        // while 50 speaks. A null percent counts as 0.
        if (_shown == state) return false;

        _shown = state;
        return true;
    }

    /// <summary>
    /// Bucket -1 and an empty activity, so the first ordinary report speaks.
    /// </summary>
    private (string, int) _shown = ("", -1);
}
