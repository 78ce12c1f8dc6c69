namespace Ignite.Game;

/// <summary>
///     Read and mutate the factions a dedicated server reports.
/// </summary>
public interface IGameFactions
{
    /// <summary>
    /// ApplyAsync reports refusals as status text instead of failing, so callers should show it.
    /// </summary>
    Task<GameFactionSnapshot> SnapshotAsync( CancellationToken ct = default );

    /// <summary>
    ///     Applies a change; the status text is what an administrator
    ///     sees as the server's answer (success or refusal alike).
    /// </summary>
    Task<string> ApplyAsync( GameFactionChange change, CancellationToken ct = default );
}
