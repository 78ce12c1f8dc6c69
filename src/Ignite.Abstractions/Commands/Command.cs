namespace Ignite.Commands;

/// <summary>
///     Marks a method as a slash command.
/// </summary>
[AttributeUsage( AttributeTargets.Method )]
public sealed class CommandAttribute( string name ) : Attribute
{
    /// <summary>
    /// Full command name; a CommandGroup prefix on the class is put in front of it.
    /// </summary>
    public string Name { get; } = name;
    public string? Description { get; init; }
    /// <summary>
    /// Defaults to an empty array, so aliases never need a null check.
    /// </summary>
    public string[] Aliases { get; init; } = [];
    public string? Permission { get; init; }
    public string? Usage { get; init; }

    /// <summary>
    ///     Configuration section that must contain <c>Enabled: true</c>
    ///     for this command to execute. Commands whose section is absent
    ///     or disabled remain registered (so they still show up in the
    ///     catalog as unavailable) but cannot be invoked.
    ///     The plugin's own id is used when this remains <c>null</c>.
    /// </summary>
    public string? Availability { get; init; }
}
