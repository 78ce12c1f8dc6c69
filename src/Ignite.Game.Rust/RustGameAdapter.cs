using System.CodeDom.Compiler;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace Ignite.Game.Rust;

/// <summary>
/// The Rust dedicated server (Steam app 258550) as an Ignite game adapter.
/// </summary>
public sealed partial class RustGameAdapter : IGameAdapter
{
    /// <summary>Rust: Dedicated Server on Steam.</summary>
    public const int AppId = 258550;

    /// <summary>The server's executable on Windows.</summary>
    public const string ExecutableName = "RustDedicated.exe";

    /// <summary>The server's executable on Linux.</summary>
    public const string ExecutableNameUnix = "RustDedicated";

    /// <summary>The server's folder under a Steam library's steamapps/common.</summary>
    public const string SteamFolder = "rust_dedicated";

    /// <inheritdoc />
    public string Id => "rust";

    /// <inheritdoc />
    public string DisplayName => "Rust";

    /// <inheritdoc />
    /// <remarks>Everything goes over WebRCON; entities need Oxide and Ignite's Oxide plugin.</remarks>
    public GameCapabilities Capabilities =>
        GameCapabilities.Lifecycle |
        GameCapabilities.PlayerList |
        GameCapabilities.Kick |
        GameCapabilities.Ban |
        GameCapabilities.ChatRead |
        GameCapabilities.ChatWrite |
        GameCapabilities.Save |
        GameCapabilities.PerformanceMetrics |
        GameCapabilities.ConsoleCommands |
        GameCapabilities.EntityAccess |
        GameCapabilities.GamePlugins;

    /// <inheritdoc />
    public IReadOnlyList<SettingDefinition> SettingsSchema => RustSettings.Schema;

    /// <inheritdoc />
    /// <remarks>
    /// Looks in every Steam library found, in common folders on each fixed drive or, off Windows, in the
    /// usual Linux locations, and in the user's home folder.
    /// </remarks>
    public Task<IReadOnlyList<GameInstallation>> DiscoverInstallationsAsync(CancellationToken ct = default)
    {
        var found = new List<GameInstallation>();
        // Windows paths ignore case, so one folder reached by two spellings is listed once;
        // elsewhere case matters.
        var seen = new HashSet<string>(OperatingSystem.IsWindows()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal);

        foreach (string candidate in Candidates())
        {
            // Checked per candidate, so a cancel stops the scan between folders.
            ct.ThrowIfCancellationRequested();

            string full;

            try
            {
                // Normalised before deduplication, so "C:\srv\rust\" and "C:\srv\rust" are one
                // entry. A malformed path, such as one read from a vdf, is skipped.
                full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(candidate));
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
            {
                continue;
            }

            // Only folders holding the executable are added to seen.
            if (ResolveExecutable(full) is null || !seen.Add(full))
                continue;

            found.Add(new GameInstallation(full, BuildOf(full), "found"));
        }

        return Task.FromResult<IReadOnlyList<GameInstallation>>(found);
    }

    /// <summary>Every folder worth looking in, most likely first.</summary>
    private static IEnumerable<string> Candidates()
    {
        // The server's folder in each Steam library.
        foreach (string library in SteamLibraries())
            yield return Path.Combine(library, "steamapps", "common", SteamFolder);

        // GetFolderPath returns an empty string when the folder is unavailable, hence the Length
        // check below.
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        if (OperatingSystem.IsWindows())
        {
            // A server distribution kept somewhere common, on any drive.
            foreach (string drive in FixedDrives())
            {
                yield return Path.Combine(drive, "rustserver");
                // On a case-insensitive drive this is the folder above, and seen keeps only one of
                // them.
                yield return Path.Combine(drive, "RustServer");
                yield return Path.Combine(drive, "steamcmd", "steamapps", "common", SteamFolder);
                yield return Path.Combine(drive, "steamcmd", "rust");
            }
        }
        else
        {
            // Common Linux server locations.
            yield return "/home/rustserver/serverfiles";
            yield return "/opt/rust";
            yield return "/srv/rust";
        }

        // Skipped without a profile folder, since Path.Combine with "" would yield paths relative
        // to the working directory.
        if (home.Length > 0)
        {
            yield return Path.Combine(home, "rustserver");
            yield return Path.Combine(home, "serverfiles");
            yield return Path.Combine(home, "Steam", "steamapps", "common", SteamFolder);
            yield return Path.Combine(home, ".steam", "steam", "steamapps", "common", SteamFolder);
        }
    }

    /// <summary>Every fixed drive mounted right now.</summary>
    private static IEnumerable<string> FixedDrives() =>
        DriveInfo.GetDrives()
            .Where(d => d is not null && d.IsReady && d.DriveType == DriveType.Fixed)
            .Select(d => d.RootDirectory.FullName);

    /// <summary>
    /// Every Steam root that exists, each followed by the library folders recorded in its
    /// steamapps/libraryfolders.vdf.
    /// </summary>
    private static IEnumerable<string> SteamLibraries()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Empty where the system has no such folder, and then no Program Files root is added.
        string x86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

        var roots = new List<string>();

        if (x86.Length > 0)
            roots.Add(Path.Combine(x86, "Steam"));

        if (home.Length > 0)
        {
            roots.Add(Path.Combine(home, ".steam", "steam"));
            roots.Add(Path.Combine(home, ".local", "share", "Steam"));
        }

        foreach (string root in roots.Where(Directory.Exists))
        {
            // A Steam root is itself a library. Should its vdf list it again, seen in
            // DiscoverInstallationsAsync drops the repeat.
            yield return root;

            foreach (string library in LibrariesIn(Path.Combine(root, "steamapps", "libraryfolders.vdf")))
                yield return library;
        }
    }

    /// <summary>The library folders recorded in a libraryfolders.vdf.</summary>
    internal static IEnumerable<string> LibrariesIn(string vdf)
    {
        string text;

        // C# forbids yield return inside a try that has a catch, so the file is read here and
        // matched outside.
        try
        {
            if (!File.Exists(vdf))
                yield break;

            text = File.ReadAllText(vdf);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            yield break;
        }

        // libraryfolders.vdf doubles its backslashes, so "D:\\SteamLibrary" becomes
        // "D:\SteamLibrary".
        foreach (Match match in VdfPath().Matches(text))
            yield return match.Groups["path"].Value.Replace("\\\\", "\\");
    }

    /// <inheritdoc />
    /// <remarks>
    /// Expects the install folder. A folder holding the game client rather than the server is reported
    /// as such; a missing RustDedicated_Data folder is only a warning.
    /// </remarks>
    public Task<InstallationValidation> ValidateInstallationAsync(string installPath, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(installPath) || !Directory.Exists(installPath))
        {
            return Task.FromResult(InstallationValidation.Invalid(
                installPath + " does not exist."));
        }

        if (ResolveExecutable(installPath) is null)
        {
            // Tell the game client apart from the server, since pointing at the client is a likely mistake.
            bool client = File.Exists(Path.Combine(installPath, "RustClient.exe"))
                       || File.Exists(Path.Combine(installPath, "Rust.exe"));

            string reason = client
                ? installPath + " is the Rust game, not its dedicated server. The server is a separate "
                + "Steam app, " + AppId + ": install it with steamcmd (app_update " + AppId + ") or from Steam's Tools list."
                : "No " + ExecutableName + " in " + installPath + ". Install the dedicated server with steamcmd: "
                + "+force_install_dir <folder> +login anonymous +app_update " + AppId + " validate +quit";

            return Task.FromResult(InstallationValidation.Invalid(reason));
        }

        var warnings = new List<string>();

        // Only a warning: validation still passes when the executable is present.
        if (!Directory.Exists(Path.Combine(installPath, "RustDedicated_Data")))
            warnings.Add("RustDedicated_Data is missing beside the executable, so the install looks incomplete. "
                       + "Running steamcmd's app_update " + AppId + " validate repairs it.");

        return Task.FromResult(new InstallationValidation
        {
            IsValid = true,
            Version = BuildOf(installPath),
            Warnings = warnings
        });
    }

    /// <inheritdoc />
    public IGameInstance CreateInstance(GameInstanceDefinition definition, ILoggerFactory loggerFactory)
    {
        // None means the executable exists. Install means it is still to come, so its expected
        // path is used. Any other need throws.
        string executable = RustInstall.NeedOf(definition) switch
        {
            RustInstallNeed.None => ResolveExecutable(definition.InstallPath)!,
            RustInstallNeed.Install => ExecutablePath(definition.InstallPath),
            _ => throw new FileNotFoundException(
                    Path.GetFileName(ExecutablePath(definition.InstallPath)) + " was not found in " + definition.InstallPath + ".",
                    ExecutablePath(definition.InstallPath))
        };

        return new RustGameInstance(definition, executable, loggerFactory);
    }

    /// <summary>The executable a Rust install folder runs on this operating system.</summary>
    internal static string ExecutablePath(string installPath) =>
        Path.Combine(installPath, OperatingSystem.IsWindows() ? ExecutableName : ExecutableNameUnix);

    /// <summary>The executable's path when it exists, or null without one.</summary>
    internal static string? ResolveExecutable(string installPath)
    {
        string exe = ExecutablePath(installPath);

        return File.Exists(exe) ? exe : null;
    }

    /// <summary>
    /// The build recorded beside the server, or null - steamcmd keeps an appmanifest in the library, two
    /// levels above a library install (steamapps/common/folder), and inside one that stands alone.
    /// </summary>
    internal static string? BuildOf(string installPath)
    {
        // The standalone manifest is tried first, then the one at <lib>/steamapps for a library
        // install at <lib>/steamapps/common/rust_dedicated. The first with a buildid wins.
        foreach (string manifest in new[]
        {
            Path.Combine(installPath, "steamapps", "appmanifest_" + AppId + ".acf"),
            Path.Combine(installPath, "..", "..", "appmanifest_" + AppId + ".acf")
        })
        {
            try
            {
                if (!File.Exists(manifest))
                    continue;

                Match match = BuildId().Match(File.ReadAllText(manifest));

                // A buildid of "12345" gives "build 12345".
                if (match?.Success == true)
                    return "build " + match.Groups["id"].Value;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Absent or unreadable is the same as there being nothing to read.
            }
        }

        return null;
    }

    [GeneratedRegex("\"path\"\\s+\"(?<path>[^\"]+)\"", RegexOptions.IgnoreCase)]
    private static partial Regex VdfPath();

    [GeneratedRegex("\"buildid\"\\s+\"(?<id>\\d+)\"", RegexOptions.IgnoreCase)]
    private static partial Regex BuildId();

    /// <summary>
    /// What the first start of this game needs installed before the server can run; offered on Windows
    /// only, null elsewhere.
    /// </summary>
    public FreshInstall? FreshInstall { get; } = OperatingSystem.IsWindows()
        ? new FreshInstall(
            "Ignite downloads the Rust dedicated server (Steam app " + AppId + ") into this folder with "
            + "steamcmd on the first start - around ten gigabytes. Nothing is fetched until the server is started.",
            new Dictionary<string, string>
            {
                [RustSettings.InstallServer] = "true"
            })
        : null;
}
