using Ignite.Game;
using Ignite.Protocol;

namespace Ignite.Node.Web;

/// <summary>
/// Carries out a faction request against one server's <see cref="IGameFactions"/>. It is static and
/// takes the surface rather than an adapter or a connection, so the tests drive it with a fake.
/// </summary>
public static class FactionExecutor
{
    /// <exception cref="InvalidOperationException">The server cannot be changed this way, or the request was refused.</exception>
    public static async Task<object> ExecuteAsync(IGameFactions factions, FactionRequest request, CancellationToken ct)
    {
        // Any operation other than Apply falls through to the listing below.
        if (request.Operation == FactionOperation.Apply)
        {
            // Only the action and the faction are required. The player, tag, name, description and
            // private info are passed on as they are, nulls included.
            if (string.IsNullOrWhiteSpace(request.Action) || string.IsNullOrWhiteSpace(request.FactionId))
                throw new InvalidOperationException("Say what to do, and to which faction.");

            return new
            {
                message = await factions.ApplyAsync(new GameFactionChange(
                    request.Action, request.FactionId, request.PlayerId, request.Tag, request.Name,
                    request.Description, request.PrivateInfo), ct),
            };
        }

        // The factions, biggest first with the npc factions after them, and each one's members in
        // rank order, so the page does not need a second sort to look the same every time it asks.
        GameFactionSnapshot snapshot = await factions.SnapshotAsync(ct);

        // Player factions come first because false sorts before true on IsNpc. Within each group,
        // factions sort by member count with applicants left out, and tag breaks ties
        // case-insensitively. Members sort by the highest rank value first, then by name.
        return new
        {
            source = snapshot.Source.ToString().ToLowerInvariant(),
            canChange = snapshot.CanChange,
            note = snapshot.Note,
            unavailable = snapshot.Unavailable,
            actions = GameFactionActions.All,
            factions = snapshot.Factions
                .OrderBy(f => f.IsNpc).ThenByDescending(f => f.Members.Count(m => m.Rank != GameFactionRank.Applicant))
                .ThenBy(f => f.Tag, StringComparer.OrdinalIgnoreCase)
                .Select(f => new
                {
                    id = f.Id,
                    tag = f.Tag,
                    name = f.Name,
                    description = f.Description,
                    privateInfo = f.PrivateInfo,
                    isNpc = f.IsNpc,
                    members = f.Members.OrderByDescending(m => m.Rank).ThenBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
                        .Select(m => new { playerId = m.PlayerId, name = m.Name, platformId = m.PlatformId, rank = m.Rank.ToString().ToLowerInvariant() }),
                }),
        };
    }

    /// <summary>
    /// Whether this is one of the ways a faction request goes wrong that is expected (an empty or
    /// missing faction file, a write the filesystem refused) and should land in the log quietly.
    /// </summary>
    public static bool IsExpected(Exception ex) =>
        ex is InvalidOperationException or TimeoutException or IOException or UnauthorizedAccessException;
}
