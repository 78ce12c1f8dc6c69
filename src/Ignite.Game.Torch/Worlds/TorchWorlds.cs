/*
 * Resolves a Torch server's instance directory from Torch.cfg and forwards each world operation to
 * a DedicatedServerWorlds built for that root and instance. Each call builds a new
 * DedicatedServerWorlds, so Torch.cfg is read again every time and nothing is cached between
 * calls.
 */
using Ignite.Game.SpaceEngineers;

namespace Ignite.Game.Torch.Worlds;

public static class TorchWorlds
{
    public const string PremadePrefix = "premade:";

    public const string DefaultScenario = "Star System";

    /// <summary>
    /// The instance directory recorded in <c>Torch.cfg</c>, or <c>Instance</c> under the root when none is recorded.
    /// </summary>
    public static string InstancePathOf( string root )
    {
        string? recorded = XmlConfig.ValueOf( Path.Combine( root, "Torch.cfg" ), "InstancePath" );

        // A missing file, missing value or empty value all fall back to the "Instance" folder
        // under the root.
        return recorded is { Length: > 0 } ? recorded : Path.Combine( root, "Instance" );
    }

    public static DedicatedServerWorlds For( string root ) => new( root, InstancePathOf( root ) );

    public static string SavesPathOf( string root ) => For( root ).SavesPath;

    public static string PremadesPathOf( string root ) => For( root ).PremadesPath;

    public static IReadOnlyList<GameWorld> List( string root ) => For( root ).List();

    public static string Materialise( string root, string worldId ) => For( root ).Materialise( worldId );

    public static bool Select( string root, string worldPath ) => For( root ).Select( worldPath );

    public static string? CurrentWorldOf( string root, string? selected ) => For( root ).CurrentWorld( selected );

    public static string? DefaultWorld( string root ) => For( root ).DefaultWorld();

    public static ( int Bind, int Public ) PortsOf( string root ) => For( root ).Ports();

    public static string NameOf( string worldId ) => DedicatedServerWorlds.NameOf( worldId );

    public static bool IsPremade( string worldId ) => DedicatedServerWorlds.IsPremade( worldId );
}
