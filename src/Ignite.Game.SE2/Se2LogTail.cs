using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace Ignite.Game.SE2;

/// <summary>
/// Follows the log the game writes under <c>&lt;appData&gt;/Temp/Logs</c>: the newest file written since the
/// start, or, once the game's process id is known, the newest whose name carries it. Each line becomes a
/// <see cref="GameLogLine"/>; the line the game writes when its world is up raises <see cref="WorldLoaded"/>.
/// </summary>
/// <remarks>
/// A line reads <c>2025-01-20 12:34:56.789 [Info] text</c>. Lines without that head (the rest of a stack
/// trace) keep the level of the line before them.
/// </remarks>
public sealed partial class Se2LogTail(ILogger logger) : IAsyncDisposable
{
    /// <summary>What the game writes once its world is loaded and the server is hosting it.</summary>
    internal const string WorldLoadedText = "World loaded";

    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);

    private CancellationTokenSource? _following;
    private Task _loop = Task.CompletedTask;

    public event EventHandler<GameLogLine>? LineReceived;
    public event EventHandler? WorldLoaded;

    /// <summary>Starts following the game's log in <paramref name="appDataPath"/>, in place of any earlier one.</summary>
    public void Start(string appDataPath, Func<int?> gamePid, DateTimeOffset since)
    {
        Stop();
        var following = new CancellationTokenSource();
        _following = following;
        var folder = Path.Combine(appDataPath, "Temp", "Logs");
        _loop = Task.Run(() => FollowAsync(folder, gamePid, since.UtcDateTime, following.Token));
    }

    /// <summary>Stops following, after reading what the file has gained since the last look.</summary>
    public void Stop() => Interlocked.Exchange(ref _following, null)?.Cancel();

    private async Task FollowAsync(string folder, Func<int?> gamePid, DateTime since, CancellationToken ct)
    {
        string? file = null;
        // Offsets are kept per file, so going back to an earlier file resumes where it stopped
        // rather than replaying it.
        var read = new Dictionary<string, long>();
        var level = GameLogLevel.Info;
        while (true)
        {
            // Taken before this pass reads, so the pass after Stop still reads what the file
            // gained and only then returns. Checking after the read would skip that last read.
            var last = ct.IsCancellationRequested;
            try
            {
                if (Newest(folder, gamePid(), since) is { } newest && newest != file)
                {
                    logger.LogDebug("Following the game's log {File}.", newest);
                    file = newest;
                }
                if (file is not null)
                    read[file] = ReadFrom(file, read.GetValueOrDefault(file), ref level);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Could not read the game's log {File}.", file);
            }

            if (last) return;
            // With SuppressThrowing, cancelling ends the wait early without throwing. The next
            // pass then sees the cancel and makes its final read.
            await Task.Delay(PollInterval, ct).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        }
    }

    private static string? Newest(string folder, int? pid, DateTime since)
    {
        if (!Directory.Exists(folder)) return null;

        var written = new DirectoryInfo(folder).GetFiles("*.log").Where(f => f.LastWriteTimeUtc >= since).ToList();
        if (pid is { } id)
        {
            var token = id.ToString(CultureInfo.InvariantCulture);
            // The name is split on '_', '-' and '.', and one part must equal the id exactly. When
            // no file matches, every recently written file stays a candidate.
            var own = written.Where(f => Path.GetFileNameWithoutExtension(f.Name).Split('_', '-', '.').Contains(token)).ToList();
            if (own.Count > 0) written = own;
        }

        // Creation time comes first, so a file the game has just started beats an older one that
        // is still being written to.
        return written.OrderByDescending(f => f.CreationTimeUtc).ThenByDescending(f => f.LastWriteTimeUtc)
            .FirstOrDefault()?.FullName;
    }

    /// <summary>Raises the whole lines written after <paramref name="offset"/>; returns where the next read starts.</summary>
    private long ReadFrom(string file, long offset, ref GameLogLevel level)
    {
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        if (stream.Length < offset) offset = 0; // the game started the file over
        if (stream.Length == offset) return offset;

        stream.Position = offset;
        var bytes = new byte[stream.Length - offset];
        stream.ReadExactly(bytes);

        // A line the game is still writing waits for its end.
        var end = Array.LastIndexOf(bytes, (byte)'\n');
        // Nothing is consumed and the offset stays put, so the partial line is read again in full
        // next time.
        if (end < 0) return offset;

        // A '\n' byte never occurs inside a multi-byte UTF-8 sequence, so cutting there keeps
        // every character whole.
        foreach (var text in Encoding.UTF8.GetString(bytes, 0, end).Split('\n'))
        {
            var line = Parse(text.TrimEnd('\r'), ref level);
            // Skips blank lines and lines that have a head but no text.
            if (line.Message.Length == 0) continue;

            LineReceived?.Invoke(this, line);
            if (line.Message.Contains(WorldLoadedText, StringComparison.Ordinal))
                WorldLoaded?.Invoke(this, EventArgs.Empty);
        }

        // For example, offset 100 and new bytes "ab\ncd" give end 2. The next read starts at 103,
        // leaving "cd" to wait for its '\n'.
        return offset + end + 1;
    }

    private static GameLogLine Parse(string text, ref GameLogLevel level)
    {
        var head = LineHead().Match(text);
        // A continuation line has no time of its own, so it is stamped with the time it was read.
        if (!head.Success)
            return new GameLogLine(DateTimeOffset.Now, level, text, "log");

        // Stored through the ref so the continuation lines after this one take the same level. An
        // unknown level reads as Info.
        level = Enum.TryParse<GameLogLevel>(head.Groups["level"].Value, ignoreCase: true, out var parsed)
            ? parsed
            : GameLogLevel.Info;
        var at = DateTimeOffset.TryParse(head.Groups["time"].Value, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeLocal, out var time)
            ? time
            : DateTimeOffset.Now;
        return new GameLogLine(at, level, head.Groups["message"].Value, "log");
    }

    [GeneratedRegex(@"^(?<time>\d{4}-\d{2}-\d{2}[ T]\d{2}:\d{2}:\d{2}(\.\d+)?)\s+\[(?<level>\w+)\]\s?(?<message>.*)$")]
    private static partial Regex LineHead();

    public async ValueTask DisposeAsync()
    {
        Stop();
        // Waits for the loop's final read, so no line is raised after disposal returns.
        await _loop.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
    }
}
