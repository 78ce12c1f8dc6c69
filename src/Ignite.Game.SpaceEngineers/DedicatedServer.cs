namespace Ignite.Game.SpaceEngineers;

/// <summary>
/// The dedicated server, Steam app 298740.
/// </summary>
public static class DedicatedServer
{
    /// <summary>Space Engineers Dedicated Server.</summary>
    public const int AppId = 298740;

    /// <summary>
    /// The dedicated server's config file.
    /// </summary>
    public const string ConfigFileName = "SpaceEngineers-Dedicated.cfg";
}
