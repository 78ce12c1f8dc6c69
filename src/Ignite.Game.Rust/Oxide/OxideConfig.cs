using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ignite.Game.Rust.Oxide;

/// <summary>
/// An Oxide plugin's configuration file, as settings.
///
/// The file is a JSON tree of the plugin's own shape, so Ignite reads it as one: a setting per
/// leaf, addressed by its path and grouped by its top-level section. A file that is not valid
/// JSON is shown for nothing, and the file is never created from here: plugins write theirs
/// the first time they load.
/// </summary>
internal static class OxideConfig
{
    /// <summary>
    /// Saved files are indented with two spaces.
    /// </summary>
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true, IndentSize = 2 };

    public static GameSettingsView Describe(string file)
    {
        // Returns "no settings" rather than creating the file.
        if (!File.Exists(file))
            return GameSettingsView.None("This plugin has not written its settings yet. Oxide plugins write theirs the first time they load.", file);

        JsonNode? root;
        try
        {
            root = JsonNode.Parse(File.ReadAllText(file));
        }
        catch (JsonException ex)
        {
            return GameSettingsView.None($"The settings file is not valid JSON, so it is left for editing by hand: {ex.Message}", file);
        }
        // An array or scalar root is shown as no settings, the same as invalid JSON.
        if (root is not JsonObject json)
            return GameSettingsView.None("The settings file is not a JSON object.", file);

        var schema = new List<SettingDefinition>();
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        int unsupported = 0;

        void Walk(JsonObject node, string path, string group)
        {
            foreach ((string name, JsonNode? value) in node)
            {
                // Each name is escaped so a '/' inside it cannot split the path. E.g. {"Chat":
                // {"A/B": 1}} gives the key "Chat/A~1B".
                string key = path.Length == 0 ? Escape(name) : path + "/" + Escape(name);
                // Top-level leaves are grouped under "General"; deeper ones under their top-level
                // section.
                string section = path.Length == 0 ? "General" : group;

                switch (value)
                {
                    case JsonObject child:
                        // The top-level name is passed down unchanged, so every descendant shares
                        // its group.
                        Walk(child, key, path.Length == 0 ? name : group);
                        break;
                    case JsonValue scalar when Field(scalar) is var (kind, text):
                        schema.Add(new SettingDefinition
                        {
                            Key = key,
                            Label = name,
                            Kind = kind,
                            Group = section,
                            Description = path.Length == 0 ? null : string.Join(" › ", key.Split('/').Select(Unescape).SkipLast(1)),
                            RequiresRestart = false,
                        });
                        values[key] = text;
                        break;
                    // A JSON null arrives as a null node. It is shown as empty text, and saving it
                    // writes a string back.
                    case null:
                        schema.Add(new SettingDefinition { Key = key, Label = name, Kind = SettingKind.Text, Group = section, RequiresRestart = false });
                        values[key] = "";
                        break;
                    // These are counted, left out of the form, and left untouched by Save.
                    default:   // A list, or a value that is no setting.
                        unsupported++;
                        break;
                }
            }
        }
        Walk(json, "", "General");

        return new GameSettingsView(schema, values, Location: file, Unsupported: unsupported);
    }

    /// <summary>Applies the values back to the file, and to nothing else: the rest of the file is untouched.</summary>
    public static void Save(string file, IReadOnlyDictionary<string, string> values)
    {
        // Re-reads the file, so changes made since Describe survive except for the keys given.
        // Invalid JSON throws JsonException here.
        if (JsonNode.Parse(File.ReadAllText(file)) is not JsonObject root)
            throw new InvalidOperationException("The settings file is not a JSON object.");

        // Every value is applied in memory before anything is written, so a bad key or value
        // throws with the file unchanged.
        foreach ((string key, string value) in values)
        {
            string[] path = key.Split('/').Select(Unescape).ToArray();
            JsonObject node = root;
            // Every step but the last must be an existing object; nothing is created on the way.
            foreach (string step in path[..^1])
                node = node[step] as JsonObject ?? throw new ArgumentException($"No setting '{key}' in the file.");
            string leaf = path[^1];
            // Only existing leaves can be set; Save never adds keys.
            if (!node.ContainsKey(leaf))
                throw new ArgumentException($"No setting '{key}' in the file.");

            // The new value takes the type already in the file. bool.Parse throws unless given
            // true or false. A number becomes a long when whole ("3") and a decimal otherwise
            // ("2.5"). Anything else is stored as a string.
            node[leaf] = node[leaf] is JsonValue scalar && scalar.GetValueKind() is JsonValueKind.True or JsonValueKind.False
                ? JsonValue.Create(bool.Parse(value))
                : node[leaf] is JsonValue number && number.GetValueKind() == JsonValueKind.Number
                    ? long.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long whole)
                        ? JsonValue.Create(whole)
                        : JsonValue.Create(decimal.Parse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture))
                    : JsonValue.Create(value);
        }

        // Through a temporary file, so a crash in the middle cannot leave the plugin with a corrupt one.
        string temp = file + ".ignite";
        File.WriteAllText(temp, root.ToJsonString(Indented));
        // Overwrites the target; the temporary sits beside it as file + ".ignite".
        File.Move(temp, file, overwrite: true);
    }

    /// <summary>A scalar as a setting, or null when it is not one (booleans as checkboxes, numbers as numbers, strings as text).</summary>
    private static (SettingKind Kind, string Text)? Field(JsonValue value) => value.GetValueKind() switch
    {
        JsonValueKind.True => (SettingKind.Boolean, "true"),
        JsonValueKind.False => (SettingKind.Boolean, "false"),
        JsonValueKind.String => (SettingKind.Text, value.GetValue<string>()),
        JsonValueKind.Number => Number(value.ToJsonString()),
        _ => null,
    };

    /// <summary>
    /// A point or exponent means Number, and a whole number that fits an int means Integer. Larger
    /// whole numbers, e.g. 3000000000, are shown as Text, though Save still writes them back as
    /// numbers.
    /// </summary>
    private static (SettingKind Kind, string Text) Number(string raw) => raw.Contains('.') || raw.Contains('e') || raw.Contains('E')
        ? (SettingKind.Number, raw)
        : int.TryParse(raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out _)
            ? (SettingKind.Integer, raw)
            : (SettingKind.Text, raw);

    /// <summary>Escapes a name for use as one step of a key path, where '/' separates the steps.</summary>
    private static string Escape(string name) => name.Replace("~", "~0").Replace("/", "~1");
    /// <summary>
    /// Undoes Escape in reverse order, so "~01" gives "~1" rather than "/".
    /// </summary>
    private static string Unescape(string segment) => segment.Replace("~1", "/").Replace("~0", "~");
}
