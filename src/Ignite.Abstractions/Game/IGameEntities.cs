namespace Ignite.Game;

/// <summary>
/// Optional surface behind the EntityAccess capability.
/// </summary>
public interface IGameEntities
{
    /// <summary>
    ///     Category name for menus, e.g. "NPCs".
    /// </summary>
    string DisplayName { get; }

    /// <summary>
    ///     Columns of the snapshot table, first one identifies the row.
    /// </summary>
    IReadOnlyList<GameEntityColumn> Columns { get; }

    /// <summary>
    ///     Mutating actions offered per selected row (may be empty).
    /// </summary>
    IReadOnlyList<GameEntityAction> Actions { get; }

    Task<GameEntitySnapshot> SnapshotAsync( CancellationToken ct = default );

    /// <summary>
    /// entityIds are values of the first column, which identifies each row; actionId picks one of
    /// Actions.
    /// </summary>
    Task<GameEntityActionResult> ApplyAsync(
        string actionId,
        IReadOnlyList<string> entityIds,
        CancellationToken ct = default );
}
