namespace Ignite.Commands;

/// <summary>
///     Where a command invocation originated.
/// </summary>
public enum CommandSource
{
    Console,
    WebUi,
    Panel,
    InGameChat,
    Scheduler,
    Plugin
}

/// <summary>
///     Everything a command handler gets - no hidden globals.
/// </summary>
public interface ICommandContext
{
    /// <summary>
    /// Lets handlers treat console, scheduler or plugin calls differently from player invocations.
    /// </summary>
    CommandSource Source { get; }

    /// <summary>
    ///     Identity of the invoker (Steam-ID, username or "console").
    /// </summary>
    string Invoker { get; }

    /// <summary>
    ///     Permissions the invoker holds, e.g. "Admin" or "player:ban".
    /// </summary>
    IReadOnlySet<string> Permissions { get; }

    /// <summary>
    ///     Target game instance, if the command is instance-scoped.
    /// </summary>
    string? InstanceId { get; }

    /// <summary>
    ///     Parsed command arguments (quoted strings preserved).
    /// </summary>
    IReadOnlyList<string> Arguments { get; }

    /// <summary>
    /// Sends the reply back to whoever invoked the command, whatever its Source.
    /// </summary>
    Task ReplyAsync( string message, CancellationToken ct = default );
    /// <summary>
    /// Pass this to long-running work so it stops with the invocation.
    /// </summary>
    CancellationToken CancellationToken { get; }
}
