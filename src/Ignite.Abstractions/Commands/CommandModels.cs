namespace Ignite.Commands;

/// <summary>
///     Outcome of a command execution.
/// </summary>
public readonly record struct CommandResult( bool Success, string? Message = null )
{
    /// <summary>
    /// A message is optional on success.
    /// </summary>
    public static CommandResult Ok( string? message = null ) => new( true, message );
    /// <summary>
    /// A failure always carries a message so the invoker learns why.
    /// </summary>
    public static CommandResult Fail( string message ) => new( false, message );
}

/// <summary>
///     One registered command. The catalog is built directly from these -
///     WebUI, panel and console never carry their own list.
/// </summary>
public sealed record CommandDescriptor
{
    public required string Name { get; init; }
    /// <summary>
    /// Empty by default, never null, so name lookups can iterate aliases directly.
    /// </summary>
    public IReadOnlyList<string> Aliases { get; init; } = [];
    public string? Description { get; init; }
    public string? Usage { get; init; }
    /// <summary>
    /// A command can stay in the catalog while Unavailable returns a hint, so being listed does not
    /// mean it can run.
    /// </summary>
    public string? Permission { get; init; }

    /// <summary>
    ///     Plugin id that registered this command (ownership unit for
    ///     unregistration).
    /// </summary>
    public required string Owner { get; init; }

    /// <summary>
    ///     Game instance the command is bound to, or <c>null</c> when it
    ///     applies to every instance.
    /// </summary>
    public string? InstanceId { get; init; }

    /// <summary>
    ///     Returns a user-facing hint when the command must not run
    ///     (e.g. module disabled in configuration). Evaluated on every
    ///     dispatch so toggling config needs no re-registration.
    /// </summary>
    public Func<string?>? Unavailable { get; init; }

    /// <summary>
    /// Every successful dispatch ends here; the context carries all input, so handlers need no
    /// globals.
    /// </summary>
    public required Func<ICommandContext, Task<CommandResult>> Handler { get; init; }
}
