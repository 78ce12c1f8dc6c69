/*
 * Turns an instance's string-keyed adapter settings into typed values for the Rust server. The key
 * constants name the entries, and the Get methods read them leniently, treating blank entries as
 * missing. The Resolve methods add defaults or derived values on top. GetInt and GetBool both go
 * through GetString, so trimming and the blank check apply to every reader. Schema describes the
 * same keys for display, and its port defaults come from the Default constants. ResolveIdentity is
 * the only member that throws: it refuses a save folder name that is not one plain path segment.
 */
using System.Globalization;
using System.IO;

namespace Ignite.Game.Rust;

/// <summary>
/// The setting keys the Rust adapter reads from an instance.
///
/// A saved world is tied to its save folder (identity) and map, so changing either of those
/// starts from a fresh world. The old world stays on disk under its own name.
/// </summary>
public static class RustSettings
{
    /// <summary>
    /// These strings are the dictionary keys that both the readers and Schema use, so renaming one
    /// means entries already stored under the old key are no longer found.
    /// </summary>
    public const string Hostname = "hostname";
    public const string Description = "description";
    public const string MaxPlayers = "maxPlayers";
    public const string Level = "level";
    public const string WorldSize = "worldSize";
    public const string Seed = "seed";
    public const string Identity = "identity";
    public const string SaveInterval = "saveInterval";
    public const string Port = "port";
    public const string QueryPort = "queryPort";
    public const string RconPort = "rconPort";
    public const string AppPort = "appPort";
    public const string RconIp = "rconIp";
    public const string RconPassword = "rconPassword";
    public const string InstallServer = "installServer";
    public const string Oxide = "oxide";

    /// <summary>
    /// These are the fallback ports for a missing or non-integer setting; Schema's Default text is
    /// built from these same constants, which keeps the shown default and the applied one equal.
    /// </summary>
    public const int DefaultPort = 28015;
    public const int DefaultRconPort = 28016;
    public const int DefaultQueryPort = 28017;
    public const int DefaultAppPort = 28082;

    /// <summary>
    /// Returns null for a missing key, an empty value or one made only of whitespace, and otherwise
    /// returns the value trimmed; for example "  50 " gives "50".
    /// </summary>
    public static string? GetString(IReadOnlyDictionary<string, string> settings, string key)
    {
        return settings.TryGetValue(key, out string? value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;
    }

    public static int? GetInt(IReadOnlyDictionary<string, string> settings, string key)
    {
        string? value = GetString(settings, key);
        // Parses with invariant culture and integer style, so text like "50.5" or a number beyond
        // int range gives null instead of throwing, and callers then take their default.
        return value is not null && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number) ? number : null;
    }

    public static bool GetBool(IReadOnlyDictionary<string, string> settings, string key)
    {
        string? value = GetString(settings, key);
        // Only text that bool.TryParse reads as true gives true, such as "true" or "True";
        // "false", "yes", "1" and anything unparseable all give false, so a bad value reads as
        // off.
        return value is not null && bool.TryParse(value, out bool flag) && flag;
    }

    /// <summary>
    /// Each resolver falls back to its Default constant when the setting is missing, blank or not
    /// an integer. No range check happens here, so a stored "80" comes back as 80 even though
    /// Schema's minimum is 1024.
    /// </summary>
    public static int ResolvePort(IReadOnlyDictionary<string, string> s) => GetInt(s, Port) ?? DefaultPort;
    public static int ResolveQueryPort(IReadOnlyDictionary<string, string> s) => GetInt(s, QueryPort) ?? DefaultQueryPort;
    public static int ResolveRconPort(IReadOnlyDictionary<string, string> s) => GetInt(s, RconPort) ?? DefaultRconPort;
    public static int ResolveAppPort(IReadOnlyDictionary<string, string> s) => GetInt(s, AppPort) ?? DefaultAppPort;

    /// <summary>
    /// The save folder under the install's <c>server/</c> directory. Empty means one derived
    /// from the instance, so two instances on one install do not share a world.
    /// </summary>
    public static string ResolveIdentity(GameInstanceDefinition definition)
    {
        string? identity = GetString(definition.AdapterSettings, Identity);
        // With no identity set, the folder name is built from the instance Id: an Id of "abc"
        // gives "ignite_abc". Two instances on one install therefore get different folders as long
        // as their Ids differ.
        if (identity is null)
            return "ignite_" + definition.Id;

        // Refuses "." and "..", any character invalid in a file name, either slash, a space and a
        // double quote. Together these keep the name a single path segment that cannot point
        // outside server/ or split a command-line argument.
        if (identity == "." || identity == ".." || identity.IndexOfAny([.. Path.GetInvalidFileNameChars(), '/', '\\', ' ', '"']) >= 0)
            throw new ArgumentException($"'{identity}' cannot be a save folder name. Use letters, digits, dashes and underscores.");

        // A name that passes comes back trimmed but otherwise as entered, with case, dashes and
        // dots inside the name unchanged.
        return identity;
    }

    /// <summary>The settings Ignite shows for a Rust server.</summary>
    public static IReadOnlyList<SettingDefinition> Schema { get; } =
    [
        new() { Key = Hostname, Label = "Server name", Kind = SettingKind.Text, Group = "Server", Default = "Ignite Rust server", Description = "What players see in the server browser." },
        new() { Key = Description, Label = "Description", Kind = SettingKind.Text, Group = "Server", Description = "Shown on the server's page in the browser. \\n starts a new line." },
        new() { Key = MaxPlayers, Label = "Max players", Kind = SettingKind.Integer, Group = "Server", Default = "50", Minimum = 1, Maximum = 1000 },
        new() { Key = SaveInterval, Label = "Autosave interval (seconds)", Kind = SettingKind.Integer, Group = "Server", Default = "600", Minimum = 60, Maximum = 86_400, Advanced = true },

        new()
        {
            Key = Level, Label = "Map", Kind = SettingKind.Choice, Group = "World", Default = "Procedural Map", AllowCustomValue = true,
            Choices =
            [
                new SettingChoice("Procedural Map", "Procedural map", "Generated from the seed and size below"),
                new SettingChoice("Barren", "Barren", "Procedural, with few monuments - lighter on the server"),
                new SettingChoice("HapisIsland", "Hapis Island"),
                new SettingChoice("CraggyIsland", "Craggy Island", "Small; meant for testing"),
                new SettingChoice("SavasIsland", "Savas Island"),
                new SettingChoice("SavasIsland_koth", "Savas Island (king of the hill)"),
            ],
            Description = "Changing the map, size or seed starts a new world; the old one stays on disk under its own name.",
        },
        new() { Key = WorldSize, Label = "World size", Kind = SettingKind.Integer, Group = "World", Default = "3500", Minimum = 1000, Maximum = 6000, Description = "Edge length in metres, for a procedural map. Bigger takes longer to generate and more memory to run." },
        new() { Key = Seed, Label = "Seed", Kind = SettingKind.Integer, Group = "World", Minimum = 0, Maximum = int.MaxValue, Description = "Which procedural map. Leave empty for Rust's default." },
        new() { Key = Identity, Label = "Save folder", Kind = SettingKind.Text, Group = "World", Advanced = true, Description = "The folder under the install's server directory that holds this server's world, players and bans. Empty uses one named for this instance, so two servers on one install never share a world. Changing it starts from a fresh world." },

        new() { Key = Port, Label = "Game port", Kind = SettingKind.Integer, Group = "Network", Default = DefaultPort.ToString(CultureInfo.InvariantCulture), Minimum = 1024, Maximum = 65_535, Description = "UDP. The one players connect to." },
        new() { Key = QueryPort, Label = "Query port", Kind = SettingKind.Integer, Group = "Network", Default = DefaultQueryPort.ToString(CultureInfo.InvariantCulture), Minimum = 1024, Maximum = 65_535, Description = "UDP. The server browser asks this one for the name and player count." },
        new() { Key = RconPort, Label = "RCON port", Kind = SettingKind.Integer, Group = "Network", Default = DefaultRconPort.ToString(CultureInfo.InvariantCulture), Minimum = 1024, Maximum = 65_535, Description = "TCP. Ignite manages the server through this." },
        new() { Key = AppPort, Label = "Rust+ port", Kind = SettingKind.Integer, Group = "Network", Default = DefaultAppPort.ToString(CultureInfo.InvariantCulture), Minimum = -1, Maximum = 65_535, Advanced = true, Description = "TCP, for the Rust+ companion app. -1 turns Rust+ off." },
        new() { Key = RconIp, Label = "RCON address", Kind = SettingKind.Text, Group = "Network", Default = "127.0.0.1", Advanced = true, Description = "Where RCON listens. The default keeps it on this machine, which is all Ignite needs. 0.0.0.0 opens it to remote admin tools as well - and to anyone who learns the password." },
        new() { Key = RconPassword, Label = "RCON password", Kind = SettingKind.Text, Group = "Network", Advanced = true, Description = "Empty makes a long random one, kept in the instance's data folder. Set one only if another tool needs to know it." },

        new() { Key = InstallServer, Label = "Install the server", Kind = SettingKind.Boolean, Group = "Server", Default = "false", Advanced = true, Description = "Downloads the dedicated server into the folder with steamcmd on a start, when there is no RustDedicated in it. Off unless this server was added as a fresh install: pointed at a folder that should already hold Rust, a mistyped path is better refused than filled with ten gigabytes." },
        new() { Key = Oxide, Label = "Run with Oxide", Kind = SettingKind.Boolean, Group = "Mods", Default = "false", Description = "Puts Oxide (uMod) on the server before each start: the first time, after a Rust update takes it off, and when a newer Oxide is out. Plugins are then under Plugins > Oxide Plugins. Turning this off later leaves Oxide in the server's files until they are repaired: 'update <server> force'." },
    ];
}
