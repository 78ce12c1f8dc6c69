// SimServer: the simulated game server that Ignite.Game.Sim's SimGameInstance runs as a child process.
//
// It listens on its port, loads a world, lets scripted players join, chat and leave, answers console
// commands on stdin and writes every event to stdout as one `[TAG] body` line of the grammar
// SimLogParser reads (SimEvent.cs): `[INFO] Server ready`, `[PLAYER] joined|left ...`,
// `[CHAT] <name> text`, `[STAT] ...`, and `[CMD] > line` ... `[CMD] < verb ok|error text` around the
// output of each command. The world is saved to <data>/worlds/<world>/world.json, bans to
// <data>/bans.txt.

using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

// Parses options over the defaults in this table, starts a TCP status listener, loads the ban list
// and the world's save counter, and waits out the load delay before marking the server ready.
// After that, a periodic tick loop fires joins and leaves, chat, autosaves, a simulated crash and
// once-a-second stats. A background thread runs console lines as commands. Once these workers
// start, they read or change shared state (online, bans, saves, loaded, random) only inside lock
// (gate). Exit codes are 2 for bad arguments or an unusable port, 3 for the simulated crash and 0
// after stop.
var numbers = new Dictionary<string, int>(StringComparer.Ordinal)
{
    ["--port"] = 27020,
    ["--max-players"] = 16,
    ["--tick-rate"] = 60,
    ["--load-seconds"] = 3,
    ["--autosave-seconds"] = 300,
    ["--join-interval"] = 20,
    ["--chat-interval"] = 45,
    ["--crash-after"] = 0,
};
var data = Directory.GetCurrentDirectory();
var world = "default";
int? seed = null;
var ignoreStop = false;

// Every known option except --ignore-stop consumes the next argument as its value. An unknown name
// is skipped on its own, so its value is then read as a name too: `--foo 5` warns twice.
for (var i = 0; i < args.Length; i++)
{
    var name = args[i];
    if (name == "--ignore-stop")
    {
        ignoreStop = true;
        continue;
    }

    if (name is not ("--data" or "--world" or "--seed") && !numbers.ContainsKey(name))
    {
        Console.WriteLine($"[WARN] Ignoring unknown argument '{name}'.");
        continue;
    }

    // A known option given as the last argument has no value, so startup fails with exit code 2.
    if (i + 1 >= args.Length)
    {
        return Fail($"{name} needs a value.");
    }

    var value = args[++i];
    if (name == "--data")
    {
        data = value;
    }
    else if (name == "--world")
    {
        world = value;
    }
    else if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
             || (number < 0 && name != "--seed"))
    {
        return Fail($"{name} needs a whole number, not '{value}'.");
    }
    else if (name == "--seed")
    {
        seed = number;
    }
    else
    {
        numbers[name] = number;
    }
}

var port = numbers["--port"];
var maxPlayers = numbers["--max-players"];
var tickRate = numbers["--tick-rate"];
// The tick rate is a divisor in the timer period and in the stat line, so zero is refused here.
if (tickRate < 1)
{
    return Fail("--tick-rate must be at least 1.");
}

var gate = new Lock();
// A fixed seed repeats the sequence of random choices, though when each one happens still follows
// the wall clock.
var random = seed is { } s ? new Random(s) : new Random();
var worldFile = Path.Combine(data, "worlds", world, "world.json");
var bansFile = Path.Combine(data, "bans.txt");
var online = new List<Player>();
var bans = new HashSet<string>(StringComparer.Ordinal);
var saves = 0;
var sessions = 0;
var loaded = false;

Player[] pool =
[
    new("76561198000000001", "Ada", "owner"),
    new("76561198000000002", "Brick", "admin"),
    new("76561198000000003", "Cobalt", "moderator"),
    new("76561198000000004", "Dune", "member"),
    new("76561198000000005", "Ember", "member"),
    new("76561198000000006", "Flint", "member"),
    new("76561198000000007", "Gale", "member"),
    new("76561198000000008", "Harbor", "member"),
    new("76561198000000009", "Ivy", "member"),
    new("76561198000000010", "Juno", "member"),
];

string[] chatter =
[
    "anyone near the north base?",
    "gg",
    "need iron, trading copper",
    "lag spike just now?",
    "brb",
    "who built the tower by spawn?",
    "server feels smooth today",
    "o/",
];

// The port is bound before the data folder is touched, so a busy port fails with exit code 2 and
// writes nothing.
var listener = new TcpListener(IPAddress.Any, port);
try
{
    listener.Start();
}
catch (SocketException ex)
{
    return Fail($"Could not listen on port {port}: {ex.Message}");
}

Console.WriteLine($"[INFO] SimServer listening on port {port}.");
// The status task starts before the world loads, so early connections report "loading".
_ = Task.Run(AnswerConnectionsAsync);

Directory.CreateDirectory(data);
if (File.Exists(bansFile))
{
    // Each non-blank trimmed line is one banned id, and duplicates collapse in the set.
    bans.UnionWith(File.ReadAllLines(bansFile).Select(line => line.Trim()).Where(line => line.Length > 0));
}

if (File.Exists(worldFile))
{
    try
    {
        using var json = JsonDocument.Parse(File.ReadAllText(worldFile));
        // Only the save counter is carried over from the file. A missing property or a value of
        // the wrong kind lands in the catch below.
        saves = json.RootElement.GetProperty("saves").GetInt32();
        Console.WriteLine($"[INFO] Loading world '{world}' (save {saves}, saved {json.RootElement.GetProperty("savedAt").GetString()}).");
    }
    catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
    {
        Console.WriteLine($"[WARN] {worldFile} is unreadable ({ex.Message}); loading world '{world}' from scratch.");
    }
}
else
{
    Console.WriteLine($"[INFO] Creating world '{world}'.");
}

// Commands are accepted during loading too; save refuses until loaded, and stop then skips the
// save. As a background thread, it does not keep the process alive.
new Thread(ReadInput) { IsBackground = true, Name = "console input" }.Start();

// With --load-seconds 0, ready follows at once.
await Task.Delay(TimeSpan.FromSeconds(numbers["--load-seconds"]));
lock (gate)
{
    loaded = true;
    Console.WriteLine("[INFO] Server ready");
}

// The game loop: one tick per 1/tick-rate seconds; timed events are measured from ready.
var clock = Stopwatch.StartNew();
// Times are seconds since ready, so the default --join-interval 20 first fires at 20 s. Every
// turns 0 into infinity, so the default --crash-after 0 never crashes.
var nextJoin = Every(numbers["--join-interval"]);
var nextChat = Every(numbers["--chat-interval"]);
var nextSave = Every(numbers["--autosave-seconds"]);
var crashAt = Every(numbers["--crash-after"]);
var nextStat = 1.0;
var statFrom = 0.0;
var ticks = 0;

// At a tick rate of 60 the period is about 16.7 ms. PeriodicTimer does not queue missed periods,
// so a slow loop counts fewer ticks, which lowers the reported sim.
using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1.0 / tickRate));
while (await timer.WaitForNextTickAsync())
{
    lock (gate)
    {
        ticks++;
        var now = clock.Elapsed.TotalSeconds;
        // The crash is checked first, so nothing else runs in that tick.
        if (now >= crashAt)
        {
            Console.WriteLine($"[ERROR] Simulated crash {numbers["--crash-after"]} seconds after ready.");
            Environment.Exit(3);
        }

        if (now >= nextJoin)
        {
            // The interval is added to the schedule rather than to now, which keeps firings on a
            // fixed grid; after a stall, one overdue firing happens per tick until caught up.
            nextJoin += numbers["--join-interval"];
            JoinOrLeave();
        }

        if (now >= nextChat)
        {
            nextChat += numbers["--chat-interval"];
            // With nobody online no chat is written, but the schedule still advances.
            if (online.Count > 0)
            {
                Console.WriteLine($"[CHAT] <{online[random.Next(online.Count)].Name}> {chatter[random.Next(chatter.Length)]}");
            }
        }

        if (now >= nextSave)
        {
            nextSave += numbers["--autosave-seconds"];
            // A failed autosave is only reported, and the loop keeps running.
            if (SaveWorld() is { } error)
            {
                Console.WriteLine($"[ERROR] Autosave failed: {error}");
            }
        }

        if (now >= nextStat)
        {
            // Example: 60 ticks over 1.02 s at tick rate 60 gives sim = 100·60/1.02/60 ≈ 98.0 and
            // tick = 1020/60 = 17.00 ms. Each report follows at least one tick, so ticks is never
            // 0 here.
            var seconds = now - statFrom;
            // The simulation speed in percent of real time, as the game bridges report it.
            Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
                $"[STAT] sim={Math.Min(100, 100 * ticks / seconds / tickRate):0.0} tick={seconds * 1000 / ticks:0.00} players={online.Count}/{maxPlayers} mem={Environment.WorkingSet}"));
            // Reports stay on a one-second grid while the window measured is the real time since
            // the previous report.
            nextStat += 1;
            statFrom = now;
            ticks = 0;
        }
    }
}

return 0;

static double Every(int seconds) => seconds > 0 ? seconds : double.PositiveInfinity;

// The top-level code returns this 2 as the exit code.
static int Fail(string message)
{
    Console.WriteLine($"[ERROR] {message}");
    return 2;
}

// Ids outside the pool, such as a banned unknown id, are printed as the id itself.
string NameOf(string id) => pool.FirstOrDefault(p => p.Id == id)?.Name ?? id;

void Left(Player player, string reason)
{
    // Left assumes the player is online; every caller passes one taken from online.
    online.Remove(player);
    Console.WriteLine($"[PLAYER] left id={player.Id} name={player.Name} reason={reason}");
}

// A player from the pool arrives, or (sometimes, and always when the server is full) one leaves.
void JoinOrLeave()
{
    // Except compares players by record value, leaving pool players not yet online.
    var candidates = pool.Except(online).ToArray();
    // A leave happens when someone is online and the server is full, the whole pool is online, or
    // a 30% draw hits. A leave is reported as a timeout one time in four.
    if (online.Count > 0 && (online.Count >= maxPlayers || candidates.Length == 0 || random.NextDouble() < 0.3))
    {
        Left(online[random.Next(online.Count)], random.Next(4) == 0 ? "timeout" : "disconnect");
        return;
    }

    if (candidates.Length == 0)
    {
        return;
    }

    var player = candidates[random.Next(candidates.Length)];
    // A banned pick uses up this firing; no other candidate is tried.
    if (bans.Contains(player.Id))
    {
        Console.WriteLine($"[WARN] Refused {player.Name} ({player.Id}): banned.");
        return;
    }

    online.Add(player);
    // Sessions count successful joins only.
    Console.WriteLine($"[PLAYER] joined id={player.Id} name={player.Name} session={++sessions} ping={random.Next(15, 140)} level={player.Level}");
}

// Writes world.json; returns the error text when it cannot.
string? SaveWorld()
{
    try
    {
        Directory.CreateDirectory(Path.GetDirectoryName(worldFile)!);
        // The file gets saves + 1 before the counter moves, so a failed write leaves the counter
        // unchanged.
        File.WriteAllText(worldFile, JsonSerializer.Serialize(
            new { world, saves = saves + 1, savedAt = DateTimeOffset.UtcNow },
            new JsonSerializerOptions { WriteIndented = true }));
        saves++;
        Console.WriteLine($"[INFO] Saved world '{world}' (save {saves}).");
        return null;
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
        return $"Could not save world '{world}': {ex.Message}";
    }
}

string? WriteBans()
{
    try
    {
        // The whole file is rewritten in ordinal order, so the same set always gives the same
        // file.
        File.WriteAllLines(bansFile, bans.Order(StringComparer.Ordinal));
        return null;
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
        return $"Could not write {bansFile}: {ex.Message}";
    }
}

void ReadInput()
{
    // ReadLine gives null when stdin closes, which ends this thread while the server runs on.
    while (Console.In.ReadLine() is { } line)
    {
        line = line.Trim();
        if (line.Length == 0)
        {
            continue;
        }

        lock (gate)
        {
            // Holding gate keeps a command from interleaving with a tick or a status snapshot.
            if (!Run(line))
            {
                return;
            }
        }
    }
}

// Runs one console line between its `>` echo and `<` end line; false when input is no longer read.
bool Run(string line)
{
    // "kick ID being rude" gives verb "kick", id "ID" and reason "being rude". Only the verb is
    // lower-cased.
    var parts = line.Split(' ', 2, StringSplitOptions.TrimEntries);
    var verb = parts[0].ToLowerInvariant();
    var rest = parts.Length > 1 ? parts[1] : "";
    var target = rest.Split(' ', 2, StringSplitOptions.TrimEntries);
    var id = target[0];
    var reason = target.Length > 1 ? target[1] : null;

    Console.WriteLine($"[CMD] > {line}");
    // With --ignore-stop, stop gets no `<` line and input reading ends, so no later command runs.
    if (verb == "stop" && ignoreStop)
    {
        Console.WriteLine("[WARN] Ignoring stop (--ignore-stop); console input is no longer read.");
        return false;
    }

    // Each arm gives null on success or the error text. A bare "ban" gives "Usage: ban <id>
    // [reason]".
    var error = verb switch
    {
        "say" when rest.Length == 0 => "Usage: say <message>",
        "say" => Say(rest),
        "kick" or "ban" or "unban" when id.Length == 0 => $"Usage: {verb} <id>{(verb == "unban" ? "" : " [reason]")}",
        "kick" => Kick(id, reason),
        "ban" => Ban(id, reason),
        "unban" => Unban(id),
        "save" when !loaded => "The world is still loading.",
        "save" => SaveWorld(),
        "stop" => Stop(),
        _ => $"Unknown command '{verb}'. Commands: say, kick, ban, unban, save, stop.",
    };

    // On an error, input keeps being read. If stop's save fails, the process stays up with
    // everyone already disconnected.
    if (error is not null)
    {
        Console.WriteLine($"[CMD] < {verb} error {error}");
        return true;
    }

    Console.WriteLine($"[CMD] < {verb} ok");
    if (verb == "stop")
    {
        Console.WriteLine("[INFO] Server stopped.");
        Environment.Exit(0);
    }

    return true;
}

string? Say(string message)
{
    Console.WriteLine($"[CHAT] <Server> {message}");
    return null;
}

string? Kick(string id, string? reason)
{
    // Ids match exactly and only among online players.
    if (online.FirstOrDefault(p => p.Id == id) is not { } player)
    {
        return $"No player with id '{id}' is online.";
    }

    Left(player, "kicked");
    Console.WriteLine(reason is null ? $"[INFO] Kicked {player.Name}." : $"[INFO] Kicked {player.Name}: {reason}");
    return null;
}

string? Ban(string id, string? reason)
{
    // Any id may be banned, not only pool ids. It is added before writing so the file includes it,
    // and removed again if the write fails so memory matches the file.
    if (!bans.Add(id))
    {
        return $"'{id}' is already banned.";
    }

    if (WriteBans() is { } error)
    {
        bans.Remove(id);
        return error;
    }

    // A banned player who is online leaves at once, and JoinOrLeave refuses them from then on.
    if (online.FirstOrDefault(p => p.Id == id) is { } player)
    {
        Left(player, "banned");
    }

    Console.WriteLine(reason is null ? $"[INFO] Banned {NameOf(id)}." : $"[INFO] Banned {NameOf(id)}: {reason}");
    return null;
}

string? Unban(string id)
{
    // The id is restored if the write fails, keeping memory and file in step.
    if (!bans.Remove(id))
    {
        return $"'{id}' is not banned.";
    }

    if (WriteBans() is { } error)
    {
        bans.Add(id);
        return error;
    }

    Console.WriteLine($"[INFO] Unbanned {NameOf(id)}.");
    return null;
}

// Everyone is disconnected and the world saved (once it has loaded) before the process exits.
string? Stop()
{
    // Left removes from online, so the loop walks a copy.
    foreach (var player in online.ToArray())
    {
        Left(player, "shutdown");
    }

    // Stopping before load succeeds without saving.
    return loaded ? SaveWorld() : null;
}

// Each connection gets one status line and is closed.
async Task AnswerConnectionsAsync()
{
    while (true)
    {
        // Clients are answered one at a time, and disposing the client closes the connection after
        // its line.
        using var client = await listener.AcceptTcpClientAsync();
        string status;
        lock (gate)
        {
            // The snapshot is taken under gate, but the write happens outside it, so a slow client
            // does not hold up the tick loop.
            status = $"SimServer {(loaded ? "ready" : "loading")} world={world} players={online.Count}/{maxPlayers}\n";
        }

        try
        {
            await client.GetStream().WriteAsync(Encoding.UTF8.GetBytes(status));
        }
        catch (IOException)
        {
            // The caller hung up first.
        }
    }
}

/// <summary>A simulated player: a stable platform id, a name without spaces and a privilege level.</summary>
internal sealed record Player(string Id, string Name, string Level);
