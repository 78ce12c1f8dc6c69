/*
 * Carries one chat line with its time, author and text, and decides from the channel alone whether
 * it is public; a message with no channel given goes to global.
 */
using System;

namespace Ignite.Game;

public sealed record GameChatMessage(
    DateTimeOffset Timestamp,
    string AuthorPlatformId,
    string AuthorName,
    string Message,
    string Channel = GameChatChannels.Global,
    string? ChannelId = null,
    string? ChannelName = null)
{
    public bool IsPublic => GameChatChannels.IsPublic(Channel);
}

public static class GameChatChannels
{
    public const string Global = "global";
    public const string Faction = "faction";
    public const string Private = "private";

    public static bool IsPublic(string channel)
    {
        // Null or empty counts as public, and matching ignores case, so "GLOBAL" and
        // "globalscripted" are public while faction and private are not.
        return string.IsNullOrEmpty(channel)
            || string.Equals(channel, Global, StringComparison.OrdinalIgnoreCase)
            || string.Equals(channel, "globalscripted", StringComparison.OrdinalIgnoreCase);
    }
}
