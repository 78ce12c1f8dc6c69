using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Ignite.SE1;
using Ignite.SE1Host.Plugins;

namespace Ignite.SE1Host.Patching
{
    /// <summary>
    /// One patch the host needs, with a name to report when it fails.
    /// </summary>
    internal sealed class CorePatch
    {
        public CorePatch(string name, string feature, Action<Harmony> apply)
        {
            Name = name;
            Feature = feature;
            Apply = apply;
        }

        /// <summary>How it is named in the log.</summary>
        public string Name { get; }

        /// <summary>What is lost if it cannot be applied, in the server's terms.</summary>
        public string Feature { get; }

        /// <summary>Applies it.</summary>
        public Action<Harmony> Apply { get; }
    }

    /// <summary>
    /// The always-applied core of the host's patching; compiled against <c>Sandbox.Game.dll</c>.
    /// </summary>
    internal static class CorePatches
    {
        /// <summary>Every core patch, in the order they are applied.</summary>
        public static readonly IReadOnlyList<CorePatch> All = new[]
        {
            new CorePatch("chat", "chat relay and chat commands",
                harmony => harmony.Patch(
                    Find(typeof(Sandbox.Engine.Multiplayer.MyMultiplayerBase), "OnChatMessageReceived_Server"),
                    prefix: new HarmonyMethod(typeof(CorePatches), nameof(ChatPrefix)))),

            new CorePatch("join", "plugins turning players away",
                harmony => harmony.Patch(
                    Find(typeof(Sandbox.Engine.Multiplayer.MyDedicatedServerBase), "UserAccepted"),
                    prefix: new HarmonyMethod(typeof(CorePatches), nameof(JoinPrefix)))),
        };

        /// <summary>
        /// A missing method throws, so ApplyCore reports it as a patch that did not apply rather
        /// than handing Harmony a null.
        /// </summary>
        private static MethodInfo Find(Type type, string name) =>
            AccessTools.Method(type, name) ?? throw new MissingMethodException(type.FullName, name);

        /// <summary>
        /// Offers a message to plugins and to the host's own commands before the game does with it.
        /// </summary>
        /// <remarks>
        /// <c>OnChatMessageReceived_Server(ChatMsg)</c> is the game's own chat path on the server.
        /// Returning false stops the game sending the message on: a command is answered by
        /// the host rather than read as text, and a consumed message reaches nobody.
        /// </remarks>
        private static bool ChatPrefix(VRage.Network.ChatMsg __0)
        {
            var host = Host.Current;
            // Before the host is up, the game handles chat as if unpatched.
            if (host == null) return true;

            try
            {
                var author = __0.Author;
                var text = __0.Text ?? "";
                // When multiplayer is not up or the member has no name, the author's id is used as
                // the name.
                var name = Sandbox.Engine.Multiplayer.MyMultiplayer.Static?.GetMemberName(author) ?? author.ToString();

                if (Commands.CommandLine.IsCommand(text))
                {
                    var result = host.CommandRegistry.Execute(
                        text, author, name, host.PrivilegeOf(author));
                    // A command the registry does not match is treated as ordinary chat below.
                    if (result.Matched)
                    {
                        // The answer goes to the sender alone, and the command is not passed on as chat.
                        if (!string.IsNullOrEmpty(result.Output))
                            host.SendChat("Server", result.Output, author);

                        // A matched command is swallowed even when it produced no output.
                        return false;
                    }
                }

                var message = new ChatMessage(author, name, text, ChannelName(__0.Channel), __0.TargetId);
                host.RaiseChat(message);

                // True passes the message on to the game; any plugin that sets Consumed stops it
                // for everyone.
                return !message.Consumed;
            }
            catch (Exception e)
            {
                // The game must still hear its own player.
                host.HostLog.Error("Handling a chat message failed; it is passed on as it was.", e);
                return true;
            }
        }

        /// <summary>
        /// The name plugins are given for a chat channel.
        /// </summary>
        private static string ChannelName(byte channel)
        {
            // GlobalScripted is reported as global. Other named values give their lowercased name,
            // and a value the enum does not name gives its number.
            switch ((Sandbox.Game.Gui.ChatChannel)channel)
            {
                case Sandbox.Game.Gui.ChatChannel.Faction:
                    return "faction";
                case Sandbox.Game.Gui.ChatChannel.Private:
                    return "private";
                case Sandbox.Game.Gui.ChatChannel.Global:
                case Sandbox.Game.Gui.ChatChannel.GlobalScripted:
                    return "global";
                default:
                    return ((Sandbox.Game.Gui.ChatChannel)channel).ToString().ToLowerInvariant();
            }
        }

        /// <summary>
        /// Lets a plugin turn an approved player away, before the game answers Steam.
        /// </summary>
        private static bool JoinPrefix(Sandbox.Engine.Multiplayer.MyDedicatedServerBase __instance, ulong __0)
        {
            var host = Host.Current;
            if (host == null) return true;

            try
            {
                // __0 is UserAccepted's first argument, taken by position.
                var request = new JoinRequest(__0);
                host.RaiseJoinRequested(request);
                if (!request.Denied) return true;

                host.HostLog.Info($"Turned away {__0}: {request.DeniedBecause}");

                // If the game has no UserRejected, method is null, the call throws, and the catch
                // below lets the player in.
                var method = AccessTools.Method(typeof(Sandbox.Engine.Multiplayer.MyDedicatedServerBase),
                    "UserRejected");
                // The player is always given NotInGroup; the plugin's reason appears only in the
                // log.
                method.Invoke(__instance, new object[] { __0, VRage.Network.JoinResult.NotInGroup });
                // False skips UserAccepted, so the game never accepts this player.
                return false;
            }
            catch (Exception e)
            {
                // A broken plugin must not lock the whole server against its players.
                host.HostLog.Error($"Asking plugins about a join failed; letting {__0} in.", e);
                return true;
            }
        }
    }

    /// <summary>
    /// Applies and owns the patching: the core first, then each plugin's own.
    /// </summary>
    /// <remarks>
    /// Each set of patches is applied under its own owner, so it can be reported and undone by that owner.
    /// </remarks>
    internal sealed class HostPatches
    {
        /// <summary>The owner the core patches are applied under.</summary>
        public const string CoreId = "ignite.se1host";

        private readonly HostLog _log;
        /// <summary>
        /// Maps a Harmony owner id to the name Report shows for it.
        /// </summary>
        private readonly Dictionary<string, string> _owners = new Dictionary<string, string>();
        public HostPatches(HostLog log)
        {
            _log = log;
            _owners[CoreId] = "Ignite";
        }

        /// <summary>Applies the core patches; one that does not apply disables only its own feature.</summary>
        public void ApplyCore()
        {
            // All core patches share one owner, so they are reported together as Ignite.
            var harmony = new Harmony(CoreId);
            foreach (var patch in CorePatches.All)
            {
                try
                {
                    // Each patch is tried on its own, so one failure does not stop the later ones.
                    patch.Apply(harmony);
                }
                catch (Exception e)
                {
                    // GetBaseException gives the innermost message, such as the
                    // MissingMethodException from Find.
                    _log.Warn($"Patch '{patch.Name}' did not apply, so {patch.Feature} will not work with " +
                        $"this game version: {e.GetBaseException().Message}");
                }
            }
        }

        /// <summary>
        /// Applies a plugin's patches, under its own owner, which is what every undo is keyed
        /// on and what a collision is reported as.
        /// </summary>
        /// <returns>
        /// Whether the plugin's patches are in; when they are not, those it did apply are undone.
        /// </returns>
        public bool ApplyPlugin(LoadedPlugin plugin)
        {
            // The "plugin." prefix keeps a plugin's owner id apart from CoreId.
            var owner = "plugin." + plugin.Plugin.Name;
            var context = new PatchContext(owner, plugin.Assembly);
            // Recorded before patching, so Report still names the plugin if its undo fails and
            // some patches remain.
            _owners[owner] = plugin.Plugin.Name;
            try
            {
                plugin.Plugin.Patch(context);
                return true;
            }
            catch (Exception e)
            {
                _log.Error($"Plugin {plugin.Plugin.Name} could not apply its patches. They are undone and the " +
                    "plugin is not loaded, so the server runs as if it were not installed.", e);
                try
                {
                    // Removes only patches made under this owner id, leaving the core's and other
                    // plugins' in place.
                    context.Harmony.UnpatchAll(owner);
                }
                catch (Exception undoFailed)
                {
                    _log.Error($"Undoing {plugin.Plugin.Name}'s patches failed too; restart without it.", undoFailed);
                }

                return false;
            }
        }

        /// <summary>Every patched method, with who owns it, for <c>patches</c>.</summary>
        public string Report(bool conflictsOnly)
        {
            var lines = new List<string>();
            var patched = 0;
            var conflicts = 0;
            // This lists every method patched in the process, under any owner, sorted by name for
            // a stable listing.
            foreach (var method in Harmony.GetAllPatchedMethods().OrderBy(Describe))
            {
                var info = Harmony.GetPatchInfo(method);
                if (info == null) continue;
                patched++;

                // Owners are counted once each across all four kinds, so one owner patching a
                // method twice is not a conflict.
                var owners = info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers)
                    .Concat(info.Finalizers).Select(p => p.owner).Distinct().ToList();
                var conflict = owners.Count > 1;
                if (conflict) conflicts++;
                // The counts above include every method, even when only conflicts are listed.
                if (conflictsOnly && !conflict) continue;

                // For example: "! Sandbox.Engine.Multiplayer.MyMultiplayerBase.UserAccepted  <-
                // Ignite, MyPlugin (2 prefix)".
                lines.Add((conflict ? "! " : "  ") + Describe(method) + "  <- " +
                    string.Join(", ", owners.Select(o => _owners.TryGetValue(o, out var name) ? name : o)) +
                    Kinds(info));
            }

            // The header goes in only once the counts are known, e.g. "3 patched method(s), 1
            // patched by more than one owner (marked !):".
            lines.Insert(0, $"{patched} patched method(s)" +
                (conflicts > 0 ? $", {conflicts} patched by more than one owner (marked !)" : "") + ":");
            return string.Join(Environment.NewLine, lines);
        }

        private static string Kinds(Patches info)
        {
            var kinds = new List<string>();
            if (info.Prefixes.Count > 0) kinds.Add($"{info.Prefixes.Count} prefix");
            if (info.Postfixes.Count > 0) kinds.Add($"{info.Postfixes.Count} postfix");
            if (info.Transpilers.Count > 0) kinds.Add($"{info.Transpilers.Count} transpiler");
            if (info.Finalizers.Count > 0) kinds.Add($"{info.Finalizers.Count} finalizer");
            return " (" + string.Join(", ", kinds) + ")";
        }

        /// <summary>
        /// A method with no declaring type is described starting with ".".
        /// </summary>
        private static string Describe(MethodBase method) => method.DeclaringType?.FullName + "." + method.Name;
    }
}
