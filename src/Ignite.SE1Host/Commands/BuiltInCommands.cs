/*
 * Registers the stock chat and console commands into the same CommandRegistry that plugins use.
 * Each one is a lambda that closes over the Host and reads or acts on it when run. Each handler
 * gets a CommandContext built by the registry and returns text for the caller, or null for none.
 * It refuses bad input by throwing CommandException, which the registry turns into an unsuccessful
 * result. The kick and ban commands share Find, which resolves a Steam id or a name to one online
 * player, and status uses Format for the uptime.
 */
using System;
using System.Linq;
using Ignite.SE1;

namespace Ignite.SE1Host.Commands
{
    /// <summary>
    /// The commands Ignite ships with. They go through the same registry a
    /// plugin uses, so they show up in `help` and anything that wants a list of
    /// commands sees them.
    /// </summary>
    internal static class BuiltInCommands
    {
        public static void Register(Host host, CommandRegistry commands)
        {
            // Privilege is compared by order, so a caller sees every command whose required level
            // is at or below their own, already sorted by name by List.
            commands.Register("help", "Lists the commands you can use.", Privilege.Everyone, c =>
            {
                var available = commands.List().Where(i => i.Required <= c.Privilege).ToList();
                // The header comes first and each entry begins with AppendLine, so there is no
                // trailing newline; a command added by a plugin shows that owner's name in
                // brackets.
                var text = new System.Text.StringBuilder("Commands (prefix ! in chat):");
                foreach (var info in available)
                {
                    text.AppendLine().Append("  ").Append(info.Name);
                    if (info.Description.Length > 0) text.Append(" - ").Append(info.Description);
                    if (info.Owner != null) text.Append(" [").Append(info.Owner).Append(']');
                }
                return text.ToString();
            });

            // A null WorldName prints as '-'; speed gets two decimals and tick time one, e.g. 'sim
            // 1.00, tick 16.7 ms'.
            commands.Register("status", "Simulation speed, players, tick time and uptime.", Privilege.Everyone, c =>
                host.State + ", world '" + (host.WorldName ?? "-") + "', sim " +
                host.SimulationSpeed.ToString("0.00") + ", tick " + host.LastTickMs.ToString("0.0") + " ms, " +
                host.Players.Count + "/" + host.MaxPlayers + " players, up " + Format(host.Uptime) + ".");

            commands.Register("players", "Who is online.", Privilege.Everyone, c =>
            {
                var players = host.Players;
                if (players.Count == 0) return "Nobody is online.";
                // A player's privilege is shown, lower-cased, only when it is above Everyone.
                return players.Count + " online:" + Environment.NewLine + string.Join(Environment.NewLine,
                    players.Select(p => "  " + p.Name + " (" + p.SteamId + ")" + (p.Privilege > Privilege.Everyone ? " " + p.Privilege.ToString().ToLowerInvariant() : "")));
            });

            commands.Register("save", "Saves the world.", Privilege.Moderator, c =>
            {
                // The caller's id is copied out because the continuation runs after this handler
                // has returned. A caller id of 0 gets no chat reply, only the immediate 'Saving
                // the world.'
                var caller = c.CallerSteamId;
                host.SaveAsync().ContinueWith(t => { if (caller != 0) host.SendChat("Server", t.Result ? "World saved." : "The save failed; see the server log.", caller); });
                return "Saving the world.";
            });

            commands.Register("say", "Says something in chat as the server.", Privilege.Moderator, c =>
            {
                // RawArgs keeps the text exactly as typed, spacing and quotes included; returning
                // null gives no output beyond the chat line itself.
                if (c.RawArgs.Length == 0) throw new CommandException("Say what? say <message>");
                host.SendChat("Server", c.RawArgs);
                return null;
            });

            commands.Register("kick", "Kicks a player: kick <name or Steam id>.", Privilege.Moderator, c =>
            {
                // Find throws CommandException unless exactly one online player matches, so Kick
                // only runs for a resolved player.
                var player = Find(host, c);
                host.Kick(player.SteamId);
                return "Kicked " + player + ".";
            });

            commands.Register("ban", "Bans a player through the game's ban list: ban <name or Steam id>.", Privilege.Administrator, c =>
            {
                // A numeric argument is banned as given, even if nobody with that id is online;
                // anything else must resolve to an online player.
                var id = SteamIdOf(host, c);
                host.Ban(id, true);
                return "Banned " + id + ".";
            });

            commands.Register("unban", "Lifts a ban: unban <Steam id>.", Privilege.Administrator, c =>
            {
                ulong id;
                // Only a numeric first argument is accepted, since a banned player cannot be
                // looked up among the online players.
                if (c.Args.Count == 0 || !ulong.TryParse(c.Args[0], out id)) throw new CommandException("unban takes a Steam id.");
                host.Ban(id, false);
                return "Unbanned " + id + ".";
            });

            commands.Register("stop", "Saves and stops the server.", Privilege.Administrator, c =>
            {
                host.RequestStop(save: true, why: "asked by " + c.CallerName);
                return "Saving and stopping.";
            });

            commands.Register("restart", "Saves and restarts the server: restart [reason].", Privilege.Administrator, c =>
            {
                // Text after the command becomes the reason; without any, the reason names the
                // caller.
                host.RequestRestart(c.RawArgs.Length > 0 ? c.RawArgs : "asked by " + c.CallerName);
                return "Restarting.";
            });

            commands.Register("plugins", "Lists the host's plugins.", Privilege.Moderator, c =>
            {
                var plugins = host.PluginLoader.All;
                if (plugins.Count == 0) return "No plugins installed.";
                // Disabled plugins stay in the list, followed by the reason they were disabled.
                return string.Join(Environment.NewLine, plugins.Select(p =>
                    "  " + p.Plugin.Name + " " + p.Plugin.Version + (p.Enabled ? "" : " - disabled: " + p.DisabledBecause)));
            });

            // Any argument starting with 'conflict', in any case, such as 'conflicts' or
            // 'Conflict', limits the report to conflicts.
            commands.Register("patches", "Lists every patched game method and who patched it: patches [conflicts].", Privilege.Administrator, c =>
                host.Patches.Report(conflictsOnly: c.Args.Any(a => a.StartsWith("conflict", StringComparison.OrdinalIgnoreCase))));
        }

        /// <summary>
        /// The player a command refers to: a Steam id, or a (part of a) name.
        /// Names may contain spaces, which is what the raw argument text is for, or come
        /// in double quotes as one word.
        /// </summary>
        private static Player Find(Host host, CommandContext c)
        {
            // With one argument it is used as is; with several the raw text is used, so an
            // unquoted name containing spaces stays whole.
            if (c.Args.Count == 0) throw new CommandException(c.Name + " needs a player name or Steam id.");

            var wanted = c.Args.Count == 1 ? c.Args[0] : c.RawArgs;
            var players = host.Players;
            ulong asId;
            // A wholly numeric argument is always taken as a Steam id, so a player whose name is
            // all digits can only be found by id.
            if (ulong.TryParse(wanted, out asId))
                return players.FirstOrDefault(p => p.SteamId == asId) ?? throw new CommandException(asId + " is not online.");

            // An exact case-insensitive name beats prefixes: with 'Sam' and 'Samuel' online, 'sam'
            // picks Sam, while 'sa' matches both and fails, listing the two names.
            var exact = players.Where(p => string.Equals(p.Name, wanted, StringComparison.OrdinalIgnoreCase)).ToList();
            var matches = exact.Count > 0 ? exact : players.Where(p => p.Name.StartsWith(wanted, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count == 1) return matches[0];
            if (matches.Count == 0) throw new CommandException("Nobody online is called '" + wanted + "'.");
            throw new CommandException("'" + wanted + "' could be " + string.Join(", ", matches.Select(p => p.Name)) + ".");
        }

        private static ulong SteamIdOf(Host host, CommandContext c)
        {
            ulong id;
            // A numeric first argument is returned without checking that anyone with that id is
            // online; anything else goes through Find.
            return c.Args.Count > 0 && ulong.TryParse(c.Args[0], out id) ? id : Find(host, c).SteamId;
        }

        private static string Format(TimeSpan span)
        {
            // Only the two largest units are shown: 1 day 3 hours 20 minutes gives '1d 3h', 90
            // minutes gives '1h 30m', and 75 seconds gives '1m 15s'.
            if (span.TotalDays >= 1) return ((int)span.TotalDays) + "d " + span.Hours + "h";
            if (span.TotalHours >= 1) return ((int)span.TotalHours) + "h " + span.Minutes + "m";
            return span.Minutes + "m " + span.Seconds + "s";
        }
    }
}
