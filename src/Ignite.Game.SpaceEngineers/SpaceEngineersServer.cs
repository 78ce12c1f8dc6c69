namespace Ignite.Game.SpaceEngineers;

/// <summary>
/// Where a Space Engineers server's world and settings are, after it has
/// been chosen, and what can be read from them.
///
/// It holds no process and no streams.
/// </summary>
/// <param name="Bridge">
/// The plugin's end of the game's own control channel. It is used to ask the
/// running server about itself and its players.
/// </param>
/// <param name="HasFeature">Whether the running server's bridge says it manages <c>feature</c>.</param>
/// <param name="History">Names, kept from sessions past.</param>
/// <param name="Online">
/// What <see cref="SpaceEngineersPlayers"/> sees of who is on. Narrower
/// than the server itself so a test can stand one in.
/// </param>
public sealed record SpaceEngineersServer(
    ISpaceEngineersBridge Bridge,
    Func<GameServerState> State,
    Func<string?> WorldPath,
    Func<string?> ConfigPath,
    Func<string, bool> HasFeature,
    KnownPlayerHistory History,
    Func<IEnumerable<PlayerInfo>> Online)
{
    /// <summary>Whether the running server's own bridge can be asked, with it able to talk back.</summary>
    internal bool IsLive(string feature) =>
        State() == GameServerState.Running && Bridge.Connected && HasFeature(feature);

    internal string? WhyReadOnly(string feature, string what)
    {
        var state = State();
        // Only a stopped, crashed or faulted server gives null here, and then the save itself can
        // be changed, so there is no reason to give.
        if (XmlConfig.Unavailable(state) == null) return null;

        if (state != GameServerState.Running)
            return $"Read from the last save. The server is {state}; " +
                   $"{what} can be changed once it is running or stopped.";

        // A bridge that is connected but lacks the feature is taken to be an older build. Every
        // other case, including a bridge not yet connected, is treated as a passing wait.
        return Bridge.Connected && !HasFeature(feature)
            ? $"Read from the last save. This server's bridge is older than managing {what} " +
              "while it runs; restart it to pick up the current one, or stop it to change the save."
            : $"Read from the last save. The running server is not answering for its {what} yet; try again in a moment.";
    }

    internal (WorldSave? Save, string? Reason) LoadSave()
    {
        if (WorldPath() is not { } path)
            return (null, "This server has no world yet. Start it once, or choose one in its settings.");

        // Only these three failures become a reason to show; any other exception reaches the
        // caller.
        try   { return (WorldSave.Load(path), null); }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        { return (null, ex.Message); }
    }

    /// <summary>
    /// This is built afresh on each use, so it always follows the current config path, which may be
    /// null.
    /// </summary>
    internal DedicatedPlayerLists Lists => new(ConfigPath());

    /// <summary>
    /// Every Steam id Ignite knows of, keyed by the hash the save keeps in its
    /// place. The ids come from Ignite's own record, the ban and admin lists,
    /// and who is on. A hash cannot be reversed, so a player Ignite has never
    /// seen stays unknown.
    /// </summary>
    internal Dictionary<ulong, ulong> SteamIdsByHash()
    {
        var known = new HashSet<ulong>();
        foreach (var k in History.All())
            if (ulong.TryParse(k.SteamId, out var id)) known.Add(id);
        foreach (var id in Lists.Read(DedicatedPlayerLists.Banned))         known.Add(id);
        foreach (var id in Lists.Read(DedicatedPlayerLists.Administrators)) known.Add(id);
        foreach (var p in Online())
            if (ulong.TryParse(p.PlatformId, out var id)) known.Add(id);

        // Every id here is distinct, because it comes from a set, and the zero id is dropped
        // before hashing. A save only matches an id Ignite has seen in one of the four sources
        // above.
        return known.Where(id => id != 0)
                    .ToDictionary(SteamIdHash.Of, id => id);
    }

    /// <summary>
    /// The exact client id wins over the hash. Without either, or with a hash nobody is known by,
    /// the answer is null.
    /// </summary>
    internal static string? SteamIdOf(SavedPlayer player, IReadOnlyDictionary<ulong, ulong> byHash) =>
        player.ClientId is { } id    ? id.ToString()
      : player.HashedId is { } hash && byHash.TryGetValue(hash, out var steam) ? steam.ToString()
      : null;

    /// <summary>
    /// Every identity id the server has put a Steam id to, from both the
    /// exact record taken when a player joined and the save's hashed ids.
    /// </summary>
    internal Dictionary<string, string> SteamIdsByIdentity(WorldSave? save)
    {
        var known = new Dictionary<string, string>();
        // History goes in first, so a Steam id found from the save replaces it for the same
        // identity.
        foreach (var k in History.All())
            if (!String.IsNullOrEmpty(k.IdentityId)) known[k.IdentityId!] = k.SteamId;

        if (save != null)
        {
            // This is computed once per call, not once per player.
            var byHash = SteamIdsByHash();
            foreach (var p in save.Players())
                if (SpaceEngineersServer.SteamIdOf(p, byHash) is { } steam) known[p.IdentityId] = steam;
        }
        return known;
    }

    /// <summary>How long one of the server's answers about its players may take.</summary>
    internal static TimeSpan ReadTimeout => TimeSpan.FromSeconds(30);

    /// <summary>How long a change to a player may take on the running server.</summary>
    internal static TimeSpan ChangeTimeout => TimeSpan.FromMinutes(1);
}
