namespace Ignite.Events;

/// <summary>
/// LogTail starts as an empty list, so it is never null unless explicitly set to null.
/// </summary>
public sealed record ServerCrashedEvent : IgniteEventBase
{
    /// <summary>The server's process exit code.</summary>
    public required int ExitCode { get; init; }

    /// <summary>
    /// The last N lines of the server's log file,
    /// so that you can provide some useful context as to why the crash occurred.
    /// </summary>
    public IReadOnlyList<string> LogTail { get; init; } = [];
}
