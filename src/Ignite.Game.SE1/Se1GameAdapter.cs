/*
 * Connects the Space Engineers dedicated server, run in Ignite's own host, to the rest of Ignite:
 * it declares capabilities and settings, finds installations, validates a chosen folder and
 * creates instances. Discovery walks SteamLibraries lazily: first the default Steam folder, then
 * paths read from libraryfolders.vdf, then a SteamLibrary folder on each ready fixed drive. It
 * keeps each folder that Se1Layout.Inspect reports as holding the game. Validation treats a
 * missing or empty folder as a pending download rather than an error, which FreshInstall's
 * install-game setting then fills.
 */
#pragma warning disable IDE0130 // Namespace does not match folder structure

using System.Text.RegularExpressions;
using Ignite.Game.SpaceEngineers;

#pragma warning restore IDE0130

namespace Ignite.Game.SE1;

/// <summary>
/// The Space Engineers dedicated server, run in a host that Ignite supplies instead of Torch.
/// </summary>
public sealed partial class Se1GameAdapter : IGameAdapter
{
    public string Id => "se1";
    public string DisplayName => "Space Engineers (Ignite host)";

    public GameCapabilities Capabilities => GameCapabilities.Lifecycle
        | GameCapabilities.PlayerList | GameCapabilities.PerformanceMetrics
        | GameCapabilities.ConsoleCommands
        | GameCapabilities.ChatRead | GameCapabilities.ChatWrite
        | GameCapabilities.Kick | GameCapabilities.Ban | GameCapabilities.Save
        | GameCapabilities.SaveManagement
        | GameCapabilities.EntityAccess
        | GameCapabilities.Factions | GameCapabilities.PlayerDirectory;

    public IReadOnlyList<SettingDefinition> SettingsSchema => Se1Settings.Schema;

    public Task<IReadOnlyList<GameInstallation>> DiscoverInstallationsAsync(
        CancellationToken ct = default)
    {
        List<GameInstallation> found = new();
        foreach (var library in SteamLibraries())
        {
            ct.ThrowIfCancellationRequested();
            var folder = Path.Combine(library, "steamapps", "common", SteamFolder);
            var check = Se1Layout.Inspect(folder);
            // The library sources can name the same folder more than once, so folders already
            // found are skipped, ignoring case.
            if (check.HasGame && !found.Any(f => string.Equals(f.Path, folder, StringComparison.OrdinalIgnoreCase)))
                found.Add(new GameInstallation(folder, null, "Steam library"));
        }

        // The scan runs synchronously, so the returned task is already complete.
        return Task.FromResult<IReadOnlyList<GameInstallation>>(found);
    }

    private const string SteamFolder = "SpaceEngineersDedicatedServer";

    private static IEnumerable<string> SteamLibraries()
    {
        var steam = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            "Steam");
        // The default library is yielded before the vdf is read, so it is still tried when reading
        // that file fails.
        yield return steam;

        var vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
        string[] extra = [];
        try
        {
            // The vdf stores each backslash doubled, so pairs are collapsed: a stored
            // D:\\SteamLibrary becomes D:\SteamLibrary.
            if (File.Exists(vdf))
                extra = LibraryPath().Matches(File.ReadAllText(vdf))
                    .Select(m => m.Groups["path"].Value.Replace("\\\\", "\\")).ToArray();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The default library is still worth trying.
        }

        foreach (var library in extra) yield return library;

        // Last resort: conventional SteamLibrary folders on the other drives.
        foreach (var drive in DriveInfo.GetDrives()
                     .Where(d => d is { IsReady: true, DriveType: DriveType.Fixed }))
            yield return Path.Combine(drive.RootDirectory.FullName, "SteamLibrary");
    }

    /// <summary>
    /// Matches a quoted path key, whitespace, then a quoted value with no inner quotes, captured as
    /// the path group.
    /// </summary>
    [GeneratedRegex("\"path\"\\s+\"(?<path>[^\"]+)\"")]
    private static partial Regex LibraryPath();

    public Task<InstallationValidation> ValidateInstallationAsync(string installPath,
        CancellationToken ct = default)
    {
        var layout = Se1Layout.Inspect(installPath);
        var missing = DedicatedServerPrerequisites.Missing()
            .Select(m => m.Message).ToList();

        // A folder that does not exist yet, or exists but is empty, is NORMAL on a fresh
        // setup: Ignite downloads SE1 into it from its settings (se1.installGame). Only a
        // non-empty folder that is missing the marker files is genuinely "not SE1".
        var isFresh = Directory.Exists(installPath)
                      && !Directory.EnumerateFileSystemEntries(installPath).Any();
        // A pending install means no game binaries were found and the folder is absent or empty. A
        // non-empty folder without them stays an error.
        var pendingInstall = layout.GameBinaries is null
                             && (isFresh || !Directory.Exists(installPath));

        // On a pending install the blockers are dropped, the result is valid, and a warning
        // explains the download. Missing prerequisites are only ever warnings.
        return Task.FromResult(new InstallationValidation
        {
            IsValid = layout.Blockers.Count == 0 || pendingInstall,
            Errors = pendingInstall ? [] : layout.Blockers,
            Warnings = pendingInstall
                ? [.. missing, "No dedicated server here yet; Ignite downloads it as " +
                               "soon as the server is added.", .. layout.Warnings]
                : [.. missing, .. layout.Warnings]
        });
    }

    public IGameInstance CreateInstance(GameInstanceDefinition definition,
        Microsoft.Extensions.Logging.ILoggerFactory loggerFactory) =>
        new Se1GameInstance(definition, loggerFactory);

    /// <summary>
    /// A fresh server starts with the install-game setting set to "true".
    /// </summary>
    public FreshInstall FreshInstall { get; } = new(
        "Ignite downloads the Space Engineers dedicated server into this folder with " +
        "steamcmd as soon as the server is added (several gigabytes; the progress shows " +
        "on the server), and runs it in its own host - no Torch. Pressing Start before " +
        "it finishes starts the server when it does.",
        new Dictionary<string, string> { [Se1Settings.InstallGame] = "true" });
}
