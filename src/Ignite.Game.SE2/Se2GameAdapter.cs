/*
 * Lets the node find, check and run Space Engineers 2 installations. Discovery walks Steam's own
 * folder and each library that libraryfolders.vdf names, keeping every
 * steamapps/common/SpaceEngineers2 folder that holds the executable. Validation fails only when
 * the executable is missing; a missing bridge build beside the node is just a warning. Each
 * instance is an Se2GameInstance handed this adapter's capabilities.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace Ignite.Game.SE2;

/// <summary>
/// Space Engineers 2, whose dedicated server is the game itself run with <c>-localDedicatedServer</c>: an
/// installation is a folder holding <c>SpaceEngineers2.exe</c>, found in the Steam libraries.
/// </summary>
public sealed partial class Se2GameAdapter : IGameAdapter
{
    public const string Executable = "SpaceEngineers2.exe";

    public string Id => "se2";
    public string DisplayName => "Space Engineers 2";

    /// <summary>What the instance does; chat, kick and ban it refuses, as the game has no way to do them.</summary>
    public GameCapabilities Capabilities => GameCapabilities.Lifecycle
        | GameCapabilities.PlayerList | GameCapabilities.ChatRead
        | GameCapabilities.PerformanceMetrics | GameCapabilities.ConsoleCommands
        | GameCapabilities.Save | GameCapabilities.TestClient;

    public IReadOnlyList<SettingDefinition> SettingsSchema => Se2Settings.Schema;

    public Task<IReadOnlyList<GameInstallation>> DiscoverInstallationsAsync(CancellationToken ct = default)
    {
        List<GameInstallation> found = [];
        // Steam's own folder is yielded first and may also be listed in the vdf, so the
        // case-insensitive path check keeps one install from appearing twice.
        foreach (var library in SteamLibraries())
        {
            ct.ThrowIfCancellationRequested();
            var folder = Path.Combine(library, "steamapps", "common", "SpaceEngineers2");
            if (File.Exists(Path.Combine(folder, Executable))
                && !found.Any(f => string.Equals(f.Path, folder, StringComparison.OrdinalIgnoreCase)))
                found.Add(new GameInstallation(folder, null, "Steam library"));
        }

        return Task.FromResult<IReadOnlyList<GameInstallation>>(found);
    }

    /// <summary>Steam's own folder and the libraries its <c>libraryfolders.vdf</c> names (Windows only).</summary>
    private static IEnumerable<string> SteamLibraries()
    {
        var programs = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        // GetFolderPath returns an empty string when the special folder does not exist, which ends
        // discovery with no libraries at all.
        if (programs.Length == 0) yield break;

        var steam = Path.Combine(programs, "Steam");
        yield return steam;

        var vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
        string text;
        try
        {
            // A missing vdf reads as empty text, so the regex finds nothing and only Steam's own
            // folder is searched.
            text = File.Exists(vdf) ? File.ReadAllText(vdf) : "";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The read sits in its own try, because C# allows no yield inside a try with a catch;
            // a failed read ends the sequence after Steam's own folder.
            yield break;
        }

        foreach (Match m in LibraryPath().Matches(text))
            yield return m.Groups["path"].Value.Replace("\\\\", "\\");
    }

    /// <summary>
    /// Matches a quoted path key, then whitespace, then a quoted value, and captures that value up
    /// to its closing quote.
    /// </summary>
    [GeneratedRegex("\"path\"\\s+\"(?<path>[^\"]+)\"")]
    private static partial Regex LibraryPath();

    public Task<InstallationValidation> ValidateInstallationAsync(string installPath, CancellationToken ct = default)
    {
        if (!File.Exists(Path.Combine(installPath, Executable)))
            return Task.FromResult(InstallationValidation.Invalid(
                $"{installPath} does not hold {Executable}. Point it at the Space Engineers 2 folder Steam installed."));

        // The bridge is looked up beside the node's own build, so a missing file leaves the
        // installation valid and only warns.
        var bridge = Path.Combine(AppContext.BaseDirectory, "bridge", "Ignite.Se2Bridge.dll");
        return Task.FromResult(new InstallationValidation
        {
            IsValid = true,
            Warnings = File.Exists(bridge)
                ? []
                : [$"The Ignite bridge is not at {bridge}: the server will run, but without console commands, saves, players or a test client unless its bridgePath setting names one."],
        });
    }

    public IGameInstance CreateInstance(GameInstanceDefinition definition, ILoggerFactory loggerFactory) =>
        new Se2GameInstance(definition, Capabilities, loggerFactory);
}
