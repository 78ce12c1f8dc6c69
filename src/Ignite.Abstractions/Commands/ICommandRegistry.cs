namespace Ignite.Commands;

/// <summary>
///     Discovers <see cref="CommandAttribute" />-annotated methods on a module and keeps a searchable catalog.
///     The catalog is the single source for WebUI command lists, command palette, data browser and help output.
/// </summary>
public interface ICommandRegistry
{
    /// <summary>
    ///     Scans <paramref name="target" /> for <see cref="CommandAttribute" />-annotated methods
    ///     and registers them under the name (and aliases) given in the attribute.
    ///     <paramref name="owner" /> is the registering module.
    ///     Returns how many commands were registered.
    /// </summary>
    int RegisterModule( object target, string owner );

    /// <summary>
    ///     Registers a single command descriptor.
    /// </summary>
    void Register( CommandDescriptor descriptor );

    /// <summary>
    ///     Removes every command owned by <paramref name="owner" />.
    ///     Returns how many were removed.
    /// </summary>
    int UnregisterOwner( string owner );

    /// <summary>
    ///     Removes every command owned by <paramref name="owner" /> bound to the specified
    ///     game instance. With a <c>null</c> instance every command of the owner is removed;
    ///     the default implementation removes nothing for a specific instance.
    /// </summary>
    int UnregisterOwner( string owner, string? instanceId ) =>
        instanceId is null ? this.UnregisterOwner( owner ) : 0;

    /// <summary>
    /// Every registered descriptor, including disabled ones, which stay registered so the catalog
    /// can show them as unavailable. The default FindAll only wraps Find, so an implementation that
    /// lets wrapper commands override built-ins must also override FindAll, or callers see one
    /// match. The default instance-scoped UnregisterOwner removes nothing for a specific instance.
    /// </summary>
    IReadOnlyList<CommandDescriptor> All { get; }

    /// <summary>
    ///     Looks a command up by name or alias (case-insensitive).
    /// </summary>
    /// <returns>
    ///     Returns the first available implementation. Prefer <see cref="FindAll" /> when wrapper commands may override
    ///     built-ins.
    /// </returns>
    CommandDescriptor? Find( string name );

    /// <summary>
    ///     All implementations registered under the name or an alias.
    ///     The default implementation returns at most the result of <see cref="Find" />.
    /// </summary>
    IReadOnlyList<CommandDescriptor> FindAll( string name ) => this.Find( name ) is { } d ? [d] : [];
}
