/*
 * Turns lines that a simulated game server writes to stdout into typed SimEvent records, and
 * defines the setting keys, UI schema and lookup helpers used to configure that server. Parse
 * splits a bracketed tag off each line, maps the tag to a log level, then dispatches on the tag
 * text to a per-kind parser; any line that does not fit its expected shape comes back as a plain
 * Log event carrying the body. Player and stat lines are read as space-separated key=value tokens
 * through ReadFields. The settings helpers read a string dictionary and treat blank values as
 * absent. No state is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Ignite.Game.Sim;

/// <summary>
/// One structured line written by the simulated server. The supervisor reads these when it
/// captures its output, which lets it turn the simulation into Ignite telemetry without the
/// UI ever parsing anything — the typed event is what the contract carries.
/// </summary>
public sealed record SimEvent
{
    /// <summary>
    /// Kind decides which optional properties below are filled: Stat sets the speed, tick, player
    /// count and memory values, PlayerJoined, PlayerLeft and PlayerPromoted set Player, Chat sets
    /// the author and message, and the command kinds set Command.
    /// </summary>
    public required SimEventKind Kind { get; init; }
    public required GameLogLevel Level { get; init; }
    public required string Message { get; init; }
    public PlayerInfo? Player { get; init; }
    public string? ChatAuthor { get; init; }
    public string? ChatMessage { get; init; }
    /// <summary>
    /// Holds the leave reason for PlayerLeft and the error text for a failed CommandEnd; it stays
    /// null when the line gave none.
    /// </summary>
    public string? Reason { get; init; }
    public double? SimulationSpeed { get; init; }
    public double? TickTimeMs { get; init; }
    public int? PlayerCount { get; init; }
    public int? MaxPlayers { get; init; }
    public long? MemoryBytes { get; init; }
    public string? Command { get; init; }
    public bool? Succeeded { get; init; }
}

/// <summary>
/// Reads the line grammar the simulated server writes to stdout.
/// </summary>
public static class SimLogParser
{
    /// <summary>
    /// The server prints this once its "world" has loaded.
    /// </summary>
    public const string ReadyMarker = "Server ready";

    /// <summary>
    /// Example: "[STAT] sim=1.0 players=3/16" splits into tag "STAT" and body "sim=1.0
    /// players=3/16", and ParseStat handles the body. The tag is both category and severity, so
    /// PLAYER, CHAT, STAT and CMD lines always get Info level. Tags are compared case-sensitively,
    /// so "[player] ..." becomes a Log. The Ready check needs the whole body to equal the marker
    /// exactly, so "[INFO] Server ready!" is only a Log.
    /// </summary>
    public static SimEvent Parse(string line)
    {
        var (levelText, body) = SplitLevel(line);
        var level = ToLogLevel(levelText);

        return levelText switch
        {
            "PLAYER" => ParsePlayer(body, level),
            "CHAT" => ParseChat(body, level),
            "STAT" => ParseStat(body, level),
            "CMD" => ParseCommand(body, level),
            _ when body.Equals(ReadyMarker, StringComparison.Ordinal) =>
                new SimEvent { Kind = SimEventKind.Ready, Level = level, Message = body },
            _ => new SimEvent { Kind = SimEventKind.Log, Level = level, Message = body },
        };
    }

    /// <summary>
    /// Uses the first '[' and the first ']' after it; any text before the '[' is dropped. "12:00
    /// [WARN] disk low" gives ("WARN", "disk low"). A line with no complete bracket pair is treated
    /// as an INFO line whose body is the whole trimmed line.
    /// </summary>
    private static (string Level, string Body) SplitLevel(string line)
    {
        var open = line.IndexOf('[');
        var close = open < 0 ? -1 : line.IndexOf(']', open);
        if (open < 0 || close < 0)
        {
            return ("INFO", line.Trim());
        }

        return (line[(open + 1)..close].Trim(), line[(close + 1)..].Trim());
    }

    /// <summary>
    /// Matching is exact and lowercase; a missing or unrecognised level, including "Admin", maps to
    /// Player.
    /// </summary>
    private static PlayerPrivilege ToPrivilege(string? level) => level switch
    {
        "owner" => PlayerPrivilege.Owner,
        "admin" => PlayerPrivilege.Admin,
        "moderator" => PlayerPrivilege.Moderator,
        _ => PlayerPrivilege.Player,
    };

    /// <summary>
    /// Any tag other than WARN or ERROR, including the category tags, maps to Info.
    /// </summary>
    private static GameLogLevel ToLogLevel(string level) => level switch
    {
        "WARN" => GameLogLevel.Warning,
        "ERROR" => GameLogLevel.Error,
        _ => GameLogLevel.Info,
    };

    /// <summary>
    /// Body looks like "joined id=p1 name=Sam session=s1 ping=42 level=admin". Without an id field
    /// the line is returned as a plain Log. Name falls back to the id, a missing or non-numeric
    /// ping becomes null, and JoinedAt is the moment of parsing rather than a time read from the
    /// line.
    /// </summary>
    private static SimEvent ParsePlayer(string body, GameLogLevel level)
    {
        var fields = ReadFields(body);

        if (!fields.TryGetValue("id", out var id))
        {
            return new SimEvent { Kind = SimEventKind.Log, Level = level, Message = body };
        }

        var player = new PlayerInfo(
            id,
            fields.GetValueOrDefault("name") ?? id,
            fields.GetValueOrDefault("session"),
            JoinedAt: DateTimeOffset.UtcNow,
            PingMs: int.TryParse(fields.GetValueOrDefault("ping"), out var ping) ? ping : null,
            Privilege: ToPrivilege(fields.GetValueOrDefault("level")));

        // "promoted" is checked first. Any body that starts with neither "promoted" nor "joined"
        // is reported as PlayerLeft, so "kicked id=p1" counts as a departure.
        if (body.StartsWith("promoted", StringComparison.Ordinal))
        {
            return new SimEvent
            {
                Kind = SimEventKind.PlayerPromoted,
                Level = level,
                Message = $"{player.Name} is now {player.Privilege}",
                Player = player,
            };
        }

        // The "disconnect" fallback appears only in Message; the Reason property stays null when
        // no reason field was present.
        var joined = body.StartsWith("joined", StringComparison.Ordinal);
        return new SimEvent
        {
            Kind = joined ? SimEventKind.PlayerJoined : SimEventKind.PlayerLeft,
            Level = level,
            Message = joined
                ? $"{player.Name} joined"
                : $"{player.Name} left ({fields.GetValueOrDefault("reason") ?? "disconnect"})",
            Player = player,
            Reason = fields.GetValueOrDefault("reason"),
        };
    }

    /// <summary>
    /// "&lt;Sam&gt; hi there" gives author "Sam" and message "hi there", while Message keeps the
    /// whole body. The author runs up to the first '&gt;', so "&lt;&gt;hi" yields an empty author.
    /// A line without '&gt;' becomes a Log.
    /// </summary>
    private static SimEvent ParseChat(string body, GameLogLevel level)
    {
        // `<name> message` — the layout a vanilla server uses, so the console looks familiar.
        if (body.StartsWith('<'))
        {
            var end = body.IndexOf('>');
            if (end > 0)
            {
                return new SimEvent
                {
                    Kind = SimEventKind.Chat,
                    Level = level,
                    Message = body,
                    ChatAuthor = body[1..end],
                    ChatMessage = body[(end + 1)..].TrimStart(),
                };
            }
        }

        return new SimEvent { Kind = SimEventKind.Log, Level = level, Message = body };
    }

    /// <summary>
    /// "players=3/16" gives count 3 and max 16. The two halves are parsed independently, so "3/x"
    /// yields count 3 with max null. A value starting with '/' or lacking one leaves both null.
    /// </summary>
    private static SimEvent ParseStat(string body, GameLogLevel level)
    {
        var fields = ReadFields(body);

        int? count = null, max = null;
        if (fields.TryGetValue("players", out var players))
        {
            var slash = players.IndexOf('/');
            if (slash > 0)
            {
                if (int.TryParse(players[..slash], out var c))
                {
                    count = c;
                }

                if (int.TryParse(players[(slash + 1)..], out var m))
                {
                    max = m;
                }
            }
        }

        // Message keeps the raw body, and fields that are absent or unparsable stay null rather
        // than zero.
        return new SimEvent
        {
            Kind = SimEventKind.Stat,
            Level = level,
            Message = body,
            SimulationSpeed = ParseDouble(fields.GetValueOrDefault("sim")),
            TickTimeMs = ParseDouble(fields.GetValueOrDefault("tick")),
            PlayerCount = count,
            MaxPlayers = max,
            MemoryBytes = long.TryParse(fields.GetValueOrDefault("mem"), out var mem) ? mem : null,
        };
    }

    /// <summary>
    /// The arrow must be followed by a space. "&gt; Say hello" gives Message "Say hello" and
    /// Command "say", the first word lowercased. Any other CMD body becomes a Log.
    /// </summary>
    private static SimEvent ParseCommand(string body, GameLogLevel level)
    {
        if (body.StartsWith("> ", StringComparison.Ordinal))
        {
            var command = body[2..];
            return new SimEvent
            {
                Kind = SimEventKind.CommandStart,
                Level = level,
                Message = command,
                Command = command.Split(' ', 2)[0].ToLowerInvariant(),
            };
        }

        if (body.StartsWith("< ", StringComparison.Ordinal))
        {
            // `< name ok` or `< name error text...` — the pipeline keys its log pairing off
            // the two directions and this success flag.
            var parts = body[2..].Split(' ', 2, StringSplitOptions.TrimEntries);
            // "< save error disk full" splits into ["save", "error disk full"], giving Succeeded
            // false and Reason "disk full". "< save" alone gives Succeeded false and Reason null.
            // Only an exact "ok" after the name counts as success, so "ok done" is false.
            return new SimEvent
            {
                Kind = SimEventKind.CommandEnd,
                Level = level,
                Message = body[2..],
                Command = parts[0].ToLowerInvariant(),
                Succeeded = parts.Length > 1 && parts[1].Equals("ok", StringComparison.Ordinal),
                Reason = parts.Length > 1 && parts[1].StartsWith("error ", StringComparison.Ordinal) ? parts[1][6..] : null,
            };
        }

        return new SimEvent { Kind = SimEventKind.Log, Level = level, Message = body };
    }

    /// <summary>
    /// Tokens without '=', or with '=' as their first or last character, are skipped. The split
    /// happens at the first '=', so "a=b=c" stores "b=c" under "a". A repeated key keeps its last
    /// value, and values cannot contain spaces.
    /// </summary>
    private static Dictionary<string, string> ReadFields(string body)
    {
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var token in body.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = token.IndexOf('=');
            if (eq > 0 && eq < token.Length - 1)
            {
                fields[token[..eq]] = token[(eq + 1)..];
            }
        }

        return fields;
    }

    /// <summary>
    /// Invariant culture makes "16.4" parse the same on any machine locale. Null or unparsable
    /// input gives null.
    /// </summary>
    private static double? ParseDouble(string? raw) =>
        raw is not null && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            ? v
            : null;
}

/// <summary>
/// The setting keys the simulated server recognises, and the schema describing them.
/// </summary>
public static class SimSettings
{
    public const string Port = "port";
    public const string World = "world";
    public const string MaxPlayers = "maxPlayers";
    public const string TickRate = "tickRate";
    public const string AutosaveSeconds = "autosaveSeconds";

    /// <summary>How long the server spends "loading" before it reports ready.</summary>
    public const string LoadSeconds = "loadSeconds";

    /// <summary>
    /// Seconds between simulated player arrivals. 0 means nobody ever joins, which is a
    /// useful way to look at a quiet server.
    /// </summary>
    public const string JoinInterval = "joinInterval";

    public const string ChatInterval = "chatInterval";

    /// <summary>
    /// Fixes the random stream so two runs produce the same player names, chat and ping
    /// walks. Leave it blank for the live, varied behaviour.
    /// </summary>
    public const string Seed = "seed";

    /// <summary>
    /// The server exits with a failure code this many seconds after it becomes ready.
    /// Zero (the default) runs forever. Exists so the supervisor's restart policy can be
    /// tested without waiting for something to go wrong on its own.
    /// </summary>
    public const string CrashAfter = "crashAfter";

    /// <summary>
    /// When <c>true</c> the server stops reading stdin and ignores the stop sentinel, so the
    /// supervisor's grace timeout and kill fallback can be exercised against a process that
    /// really does hang rather than one that was merely slow to exit.
    /// </summary>
    public const string IgnoreStop = "ignoreStop";

    /// <summary>
    /// Kept as a string because every setting value is a string; ResolvePort parses it when no
    /// usable port is configured.
    /// </summary>
    public const string DefaultPort = "27020";

    /// <summary>The grouped schema, in the order the UI should present it.</summary>
    public static IReadOnlyList<SettingDefinition> Schema { get; } =
    [
        new()
        {
            // Keys come from the constants above, so the settings dictionary stored for an
            // instance is keyed by the same strings the Get helpers look up.
            Key = World,
            Label = "World",
            Kind = SettingKind.Choice,
            Group = "World",
            Default = "default",
            AllowCustomValue = true,
            DynamicChoiceSource = "worlds",
            Description = "The world to host. The list is filled from saves under the instance " +
                          "data directory, so it populates after the server has run once.",
        },
        new()
        {
            Key = Port,
            Label = "Port",
            Kind = SettingKind.Integer,
            Group = "Network",
            Default = DefaultPort,
            Minimum = 1024,
            Maximum = 65535,
            Description = "TCP port to listen on. The node refuses to start two instances on the " +
                          "same port, because the server itself will fail to bind.",
        },
        new()
        {
            Key = MaxPlayers,
            Label = "Max players",
            Kind = SettingKind.Integer,
            Group = "Server",
            Default = "16",
            Minimum = 1,
            Maximum = 128,
        },
        new()
        {
            Key = TickRate,
            Label = "Tick rate",
            Kind = SettingKind.Integer,
            Group = "Server",
            Default = "60",
            Minimum = 1,
            Maximum = 240,
            Description = "Target simulation ticks per second. Reported frame time is derived from it.",
        },
        new()
        {
            Key = AutosaveSeconds,
            Label = "Autosave interval (seconds)",
            Kind = SettingKind.Integer,
            Group = "Server",
            Default = "300",
            Minimum = 0,
            Maximum = 86400,
            Description = "Zero disables automatic saves.",
        },
        new()
        {
            Key = LoadSeconds,
            Label = "World load time (seconds)",
            Kind = SettingKind.Integer,
            Group = "Simulation",
            Default = "3",
            Minimum = 0,
            Maximum = 600,
            Advanced = true,
            Description = "How long the server spends loading before it reports ready. Raise it " +
                          "to test what the UI does while an instance is Starting.",
        },
        new()
        {
            Key = JoinInterval,
            Label = "Seconds between player arrivals",
            Kind = SettingKind.Integer,
            Group = "Simulation",
            Default = "20",
            Minimum = 0,
            Maximum = 3600,
            Advanced = true,
            Description = "Zero means nobody ever joins.",
        },
        new()
        {
            Key = ChatInterval,
            Label = "Seconds between chat messages",
            Kind = SettingKind.Integer,
            Group = "Simulation",
            Default = "45",
            Minimum = 0,
            Maximum = 3600,
            Advanced = true,
            Description = "Zero disables simulated chat.",
        },
        new()
        {
            Key = Seed,
            Label = "Random seed",
            Kind = SettingKind.Integer,
            Group = "Simulation",
            Advanced = true,
            Description = "Fixes the random stream so a run can be reproduced. Leave empty for a " +
                          "new one each start.",
        },
        new()
        {
            Key = CrashAfter,
            Label = "Crash after (seconds)",
            Kind = SettingKind.Integer,
            Group = "Simulation",
            Default = "0",
            Minimum = 0,
            Maximum = 86400,
            Advanced = true,
            Description = "Exit with a failure code this long after becoming ready. Zero disables " +
                          "it. This is how the restart policy gets tested without waiting for a " +
                          "real crash.",
        },
        new()
        {
            Key = IgnoreStop,
            Label = "Ignore stop requests",
            Kind = SettingKind.Boolean,
            Group = "Simulation",
            Default = "false",
            Advanced = true,
            Description = "Makes the server refuse to shut down, so the supervisor's grace " +
                          "timeout and kill path are exercised against something that really does hang.",
        },
    ];

    /// <summary>
    /// A missing, empty or whitespace-only value returns null, so a blank setting behaves like an
    /// absent one. A non-blank value is returned untrimmed.
    /// </summary>
    public static string? GetString(IReadOnlyDictionary<string, string> settings, string key)
    {
        return settings.TryGetValue(key, out var raw) && !string.IsNullOrWhiteSpace(raw) ? raw : null;
    }

    /// <summary>
    /// bool.TryParse accepts "true" in any letter case. Any other text, including "yes" or "1", and
    /// an absent value all give false.
    /// </summary>
    public static bool GetBool(IReadOnlyDictionary<string, string> settings, string key)
    {
        var raw = GetString(settings, key);
        return raw is not null && bool.TryParse(raw, out var value) && value;
    }

    /// <summary>
    /// Parsed with invariant culture, and NumberStyles.Integer allows surrounding whitespace and a
    /// leading sign. The Minimum and Maximum from Schema are not applied here, so "70000" comes
    /// back as 70000.
    /// </summary>
    public static int? GetInt(IReadOnlyDictionary<string, string> settings, string key)
    {
        var raw = GetString(settings, key);
        return raw is not null && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    /// <summary>
    /// A missing, blank or non-numeric port falls back to 27020.
    /// </summary>
    public static int ResolvePort(IReadOnlyDictionary<string, string> settings)
    {
        return GetInt(settings, Port)
            ?? int.Parse(DefaultPort, CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// Explicit values keep each kind's number fixed even if members are reordered.
/// </summary>
public enum SimEventKind
{
    /// <summary>
    /// What Parse returns for any line it cannot give a more specific shape.
    /// </summary>
    Log = 0,
    Ready = 1,
    PlayerJoined = 2,
    PlayerLeft = 3,
    PlayerPromoted = 4,
    Chat = 5,
    Stat = 6,
    CommandStart = 7,
    CommandEnd = 8,
}
