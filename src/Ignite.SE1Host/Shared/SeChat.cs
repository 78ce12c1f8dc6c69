/*
 * Turns the game's chat channel and target id into the Channel, ChannelId and ChannelName fields
 * of a BridgeChat. It works on the message in place and only sets fields.
 */
using System;
using Ignite.Bridge;
using Sandbox.Game.World;
using Sandbox.ModAPI;

namespace Ignite.SpaceEngineers.Shared
{
    // One place where a chat message becomes the wire's channel words. Reads of the game's
    // state are guarded: a failed lookup leaves the name empty rather than losing the message.
    internal static class SeChat
    {
        public static void Describe(BridgeChat chat, object channel, long target)
        {
            // A null channel counts as global. Any other channel is matched by its lowercased
            // ToString, so a value named GlobalScripted becomes "globalscripted" and is folded
            // into "global".
            string name = channel == null ? "global" : channel.ToString().ToLowerInvariant();
            switch (name)
            {
                case "global":
                case "globalscripted":
                    chat.Channel = "global";
                    break;
                case "faction":
                    chat.Channel = "faction";
                    chat.ChannelId = target.ToString();
                    chat.ChannelName = FactionName(target);
                    break;
                case "private":
                    chat.Channel = "private";
                    chat.ChannelId = target.ToString();
                    chat.ChannelName = Safe(() => MySession.Static?.Players?.TryGetIdentity(target)?.DisplayName);
                    break;
                default:
                    chat.Channel = name;
                    // An unrecognised channel keeps its own lowercased name, and a target of 0
                    // leaves ChannelId null rather than "0".
                    chat.ChannelId = target == 0 ? null : target.ToString();
                    break;
            }
        }

        private static string FactionName(long factionId)
        {
            return Safe(() =>
            {
                var faction = MyAPIGateway.Session?.Factions?.TryGetFactionById(factionId);
                // A faction's name reads as its tag in brackets, then its name: "[ABC] Miners". A
                // missing faction gives null.
                return faction != null ? "[" + faction.Tag + "] " + faction.Name : null;
            });
        }

        private static string Safe(Func<string> read)
        {
            // Every exception is swallowed and becomes null, so a failed lookup costs only the
            // name.
            try { return read(); }
            catch { return null; }
        }
    }
}
