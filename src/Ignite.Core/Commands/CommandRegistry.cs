using System.Reflection;
using Ignite.Commands;

namespace Ignite.Core.Commands;

/// <summary>
/// The node's catalogue of commands: the <see cref="CommandAttribute"/> methods of every module
/// registered with it and any descriptor registered on its own, looked up by name or alias.
/// </summary>
/// <remarks>
/// Plugins register and unregister while the node runs, so every read works on a copy taken
/// under the lock.
/// </remarks>
public sealed class CommandRegistry : ICommandRegistry
{
    private readonly Lock _gate = new();
    private readonly List<CommandDescriptor> _commands = [];

    public IReadOnlyList<CommandDescriptor> All
    {
        get
        {
            lock (_gate)
            {
                // A copy, so callers can walk it without the lock while plugins register or
                // unregister.
                return _commands.ToArray();
            }
        }
    }

    public int RegisterModule(object target, string owner) => RegisterModule(target, owner, null);

    /// <summary>
    /// Registers the module's commands, each bound to <paramref name="instanceId"/>, or to every
    /// instance where it is null.
    /// </summary>
    public int RegisterModule(object target, string owner, string? instanceId)
    {
        Type type = target.GetType();
        var prefix = type.GetCustomAttribute<CommandGroupAttribute>()?.Prefix;
        var found = new List<CommandDescriptor>();

        // GetMethods() returns public methods only, so a non-public method marked with the
        // attribute is never registered.
        foreach (MethodInfo method in type.GetMethods())
        {
            if (method.GetCustomAttribute<CommandAttribute>() is not { } command)
            {
                continue;
            }

            // A group prefix and the name are joined by a space: prefix "eco" and command "pay"
            // give "eco pay". Aliases get the same prefix.
            var name = Prefixed(prefix, command.Name);
            found.Add(new CommandDescriptor
            {
                Name = name,
                Aliases = command.Aliases.Select(a => Prefixed(prefix, a)).ToArray(),
                Description = command.Description,
                Usage = command.Usage,
                Permission = command.Permission,
                Owner = owner,
                InstanceId = instanceId,
                Unavailable = command.Availability is null ? null : AvailabilityCheck(target, command.Availability, name),
                Handler = CommandBinder.Bind(target, method, name),
            });
        }

        // The whole module goes in under one lock, so a reader sees all of its commands or none.
        lock (_gate)
        {
            _commands.AddRange(found);
        }

        return found.Count;
    }

    public void Register(CommandDescriptor descriptor)
    {
        lock (_gate)
        {
            // Duplicates are kept. FindAll returns every match, and Find returns the one
            // registered first.
            _commands.Add(descriptor);
        }
    }

    public int UnregisterOwner(string owner) => UnregisterOwner(owner, null);

    public int UnregisterOwner(string owner, string? instanceId)
    {
        lock (_gate)
        {
            // A null instanceId removes the owner's commands for every instance, including ones
            // bound to a single instance. Both names compare case-insensitively.
            return _commands.RemoveAll(d =>
                string.Equals(d.Owner, owner, StringComparison.OrdinalIgnoreCase)
                && (instanceId is null || string.Equals(d.InstanceId, instanceId, StringComparison.OrdinalIgnoreCase)));
        }
    }

    public CommandDescriptor? Find(string name) => FindAll(name).FirstOrDefault();

    public IReadOnlyList<CommandDescriptor> FindAll(string name)
    {
        lock (_gate)
        {
            return _commands
                .Where(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)
                    || d.Aliases.Contains(name, StringComparer.OrdinalIgnoreCase))
                .ToArray();
        }
    }

    private static string Prefixed(string? prefix, string name) => prefix is null ? name : $"{prefix} {name}";

    /// <remarks>
    /// <see cref="CommandAttribute.Availability"/> names a parameterless method of the module that
    /// answers why the command cannot run, or null when it can. A name that matches no such
    /// method is refused here, like an unsupported return type is.
    /// </remarks>
    private static Func<string?> AvailabilityCheck(object target, string methodName, string commandName)
    {
        // Type.EmptyTypes matches only a method with no parameters. Private methods count, and so
        // do static ones.
        MethodInfo? check = target.GetType().GetMethod(
            methodName,
            BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
            Type.EmptyTypes);

        if (check is null || check.ReturnType != typeof(string))
        {
            throw new InvalidOperationException(
                $"Command '{commandName}' names '{methodName}' for its availability, but {target.GetType().Name} " +
                $"has no parameterless method of that name returning a string.");
        }

        // A static check is bound with a null target.
        return check.CreateDelegate<Func<string?>>(check.IsStatic ? null : target);
    }
}
