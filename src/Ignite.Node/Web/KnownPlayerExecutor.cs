using Ignite.Game;
using Ignite.Protocol;

namespace Ignite.Node.Web;

/// <summary>
/// Carries out a known-player request against one server's <see cref="IGamePlayerDirectory"/>: lists the
/// players with the ranks that can be given, or bans, unbans or ranks one. Static, like the other executors.
/// </summary>
public static class KnownPlayerExecutor
{
    /// <exception cref="InvalidOperationException">The request says no action or player, or the server refused it.</exception>
    public static async Task<object> ExecuteAsync(IGamePlayerDirectory players, KnownPlayerRequest request, CancellationToken ct)
    {
        // Any operation other than Apply falls through to the listing below.
        if (request.Operation == KnownPlayerOperation.Apply)
        {
            if (string.IsNullOrWhiteSpace(request.Action) || string.IsNullOrWhiteSpace(request.PlayerId))
                throw new InvalidOperationException("Say what to do, and to which player.");
            // The action is checked against the known list before the server is asked anything.
            if (!GamePlayerActions.All.Contains(request.Action))
                throw new InvalidOperationException($"'{request.Action}' is not one of {string.Join(", ", GamePlayerActions.All)}.");

            // Rank is optional and is passed on as it is, null included.
            return new
            {
                message = await players.ApplyAsync(new GamePlayerChange(request.Action, request.PlayerId, request.Rank), ct),
            };
        }

        // The ranks that can be given come from the directory itself, not from this snapshot.
        GamePlayerDirectorySnapshot snapshot = await players.ListAsync(ct);
        return new
        {
            source = snapshot.Source.ToString().ToLowerInvariant(),
            canChange = snapshot.CanChange,
            note = snapshot.Note,
            unavailable = snapshot.Unavailable,
            ranks = players.Ranks,
            actions = GamePlayerActions.All,
            players = snapshot.Players,
        };
    }

    /// <summary>Whether this is one of the expected ways a request fails (refused, game not reachable, save unreadable).</summary>
    public static bool IsExpected(Exception ex) =>
        ex is InvalidOperationException or TimeoutException or IOException or UnauthorizedAccessException;
}
