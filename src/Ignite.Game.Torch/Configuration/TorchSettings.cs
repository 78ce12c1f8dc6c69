/*
 * Defines the setting keys and schema for Ignite's handling of a Torch server: instance name,
 * world, autostart and update flags, whether to install Torch and the game, the bridge plugin
 * build, a shared steamcmd folder and how long to wait for the bridge. The constants give each key
 * one spelling, and Schema uses each of the nine exactly once as an entry's Key. The class is
 * static and holds only these read-only values.
 */
using Ignite.Game.SpaceEngineers;

namespace Ignite.Game.Torch.Configuration;

/// <summary>
/// Settings Ignite's own Torch handling adds. Torch's configuration - the
/// instance folder, the save it loads, whether the supervisor is involved -
/// is arguments and a file it reads on startup, so this schema is what makes
/// it editable from Ignite rather than something to hand over.
/// </summary>
public static class TorchSettings
{
    /// <summary>
    /// Every key starts with "torch.". The text after the prefix does not always match the
    /// constant's name: WaitForBridgeSeconds maps to "torch.bridgeWaitSeconds". Go by the string,
    /// not the name.
    /// </summary>
    public const string Instance = "torch.instance";
    public const string World = "torch.world";
    public const string Autostart = "torch.autostart";
    public const string NoUpdate = "torch.noupdate";
    /// <summary>
    /// Its schema entry has a default of 120 and bounds of 10 to 900 seconds.
    /// </summary>
    public const string WaitForBridgeSeconds = "torch.bridgeWaitSeconds";
    /// <summary>
    /// The two install flags default differently. InstallGame defaults to "true" and InstallTorch
    /// to "false", as set in their schema entries.
    /// </summary>
    public const string InstallGame = "torch.installGame";
    public const string InstallTorch = "torch.installTorch";
    public const string BridgePath = "torch.bridgePath";
    /// <summary>
    /// Its entry's description requires the folder to lie outside the Torch directory. Empty means
    /// one steamcmd per server.
    /// </summary>
    public const string SteamCmdPath = "torch.steamcmdPath";

    /// <summary>
    /// All entries belong to the "Torch" group. NoUpdate, BridgePath, SteamCmdPath and
    /// WaitForBridgeSeconds are marked Advanced. Instance, World, BridgePath and SteamCmdPath set
    /// no Default; their descriptions define an empty value as falling back to Torch's or Ignite's
    /// own behaviour.
    /// </summary>
    public static IReadOnlyList<SettingDefinition> Schema { get; } =
    [
        new()
        {
            // This entry has no Default, so an empty value is expected and means Torch's default
            // folder name. World also allows custom values, so it is not limited to its dynamic
            // "worlds" list.
            Key = Instance, Label = "Instance name", Kind = SettingKind.Text,
            Description = "Torch's own instance folder name. Leave empty for its default.",
            Group = "Torch"
        },
        new()
        {
            Key = World, Label = "World", Kind = SettingKind.Choice,
            DynamicChoiceSource = "worlds", AllowCustomValue = true, Group = "Torch",
            Description = "The save to load. A new install has none, so the list also offers the scenarios the game ships - choosing one copies it into the instance before the next start. Empty leaves it to Torch, which loads whichever save it finds first."
        },
        new()
        {
            Key = Autostart, Label = "Start the world automatically", Kind = SettingKind.Boolean,
            Default = "true",
            Description = "Passes -autostart. Without it Torch loads but sits idle, which is rarely what you want from a supervised server.",
            Group = "Torch"
        },
        new()
        {
            Key = NoUpdate, Label = "Skip Torch's update check", Kind = SettingKind.Boolean,
            Default = "false",
            Description = "Passes -noupdate. Useful when you pin a Torch build, or when the machine has no outbound internet.",
            Group = "Torch", Advanced = true
        },
        new()
        {
            Key = InstallTorch, Label = "Install Torch", Kind = SettingKind.Boolean, Default = "false",
            Description =
                "Downloads the latest Torch build into the folder on a start, when there is no Torch.Server.exe " +
                "in it. Off unless this server was added as a fresh install: pointed at a folder that should " +
                "already hold Torch, a mistyped path is better refused than filled.",
            Group = "Torch"
        },
        new()
        {
            Key = InstallGame, Label = "Install the dedicated server", Kind = SettingKind.Boolean,
            Default = "true",
            Description =
                "Downloads the game into the Torch folder on the first start, when it is not there yet, using " +
                "a steamcmd Ignite keeps outside it. Turn off only to place the game yourself. Torch would do " +
                "this itself, but current steamcmd versions refuse the directory it asks for and install " +
                "somewhere else while reporting success.",
            Group = "Torch"
        },
        new()
        {
            Key = BridgePath, Label = "Bridge plugin build", Kind = SettingKind.Text,
            Description = "Leave empty to use the bridge that ships with Ignite, which is installed and kept current on every start. Set it to a folder holding your own build of Ignite.TorchBridge.dll and its manifest to use that instead.",
            Group = "Torch", Advanced = true
        },
        new()
        {
            Key = SteamCmdPath, Label = "Shared steamcmd", Kind = SettingKind.Text,
            Description = "Where to keep steamcmd, so several servers can share one download and one depot cache. Must be outside the Torch directory: steamcmd refuses to install a game into any directory that contains it. Empty keeps one per server.",
            Group = "Torch", Advanced = true
        },
        new()
        {
            Key = WaitForBridgeSeconds, Label = "Seconds to wait for the bridge", Kind = SettingKind.Integer,
            Default = "120", Minimum = 10, Maximum = 900,
            Description = "How long to wait after launch for the bridge plugin to connect. A first start that downloads the game takes much longer than a normal one.",
            Group = "Torch", Advanced = true
        }
    ];
}
