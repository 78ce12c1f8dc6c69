using System.Globalization;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace Ignite.Game.SpaceEngineers;

/// <summary>The worlds a dedicated server can serve, and pointing it at one.</summary>
/// <remarks>
/// A session is a <c>Saves</c> directory holding <c>Sandbox.sbc</c>, and the dedicated server
/// is told which one to start by <c>LoadWorld</c> in <c>SpaceEngineers-Dedicated.cfg</c>, an
/// absolute path that is read when the server launches. Stock scenarios ship under
/// <c>Content</c>, outside the instance.
/// </remarks>
public sealed class DedicatedServerWorlds
{
    private const string Checkpoint = "Sandbox.sbc";
    private const string WorldConfig = "Sandbox_config.sbc";

    /// <summary>
    /// What a scenario shipped with the game is called when offered: the same directory under
    /// <c>Content/CustomWorlds</c>. Saves and scenarios are separate namespaces — a save called
    /// <c>Frontier</c> and the scenario are not the same world — so one called save is never
    /// taken for the other.
    /// </summary>
    public const string PremadePrefix = "premade:";

    /// <summary>The scenario a dedicated server with nothing to resume should start.</summary>
    public const string DefaultScenario = "Star System";

    public DedicatedServerWorlds(string root, string instancePath)
    {
        Root = root;
        // A blank root leaves instancePath as given. Otherwise the instance path is resolved
        // against the root and made absolute.
        InstancePath = string.IsNullOrWhiteSpace(root)
            ? instancePath
            : Path.GetFullPath(Path.Combine(root, instancePath));
    }

    public string Root { get; }

    /// <summary>Where the server reads its configuration, checkpoint and saves.</summary>
    public string InstancePath { get; }

    public string SavesPath => Path.Combine(InstancePath, "Saves");

    /// <summary>The scenarios the game ships with, which live under <c>Content</c> — not here.</summary>
    public string PremadesPath => Path.Combine(Root, "Content", "CustomWorlds");

    public string ConfigPath => Path.Combine(InstancePath, DedicatedServer.ConfigFileName);

    /// <summary>Most recently played first.</summary>
    public IReadOnlyList<GameWorld> List()
    {
        // With a blank root nothing is listed, saves included.
        if (string.IsNullOrWhiteSpace(Root)) return [];

        var saved = Saves().OrderByDescending(world => world.LastPlayed).ToList();

        // a scenario whose name is already taken by a save is not offered beside it
        var taken = saved.Select(world => world.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);

        var worlds = new List<GameWorld>(saved);
        // The scenario's bare folder name is compared with save folder names, ignoring case, so a
        // save named "frontier" hides the scenario "Frontier".
        worlds.AddRange(Premades().Where(world => !taken.Contains(NameOf(world.Id)))
                                .OrderBy(world => world.Name, StringComparer.CurrentCulture));
        return worlds;
    }

    /// <summary>
    /// Copies a scenario into the instance so it can be played and changed without touching the
    /// game's own files, and returns where it landed. A scenario already copied keeps anything
    /// changed in it — deleting the save is what starts it again, the same as with any other.
    /// </summary>
    public string Materialise(string worldId)
    {
        var name = NameOf(worldId);
        // Rejects empty names and names with any invalid file-name character, which includes the
        // directory separator.
        if (name.Length == 0 || name.Any(c => Path.GetInvalidFileNameChars().Contains(c)))
            throw new ArgumentException($"'{worldId}' is not a usable world name.", nameof(worldId));

        var target = Path.Combine(SavesPath, name);
        // An existing checkpoint means the copy is returned as it is, with nothing copied or
        // rewritten.
        if (File.Exists(Path.Combine(target, Checkpoint))) return target;

        var source = SessionDirectoryOf(Path.Combine(PremadesPath, name))
            ?? throw new DirectoryNotFoundException($"No scenario called '{name}' in {PremadesPath}.");

        // Copy overwrites, so a target folder without a checkpoint is filled again on top of
        // whatever it holds.
        Copy(source, target);
        // This runs after the copy, so the rewrites land in the instance and never under Content.
        MakeHostable(target, name);
        return target;
    }

    /// <summary>Points the startup configuration at this save. False when there is no configuration yet.</summary>
    /// <remarks>
    /// The server only reads this file when it launches, so the change is for the next start.
    /// </remarks>
    public bool Select(string worldPath)
    {
        // A missing configuration is not created here.
        if (!File.Exists(ConfigPath)) return false;
        try
        {
            var document = XmlConfig.Load(ConfigPath, LoadOptions.None);
            if (document.Root is null) return false;

            // Matched by local name, whatever the namespace.
            var element = document.Root.Elements().FirstOrDefault(e => e.Name.LocalName == "LoadWorld");
            if (element is null)
            {
                // a new element has to be in the document's own namespace or it is read as a different one
                element = new XElement(document.Root.Name.Namespace + "LoadWorld");
                document.Root.Add(element);
            }

            // Stored as an absolute path, as the server expects.
            element.Value = Path.GetFullPath(worldPath);
            document.Save(ConfigPath);
            return true;
        }
        catch (Exception caught) when (caught is IOException or XmlException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// The save behind this instance: the selected one when a name is given, otherwise the one
    /// under the startup configuration, then the most recently played — or null when there is none.
    /// </summary>
    public string? CurrentWorld(string? selected)
    {
        if (string.IsNullOrWhiteSpace(Root)) return null;

        // A given name that is invalid, or has no checkpoint, gives null. It does not fall back to
        // the configured save or the latest one.
        if (selected is { Length: > 0 })
        {
            var name = NameOf(selected);
            if (name.Length == 0 || name.Any(c => Path.GetInvalidFileNameChars().Contains(c))) return null;

            var directory = Path.Combine(SavesPath, name);
            return File.Exists(Path.Combine(directory, Checkpoint)) ? directory : null;
        }

        var configured = XmlConfig.ValueOf(ConfigPath, "LoadWorld");
        // The configured path is used only while it still holds a checkpoint. Otherwise the latest
        // save is taken.
        if (configured is { Length: > 0 } && File.Exists(Path.Combine(configured, Checkpoint)))
            return Path.GetFullPath(configured);

        // Null when there are no saves.
        return Saves().OrderByDescending(world => world.LastPlayed)
                      .Select(world => Path.Combine(SavesPath, world.Id))
                      .FirstOrDefault();
    }

    /// <summary>
    /// The scenario a new instance should start with, or null when there is already a save or
    /// no scenario to copy.
    /// </summary>
    public string? DefaultWorld()
    {
        // Any save at all means there is no default.
        if (string.IsNullOrWhiteSpace(Root) || Saves().Any()) return null;

        // Sorting makes the fallback to the first scenario the same however the directory
        // enumerates.
        var premades = Premades().OrderBy(world => world.Name, StringComparer.OrdinalIgnoreCase).ToList();
        var chosen = premades.FirstOrDefault(world => string.Equals(
                         NameOf(world.Id), DefaultScenario, StringComparison.OrdinalIgnoreCase))
                  ?? premades.FirstOrDefault();

        // The id keeps its prefix, such as "premade:Star System", ready for Materialise.
        return chosen?.Id;
    }

    /// <summary>The ports this instance serves on, as the configuration names them.</summary>
    public (int Server, int Steam) Ports()
    {
        // A missing, unparsable or non-positive value falls back to the fixed default.
        var server = int.TryParse(XmlConfig.ValueOf(ConfigPath, "ServerPort"), out var value) && value > 0 ? value : 27016;
        var steam = int.TryParse(XmlConfig.ValueOf(ConfigPath, "SteamPort"), out var queryPort) && queryPort > 0 ? queryPort : 8766;
        return (server, steam);
    }

    /// <summary>The name a world goes by once stripped of whichever list it is in.</summary>
    public static string NameOf(string worldId) =>
        worldId.StartsWith(PremadePrefix, StringComparison.Ordinal) ? worldId[PremadePrefix.Length..] : worldId;

    /// <summary>
    /// Ordinal, so "Premade:" does not count as the prefix.
    /// </summary>
    public static bool IsPremade(string worldId) => worldId.StartsWith(PremadePrefix, StringComparison.Ordinal);

    private IEnumerable<GameWorld> Saves()
    {
        if (!Directory.Exists(SavesPath)) yield break;

        foreach (var directory in Enumerate(SavesPath))
        {
            var checkpoint = Path.Combine(directory, Checkpoint);
            if (!File.Exists(checkpoint)) continue; // an abandoned half-creation does not count

            var folder = Path.GetFileName(directory);
            // The Id is the folder name. The Name is the session name, or the folder name when
            // there is none.
            yield return new GameWorld(folder, SessionNameOf(directory) ?? folder,
                File.GetLastWriteTimeUtc(checkpoint), SizeOf(directory), "Save in this instance");
        }
    }

    private IEnumerable<GameWorld> Premades()
    {
        if (!Directory.Exists(PremadesPath)) yield break;

        foreach (var directory in Enumerate(PremadesPath))
        {
            // A scenario with no checkpoint in either place is not offered.
            if (SessionDirectoryOf(directory) is null) continue;

            var folder = Path.GetFileName(directory);
            yield return new GameWorld(PremadePrefix + folder, folder, LastPlayed: null, SizeBytes: null,
                "Scenario shipped with the game, copied into the instance when selected");
        }
    }

    /// <summary>
    /// The session may sit in a <c>PC</c> subdirectory or directly in the world's directory;
    /// either is accepted, and whichever one holds the checkpoint is where the session is.
    /// </summary>
    private static string? SessionDirectoryOf(string worldDirectory) =>
        new[] { Path.Combine(worldDirectory, "PC"), worldDirectory }
            .FirstOrDefault(candidate => File.Exists(Path.Combine(candidate, Checkpoint)));

    /// <summary>
    /// Makes a scenario hostable by this one instance: one name under which the client can
    /// find it and the orchestrator can match it up, and open to join. A value that does not
    /// differ is left alone, so an untouched copy stays byte-identical to the original.
    /// </summary>
    private static void MakeHostable(string world, string name)
    {
        foreach (var file in new[] { Checkpoint, WorldConfig })
        {
            var path = Path.Combine(world, file);
            if (!File.Exists(path)) continue;
            try
            {
                var document = XmlConfig.Load(path, LoadOptions.None);
                // The single | runs both rewrites even when the first one changed something. The
                // file is saved only if either one did.
                if (Overwrite(document, "SessionName", name) | Overwrite(document, "OnlineMode", "PUBLIC"))
                    document.Save(path);
            }
            catch (Exception caught) when (caught is IOException or XmlException or UnauthorizedAccessException)
            {
                // left the way it shipped
            }
        }
    }

    private static bool Overwrite(XDocument document, string name, string value)
    {
        var changed = false;
        // Every element with this local name, at any depth and in any namespace.
        foreach (var element in document.Descendants().Where(e => e.Name.LocalName == name))
        {
            if (element.Value == value) continue;
            element.Value = value;
            changed = true;
        }
        return changed;
    }

    private static void Copy(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            // The relative layout is kept from the session directory down. A session found in PC
            // lands directly in the target, so X/PC/Sandbox.sbc becomes Saves/X/Sandbox.sbc.
            var destination = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination, overwrite: true);
        }
    }

    private static string? SessionNameOf(string directory)
    {
        // either file carries it; the configuration's is taken first when both exist
        foreach (var file in new[] { WorldConfig, Checkpoint })
        {
            var name = XmlConfig.ValueOf(Path.Combine(directory, file), "SessionName");
            // Values starting with "{LOC" are passed over, so the folder name is used instead.
            if (name is { Length: > 0 } && !name.StartsWith("{LOC", StringComparison.Ordinal)) return name;
        }
        return null;
    }

    private static long? SizeOf(string directory)
    {
        try
        {
            // One unreadable file makes the whole size null instead of a partial sum.
            return new DirectoryInfo(directory).EnumerateFiles("*", SearchOption.AllDirectories).Sum(file => file.Length);
        }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static IEnumerable<string> Enumerate(string directory)
    {
        // ToList inside the try means enumeration errors are caught here, not later in the
        // caller's loop.
        try { return Directory.EnumerateDirectories(directory).ToList(); }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException) { return []; }
    }
}

/// <summary>The Steam accounts a server has seen, kept in a JSON file.</summary>
public sealed class KnownPlayerHistory
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string _path;
    private readonly Lock _sync;
    private Dictionary<string, KnownPlayerRecord>? _players;

    public KnownPlayerHistory(string path)
    {
        _path = path;
        _sync = new Lock();
    }

    public static KnownPlayerHistory In(string dataPath) =>
        new(Path.Combine(dataPath, "known-players.json"));

    public IReadOnlyList<KnownPlayerRecord> All()
    {
        lock (_sync)
        {
            // A copy, so callers never iterate the live dictionary outside the lock.
            return Load().Values.ToArray();
        }
    }

    public KnownPlayerRecord? Find(string steamId)
    {
        lock (_sync)
        {
            return Load().GetValueOrDefault(steamId);
        }
    }

    /// <summary>Records that an account was on the server just now.</summary>
    public void Seen(string steamId, string? name, string? identityId = null, bool leaving = false)
    {
        // Null, non-numeric, negative and zero ids are ignored.
        if (!IsSteamId(steamId)) return;

        lock (_sync)
        {
            var players = Load();
            var now = DateTimeOffset.UtcNow;
            // A blank name keeps the known name, and a null identity keeps the known identity.
            // FirstSeen is filled in for a record that was only learned.
            players[steamId] = players.TryGetValue(steamId, out var known)
                ? known with
                {
                    Name = string.IsNullOrWhiteSpace(name) ? known.Name : name,
                    IdentityId = identityId ?? known.IdentityId,
                    FirstSeen = known.FirstSeen ?? now,
                    LastSeen = now,
                }
                : new KnownPlayerRecord(steamId, name ?? steamId, identityId, now, now);
            // Every sighting rewrites the whole file.
            Save(players);
        }
    }

    /// <summary>Pairs an account with its internal id, without counting it as seen.</summary>
    public void Learn(string steamId, string? identityId, string? name)
    {
        if (!IsSteamId(steamId) || string.IsNullOrEmpty(identityId)) return;

        lock (_sync)
        {
            var players = Load();
            if (players.TryGetValue(steamId, out var known))
            {
                // An unchanged identity skips the write. A known account's name is never updated
                // here.
                if (known.IdentityId == identityId) return;
                players[steamId] = known with { IdentityId = identityId };
            }
            else
            {
                // A learned-only record has neither FirstSeen nor LastSeen.
                players[steamId] = new KnownPlayerRecord(steamId, name ?? steamId, identityId, null, null);
            }
            Save(players);
        }
    }

    private static bool IsSteamId(string? id) => ulong.TryParse(id, out var value) && value != 0;

    private Dictionary<string, KnownPlayerRecord> Load()
    {
        // Loaded once and then cached, so later changes to the file by anything else are not seen.
        if (_players is not null) return _players;
        try
        {
            List<KnownPlayerRecord> records = File.Exists(_path)
                ? JsonSerializer.Deserialize<List<KnownPlayerRecord>>(File.ReadAllText(_path), Json) ?? []
                : [];

            // a repeated account keeps its last entry
            _players = records.Where(player => IsSteamId(player.SteamId))
                              .GroupBy(player => player.SteamId)
                              .ToDictionary(group => group.Key, group => group.Last());
        }
        catch (Exception caught) when (caught is IOException or JsonException or UnauthorizedAccessException)
        {
            // not kept, so the file is read again next time and is not saved over meanwhile
            return new Dictionary<string, KnownPlayerRecord>();
        }
        return _players;
    }

    private void Save(Dictionary<string, KnownPlayerRecord> players)
    {
        // After a failed load nothing is written. The unreadable file is kept, and changes made to
        // the temporary dictionary are lost.
        if (_players is null) return;

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            // Written beside the file and then moved over it, so a failure while writing leaves
            // the old file in place.
            var temporary = _path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(
                players.Values.OrderBy(player => player.Name, StringComparer.OrdinalIgnoreCase), Json));
            File.Move(temporary, _path, overwrite: true);
        }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException)
        {
        }
    }
}

/// <summary>Which Steam account someone is, as this game knows them.</summary>
public sealed record KnownPlayerRecord(string SteamId, string Name, string? IdentityId,
    DateTimeOffset? FirstSeen, DateTimeOffset? LastSeen);

/// <summary>A 64-bit mix of a Steam id.</summary>
public static class SteamIdHash
{
    /// <summary>
    /// Deterministic, so one id always gives the same result. Zero maps to zero.
    /// </summary>
    public static ulong Of(ulong steamId)
    {
        var z = steamId;
        z = (z ^ (z >> 30)) * 0xbf58476d1ce4e5b9UL;
        z = (z ^ (z >> 27)) * 0x94d049bb133111ebUL;
        return z ^ (z >> 31);
    }
}

/// <summary>The bans and administrator list a world has, persisted with the server.</summary>
/// <remarks>
/// Both live in the server's configuration file, so edits here are taken up at the next start,
/// when the game reads them back. Entries are matched by Steam id.
/// </remarks>
public sealed class DedicatedPlayerLists
{
    public const string Banned = "Banned";
    public const string Administrators = "Administrators";

    private readonly string configPath;

    public DedicatedPlayerLists(string configPath) => this.configPath = configPath;

    /// <summary>Every Steam id on the list, in file order, without repeats.</summary>
    public IReadOnlyList<ulong> Read(string list)
    {
        if (!File.Exists(configPath)) return [];
        try
        {
            var found = new List<ulong>();
            // NumberStyles.None accepts digits only, so signs, spaces inside the value or decimals
            // parse as 0 and are dropped. Distinct keeps the first occurrence, in file order.
            found.AddRange(Items(XmlConfig.Load(configPath, LoadOptions.None).Root, list)
                .Select(item => ulong.TryParse(item.Value.Trim(), NumberStyles.None,
                    CultureInfo.InvariantCulture, out var id) ? id : 0UL)
                .Where(id => id != 0)
                .Distinct());
            return found;
        }
        catch (Exception caught) when (caught is IOException or XmlException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>Puts one account on, or off, a list. Says whether anything changed.</summary>
    /// <remarks>
    /// The file keeps whatever order and entries it has, so only the ones being changed are
    /// touched. A list the server has never written is not there at all, and one is created when
    /// the first entry needs it — under the game's own namespace, which a file written from
    /// scratch without one would not belong to.
    /// </remarks>
    public bool Set(string list, ulong steamId, bool present)
    {
        if (!File.Exists(configPath))
            throw new InvalidOperationException("The server has no config yet; start it once first.");

        // Whitespace is preserved so the saved file keeps its layout.
        var document = XmlConfig.Load(configPath, LoadOptions.PreserveWhitespace);
        var root = document.Root ?? throw new InvalidOperationException("The server's config is empty.");

        var container = root.Elements().FirstOrDefault(e => e.Name.LocalName == list);
        if (container is null)
        {
            container = new XElement(root.Name.Namespace + list);
            root.Add(container);
        }

        var text = steamId.ToString(CultureInfo.InvariantCulture);
        // Compared on trimmed text, so every duplicate entry for this id is found.
        var matching = container.Elements()
            .Where(e => e.Value.Trim() == text)
            .ToList();
        // Already in the wanted state: nothing is written and the result is false.
        if (present == matching.Count > 0) return false;

        if (present)
        {
            // same shape as the ones already there, since the game names these by element type
            var kind = container.Elements().FirstOrDefault()?.Name
                ?? root.Name.Namespace + (list == Banned ? "unsignedLong" : "string");
            // An empty or new list falls back to unsignedLong for Banned and to string for any
            // other list.
            container.Add(new XElement(kind, text));
        }
        else
        {
            // Removes every matching entry at once, duplicates included.
            matching.Remove();
        }

        document.Save(configPath);
        return true;
    }

    /// <summary>
    /// A missing root or a missing list gives no items.
    /// </summary>
    private static IEnumerable<XElement> Items(XElement? root, string list) =>
        root?.Elements().FirstOrDefault(e => e.Name.LocalName == list)?.Elements() ?? [];
}
