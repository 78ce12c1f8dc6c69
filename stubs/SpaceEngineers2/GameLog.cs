namespace SpaceEngineers2StandIn;

/// <summary>
/// The game's log: one file per run, named with the process id, one line per entry as
/// <c>2025-01-20 12:34:56.789 [Info] text</c>, written through at once so a follower sees it.
/// Nothing goes to the console: the game writes none there either.
/// </summary>
internal sealed class GameLog : IDisposable
{
    private readonly StreamWriter _file;
    private readonly Lock _gate = new();

    public GameLog(string folder)
    {
        Directory.CreateDirectory(folder);
        var name = $"SpaceEngineers2_{DateTime.Now:yyyyMMdd_HHmmss}_{Environment.ProcessId}.log";
        _file = new StreamWriter(new FileStream(Path.Combine(folder, name), FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
        {
            AutoFlush = true,
        };
    }

    public void Write(string level, string text)
    {
        lock (_gate)
            _file.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {text}");
    }

    public void Dispose() => _file.Dispose();
}
