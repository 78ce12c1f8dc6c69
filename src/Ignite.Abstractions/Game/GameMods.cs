/*
 * Defines the data a host passes around when listing and changing the mods of a game's dedicated
 * server, plus the records and enums of a plugin's own page. IGameMods returns a GameModList from
 * ListAsync and takes a GameModChange in ApplyAsync, whose Action is a plain string with the three
 * names kept in GameModActions. WorkshopId turns typed text or a link into a canonical numeric id.
 * The UI enums carry string JSON converters, so they travel by member name.
 */
namespace Ignite.Game
{
    /// <summary>A mod that a game's dedicated server can load.</summary>
    public sealed record GameMod(string Id, string Name);

    public sealed record GameModList(
        System.Collections.Generic.IReadOnlyList<GameMod> Mods,
        bool CanChange,
        string Note = null,
        string Unavailable = null)
    {
        /// <summary>
        /// Builds a list with no mods that cannot be changed, keeping the reason in Unavailable and
        /// leaving Note null.
        /// </summary>
        public static GameModList None(string why) =>
            new GameModList(System.Array.Empty<GameMod>(), false, null, why);
    }

    public sealed record GameModChange(
        string Action,
        System.Collections.Generic.IReadOnlyList<string> Ids,
        int? Position = null,
        System.Collections.Generic.IReadOnlyDictionary<string, string> Names = null);

    public static class GameModActions
    {
        public const string Add = "add";
        public const string Remove = "remove";
        public const string Move = "move";

        /// <summary>
        /// Lists the three action names in the order add, remove, move.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<string> All { get; } = [Add, Remove, Move];
    }

    public static class WorkshopId
    {
        public static string Parse(string text)
        {
            // Trimming comes first because NumberStyles.None below rejects surrounding whitespace
            // and signs; a null text throws NullReferenceException here.
            string candidate = text.Trim();
            // This matches the first "id=" anywhere, ignoring case, so "...?id=123&x=1" keeps only
            // the digits "123". A longer key ending in "id=" also matches.
            int index = candidate.IndexOf("id=", System.StringComparison.OrdinalIgnoreCase);
            if (index >= 0)
            {
                candidate = new string(System.Linq.Enumerable.ToArray(
                    System.Linq.Enumerable.TakeWhile(candidate[(index + 3)..], char.IsAsciiDigit)));
            }

            // An empty digit run, a value above ulong's range, or zero all fail here and throw.
            if (!ulong.TryParse(candidate, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out ulong id) || id == 0ul)
            {
                throw new System.InvalidOperationException("'" + text + "' is not a Workshop id or link.");
            }

            // Re-formatting normalizes the id, so "007" comes back as "7".
            return id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public interface IGameMods
    {
        uint WorkshopAppId { get; }

        System.Threading.Tasks.Task<GameModList> ListAsync(System.Threading.CancellationToken ct = default);

        System.Threading.Tasks.Task<string> ApplyAsync(GameModChange change, System.Threading.CancellationToken ct = default);
    }

    public interface IGamePluginUi
    {
        System.Threading.Tasks.Task<Ignite.Plugins.Ui.UiPanel> DescribeUiAsync(string pluginId, System.Threading.CancellationToken ct = default);

        System.Threading.Tasks.Task<Ignite.Plugins.Ui.UiResult> RunUiActionAsync(string pluginId, Ignite.Plugins.Ui.UiActionCall call, System.Threading.CancellationToken ct = default);
    }

    public enum SettingCarry
    {
        Copy = 0,
        Port = 1,
        Server = 2,
    }
}

namespace Ignite.Plugins.Ui
{
    /// <summary>A plugin's own page, as the plugin describes it.</summary>
    public sealed record UiPanel(string Title);

    /// <summary>A plugin's answer to an action on its page.</summary>
    public sealed record UiResult(bool Ok, string? Message = null, UiTone Tone = UiTone.Default);

    /// <summary>An action on a plugin's page, with the row and the form values it was taken on.</summary>
    public sealed record UiActionCall(
        string Action,
        string? Row = null,
        System.Collections.Generic.IReadOnlyDictionary<string, string>? Values = null);

    /// <summary>The kinds of input a form field can ask for.</summary>
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<UiFieldKind>))]
    public enum UiFieldKind
    {
        Text = 0,
        Multiline = 1,
        Password = 2,
        Integer = 3,
        Number = 4,
        Boolean = 5,
        Choice = 6,
        MultiChoice = 7,
        List = 8,
    }

    /// <summary>
    /// As with UiFieldKind, the converter reads and writes names, so renaming a member changes the
    /// JSON while its number does not.
    /// </summary>
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<UiTone>))]
    public enum UiTone
    {
        Default = 0,
        Info = 1,
        Ok = 2,
        Warn = 3,
        Danger = 4,
        Primary = 5,
    }
}
