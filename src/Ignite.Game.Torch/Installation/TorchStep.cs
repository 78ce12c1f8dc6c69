namespace Ignite.Game.Torch.Installation;

/// <summary>
/// The steps of preparing a Torch server, in the order they run: Torch itself, then the dedicated
/// server through steamcmd.
/// </summary>
public enum TorchStep
{
    /// <summary>
    /// Listed in the order the steps run during preparation.
    /// </summary>
    DownloadTorch,
    SetUpSteamCmd,
    DownloadGame,
    CheckFiles,
    InstallFiles
}
