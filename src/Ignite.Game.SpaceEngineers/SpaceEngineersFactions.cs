/*
 * Lists and changes a world's factions from one of two sources, chosen per call by
 * IsLive("factions"). While the server is live, requests go through the bridge to the plugin;
 * otherwise, and whenever a live listing fails, the world save loaded through LoadSave is used.
 * Save data also supplies Steam ids the plugin leaves out. Changes to the save are written back
 * immediately, but only when WhyReadOnly returns null.
 */
using Ignite.Bridge;

namespace Ignite.Game.SpaceEngineers;

/// <summary>
/// The factions of a Space Engineers world, against a running server and a stopped one.
///
/// Running, each change is given to the plugin through the node's bridge; stopped, it is written
/// to the world's save.
/// </summary>
public sealed class SpaceEngineersFactions : IGameFactions
{
    /// <summary>
    /// Supplies liveness, the bridge, timeouts, save loading and the identity-to-Steam-id lookup.
    /// </summary>
    readonly SpaceEngineersServer _server;

    public SpaceEngineersFactions(SpaceEngineersServer server)
    {
        _server = server;
    }

    public async Task<GameFactionSnapshot> SnapshotAsync(CancellationToken ct = default)
    {
        if (_server.IsLive("factions"))
        {
            var reply = await _server.Bridge.AskAsync(
                "listFactions", new BridgeEmpty(),
                SpaceEngineersServer.ReadTimeout, ct);
            // Needs both a successful reply and a faction list whose Error is null.
            if (reply.Success && reply.DataAs<BridgeFactionList>() is { Error: null } list)
            {
                // The save is read even while live, to fill Steam ids keyed by player id.
                var steamIds = _server.SteamIdsByIdentity(_server.LoadSave().Save);
                var factions = new List<GameFaction>();
                factions.AddRange(list.Factions.Select(f => new GameFaction(
                    f.Id, f.Tag, f.Name, f.Description, f.PrivateInfo, f.IsNpc,
                    [.. f.Members.Select(m => new GameFactionMember(
                        m.PlayerId, m.Name, m.SteamId ?? steamIds.GetValueOrDefault(m.PlayerId),
                        RankOf(m.Rank)))])));
                return new GameFactionSnapshot(factions, GameDataSource.Live, CanChange: true);
            }

            // The reason is the list's error, else the reply's output, else a default. Passing any
            // text marks the result unchangeable.
            return FromSave("The running server did not answer ("
                + (reply.DataAs<BridgeFactionList>()?.Error ?? reply.Output ?? "no reason given")
                + "), so this is from the last save.");
        }

        // A null reason from WhyReadOnly leaves the save editable.
        return FromSave(_server.WhyReadOnly("factions", "factions"));
    }

    GameFactionSnapshot FromSave(string? readOnly)
    {
        var (save, reason) = _server.LoadSave();
        // Without a save, the snapshot is empty and carries LoadSave's reason.
        if (save == null)
            return GameFactionSnapshot.None(reason);

        var names = save.IdentityNames();
        var steamIds = _server.SteamIdsByIdentity(save);
        var factions = new List<GameFaction>();
        factions.AddRange(save.Factions().Select(f => new GameFaction(
            f.Id, f.Tag, f.Name, f.Description, f.PrivateInfo, f.IsNpc,
            [.. f.Members.Select(m => new GameFactionMember(
                m.PlayerId, names.GetValueOrDefault(m.PlayerId, m.PlayerId),
                steamIds.GetValueOrDefault(m.PlayerId), m.Rank))])));
        return new GameFactionSnapshot(
            factions,
            GameDataSource.Save,
            CanChange: readOnly == null,
            Note: readOnly ?? "Read from the save, which the server will load. Changes are written to it.");
    }

    public async Task<string> ApplyAsync(GameFactionChange change, CancellationToken ct = default)
    {
        // Actions are checked before either path, so a bad one never reaches the plugin or the
        // save.
        if (!GameFactionActions.All.Contains(change.Action))
            throw new InvalidOperationException(
                $"'{change.Action}' is not something Ignite can do to a faction.");

        if (_server.IsLive("factions"))
        {
            var result = await _server.Bridge.AskAsync("factionAction",
                new BridgeFactionChange
                {
                    Action = change.Action,
                    FactionId = change.FactionId,
                    PlayerId = change.PlayerId,
                    Tag = change.Tag,
                    Name = change.Name,
                    Description = change.Description,
                    PrivateInfo = change.PrivateInfo
                }, SpaceEngineersServer.ChangeTimeout, ct);
            if (!result.Success)
                throw new InvalidOperationException(result.Output ?? "The server refused the change.");
            return result.Output ?? "Done.";
        }

        // Writing to a stopped server's save waits for the same permission the listing reports.
        if (_server.WhyReadOnly("factions", "factions") is { } readOnly)
            throw new InvalidOperationException(readOnly);

        var (save, reason) = _server.LoadSave();
        if (save == null)
            throw new InvalidOperationException(reason);

        // Save runs only after Apply returns, so an Apply that throws leaves the file as it was.
        var outcome = save.Apply(change);
        save.Save();
        return outcome;
    }

    /// <summary>
    /// Case-sensitive; any other text counts as Member. Save data skips this mapping and uses its
    /// own ranks.
    /// </summary>
    static GameFactionRank RankOf(string rank) => rank switch
    {
        "founder" => GameFactionRank.Founder,
        "leader" => GameFactionRank.Leader,
        "applicant" => GameFactionRank.Applicant,
        _ => GameFactionRank.Member
    };
}
