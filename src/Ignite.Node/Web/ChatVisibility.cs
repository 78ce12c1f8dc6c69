using Ignite.Game;
using Ignite.Security;

namespace Ignite.Node.Web;

/// <summary>
/// Which chat messages a caller may see: public messages need the players permission; faction
/// chat needs the factions permission too.
/// </summary>
public static class ChatVisibility
{
    /// <summary>
    /// Public messages need only players.view. A non-public message is visible only on the faction
    /// channel, and only with factions.view as well. Every other channel stays hidden.
    /// </summary>
    public static bool MayRead(IReadOnlySet<string> held, GameChatMessage message) =>
        Permissions.Satisfies(held, "players.view") &&
        (message.IsPublic || (message.Channel == GameChatChannels.Faction && Permissions.Satisfies(held, "factions.view")));
}
