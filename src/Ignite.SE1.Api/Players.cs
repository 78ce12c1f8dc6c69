namespace Ignite.SE1
{
    /// <summary>A player online.</summary>
    public sealed class Player
    {
        public Player(ulong steamId, string name, Privilege privilege)
        {
            SteamId = steamId;
            Name = name;
            Privilege = privilege;
        }

        public ulong SteamId { get; }
        public string Name { get; }
        public Privilege Privilege { get; }

        /// <summary>
        /// E.g. "Name (76500)".
        /// </summary>
        public override string ToString() => Name + " (" + SteamId + ")";
    }

    /// <summary>A player about to join, whom a plugin may turn away.</summary>
    public sealed class JoinRequest
    {
        /// <summary>
        /// A new request is not denied until a plugin calls Deny.
        /// </summary>
        public JoinRequest(ulong steamId)
        {
            SteamId = steamId;
        }

        public ulong SteamId { get; }

        /// <summary>Whether a plugin turned them away.</summary>
        public bool Denied => DeniedBecause != null;

        /// <summary>Why, as the plugin put it.</summary>
        public string DeniedBecause { get; private set; }

        /// <summary>Turns the player away.</summary>
        public void Deny(string reason)
        {
            // Any call denies, since DeniedBecause is never left null; a later call replaces the
            // earlier reason.
            DeniedBecause = string.IsNullOrEmpty(reason) ? "turned away by a plugin" : reason;
        }
    }

    /// <summary>A chat line from a player, which a plugin may keep from going on.</summary>
    public sealed class ChatMessage
    {
        public ChatMessage(ulong authorSteamId, string authorName, string text, string channel, long targetId)
        {
            AuthorSteamId = authorSteamId;
            AuthorName = authorName;
            Text = text;
            Channel = channel;
            TargetId = targetId;
        }

        public ulong AuthorSteamId { get; }
        public string AuthorName { get; }
        public string Text { get; }

        /// <summary>"global", "faction", "private", or the game's own name for another channel.</summary>
        public string Channel { get; }

        /// <summary>The faction or player a faction or private line is for.</summary>
        public long TargetId { get; }

        /// <summary>Whether a plugin has kept it from going on.</summary>
        public bool Consumed { get; private set; }

        /// <summary>Keeps the line from reaching the other players.</summary>
        public void Consume()
        {
            // One-way: nothing here clears it again.
            Consumed = true;
        }
    }
}
