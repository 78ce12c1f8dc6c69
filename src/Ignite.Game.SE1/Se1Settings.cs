/*
 * Names the setting keys for a Space Engineers server and describes each one as a
 * SettingDefinition in Schema. The key constants and the Key of each schema entry are the same
 * strings, so code that reads a value by constant finds the definition that gives its label, kind,
 * bounds and default. Schema is built once, as a static initializer, and holds five entries, all
 * in the Server group.
 */
namespace Ignite.Game.SE1;

/// Server keys belong to the runner, so the schema lives with it.
public static class Se1Settings
{
    public const string World = "se1.world";

    /// <summary>
    /// Stored as the strings "true" or "false", matching the Boolean kind and the "true" default in
    /// Schema.
    /// </summary>
    public const string InstallGame = "se1.installGame";
    public const string SteamCmdPath = "se1.steamcmdPath";
    public const string HostPath = "se1.hostPath";
    /// <summary>
    /// The value is whole seconds, limited by Schema to 0 through 600, with a default of 30.
    /// </summary>
    public const string WatchdogSeconds = "se1.watchdogSeconds";

    /// <summary>
    /// The entries are listed in a different order from the constants. The last three are marked
    /// Advanced, and only InstallGame and WatchdogSeconds have a Default.
    /// </summary>
    public static IReadOnlyList<SettingDefinition> Schema { get; } =
    [
        // A new install has no save at all, so the dropdown also offers the scenarios the game ships.
        new()
        {
            // The choices come from a source named "worlds" rather than a fixed list, and
            // AllowCustomValue is set as well.
            Key = World, Label = "World", Kind = SettingKind.Choice, DynamicChoiceSource = "worlds",
            AllowCustomValue = true,
            Description = "The save to load. A new install has none, so the list also offers the scenarios the game ships - choosing one copies it into the instance before the next start. Empty loads the newest save, or Star System on a server that has none.",
            Group = "Server",
        },

        new()
        {
            Key = InstallGame, Label = "Install the dedicated server", Kind = SettingKind.Boolean, Default = "true",
            Description = "Downloads the Space Engineers dedicated server into the folder with steamcmd when the server is added, or on a start if it is still not there. Turn off only to place the game yourself.",
            Group = "Server",
        },

        new()
        {
            Key = WatchdogSeconds, Label = "Report a frozen server after (seconds)", Kind = SettingKind.Integer, Default = "30",
            Minimum = 0, Maximum = 600,
            Description = "How long the game thread may go without a tick before the console says so. It only reports - unlike Torch's watchdog it never kills the server, because most long stalls are a big save or paste that finishes on its own. 0 turns it off.",
            Group = "Server", Advanced = true,
        },

        new()
        {
            Key = SteamCmdPath, Label = "Shared steamcmd", Kind = SettingKind.Path,
            Description = "Where to keep steamcmd, so several servers can share one download and one depot cache. Must be outside the server's folder: steamcmd refuses to install a game into any directory that contains it. Empty keeps one per server.",
            Group = "Server", Advanced = true,
        },

        new()
        {
            Key = HostPath, Label = "Host build", Kind = SettingKind.Path,
            Description = "Leave empty to use the host that ships with Ignite, which is installed and kept current on every start. Set it to a folder holding your own build of Ignite.SE1Host.exe to use that instead.",
            Group = "Server", Advanced = true,
        },
    ];
}
