using System.Xml.Linq;

namespace Ignite.Game.SpaceEngineers;

/// <summary>
/// SpaceEngineers-Dedicated.cfg, in the engine's own vocabulary (MyConfigDedicated). The dedicated server
/// writes this file, in its instance folder, the first time it starts. A field is a boolean, a whole
/// number, a decimal, or text when its value says so; the enumerations the names imply are offered as a
/// choice; paths, credentials and ids are left out.
/// </summary>
public sealed class DedicatedConfigSection : IGameConfigSection
{
    /// <summary>MyConfigDedicated's file name.</summary>
    private const string FileName = DedicatedServer.ConfigFileName;

    private Func<string> InstancePath { get; }
    private Func<GameServerState> State { get; }

    /// <param name="instancePath">The server's instance folder, asked at each use so it follows the install.</param>
    public DedicatedConfigSection(Func<string> instancePath, Func<GameServerState> state)
    {
        InstancePath = instancePath;
        State = state;
    }

    /// <summary>The file, in the instance folder.</summary>
    private string ConfigPath => Path.Combine(InstancePath(), FileName);

    public string Id => "game";
    public string Title => "Game";
    public string Description =>
        "The dedicated server's settings and the world's rules, from SpaceEngineers-Dedicated.cfg. " +
        "They apply when the world next loads.";

    public Task<GameSettingsView> ReadAsync(CancellationToken ct = default)
    {
        // With no file there is nothing to read, so this returns an empty view that carries the
        // reason and the path.
        if (!File.Exists(ConfigPath))
            return Task.FromResult(GameSettingsView.None(
                "The server writes this file the first time it starts. Start the server once, then stop it, to edit these here.",
                ConfigPath));

        XElement root = XDocument.Load(ConfigPath).Root!; // The namespace is local to each element, so query by name.

        var settings = new List<SettingDefinition>();
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // Counts only the fields Describe rejects. Excluded top-level names are dropped without
        // being counted, but excluded names under SessionSettings are counted.
        int unreadable = 0;

        foreach (XElement element in root.Elements())
        {
            string name = element.Name.LocalName;

            // SessionSettings is flattened one level. Its children become "SessionSettings/Name"
            // keys in the World group, and the element itself is never a row.
            if (name == "SessionSettings")
            {
                foreach (XElement inner in element.Elements())
                {
                    SettingDefinition? setting = Describe($"SessionSettings/{inner.Name.LocalName}", inner, "World");
                    if (setting is null) { unreadable++; continue; }

                    // Anything not in Common is marked Advanced.
                    settings.Add(setting with { Advanced = !Common.Contains(inner.Name.LocalName) });
                    // The value is the element's raw text. Only the kind detection sees it
                    // trimmed.
                    values[setting.Key] = inner.Value;
                }
                continue;
            }

            if (Excluded.Contains(name)) continue;

            SettingDefinition? top = Describe(name, element, "Server");
            if (top is null) { unreadable++; continue; }

            settings.Add(top);
            values[top.Key] = element.Value;
        }

        // OrderBy is stable, so the Server rows come first and each group keeps its file order.
        settings = settings.OrderBy(s => s.Group == "Server" ? 0 : 1).ToList();

        return Task.FromResult(new GameSettingsView(
            settings, values, XmlConfig.Unavailable(State()), ConfigPath, unreadable));
    }

    public Task SaveAsync(IReadOnlyDictionary<string, string> values, CancellationToken ct = default)
    {
        // A non-null reason for the current state blocks the save and becomes the exception's
        // message.
        string? reason = XmlConfig.Unavailable(State());
        if (reason is not null)
            throw new InvalidOperationException(reason);

        if (!File.Exists(ConfigPath))
            throw new InvalidOperationException($"{FileName} does not exist yet.");

        XmlConfig.Write(ConfigPath, "MyConfigDedicated", values, false);
        return Task.CompletedTask;
    }

    private static SettingDefinition? Describe(string key, XElement element, string group)
    {
        string name = element.Name.LocalName;

        // Lists and the like are read but not shown: one row for everything in a list is not a setting,
        // and writing it back flat would throw the list away, which is worse than not offering it.
        if (element.HasElements || Lists.Contains(name) || Excluded.Contains(name))
            return null;

        string value = element.Value.Trim();
        var setting = new SettingDefinition { Key = key, Label = Words(name), Kind = KindOf(name, value), Group = group };

        // An Enums entry overrides whatever KindOf inferred. GameMode's text "Survival" becomes a
        // choice between Creative and Survival, each used as both its value and its label.
        return Enums.TryGetValue(name, out string[]? choices)
            ? setting with { Kind = SettingKind.Choice, Choices = [.. choices.Select(o => new SettingChoice(o, o))] }
            : setting;
    }

    /// <summary>What the field holds, read from its value and the name that implies the rest.</summary>
    private static SettingKind KindOf(string name, string value)
    {
        // The match is case-sensitive, so "True" falls through to the later checks.
        if (value is "true" or "false")
            return SettingKind.Boolean;
        // The invariant culture lets "0.5" parse whatever the machine's locale is. Anything that
        // does not parse is text.
        if (!double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _))
            return SettingKind.Text;

        // ...ID and ...Id are identifiers and stay text; "3.8E-06" is a decimal as much as it is a parse.
        if (name.EndsWith("ID", StringComparison.Ordinal) || name.EndsWith("Id", StringComparison.Ordinal))
            return SettingKind.Text;
        // For example, "1" in InventorySizeMultiplier is a Number through the name hint, and
        // "3.8E-06" is a Number through its 'E'.
        if (value.Contains('.') || value.Contains('E') || value.Contains('e')
            || FractionalHints.Any(h => name.Contains(h, StringComparison.Ordinal)))
        {
            return SettingKind.Number;
        }

        // A whole number too large for int, such as 3000000000, stays a Number instead of an
        // Integer.
        return int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out _)
            ? SettingKind.Integer
            : SettingKind.Number;
    }

    /// <summary>Splits a PascalCase name into words.</summary>
    private static string Words(string name)
    {
        var words = new System.Text.StringBuilder(name.Length + 8);
        for (int i = 0; i < name.Length; i++)
        {
            // A space goes in only where a lowercase letter meets an uppercase one. "MaxPlayers"
            // becomes "Max Players", and "TotalPCU" becomes "Total PCU", since a run of capitals
            // stays together.
            if (i > 0 && char.IsUpper(name[i]) && char.IsLower(name[i - 1])) words.Append(' ');
            words.Append(name[i]);
        }
        return words.ToString();
    }

    /// <summary>
    /// Paths, credentials and ids: nothing this console edits.
    /// </summary>
    private static readonly HashSet<string> Excluded = new(StringComparer.Ordinal)
    {
        "LoadWorld", "PremadeCheckpointPath", "ServerPasswordSalt", "ServerPasswordHash",
        "RemoteSecurityKey", "DedicatedId",
    };

    /// <summary>What MyConfigDedicated reads as a list, and so is not a row here.</summary>
    private static readonly HashSet<string> Lists = new(StringComparer.Ordinal)
    {
        "Administrators", "Banned", "Reserved", "Plugins", "NetworkParameters", "Mods",
    };

    /// <summary>
    /// The handful of World settings a player reaches for, before the rest of SessionSettings.
    /// </summary>
    private static readonly HashSet<string> Common = new(StringComparer.Ordinal)
    {
        "GameMode", "OnlineMode", "MaxPlayers",
        "InventorySizeMultiplier", "BlocksInventorySizeMultiplier", "AssemblerSpeedMultiplier", "AssemblerEfficiencyMultiplier",
        "RefinerySpeedMultiplier", "WelderSpeedMultiplier", "GrinderSpeedMultiplier",
        "MaxFloatingObjects", "MaxGridSize", "MaxBlocksPerPlayer", "TotalPCU",
        "AutoSaveInMinutes", "EnableSpectator", "EnableIngameScripts", "ExperimentalMode", "EnableEconomy",
        "WorldSizeKm", "ViewDistance",
    };

    /// <summary>
    /// The enumerations MyConfigDedicated can write, by their value names; any other field is read by its value.
    /// </summary>
    private static readonly Dictionary<string, string[]> Enums = new(StringComparer.Ordinal)
    {
        ["GameMode"] = ["Creative", "Survival"],
        ["OnlineMode"] = ["PUBLIC", "FRIENDS", "PRIVATE", "OFFLINE"],
        ["EnvironmentHostility"] = ["SAFE", "NORMAL", "CATACLYSM", "CATACLYSM_UNREAL"],
        ["BlockLimitsEnabled"] = ["NONE", "GLOBALLY", "PER_FACTION", "PER_PLAYER"],
    };

    /// <summary>
    /// Name parts that mark a field as a decimal even when its value is whole: these are multipliers and
    /// keep their fraction.
    /// </summary>
    private static readonly string[] FractionalHints =
        ["Multiplier", "Ratio", "Probability", "Scale", "Factor"];
}
