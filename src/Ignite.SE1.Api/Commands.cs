using System.Collections.Generic;

namespace Ignite.SE1
{
    /// <summary>
    /// The commands of chat (<c>!name</c>), the host's console and the node, by name.
    /// </summary>
    public interface ICommandRegistry
    {
        /// <summary>
        /// Adds a command; a name may be several words. False when the name is taken.
        /// </summary>
        bool Register(string name, string description, Privilege required, CommandHandler handler, IgnitePlugin owner = null);

        /// <summary>Removes every command <paramref name="owner"/> added.</summary>
        void UnregisterAll(IgnitePlugin owner);

        /// <summary>Every command, by name.</summary>
        IReadOnlyList<CommandInfo> List();
    }

    /// <summary>
    /// Runs a command; returns what the caller is shown, or null. Throwing
    /// <c>CommandException</c>'s message, or any exception, answers with a failure.
    /// </summary>
    public delegate string CommandHandler(CommandContext context);

    /// <summary>A command as listed.</summary>
    public sealed class CommandInfo
    {
        /// <summary>
        /// Owner is null for the host's own commands.
        /// </summary>
        public CommandInfo(string name, string description, Privilege required, string owner)
        {
            Name = name;
            Description = description;
            Required = required;
            Owner = owner;
        }

        public string Name { get; }
        public string Description { get; }
        public Privilege Required { get; }

        /// <summary>The plugin that added it, or null for the host's own.</summary>
        public string Owner { get; }
    }

    /// <summary>One run of a command: what was typed after its name, and by whom.</summary>
    public sealed class CommandContext
    {
        /// <summary>
        /// Args keeps the list passed in, not a copy; a caller changing that list changes what the
        /// handler sees.
        /// </summary>
        public CommandContext(string name, List<string> args, string rawArgs, ulong callerSteamId, string callerName, Privilege privilege)
        {
            Name = name;
            Args = args;
            RawArgs = rawArgs;
            CallerSteamId = callerSteamId;
            CallerName = callerName;
            Privilege = privilege;
        }

        /// <summary>The command's name as registered.</summary>
        public string Name { get; }

        /// <summary>The words after the name; quotes keep words together.</summary>
        public IReadOnlyList<string> Args { get; }

        /// <summary>Everything after the name, as typed.</summary>
        public string RawArgs { get; }

        /// <summary>The caller's Steam id, or 0 for the console and the node.</summary>
        public ulong CallerSteamId { get; }

        public string CallerName { get; }

        /// <summary>What the caller may do.</summary>
        public Privilege Privilege { get; }
    }
}
