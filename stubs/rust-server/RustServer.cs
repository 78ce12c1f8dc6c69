/*
 * Keeps a Rust server's players, bans, placed entities, owner names and Oxide plugins in memory
 * under one lock, and loads bans and the save from the identity folder when constructed. Run
 * splits a console line, rescans the plugin folder and dispatches on the lowercased first word.
 * RunAsync ticks about 30 times a second until Exit cancels it, recording the frame rate and
 * calling Save under the same lock every server.saveinterval seconds. Quit saves and disconnects
 * everyone but only sets Quitting; WebRcon sends the answer and then calls Exit.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RustDedicatedStandIn;

/// <summary>
/// The stand-in RustDedicated's world and console: who is on, the bans (<c>cfg/users.cfg</c> after
/// <c>server.writecfg</c>), the entities players placed (in the save after <c>server.save</c>, an autosave or
/// <c>quit</c>), all under <c>server/&lt;identity&gt;</c>, and the Oxide plugins in <c>oxide/plugins</c> once
/// Oxide is installed (<c>RustDedicated_Data/Managed/Oxide.Core.dll</c>). A plugin's console commands exist
/// while it is loaded; the stand-in knows what Ignite's own plugin's commands do.
/// Players and entities come from its own commands, run over RCON like the rest:
/// <c>standin.join &lt;steamid&gt; &lt;name&gt;</c>, <c>standin.chat &lt;steamid&gt; &lt;text&gt;</c>,
/// <c>standin.leave &lt;steamid&gt;</c> and <c>standin.spawn &lt;prefab&gt; &lt;owner steamid&gt; [type]</c>.
/// </summary>
internal sealed partial class RustServer
{
    private sealed record Player(string SteamId, string Name, string Address, DateTimeOffset ConnectedAt);

    private sealed record Entity(ulong Id, string Prefab, string Type, string OwnerId, double X, double Y, double Z, double Health);

    private sealed record SaveFile(ulong NextId, List<Entity> Entities, Dictionary<string, string> Names);

    private sealed record Plugin(string Name, string Title, string Author, string Version, HashSet<string> Commands, DateTime Stamp);

    private readonly IReadOnlyDictionary<string, string> _convars;
    private readonly string _root;
    private readonly ServerLog _log;
    private readonly Lock _gate = new();
    private readonly Stopwatch _uptime = Stopwatch.StartNew();
    private readonly CancellationTokenSource _exit = new();

    private readonly Dictionary<string, Player> _players = [];
    private readonly Dictionary<string, (string Name, string Reason)> _bans = [];
    private readonly Dictionary<ulong, Entity> _entities = [];
    private readonly Dictionary<string, string> _names = [];
    private readonly Dictionary<string, Plugin> _plugins = new(StringComparer.OrdinalIgnoreCase);
    private ulong _nextId = 1000;
    private int _nextPort = 50000;
    private double _framerate;
    private DateTimeOffset? _saved;

    public RustServer(IReadOnlyDictionary<string, string> convars, string root, ServerLog log)
    {
        _convars = convars;
        _root = root;
        _log = log;
        Folder = Path.Combine(root, "server", Convar("server.identity", "my_server_identity"));
        Directory.CreateDirectory(Path.Combine(Folder, "cfg"));

        foreach (var line in File.Exists(UsersFile) ? File.ReadAllLines(UsersFile) : [])
        {
            var parts = Split(line);
            if (parts.Count >= 2 && parts[0] == "banid")
                _bans[parts[1]] = (parts.ElementAtOrDefault(2) ?? "", parts.ElementAtOrDefault(3) ?? "");
        }

        if (File.Exists(SavePath) && JsonSerializer.Deserialize<SaveFile>(File.ReadAllText(SavePath)) is { } save)
        {
            _nextId = save.NextId;
            foreach (var entity in save.Entities) _entities[entity.Id] = entity;
            foreach (var (id, name) in save.Names) _names[id] = name;
            _log.Write($"Loaded {save.Entities.Count} entities from {SavePath}");
        }

        if (OxideInstalled)
            _log.Write("Loading Oxide Core...");
        using (_gate.EnterScope())
            ScanPlugins();
    }

    /// <summary>Pushes a message (type, text) to every RCON connection.</summary>
    public Action<string, string>? Broadcast { get; set; }

    /// <summary>Whether <c>quit</c> was run; the RCON answer goes out before <see cref="Exit"/>.</summary>
    public bool Quitting { get; private set; }

    private string Folder { get; }

    private string UsersFile => Path.Combine(Folder, "cfg", "users.cfg");

    private string SavePath => Path.Combine(Folder,
        $"{NonWord().Replace(Convar("server.level", "Procedural Map").ToLowerInvariant(), "")}.{Convar("server.worldsize", "3500")}.{Convar("server.seed", "0")}.sav");

    private bool OxideInstalled => File.Exists(Path.Combine(_root, "RustDedicated_Data", "Managed", "Oxide.Core.dll"));

    public void Exit() => _exit.Cancel();

    /// <summary>Runs frames at 30 a second, measuring the rate and autosaving, until <c>quit</c>.</summary>
    public async Task RunAsync()
    {
        var saveEvery = TimeSpan.FromSeconds(int.Parse(Convar("server.saveinterval", "600"), CultureInfo.InvariantCulture));
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1.0 / 30));
        var second = Stopwatch.StartNew();
        var sinceSave = Stopwatch.StartNew();
        var frames = 0;

        try
        {
            while (await timer.WaitForNextTickAsync(_exit.Token))
            {
                frames++;
                if (second.Elapsed >= TimeSpan.FromSeconds(1))
                {
                    Volatile.Write(ref _framerate, frames / second.Elapsed.TotalSeconds);
                    frames = 0;
                    second.Restart();
                }

                if (sinceSave.Elapsed >= saveEvery)
                {
                    using (_gate.EnterScope())
                        Save();
                    sinceSave.Restart();
                }
            }
        }
        catch (OperationCanceledException)
        {
            // quit.
        }
    }

    /// <summary>Runs one console line and returns what it prints.</summary>
    public string Run(string line)
    {
        var args = Split(line);
        if (args.Count == 0)
            return "";

        var name = args[0].ToLowerInvariant();
        args.RemoveAt(0);

        using (_gate.EnterScope())
        {
            ScanPlugins();
            return name switch
            {
                "serverinfo" => ServerInfo(),
                "playerlist" => PlayerList(),
                "say" => Say(string.Join(' ', args)),
                "kick" when args.Count >= 1 => Disconnect(args[0], "Kicked: " + args.ElementAtOrDefault(1)) ? "" : "Player not found",
                "banid" when args.Count >= 1 => Ban(args[0], args.ElementAtOrDefault(1) ?? "", args.ElementAtOrDefault(2) ?? ""),
                "unban" when args.Count >= 1 => _bans.Remove(args[0]) ? $"Unbanned User: {args[0]}" : $"User {args[0]} isn't banned",
                "server.writecfg" => WriteConfig(),
                "server.save" => Save(),
                "quit" => Quit(),
                "oxide.plugins" when OxideInstalled => ListPlugins(),
                "oxide.reload" when OxideInstalled && args.Count >= 1 => Reload(args[0]),
                "ignite.entities" when Declares(name) => ListEntities(),
                "ignite.kill" when Declares(name) => Kill(args),
                "standin.join" when args.Count >= 2 => Join(args[0], string.Join(' ', args.Skip(1))),
                "standin.chat" when args.Count >= 2 => Chat(args[0], string.Join(' ', args.Skip(1))),
                "standin.leave" when args.Count >= 1 => Disconnect(args[0], "closing") ? "" : "Player not found",
                "standin.spawn" when args.Count >= 2 => Spawn(args[0], args[1], args.ElementAtOrDefault(2) ?? "BaseEntity"),
                _ => $"Command '{name}' not found"
            };
        }
    }

    /// <summary>
    /// Queued and Joining are fixed at 0 and Restarting at false here, where Rust reports its real
    /// queue, joining count and restart state.
    /// </summary>
    private string ServerInfo() => JsonSerializer.Serialize(new
    {
        Hostname = Convar("server.hostname", "My Rust Server"),
        MaxPlayers = int.Parse(Convar("server.maxplayers", "50"), CultureInfo.InvariantCulture),
        Players = _players.Count,
        Queued = 0,
        Joining = 0,
        EntityCount = _entities.Count + _players.Count,
        Uptime = (int)_uptime.Elapsed.TotalSeconds,
        Map = Convar("server.level", "Procedural Map"),
        Framerate = Math.Round(Volatile.Read(ref _framerate), 1),
        Memory = (int)(Environment.WorkingSet / (1024 * 1024)),
        Restarting = false,
        SaveCreatedTime = _saved?.ToString("O", CultureInfo.InvariantCulture) ?? ""
    });

    /// <summary>
    /// Ping, Health and the level and XP fields are fixed values here, where Rust reports each
    /// player's real ones.
    /// </summary>
    private string PlayerList() => JsonSerializer.Serialize(_players.Values.Select(p => new
    {
        SteamID = p.SteamId,
        OwnerSteamID = "0",
        DisplayName = p.Name,
        Ping = 0,
        p.Address,
        ConnectedSeconds = (int)(DateTimeOffset.UtcNow - p.ConnectedAt).TotalSeconds,
        VoiationLevel = 0.0,
        CurrentLevel = 0.0,
        UnspentXp = 0.0,
        Health = 100.0
    }));

    private string Say(string text)
    {
        _log.Write($"[CHAT] SERVER : {text}");
        Broadcast?.Invoke("Chat", ChatJson(0, text, "0", "SERVER"));
        return "";
    }

    private string Join(string steamId, string name)
    {
        if (!steamId.All(char.IsAsciiDigit))
            return "Usage: standin.join <steamid> <name>";

        var address = $"127.0.0.1:{_nextPort++}";
        if (_bans.TryGetValue(steamId, out var ban))
        {
            _log.Write($"{address}/{steamId}/{name} Rejecting connection - You are banned from this server ({ban.Reason})");
            return $"{name} is banned";
        }

        if (_players.ContainsKey(steamId))
            return $"{name} is already connected";

        _players[steamId] = new Player(steamId, name, address, DateTimeOffset.UtcNow);
        _names[steamId] = name;
        _log.Write($"{address}/{steamId}/{name} joined [windows/{steamId}]");
        return "";
    }

    private string Chat(string steamId, string text)
    {
        if (!_players.TryGetValue(steamId, out var player))
            return "Player not found";

        _log.Write($"[CHAT] {player.Name}[{steamId}] : {text}");
        Broadcast?.Invoke("Chat", ChatJson(0, text, steamId, player.Name));
        return "";
    }

    private bool Disconnect(string steamId, string reason)
    {
        if (!_players.Remove(steamId, out var player))
            return false;

        _log.Write($"{player.Address}/{steamId}/{player.Name} disconnecting: {reason}");
        return true;
    }

    private string Ban(string steamId, string name, string reason)
    {
        if (!steamId.All(char.IsAsciiDigit))
            return "Usage: banid <steamid> <name> <reason>";

        _bans[steamId] = (name, reason);
        Disconnect(steamId, "Kicked: Banned: " + reason);
        return $"Kickbanned User: {steamId} - {name}";
    }

    private string WriteConfig()
    {
        File.WriteAllLines(UsersFile, _bans.Select(b => $"banid {b.Key} {Quote(b.Value.Name)} {Quote(b.Value.Reason)}"));
        return "Config Saved";
    }

    private string Save()
    {
        var save = new SaveFile(_nextId, _entities.Values.ToList(), _names);
        // The world is written as JSON text, while Rust's own .sav files are binary.
        File.WriteAllText(SavePath, JsonSerializer.Serialize(save));
        _saved = DateTimeOffset.UtcNow;
        _log.Write($"Saved {_entities.Count} ents");
        return $"Saved {_entities.Count} ents";
    }

    private string Quit()
    {
        Save();
        foreach (var steamId in _players.Keys.ToList())
            Disconnect(steamId, "Server Shutting Down");

        Quitting = true;
        return "";
    }

    private string Spawn(string prefab, string owner, string type)
    {
        if (!owner.All(char.IsAsciiDigit))
            return "Usage: standin.spawn <prefab> <owner steamid> [type]";

        var half = int.Parse(Convar("server.worldsize", "3500"), CultureInfo.InvariantCulture) / 2.0;
        var entity = new Entity(_nextId++, prefab, type, owner,
            Math.Round(Random.Shared.NextDouble() * 2 * half - half, 1), 0, Math.Round(Random.Shared.NextDouble() * 2 * half - half, 1), 100);
        _entities[entity.Id] = entity;
        return $"Spawned {prefab} [{entity.Id}]";
    }

    private string ListEntities() => JsonSerializer.Serialize(_entities.Values.Select(e => new
    {
        Id = e.Id.ToString(CultureInfo.InvariantCulture),
        e.Prefab,
        e.Type,
        e.OwnerId,
        OwnerName = _names.GetValueOrDefault(e.OwnerId),
        e.X,
        e.Y,
        e.Z,
        e.Health
    }));

    private string Kill(List<string> ids) =>
        ids.Count(id => ulong.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out var entity) && _entities.Remove(entity))
            .ToString(CultureInfo.InvariantCulture);

    private string ListPlugins()
    {
        var listing = new StringBuilder($"Listing {_plugins.Count} plugins:\n");
        var number = 0;
        foreach (var plugin in _plugins.Values.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
            listing.Append($"  {++number:00} \"{plugin.Title}\" ({plugin.Version}) by {plugin.Author} (0.00s / 0 B) - {plugin.Name}.cs\n");

        return listing.ToString();
    }

    /// <summary>
    /// Only writes the unload and load lines to the log, where Oxide recompiles and reinitialises
    /// the plugin.
    /// </summary>
    private string Reload(string name)
    {
        if (!_plugins.TryGetValue(name, out var plugin))
            return $"Plugin '{name}' not loaded";

        _log.Write($"Unloaded plugin {plugin.Title} v{plugin.Version} by {plugin.Author}");
        _log.Write($"Loaded plugin {plugin.Title} v{plugin.Version} by {plugin.Author}");
        return $"Reloaded plugin {plugin.Title} v{plugin.Version} by {plugin.Author}";
    }

    private bool Declares(string command) => _plugins.Values.Any(p => p.Commands.Contains(command));

    /// <summary>
    /// Loads, reloads and unloads plugins as their files in <c>oxide/plugins</c> come, change and go, as
    /// Oxide's watcher does. A file without an <c>[Info]</c> header does not compile.
    /// </summary>
    private void ScanPlugins()
    {
        // Unlike Oxide's file watcher, this scan runs only at construction and on each Run, so a
        // changed plugin file is noticed when the next console command arrives.
        if (!OxideInstalled)
            return;

        var folder = Path.Combine(_root, "oxide", "plugins");
        var files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.cs") : [];
        var present = files.Select(Path.GetFileNameWithoutExtension).ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var gone in _plugins.Values.Where(p => !present.Contains(p.Name)).ToList())
        {
            _plugins.Remove(gone.Name);
            _log.Write($"Unloaded plugin {gone.Title} v{gone.Version} by {gone.Author}");
        }

        foreach (var file in files)
        {
            var name = Path.GetFileNameWithoutExtension(file);
            var stamp = File.GetLastWriteTimeUtc(file);
            if (_plugins.TryGetValue(name, out var loaded) && loaded.Stamp == stamp)
                continue;

            var text = File.ReadAllText(file);
            // Oxide compiles the plugin's C#, but here the file is only searched for an
            // Info("title", "author", "version") attribute and ConsoleCommand names, so a file
            // that would not compile still loads if it has that header.
            if (Info().Match(text) is not { Success: true } info)
            {
                _plugins.Remove(name);
                _log.Write($"Error while compiling {name}: the plugin has no Info attribute");
                continue;
            }

            var plugin = new Plugin(name, info.Groups[1].Value, info.Groups[2].Value, info.Groups[3].Value,
                ConsoleCommand().Matches(text).Select(m => m.Groups[1].Value).ToHashSet(StringComparer.OrdinalIgnoreCase), stamp);
            _plugins[name] = plugin;
            _log.Write($"Loaded plugin {plugin.Title} v{plugin.Version} by {plugin.Author}");
        }
    }

    private string Convar(string name, string fallback) => _convars.GetValueOrDefault(name, fallback);

    private static string ChatJson(int channel, string text, string userId, string username) => JsonSerializer.Serialize(new
    {
        Channel = channel,
        Message = text,
        UserId = userId,
        Username = username,
        Color = "#5af",
        Time = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
    });

    private static string Quote(string text) => "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    /// <summary>A console line's words; double quotes group words, and a backslash escapes inside them.</summary>
    private static List<string> Split(string line)
    {
        var parts = new List<string>();
        var current = new StringBuilder();
        bool quoted = false, started = false;

        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (quoted && c == '\\' && i + 1 < line.Length)
            {
                current.Append(line[++i]);
            }
            else if (c == '"')
            {
                quoted = !quoted;
                started = true;
            }
            else if (!quoted && char.IsWhiteSpace(c))
            {
                if (started || current.Length > 0)
                    parts.Add(current.ToString());
                current.Clear();
                started = false;
            }
            else
            {
                current.Append(c);
            }
        }

        if (started || current.Length > 0)
            parts.Add(current.ToString());
        return parts;
    }

    [GeneratedRegex("""\[Info\(\s*"([^"]*)"\s*,\s*"([^"]*)"\s*,\s*"([^"]*)"\s*\)\]""")]
    private static partial Regex Info();

    [GeneratedRegex("""\[ConsoleCommand\(\s*"([^"]+)"\s*\)\]""")]
    private static partial Regex ConsoleCommand();

    [GeneratedRegex("[^a-z0-9_]")]
    private static partial Regex NonWord();
}
