namespace Ignite.Commands;

/// <summary>
///     Prefixes every command in the class with an additional name segment,
///     e.g. <c>[CommandGroup("warden")]</c> turns <c>[Command("ban")]</c>
///     into the command <c>warden ban</c>.
/// </summary>
[AttributeUsage( AttributeTargets.Class )]
public sealed class CommandGroupAttribute( string prefix ) : Attribute
{
    /// <summary>
    /// Joined before each command name, e.g. warden plus ban gives warden ban.
    /// </summary>
    public string Prefix { get; } = prefix;
    public string? Description { get; init; }
}
