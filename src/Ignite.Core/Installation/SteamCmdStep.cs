/*
 * Four SteamCmd steps; declaration order gives values 0 (SetUp) through 3 (InstallFiles).
 */
namespace Ignite.Core.Installation;

public enum SteamCmdStep
{
    SetUp,
    Download,
    CheckFiles,
    InstallFiles
}
