/*
 * Declares every setting a Space Engineers 2 server offers and reads a server's values back.
 * Schema feeds the adapter's SettingsSchema and the editor; Defaults is built from it once;
 * GetBool and GetString look a key up in the server's own settings and fall back to the schema
 * default. A switch also falls back when its text does not parse as true or false, and a string
 * falls back when it is blank. Values that are found come back trimmed.
 */
namespace Ignite.Game.SE2;

/// <summary>
/// The settings a Space Engineers 2 server reads, as the settings editor shows them, with their defaults.
/// A setting left unset reads as its default, so an empty server starts the game as the schema says.
/// </summary>
public static class Se2Settings
{
    /// <summary>
    /// Defaults are held as text: switches as "true" or "false", so the bool.TryParse in GetBool
    /// can read them. Entries without one (world, worldContent, serverThreading, appDataPath,
    /// bridgePath) make GetString return null when they are unset. Groups run World, Server,
    /// Troubleshooting, Bridge in list order.
    /// </summary>
    public static IReadOnlyList<SettingDefinition> Schema { get; } =
    [
        new()
        {
            // Its choices come from a source named worlds rather than a fixed list, and
            // AllowCustomValue lets a name outside them be entered.
            Key = "world", Label = "World", Kind = SettingKind.Choice, DynamicChoiceSource = "worlds",
            AllowCustomValue = true,
            Description = "The save to load. Empty starts the scenario below, or else the most recent save.",
            Group = "World",
        },
        new()
        {
            Key = "worldContent", Label = "New world from scenario",
            Description = "A scenario to start a new world from when no save is chosen.",
            Group = "World",
        },
        new()
        {
            Key = "autoSave", Label = "Autosave", Kind = SettingKind.Boolean, Default = "true",
            Description = "Lets the game save the world on its own every few minutes.",
            Group = "World",
        },
        new()
        {
            Key = "progression", Label = "Progression", Kind = SettingKind.Boolean, Default = "true",
            Description = "Players unlock blocks as they play. Off gives every block from the start.",
            Group = "World",
        },
        new()
        {
            Key = "spawnPillars", Label = "Spawn pillars", Kind = SettingKind.Boolean, Default = "true",
            Description = "Places the pillars new worlds start with.",
            Group = "World",
        },
        new()
        {
            Key = "infiniteResources", Label = "Infinite resources", Kind = SettingKind.Boolean, Default = "false",
            Group = "World",
        },
        new()
        {
            Key = "startWithSpectator", Label = "Start in spectator", Kind = SettingKind.Boolean, Default = "false",
            Group = "World", Advanced = true,
        },
        new()
        {
            Key = "useDefaultSeed", Label = "Use the default seed", Kind = SettingKind.Boolean, Default = "false",
            Description = "Generates new worlds from the game's fixed seed instead of a random one.",
            Group = "World", Advanced = true,
        },
        new()
        {
            Key = "experimentalNetworking", Label = "Experimental networking", Kind = SettingKind.Boolean,
            Default = "true",
            Description = "The game's newer network layer. The test client always uses it, so turning it off leaves the client nothing to join.",
            Group = "Server",
        },
        new()
        {
            Key = "serverThreading", Label = "Server thread", Kind = SettingKind.Choice,
            Choices = [new("parallel", "Parallel"), new("serial", "Serial")],
            Description = "Whether the server simulates on a thread of its own. Empty leaves it to the game.",
            Group = "Server", Advanced = true,
        },
        new()
        {
            Key = "hiddenWindow", Label = "Hide the game window", Kind = SettingKind.Boolean, Default = "false",
            Group = "Server",
        },
        new()
        {
            Key = "noSplash", Label = "Skip the splash screen", Kind = SettingKind.Boolean, Default = "false",
            Group = "Server",
        },
        new()
        {
            Key = "steamAppId", Label = "Steam app id", Default = "1133870",
            Description = "The app id the game starts under; Steam will not serve it without one.",
            Group = "Server", Advanced = true,
        },
        new()
        {
            Key = "appData", Label = "Game data folder", Kind = SettingKind.Choice, Default = "instance",
            Choices =
            [
                new("instance", "This server's own", "A folder in the server's data, so servers do not share saves and logs."),
                new("dedicated", "The game's dedicated server folder", "Shared by every server that uses it."),
                new("client", "The game client's folder", "The saves you play yourself, shared by every server that uses it."),
            ],
            Description = "Where the game keeps its saves and logs.",
            Group = "Server", Advanced = true,
        },
        new()
        {
            Key = "appDataPath", Label = "Game data folder path", Kind = SettingKind.Path,
            Description = "A folder of your own for the game's saves and logs. Set, it wins over the choice above.",
            Group = "Server", Advanced = true,
        },
        new()
        {
            Key = "skipDebugMenuWarnings", Label = "Skip debug menu warnings", Kind = SettingKind.Boolean,
            Default = "false", Group = "Troubleshooting", Advanced = true,
        },
        new()
        {
            Key = "skipNewerSaveWarnings", Label = "Skip newer-save warnings", Kind = SettingKind.Boolean,
            Default = "false", Group = "Troubleshooting", Advanced = true,
        },
        new()
        {
            Key = "allowCorruptedGrids", Label = "Allow corrupted grids", Kind = SettingKind.Boolean,
            Default = "false", Group = "Troubleshooting", Advanced = true,
        },
        new()
        {
            Key = "forceEnableWatchdog", Label = "Force the watchdog on", Kind = SettingKind.Boolean,
            Default = "false", Group = "Troubleshooting", Advanced = true,
        },
        new()
        {
            Key = "disableBridge", Label = "Run without the Ignite bridge", Kind = SettingKind.Boolean,
            Default = "false",
            Description = "Starts the game without Ignite's plugin in it: no console commands, saves, players or chat then.",
            Group = "Bridge", Advanced = true,
        },
        new()
        {
            Key = "bridgePath", Label = "Bridge build", Kind = SettingKind.Path,
            Description = "Your own build of Ignite.Se2Bridge.dll. Empty uses the one that ships with Ignite.",
            Group = "Bridge", Advanced = true,
        },
    ];

    /// <summary>
    /// Declared after Schema, because static fields initialize in order and ToDictionary needs the
    /// list filled; a repeated key would make ToDictionary throw while the type initializes. Keys
    /// match in any case here, but the lookup in the caller's settings follows that dictionary's
    /// own comparer. Example: autoSave set to "yes" fails bool.TryParse, so GetBool falls back to
    /// "true" and returns true. A key missing from the schema has no default, so GetBool returns
    /// false and GetString returns null. steamAppId left blank reads as 1133870.
    /// </summary>
    private static readonly Dictionary<string, string?> Defaults =
        Schema.ToDictionary(s => s.Key, s => s.Default, StringComparer.OrdinalIgnoreCase);

    /// <summary>The switch as set, or its default when it is unset or not true/false.</summary>
    public static bool GetBool(IReadOnlyDictionary<string, string> settings, string key) =>
        settings.TryGetValue(key, out var value) && bool.TryParse(value, out var set)
            ? set
            : bool.TryParse(Defaults.GetValueOrDefault(key), out var fallback) && fallback;

    /// <summary>The value as set, or its default (<c>null</c> when it has none) when it is empty.</summary>
    public static string? GetString(IReadOnlyDictionary<string, string> settings, string key) =>
        settings.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value.Trim()
            : Defaults.GetValueOrDefault(key);
}
