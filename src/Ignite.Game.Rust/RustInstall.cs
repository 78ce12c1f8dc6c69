namespace Ignite.Game.Rust;

/// <summary>
/// Where a Rust server's files stand: whether the install folder holds the server, whether Ignite is
/// to fetch it, and where the steamcmd that fetches and updates it lives.
/// </summary>
internal static class RustInstall
{
    /// <summary>
    /// What the install folder needs: nothing when the server is there, an install when the server was
    /// added to be installed (<see cref="RustSettings.InstallServer"/>), and otherwise it is missing.
    /// </summary>
    public static RustInstallNeed NeedOf(GameInstanceDefinition definition) =>
        IsInstalled(definition.InstallPath) ? RustInstallNeed.None
        : RustSettings.GetBool(definition.AdapterSettings, RustSettings.InstallServer) ? RustInstallNeed.Install
        : RustInstallNeed.Missing;

    /// <summary>
    /// steamcmd's home, in the instance's data folder: steamcmd refuses to install into a folder that
    /// contains it, so it never goes inside the install.
    /// </summary>
    public static string SteamCmdHome(GameInstanceDefinition definition) =>
        Path.Combine(definition.DataPath, "tools", "steamcmd");

    /// <summary>Whether the server's executable is in the folder.</summary>
    public static bool IsInstalled(string installPath) =>
        RustGameAdapter.ResolveExecutable(installPath) is not null;
}
