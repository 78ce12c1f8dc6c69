using Ignite.Game;
using Microsoft.Extensions.Logging;

namespace Ignite.Core.Installation;

/// <summary>Updates for a game distributed as a Steam app, installed by steamcmd.</summary>
/// <remarks>Use the <see cref="For"/> method rather than the constructor: an installation that steamcmd does not manage is not ours to update.</remarks>
public sealed class SteamAppUpdates(
    SteamCmdInstall install,
    string what,
    ILogger logger,
    Func<Action<string>, CancellationToken, Task>? installer = null) : IGameUpdates
{
    /// <summary>Updates for the installation, or <see langword="null"/> when steamcmd does not manage it.</summary>
    public static SteamAppUpdates? For(
        SteamCmdInstall install,
        string what,
        ILogger logger,
        Func<Action<string>, CancellationToken, Task>? installer = null) =>
        SteamCmd.ManagesInstall(install.InstallDirectory, install.AppId)
            ? new SteamAppUpdates(install, what, logger, installer)
            : null;

    /// <summary>The build the installed files are known to be.</summary>
    public string? InstalledBuild => SteamCmd.InstalledBuild(install.InstallDirectory, install.AppId);

    /// <summary>
    /// Compares the build on disk with the latest build steamcmd reports. InstalledBuild may be
    /// null when no build is known.
    /// </summary>
    public async Task<GameUpdateCheck> CheckAsync(CancellationToken ct = default)
    {
        var latest = await new SteamCmd(logger).LatestBuildAsync(install.AppId, install.Home, ct);
        return new(InstalledBuild, latest);
    }

    /// <summary>Runs SteamCMD to bring the installation to the current build, reporting its progress.</summary>
    public async Task UpdateAsync(Action<GameProgress> progress, Action<string> say, CancellationToken ct = default)
    {
        // The SetUp report comes before Follow, so the first progress the caller sees is the
        // set-up step, before any steamcmd output.
        var preparation = new SteamCmdPreparation(what);
        progress(preparation.Report(SteamCmdStep.SetUp, new GameProgress("Setting up steamcmd", null, null)));
        // The record callback is what turns steamcmd's output lines into progress and messages.
        // Both paths below receive it.
        var record = preparation.Follow(progress, say);
        // A supplied installer runs in place of steamcmd and gets the same record and token.
        if (installer is not null)
            await installer(record, ct);
        else
            await new SteamCmd(logger).InstallAsync(install, record, ct);
    }
}

/// <summary>What SteamCMD needs to install a game.</summary>
/// <param name="AppId">The Steam app to download.</param>
/// <param name="InstallDirectory">Where that app is installed.</param>
/// <param name="Home">SteamCMD's own files and record, kept apart.</param>
/// <param name="Title">The game's name, for wording only.</param>
/// <param name="IsInstalled">Whether the app is already installed.</param>
public sealed record SteamCmdInstall(int AppId, string InstallDirectory, string Home, string Title, Func<bool> IsInstalled);
