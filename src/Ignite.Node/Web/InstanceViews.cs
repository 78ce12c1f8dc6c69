using Ignite.Core.Instances;
using Ignite.Game;
using Ignite.Security;

namespace Ignite.Node.Web;

/// <summary>The settings as the panel shows them, for one server's adapter.</summary>
public static class InstanceViews
{
    public static object Settings(ManagedInstance instance, IGameAdapter? adapter)
    {
        // Whether they can be changed from here. A server that is not down cannot be, because its
        // own configuration is held in memory while it runs and a save would be overwritten by the
        // next one it makes; saying so is more useful than a form that silently changes nothing.
        bool editable = instance.State == GameServerState.Stopped;
        // The state is sent alongside editable so the panel can say why the form is locked.
        string state = instance.State.ToString();
        IReadOnlyDictionary<string, string> values = instance.Definition.AdapterSettings;
        // With no adapter the schema is empty, but the stored values are still returned.
        IReadOnlyList<SettingDefinition> defined = adapter?.SettingsSchema ?? [];

        return new
        {
            editable,
            state,
            values,
            schema = defined.Select(DescribeSetting),
        };
    }

    /// <summary>
    /// A server's detail as the panel and the web API show it: state, players, chat and the log lines after
    /// <paramref name="logCursor"/> (or the tail), each part as the caller's permissions allow.
    /// </summary>
    public static async Task<object> DetailAsync(ManagedInstance instance, IReadOnlySet<string> held, long? logCursor)
    {
        // Players, chat and logs are each gated by the sender's permissions.
        var maySeePlayers = Permissions.Satisfies(held, "players.view");
        // Logs have their own permission, separate from players and chat.
        var maySeeLogs = Permissions.Satisfies(held, "instance.logs");

        // With a cursor, only the lines after it are returned. Without one, the last 200 lines are
        // returned with the current cursor. A caller who may not see logs gets no lines but still
        // gets the current cursor.
        var (logLines, nextCursor) = maySeeLogs
            ? logCursor is { } since
                ? instance.LogsSince(since)
                : (instance.LogTail(200), instance.LogCursor)
            : ((IReadOnlyList<GameLogLine>)[], instance.LogCursor);

        // A stopped instance is not polled; its last snapshot is used instead.
        var snapshot = instance.State.IsTerminal()
            ? instance.LastSnapshot
            : await instance.PollAsync(CancellationToken.None);
        // "connected" means the player list is available. Players are null, not an empty list,
        // when the caller may not see them or the server cannot list them.
        var connected = instance.Capabilities.HasFlag(GameCapabilities.PlayerList);

        // Chat takes the last 300 messages and then filters each by ChatVisibility, so fewer than
        // 300 can come back.
        return new
        {
            state = instance.State.ToString(),
            progress = ApiEndpoints.ProgressView(instance.Progress),
            capabilities = new
            {
                connected,
                chat = instance.Capabilities.HasFlag(GameCapabilities.ChatRead),
                gameData = instance.Capabilities.HasFlag(GameCapabilities.EntityAccess),
                playerManagement = instance.Capabilities.HasFlag(GameCapabilities.Kick),
                game = instance.Capabilities.HasFlag(GameCapabilities.GamePlugins),
                gamePlugins = instance.GamePlugins?.DisplayName,
                entities = instance.Entities?.DisplayName,
                governance = instance.Factions is not null,
                knownPlayers = instance.KnownPlayers is not null
            },
            maySeePlayers,
            players = maySeePlayers && connected
                ? (snapshot?.Players ?? []).Select(p =>
                    new { p.PlatformId, p.Name, p.SessionId, p.JoinedAt })
                : null,
            chat = maySeePlayers && instance.Capabilities.HasFlag(GameCapabilities.ChatRead)
                ? instance.ChatTail(300)
                    .Where(m => ChatVisibility.MayRead(held, m))
                    .Select(m => new { m.Timestamp, m.AuthorName, m.Message, m.Channel,
                        m.ChannelId, m.ChannelName })
                : null,
            logs = maySeeLogs,
            logCursor = nextCursor,
            logLines = logLines.Select(l => new
            {
                l.Timestamp,
                level = l.Level.ToString(),
                l.Message,
                l.Source
            })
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
        // ToDictionary throws on a schema with two settings under the same key.
        var byKey = schema.ToDictionary(s => s.Key);
        // Each given value is checked against its definition, and a key outside the schema is
        // reported as such. OfType<string> drops null results, which count as no problem.
        List<string> problems = values
            .Select(pair => byKey.TryGetValue(pair.Key, out var definition)
                ? definition.Validate(pair.Value)
                : $"'{pair.Key}' is not one of {whose} settings.")
            .OfType<string>().ToList();
        // Every problem is collected before this throw, so one exception lists all bad values.
        // Schema settings missing from values are not checked.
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
