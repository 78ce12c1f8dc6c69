using Ignite.Core.Instances;
using Ignite.Game;

namespace Ignite.Node.Web;

/// <summary>The settings as the panel shows them, for one server's adapter.</summary>
public static class InstanceViews
{
    public static object Settings(ManagedInstance instance, IGameAdapter adapter)
    {
        // Whether they can be changed from here. A server that is not down cannot be, because its
        // own configuration is held in memory while it runs and a save would be overwritten by the
        // next one it makes; saying so is more useful than a form that silently changes nothing.
        bool editable = instance.State == GameServerState.Stopped;
        string state = instance.State.ToString();
        IReadOnlyDictionary<string, string> values = instance.Definition.AdapterSettings;
        IReadOnlyList<SettingDefinition> defined = adapter?.SettingsSchema ?? [];

        return new
        {
            editable,
            state,
            values,
            schema = defined.Select(DescribeSetting),
        };
    }

    /// <summary>A game side's settings as the panel shows them, read where they really live.</summary>
    public static object Describe(GameSettingsView view) => new
    {
        available = view.Unavailable is null,
        unavailable = view.Unavailable,
        location = view.Location,
        unsupported = view.Unsupported,
        values = view.Values,
        schema = view.Schema.Select(DescribeSetting),
    };

    /// <summary>Checks a set of values against a schema the way a server's own settings are checked.</summary>
    public static void Validate(
        IReadOnlyList<SettingDefinition> schema,
        IReadOnlyDictionary<string, string> values,
        string whose)
    {
        var byKey = schema.ToDictionary(s => s.Key);
        List<string> problems = values
            .Select(pair => byKey.TryGetValue(pair.Key, out var definition)
                ? definition.Validate(pair.Value)
                : $"'{pair.Key}' is not one of {whose} settings.")
            .OfType<string>().ToList();
        if (problems.Count > 0)
            throw new SettingsValidationException(problems);
    }

    /// <summary>A setting as the panel shows it: what to call it, what it is, and what it may be.</summary>
    public static object DescribeSetting(SettingDefinition d) => new
    {
        key = d.Key,
        label = d.Label,
        kind = d.Kind.ToString(),
        description = d.Description,
        @default = d.Default,
        group = d.Group,
        advanced = d.Advanced,
        requiresRestart = d.RequiresRestart,
        allowCustomValue = d.AllowCustomValue,
        dynamicChoiceSource = d.DynamicChoiceSource,
        minimum = d.Minimum,
        maximum = d.Maximum,
        choices = d.Choices.Select(c => new { value = c.Value, label = c.Label, description = c.Description }),
    };
}
