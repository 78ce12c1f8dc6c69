using Ignite.Tests;
using Microsoft.Extensions.Logging.Abstractions;

namespace Ignite.Game.SE2.Tests;

/// <summary>Se2LogTail on log files the test writes where the game writes them.</summary>
public sealed class Se2LogTailTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder; the tail takes it as the data root, and
    /// Dispose removes it with everything under it.
    /// </summary>
    private readonly string _appData = Directory.CreateTempSubdirectory("ignite-se2-tail-").FullName;
    private readonly List<GameLogLine> _lines = [];
    /// <summary>
    /// Counts WorldLoaded events. The tail's side increments it and the polling test reads it.
    /// </summary>
    private int _loaded;

    public void Dispose() => Directory.Delete(_appData, true);

    /// <summary>
    /// Creates Temp/Logs on every read, so a test can write a log before the tail has made the
    /// folder; CreateDirectory returns the folder if it already exists.
    /// </summary>
    private string Logs => Directory.CreateDirectory(Path.Combine(_appData, "Temp", "Logs")).FullName;

    /// <summary>
    /// pid gives the game's process id, or null while it is unknown, and since marks which files
    /// count. In the first test, a file last written before it is not read.
    /// </summary>
    private Se2LogTail Tail(Func<int?> pid, DateTimeOffset since)
    {
        var tail = new Se2LogTail(NullLogger.Instance);
        tail.LineReceived += (_, line) => { lock (_lines) _lines.Add(line); };
        tail.WorldLoaded += (_, _) => Interlocked.Increment(ref _loaded);
        tail.Start(_appData, pid, since);
        return tail;
    }

    private string[] Messages()
    {
        lock (_lines) return _lines.Select(l => l.Message).ToArray();
    }

    [Fact]
    public async Task TheNewFilesWholeLinesAreReadWithTheirLevelsAndTheWorldLoadedLineIsRaised()
    {
        var old = Path.Combine(Logs, "SpaceEngineers2_old.log");
        await File.WriteAllTextAsync(old, "2025-01-20 10:00:00.000 [Info] World loaded: 'Old'.\n");
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddMinutes(-5));

        // since is one second ago, so the old file, backdated five minutes, is skipped and only
        // the new file's lines are expected.
        await using var tail = Tail(() => null, DateTimeOffset.UtcNow.AddSeconds(-1));
        var log = Path.Combine(Logs, "SpaceEngineers2_new.log");
        // The text ends without a newline, so only two whole lines are expected: the error and its
        // continuation. The continuation has no timestamp and keeps the Error level, as checked
        // below.
        await File.AppendAllTextAsync(log,
            "2025-01-20 10:00:01.000 [Error] Something broke\n   at Keen.Game.Load()\n2025-01-20 10:00:02.000 [Info] Loading");
        await TestNode.Until(() => Messages().Length == 2, "the whole lines");
        // 'Loading' is still a partial line, so no world-loaded event has been raised yet.
        Assert.Equal(0, _loaded);

        // Completes the held partial line as "Loading world 'Alpha'." and adds the line that
        // raises WorldLoaded.
        await File.AppendAllTextAsync(log, " world 'Alpha'.\n2025-01-20 10:00:03.500 [Info] World loaded: 'Alpha'.\n");
        await TestNode.Until(() => _loaded == 1, "the world-loaded line");

        Assert.Equal(["Something broke", "   at Keen.Game.Load()", "Loading world 'Alpha'.", "World loaded: 'Alpha'."], Messages());
        Assert.Equal([GameLogLevel.Error, GameLogLevel.Error, GameLogLevel.Info, GameLogLevel.Info], _lines.Select(l => l.Level));
        // The milliseconds survive parsing: 10:00:03.500 comes back as a DateTime with 500 ms.
        Assert.Equal(new DateTime(2025, 1, 20, 10, 0, 3, 500), _lines[^1].Timestamp.DateTime);
    }

    [Fact]
    public async Task OnceThePidIsKnownTheGamesOwnFileIsFollowed()
    {
        // The lambda captures this variable, so setting it later changes what the tail sees.
        int? pid = null;
        await using var tail = Tail(() => pid, DateTimeOffset.UtcNow.AddSeconds(-1));
        await File.WriteAllTextAsync(Path.Combine(Logs, "SpaceEngineers2_20250120_100000_4242.log"), "2025-01-20 10:00:00.000 [Info] game\n");
        await TestNode.Until(() => Messages().Contains("game"), "the only file");

        // A short pause so the launcher file is written after the game file.
        await Task.Delay(20);
        await File.WriteAllTextAsync(Path.Combine(Logs, "Launcher_20250120_100001_77.log"), "2025-01-20 10:00:01.000 [Info] launcher\n");
        // With no pid known, the launcher file, written last, is read as well.
        await TestNode.Until(() => Messages().Contains("launcher"), "the newest file");

        // 4242 is the number that ends the game file's name; once it is set, the line appended to
        // that file must arrive.
        pid = 4242;
        await File.AppendAllTextAsync(Path.Combine(Logs, "SpaceEngineers2_20250120_100000_4242.log"), "2025-01-20 10:00:02.000 [Info] game again\n");
        await TestNode.Until(() => Messages().Contains("game again"), "the game's own file");
        // Each line arrives once and in order, so the game file's first line is not read again
        // when the tail follows that file.
        Assert.Equal(["game", "launcher", "game again"], Messages());
    }
}
