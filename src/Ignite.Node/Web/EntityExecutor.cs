using Ignite.Core.Entities;
using Ignite.Game;
using Ignite.Protocol;

namespace Ignite.Node.Web;

/// <summary>
/// Carries out an entity request against one server's <see cref="IGameEntities"/> surface, serving
/// both the browsing endpoint and the bulk-action endpoint. It is stateless and static so a test
/// drives it with a fake and no node or connection.
/// </summary>
public static class EntityExecutor
{
    /// <summary>
    /// The most entities one listing answers with. Above it the caller is told how many matched but
    /// not sent the rest: a planet list is tens of thousands of rows, and a page that large would
    /// cost more to build than to read.
    /// </summary>
    public const int MaxPage = 500;

    /// <summary>How many owners the sidebar itemises. The rest are summed, so the sidebar is bounded.</summary>
    private const int OwnersOffered = 50;

    /// <summary>
    /// Any operation other than Apply is a listing. The filter is built once from the request and
    /// serves both paths.
    /// </summary>
    public static async Task<object> ExecuteAsync(IGameEntities entities, EntityRequest request, CancellationToken ct)
    {
        EntityFilter filter = new(request.Search, request.Owner, request.Kind, request.Stat, request.Min, request.Max, request.Sort, request.Descending);

        return request.Operation switch
        {
            EntityOperation.Apply => await ApplyAsync(entities, request, filter, ct),
            _ => await ListAsync(entities, request, filter, ct),
        };
    }

    private static async Task<object> ListAsync(IGameEntities entities, EntityRequest request, EntityFilter filter, CancellationToken ct)
    {
        // An unavailable snapshot is still listed. The reason goes out in the response rather than
        // being thrown, unlike on the apply path.
        GameEntitySnapshot snapshot = await entities.SnapshotAsync(ct);
        IReadOnlyList<GameEntity> all = snapshot.Entities;
        // The listing hands the filter the first column's key, or null where the adapter declares
        // no columns. The apply path always passes null.
        IReadOnlyList<GameEntity> matched = filter.Apply(all, entities.Columns.FirstOrDefault()?.Key);

        // A negative offset reads as 0. The limit is held to 1..MaxPage, so a limit of 0 returns 1
        // row and one of 10000 returns 500.
        int offset = Math.Max(0, request.Offset);
        int limit = Math.Clamp(request.Limit, 1, MaxPage);

        // Counted off the whole snapshot so the sidebar stays put while the owner filter narrows it.
        return new
        {
            displayName = entities.DisplayName,
            columns = entities.Columns,
            actions = entities.Actions,
            unavailable = snapshot.Unavailable,
            takenAt = snapshot.TakenAt,
            total = all.Count,
            matched = matched.Count,
            offset,
            limit,
            kinds = all.GroupBy(e => e.Kind, StringComparer.OrdinalIgnoreCase)
                .Select(g => new { kind = g.Key, count = g.Count() })
                .OrderByDescending(k => k.count),
            owners = all.Where(e => !string.IsNullOrEmpty(e.OwnerId))
                .GroupBy(e => e.OwnerId!, StringComparer.OrdinalIgnoreCase)
                .Select(g => new { id = g.Key, name = g.Select(e => e.OwnerName).FirstOrDefault(n => n is not null), count = g.Count() })
                .OrderByDescending(o => o.count).Take(OwnersOffered),
            ownerless = all.Count(e => string.IsNullOrEmpty(e.OwnerId)),
            entities = matched.Skip(offset).Take(limit),
        };
    }

    private static async Task<object> ApplyAsync(IGameEntities entities, EntityRequest request, EntityFilter filter, CancellationToken ct)
    {
        GameEntityAction action = entities.Actions.FirstOrDefault(a => string.Equals(a.Id, request.Action, StringComparison.OrdinalIgnoreCase)) ??
            throw new InvalidOperationException($"'{request.Action}' is not something this server can do to its {entities.DisplayName.ToLowerInvariant()}.");

        IReadOnlyList<string> ids;
        if (request.AllMatching)
        {
            // With no filter at all, "all matching" would mean every entity, so it is refused
            // outright.
            if (filter.IsEmpty)
                throw new InvalidOperationException($"Narrow it down first: '{action.Label}' on everything matching no filter would reach every one of them.");

            // Re-filtered here rather than trusting the ids the client counted: the page it counted
            // from may have been seconds old, and the listing as the operator reads it is the truth.
            GameEntitySnapshot snapshot = await entities.SnapshotAsync(ct);
            // Refused rather than acting on whatever entities an unavailable snapshot still
            // carries.
            if (snapshot.Unavailable is { } why) throw new InvalidOperationException(why);
            ids = filter.Apply(snapshot.Entities, null).Select(e => e.Id).ToList();
        }
        else
        {
            // Missing ids count as none. Blank ids are dropped and duplicates are removed with
            // case-sensitive equality, so "a" and "A" both stay.
            ids = (request.Ids ?? []).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct().ToList();
        }

        // Reached from both paths: a filter matching nothing, or a selection that was only blanks.
        if (ids.Count == 0)
            throw new InvalidOperationException("Nothing is selected.");

        GameEntityActionResult result = await entities.ApplyAsync(action.Id, ids, ct);
        // selected is what was sent and affected is what the game reports, so the two can differ.
        return new { affected = result.Affected, message = result.Message, selected = ids.Count };
    }

    /// <summary>
    /// Whether <paramref name="ex"/> is one of the ways this goes wrong that's expected (an action
    /// refused, nothing selected, the game not being reachable) and should land in the log quietly
    /// rather than interrupting the node.
    /// </summary>
    public static bool IsExpected(Exception ex) =>
        ex is InvalidOperationException or TimeoutException or IOException;
}
