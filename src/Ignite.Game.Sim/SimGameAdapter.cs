using Microsoft.Extensions.Logging;

namespace Ignite.Game.Sim;

/// <summary>
/// The simulated game: its server is the SimServer program built beside the node, run in the instance's
/// folder with its world under the instance's data.
/// </summary>
public sealed class SimGameAdapter : IGameAdapter
{
    /// <summary>Where SimServer is: beside the node, as the build puts it.</summary>
    public static string Executable { get; } =
        Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "SimServer.exe" : "SimServer");

    public string Id => "sim";

    public string DisplayName => "Simulated game";

    public GameCapabilities Capabilities =>
        GameCapabilities.Lifecycle | GameCapabilities.PlayerList | GameCapabilities.Kick | GameCapabilities.Ban
        | GameCapabilities.ChatRead | GameCapabilities.ChatWrite | GameCapabilities.Save
        | GameCapabilities.PerformanceMetrics | GameCapabilities.ConsoleCommands;

    public IReadOnlyList<SettingDefinition> SettingsSchema => SimSettings.Schema;

    /// <summary>Nothing to download: a fresh install is an empty folder for the server to run in.</summary>
    public FreshInstall FreshInstall { get; } =
        new("The simulated server runs from the node; its folder starts empty.", new Dictionary<string, string>());

    /// <summary>The simulated game has no installations of its own to find.</summary>
    public Task<IReadOnlyList<GameInstallation>> DiscoverInstallationsAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<GameInstallation>>([]);

    public Task<InstallationValidation> ValidateInstallationAsync(string installPath, CancellationToken ct = default)
    {
        // The executable is checked before the folder, so a missing SimServer is reported for
        // every install path, whether or not that path exists.
        if (!File.Exists(Executable))
            return Task.FromResult(InstallationValidation.Invalid($"SimServer was not found at {Executable}."));

        return Task.FromResult(Directory.Exists(installPath)
            ? new InstallationValidation { IsValid = true }
            : InstallationValidation.Invalid($"{installPath} is not a folder."));
    }

    /// <summary>
    /// Every instance runs the same Executable. The install path only becomes the process's working
    /// directory, and world data goes under the data path.
    /// </summary>
    public IGameInstance CreateInstance(GameInstanceDefinition definition, ILoggerFactory loggerFactory) =>
        new SimGameInstance(definition, Executable, loggerFactory);
}
