/*
 * Stores commands under their space-joined, case-insensitive name and runs the handler whose name
 * words match the most leading words of a typed line. Register and Execute both pass text through
 * CommandLine.StripPrefix and Tokenize, so '!plugins  reload' registered and '/Plugins reload x'
 * typed come down to the same words. Every read and write of the dictionary takes one lock, while
 * handlers run outside it. Execute turns each outcome into a CommandResult: no match, too little
 * privilege, handler output, a CommandException's message, or any other exception, which is also
 * logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ignite.SE1;

namespace Ignite.SE1Host.Commands
{
    /// <summary>
    /// The host's own implementation of ICommandRegistry.
    /// A command is a handler under a name, and this keeps them by name and runs
    /// the longest name that matches what was typed.
    /// </summary>
    internal sealed class CommandRegistry : ICommandRegistry
    {
        private readonly HostLog _log;
        /// <summary>
        /// _gate guards _entries in Register, UnregisterAll, List and the lookup in Execute.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Keys are normalized names compared ignoring case, so 'Help' and 'help' collide.
        /// </summary>
        private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        public CommandRegistry(HostLog log)
        {
            _log = log;
        }

        public bool Register(string name, string description, Privilege required, CommandHandler handler, IgnitePlugin owner = null)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("A command needs a name.", "name");
            if (handler == null) throw new ArgumentNullException("handler");

            // The name is normalized like a typed line: prefix removed, split on whitespace,
            // quotes dropped, then rejoined with single spaces.
            var words = CommandLine.Tokenize(CommandLine.StripPrefix(name)).ToArray();
            var key = string.Join(" ", words);
            lock (_gate)
            {
                Entry existing;
                // The first registration keeps a name; a later one is logged and returns false
                // instead of replacing it, with a null owner reported as Ignite.
                if (_entries.TryGetValue(key, out existing))
                {
                    _log.Warn("Command '" + key + "' from " + (owner != null ? owner.Name : "Ignite") +
                        " was not added: " + (existing.Owner?.Name ?? "Ignite") + " already has it.");
                    return false;
                }
                _entries[key] = new Entry { Name = key, Words = words, Description = description, Required = required, Handler = handler, Owner = owner };
            }
            return true;
        }

        public void UnregisterAll(IgnitePlugin owner)
        {
            lock (_gate)
            {
                // Keys are copied to a list first because removing from a Dictionary while
                // enumerating it throws.
                foreach (var key in _entries.Where(e => e.Value.Owner == owner).Select(e => e.Key).ToList()) _entries.Remove(key);
            }
        }

        public IReadOnlyList<CommandInfo> List()
        {
            lock (_gate)
            {
                // The list is built inside the lock, so callers can enumerate it while other
                // threads add or remove commands.
                return _entries.Values.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(e => new CommandInfo(e.Name, e.Description, e.Required, e.Owner?.Name)).ToList();
            }
        }

        /// <summary>
        /// Runs a line: the longest command name that matches wins, so a plugin
        /// can add `plugins reload` without it being shadowed by `plugins`.
        /// </summary>
        public CommandResult Execute(string line, ulong callerSteamId, string callerName, Privilege privilege)
        {
            var text = CommandLine.StripPrefix(line ?? "");
            var tokens = CommandLine.Tokenize(text);
            // An empty line reports Matched false, like an unknown name.
            if (tokens.Count == 0) return new CommandResult(false, false, "Empty command.");

            Entry entry = null;
            lock (_gate)
            {
                // Entries longer than the line are skipped, and once a match is held only strictly
                // longer names are tested. With 'plugins' and 'plugins reload' registered,
                // 'plugins reload x' picks the two-word entry and 'plugins x' picks 'plugins',
                // whatever the dictionary order.
                foreach (var e in _entries.Values)
                {
                    if (e.Words.Length > tokens.Count) continue;
                    if (entry != null && e.Words.Length <= entry.Words.Length) continue;
                    var matches = true;
                    for (var i = 0; i < e.Words.Length && matches; i++) matches = string.Equals(e.Words[i], tokens[i], StringComparison.OrdinalIgnoreCase);
                    if (matches) entry = e;
                }
            }
            // tokens[0] exists here because the empty case returned above.
            if (entry == null) return new CommandResult(false, false, "No command '" + tokens[0] + "'. Try help.");
            // Lacking privilege still counts as Matched, so the line is handled as a command
            // rather than passed on as chat.
            if (privilege < entry.Required) return new CommandResult(true, false, "'" + entry.Name + "' needs " + entry.Required.ToString().ToLowerInvariant() + " privileges.");

            // Args are the unquoted tokens after the name; rawArgs is the same tail as typed.
            var args = tokens.Skip(entry.Words.Length).ToList();
            var rawArgs = RawAfter(text, entry.Words.Length);
            var context = new CommandContext(entry.Name, args, rawArgs, callerSteamId, callerName, privilege);
            try
            {
                // Whatever the handler returns, null included, becomes the output of a successful
                // result.
                return new CommandResult(true, true, entry.Handler(context));
            }
            catch (CommandException bad)
            {
                // CommandException is the expected way for a handler to refuse, so its message is
                // shown and nothing is logged.
                return new CommandResult(true, false, bad.Message);
            }
            catch (Exception e)
            {
                _log.Error("Command '" + entry.Name + "' failed.", e);
                // Other exceptions are logged with their full detail, but the caller sees only the
                // innermost message.
                return new CommandResult(true, false, "'" + entry.Name + "' failed: " + e.GetBaseException().Message);
            }
        }

        /// <summary>Everything typed after the command name, exactly as typed (names with spaces in them).</summary>
        private static string RawAfter(string text, int words)
        {
            // For each name word, i skips whitespace and then one word. For 'kick  Some Player '
            // with one name word, i stops after 'kick' and the result is 'Some Player'.
            var i = 0;
            for (var word = 0; word < words; word++)
            {
                while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
                while (i < text.Length && !char.IsWhiteSpace(text[i])) i++;
            }
            // An empty string comes back when the name uses up the whole text.
            return i >= text.Length ? "" : text.Substring(i).Trim();
        }

        /// <summary>
        /// Words is the normalized name split for matching, and Name is the same words joined by
        /// single spaces.
        /// </summary>
        private sealed class Entry
        {
            public string Name;
            public string[] Words;
            public string Description;
            public Privilege Required;
            public CommandHandler Handler;
            public IgnitePlugin Owner;
        }
    }

    /// <summary>What Execute does with one line.</summary>
    internal sealed class CommandResult
    {
        public CommandResult(bool matched, bool success, string output)
        {
            Matched = matched;
            Success = success;
            Output = output;
        }

        /// <summary>False when the first word names no command, so that chat falls through.</summary>
        public bool Matched { get; }

        /// <summary>
        /// Matched is also true when privilege is lacking or the handler throws; Success is true
        /// only when the handler returned normally.
        /// </summary>
        public bool Success { get; }
        public string Output { get; }
    }

    /// <summary>Thrown by a command that wants to answer with a sentence rather than a stack trace.</summary>
    internal sealed class CommandException : Exception
    {
        public CommandException(string message) : base(message) { }
    }

    /// <summary>Chat text versus command text.</summary>
    internal static class CommandLine
    {
        /// <summary>A command is `!something` or `/something`; `! ` is just chat.</summary>
        public static bool IsCommand(string text)
        {
            // The length check guards text[1], so a lone '!' or '/' is chat as well.
            return text.Length > 1 && (text[0] == '!' || text[0] == '/') && !char.IsWhiteSpace(text[1]);
        }

        public static string StripPrefix(string text)
        {
            text = text.Trim();
            // Surrounding whitespace is trimmed first and only one prefix character is removed, so
            // '!!x' leaves '!x'.
            return text.Length > 0 && (text[0] == '!' || text[0] == '/') ? text.Substring(1) : text;
        }

        /// <summary>Splits a line into words; double quotes keep a word together, and are dropped.</summary>
        public static List<string> Tokenize(string text)
        {
            var tokens = new List<string>();
            var current = new System.Text.StringBuilder();
            var quoted = false;
            foreach (var c in text)
            {
                // A quote toggles quoting and is never kept: 'a"b c"d' gives the single word 'ab
                // cd', and an unclosed quote runs to the end of the line.
                if (c == '"') { quoted = !quoted; continue; }
                if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (current.Length > 0) tokens.Add(current.ToString());
                    current.Clear();
                    continue;
                }
                current.Append(c);
            }
            // The last word is added here because no whitespace follows it to flush it; empty
            // words are never added.
            if (current.Length > 0) tokens.Add(current.ToString());
            return tokens;
        }
    }
}
