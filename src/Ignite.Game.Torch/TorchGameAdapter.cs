using Ignite.Game.SpaceEngineers;
using Ignite.Game.Torch.Configuration;
using Ignite.Game.Torch.Installation;
using Microsoft.Extensions.Logging;

namespace Ignite.Game.Torch;

/// <summary>
/// The Space Engineers dedicated server run by Torch, with Torch's plugins. Torch is a zip
/// extracted anywhere rather than a Steam app, so there is nothing to discover: a server is
/// pointed at the folder Torch was extracted into, or installed fresh.
/// </summary>
public sealed class TorchGameAdapter : IGameAdapter
{
    public string Id => "torch";
    public string DisplayName => "Space Engineers (Torch)";

    /// <summary>
    /// Ban is left out; the instance throws NotSupportedByBackendException for ban and unban.
    /// </summary>
    public GameCapabilities Capabilities => GameCapabilities.Lifecycle | GameCapabilities.ServerLifecycle
        | GameCapabilities.PlayerList | GameCapabilities.PerformanceMetrics
        | GameCapabilities.ConsoleCommands
        | GameCapabilities.ChatRead | GameCapabilities.ChatWrite
        | GameCapabilities.Kick | GameCapabilities.Save
        | GameCapabilities.SaveManagement | GameCapabilities.GamePlugins
        | GameCapabilities.Factions | GameCapabilities.PlayerDirectory;

    public IReadOnlyList<SettingDefinition> SettingsSchema => TorchSettings.Schema;

    /// <summary>
    /// Always empty. Servers are added by pointing at a folder or through FreshInstall.
    /// </summary>
    public Task<IReadOnlyList<GameInstallation>> DiscoverInstallationsAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<GameInstallation>>([]);

    /// <summary>
    /// A folder that only lacks the game counts as valid: its blockers are dropped from Errors and
    /// replaced by a download warning. Missing runtimes are only warnings here, while
    /// PreflightAsync refuses to start without them.
    /// </summary>
    public Task<InstallationValidation> ValidateInstallationAsync(string installPath,
        CancellationToken ct = default)
    {
        var layout = TorchLayout.Inspect(installPath);
        var missing = DedicatedServerPrerequisites.Missing().Select(m => m.Message);

        // Torch without the game behind it yet is fine: Ignite fetches the game on the first start
        // (torch.installGame is on unless turned off).
        return Task.FromResult(new InstallationValidation
        {
            IsValid = layout.Blockers.Count == 0 || layout.CanInstallGame,
            Errors = layout.CanInstallGame ? [] : layout.Blockers,
            Warnings = layout.CanInstallGame
                ? [.. missing, "No dedicated server here yet; Ignite downloads it on the first start.", .. layout.Warnings]
                : [.. missing, .. layout.Warnings]
        });
    }

    public IGameInstance CreateInstance(GameInstanceDefinition definition, ILoggerFactory loggerFactory) =>
        new TorchGameInstance(definition, loggerFactory);

    /// <summary>
    /// This setting is what lets PreflightAsync download Torch, and only while Torch.Server.exe is
    /// absent. The game follows because InstallGame defaults to true.
    /// </summary>
    public FreshInstall FreshInstall { get; } = new(
        "Ignite downloads the latest Torch build into this folder on the first start, then the " +
        "Space Engineers dedicated server behind it with steamcmd (several gigabytes; the progress " +
        "shows on the server), and puts its bridge plugin into Torch's Plugins folder.",
        new Dictionary<string, string> { [TorchSettings.InstallTorch] = "true" });
}
