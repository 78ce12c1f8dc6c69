using Ignite.Bridge;

namespace Ignite.Game.SpaceEngineers;

/// <summary>
/// Players, ranks and bans, for the running server and after.
///
/// There are two sources. One is the running server's own bridge. The other,
/// used when the bridge cannot be asked, is the world save together with the
/// config's ban and admin lists. The save keeps each player's <i>hashed</i>
/// Steam id, so Ignite matches it against the Steam ids it knows of.
/// </summary>
public sealed class SpaceEngineersPlayers : IGamePlayerDirectory
{
    public SpaceEngineersPlayers(SpaceEngineersServer server) => this.server = server;

    /// <summary>
    /// Marks rows that come from Steam ids rather than the save; Find and ApplyAsync tell such rows
    /// apart by this prefix.
    /// </summary>
    const string SteamPrefix = "steam:";
    readonly SpaceEngineersServer server;

    public IReadOnlyList<string> Ranks => WorldSave.Ranks;

    public async Task<GamePlayerDirectorySnapshot> ListAsync(CancellationToken ct = default)
    {
        if (server.IsLive("playerDirectory"))
        {
            var reply = await server.Bridge.AskAsync("listKnownPlayers", new BridgeEmpty(),
                SpaceEngineersServer.ReadTimeout, ct);
            var list = reply.DataAs<BridgeKnownPlayerList>();
            if (reply.Success && list != null && list.Error == null)
                return FromLive(list);

            // Fall back to the save rather than say the server is unreachable.
            return FromSave($"The running server did not answer ({list?.Error ?? reply.Output ?? "no reason given"}), so this is from the last save.");
        }
        return FromSave(server.WhyReadOnly("playerDirectory", "players"));
    }

    GamePlayerDirectorySnapshot FromLive(BridgeKnownPlayerList list)
    {
        var (save, _) = server.LoadSave();
        var steamIds  = server.SteamIdsByIdentity(save);
        // An identity can appear more than once in the save. The first entry wins, and
        // ToDictionary never sees a duplicate key.
        var saveRanks = save?.Players().GroupBy(p => p.IdentityId)
            .ToDictionary(g => g.Key, g => g.First().Rank) ?? new();
        var banned    = list.Banned.ToHashSet();
        var admins    = Admins();
        var now       = DateTimeOffset.UtcNow;

        var players = new List<GameKnownPlayer>();
        foreach (var p in list.Players)
        {
            // Recording each live Steam id lets later reads from the save resolve that player's
            // hashed id.
            if (p.SteamId != null)
                server.History.Learn(p.SteamId, p.IdentityId, p.Name);

            // The live Steam id wins; failing that, the save's hash is matched against known ids.
            var steam = p.SteamId ?? steamIds.GetValueOrDefault(p.IdentityId);
            var record = steam == null ? null : server.History.Find(steam);
            players.Add(new GameKnownPlayer(
                Id:          p.IdentityId,
                Name:        p.Name,
                PlatformId:  steam,
                Online:      p.Online,
                Banned:      steam != null && banned.Contains(steam),
                // The server's own answer is the rank they have in this
                // world. Failing that, the rank comes from the save and the
                // config's admin list.
                Rank:        p.Rank ?? RankFromFiles(saveRanks.GetValueOrDefault(p.IdentityId), steam, admins),
                FactionId:   p.FactionId,
                FactionTag:  p.FactionTag,
                LastSeen:    p.Online ? now : Latest(FromUnixMs(p.LastLogoutUnixMs),
                    FromUnixMs(p.LastLoginUnixMs), record?.LastSeen)));
        }
        return new GamePlayerDirectorySnapshot(WithOthers(players, banned), GameDataSource.Live, CanChange: true);
    }

    GamePlayerDirectorySnapshot FromSave(string? readOnly)
    {
        var (save, why) = server.LoadSave();
        if (save == null)
            return GamePlayerDirectorySnapshot.None(why);

        // The save holds only hashed Steam ids, so they are mapped back through the Steam ids
        // Ignite knows.
        var byHash    = server.SteamIdsByHash();
        var banned    = server.Lists.Read(DedicatedPlayerLists.Banned).Select(Text).ToHashSet();
        var admins    = Admins();
        var online    = server.Online().Select(p => p.PlatformId).ToHashSet();
        var factions  = save.Factions().ToDictionary(f => f.Id, f => f.Tag);
        var now       = DateTimeOffset.UtcNow;

        var players = save.Players().Select(p =>
        {
            var steam  = SpaceEngineersServer.SteamIdOf(p, byHash);
            var isOnline = steam != null && online.Contains(steam);
            var record = steam == null ? null : server.History.Find(steam);
            return new GameKnownPlayer(
                Id:          p.IdentityId,
                Name:        p.Name,
                PlatformId:  steam,
                Online:      isOnline,
                Banned:      steam != null && banned.Contains(steam),
                Rank:        RankFromFiles(p.Rank, steam, admins),
                FactionId:   p.FactionId,
                FactionTag:  p.FactionId == null ? null : factions.GetValueOrDefault(p.FactionId),
                LastSeen:    isOnline ? now : Latest(p.LastLogout, p.LastLogin, record?.LastSeen));
        }).ToList();

        return new GamePlayerDirectorySnapshot(WithOthers(players, banned), GameDataSource.Save,
            CanChange: readOnly == null,
            Note: readOnly ?? "Read from the save and the server's config. Changes are written to them.");
    }

    /// <summary>
    /// Adds everyone Ignite has met on this server, and everyone who is
    /// barred even though Ignite has never seen their name.
    /// </summary>
    List<GameKnownPlayer> WithOthers(List<GameKnownPlayer> rows, HashSet<string> banned)
    {
        // Rows without a Steam id cannot match history or bans, so they are left out of this set.
        var listed = rows.Where(r => r.PlatformId != null).Select(r => r.PlatformId!).ToHashSet();

        foreach (var k in server.History.All().Where(k => !listed.Contains(k.SteamId)))
        {
            rows.Add(new GameKnownPlayer(SteamPrefix + k.SteamId, k.Name, k.SteamId,
                Online: false, Banned: banned.Contains(k.SteamId), Rank: null,
                FactionId: null, FactionTag: null, LastSeen: k.LastSeen));
            // Recorded so the ban loop below does not add the same player again.
            listed.Add(k.SteamId);
        }
        foreach (var id in banned.Where(id => !listed.Contains(id)))
        {
            // Nothing but the Steam id is known here, so it also serves as the name.
            rows.Add(new GameKnownPlayer(SteamPrefix + id, id, id, Online: false, Banned: true,
                Rank: null, FactionId: null, FactionTag: null, LastSeen: null));
        }
        // Online players come first, then by most recent sighting with unknown times last, then by
        // name ignoring case.
        return rows.OrderByDescending(r => r.Online).ThenByDescending(r => r.LastSeen ?? DateTimeOffset.MinValue)
                   .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public async Task<string> ApplyAsync(GamePlayerChange change, CancellationToken ct = default)
    {
        if (!GamePlayerActions.All.Contains(change.Action))
            throw new InvalidOperationException($"'{change.Action}' is not something Ignite can do to a player.");
        // A null rank is checked as an empty string.
        if (change.Action == "rank" && !Ranks.Contains(change.Rank ?? ""))
            throw new InvalidOperationException($"'{change.Rank}' is not a rank. Choose one of {string.Join(", ", Ranks)}.");

        // The player is resolved from a fresh listing, so a live change asks the bridge twice.
        var player = Find(await ListAsync(ct), change.PlayerId);

        if (server.IsLive("playerDirectory"))
        {
            var steam = player.PlatformId ?? throw NoSteamId(player);
            var result = await server.Bridge.AskAsync("playerAction",
                new BridgePlayerChange { Action = change.Action, SteamId = steam, Rank = change.Rank },
                SpaceEngineersServer.ChangeTimeout, ct);
            if (!result.Success) throw new InvalidOperationException(result.Output ?? "The server refused the change.");
            // A null Output concatenates as empty, leaving only the admin-list note.
            return result.Output + AdminListNote(change, steam);
        }

        var readOnly = server.WhyReadOnly("playerDirectory", "players");
        if (readOnly != null) throw new InvalidOperationException(readOnly);

        switch (change.Action)
        {
            case "ban": case "unban":
                // The ban list is keyed by the number, so Parse throws on an id that is not plain
                // digits.
                var id = ulong.Parse(player.PlatformId ?? throw NoSteamId(player),
                    System.Globalization.CultureInfo.InvariantCulture);
                var barred = change.Action == "ban";
                // Set returning false means the list already held that state.
                return server.Lists.Set(DedicatedPlayerLists.Banned, id, barred)
                    ? $"{(barred ? "Banned" : "Unbanned")} {player.Name}."
                    : $"{player.Name} {(barred ? "was already banned" : "was not banned")}.";
        }

        // A player known only by Steam id is not in the save, so has no
        // rank there to change.
        if (player.Id.StartsWith(SteamPrefix, StringComparison.Ordinal))
            throw new InvalidOperationException(player.Name +
                " is not in this world, so has no rank in it to change.");

        var (save, why) = server.LoadSave();
        if (save == null) throw new InvalidOperationException(why!);
        // SetRank's result is the message shown, and it is returned only after the save is
        // written.
        var rank = save.SetRank(player.Id, change.Rank);
        save.Save();
        // With no known Steam id, no admin-list note is added.
        return rank + AdminListNote(change, player.PlatformId);
    }

    /// <summary>
    /// The prefixed id lets Find resolve a listed player or build a stand-alone row for an unknown
    /// Steam id.
    /// </summary>
    public Task<string> BanAsync(string steamId, bool ban, CancellationToken ct = default) =>
        ApplyAsync(new GamePlayerChange(ban ? "ban" : "unban",
            SteamPrefix + steamId, null), ct);

    static GameKnownPlayer Find(GamePlayerDirectorySnapshot listing, string id)
    {
        // An exact id match wins over any match by Steam id.
        if (listing.Players.FirstOrDefault(p => p.Id == id) is { } exact)
            return exact;

        if (id.StartsWith(SteamPrefix, StringComparison.Ordinal))
        {
            var steam = id[SteamPrefix.Length..];

            // A Steam id may name a player who is listed under their identity id.
            if (listing.Players.FirstOrDefault(p => p.PlatformId == steam) is { } byPlatform)
                return byPlatform;

            // A Steam id that names somebody the server has not met is still
            // worth being able to act on: the ban list is keyed on nothing else.
            if (ulong.TryParse(steam, out var steamId) && steamId != 0)
            {
                return new GameKnownPlayer(id, steam, steam, Online: false, Banned: false, Rank: null,
                    FactionId: null, FactionTag: null, LastSeen: null);
            }
        }
        throw new InvalidOperationException("That player is not known to this server.");
    }

    /// <summary>
    /// Putting somebody back to a plain rank while they are on the config's
    /// admin list only lasts until the server restarts, which is not what a
    /// rank change here means; so when that is what is happening, take them
    /// off the list too and say so.
    /// </summary>
    string AdminListNote(GamePlayerChange change, string? steam)
    {
        // Only rank changes to something other than Admin, for a player with a known Steam id, can
        // need the admin list edited.
        if (change.Action != "rank" || change.Rank == "Admin" || steam == null) return "";
        if (!ulong.TryParse(steam, out var id) || !Admins().Contains(steam)) return "";

        try
        {
            // A failure here does not undo the rank change; it is reported in the returned text
            // instead.
            server.Lists.Set(DedicatedPlayerLists.Administrators, id, false);
            return " Also taken off the config's admin list, which would have made them admin again.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return $" They are still on the config's admin list, which makes them admin when they join: {ex.Message}";
        }
    }

    static InvalidOperationException NoSteamId(GameKnownPlayer player) =>
        new($"{player.Name}'s Steam id is not known: the save keeps only a hash of it, and Ignite has not seen them join. It will be known once they are next on.");

    /// <summary>
    /// From the <c>Administrators</c> list, which is what makes a player
    /// admin the next time the server starts.
    /// </summary>
    HashSet<string> Admins() =>
        server.Lists.Read(DedicatedPlayerLists.Administrators).Select(Text).ToHashSet();

    /// <summary>
    /// Being on the admin list overrides whatever rank the save holds.
    /// </summary>
    static string? RankFromFiles(string? saved, string? steam, HashSet<string> admins) =>
        steam is not null && admins.Contains(steam) ? "Admin" : saved;

    /// <summary>
    /// Invariant culture keeps the ids in the same form as the Steam id strings they are compared
    /// with.
    /// </summary>
    static string Text(ulong id) => id.ToString(System.Globalization.CultureInfo.InvariantCulture);

    static DateTimeOffset? FromUnixMs(long? ms) => ms is { } m ? DateTimeOffset.FromUnixTimeMilliseconds(m) : null;
    /// <summary>
    /// With no values, DefaultIfEmpty yields default(DateTimeOffset), which is mapped back to null.
    /// So all-null input gives null, and a real value equal to default would also read as unknown.
    /// </summary>
    static DateTimeOffset? Latest(params DateTimeOffset?[] times) =>
        times.Where(t => t.HasValue).Select(t => t!.Value).DefaultIfEmpty().Max() is { } latest && latest != default ? latest : null;
}
