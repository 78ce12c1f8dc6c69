using Ignite.Game;

namespace Ignite.Core.Entities;

/// <summary>
/// Narrows and orders a server's entities as the entity browser asks: text in the name, id or
/// owner's name, one owner, one kind, a stat within bounds, then a sort by a column.
/// </summary>
/// <remarks>
/// The sort key is <c>name</c>, <c>kind</c>, <c>owner</c> or the key of a stat. Entities without
/// the value sorted by (no owner, or not that stat) go last either way, so a column only some
/// entities have does not bury the ones that have it.
/// </remarks>
public sealed class EntityFilter(
    string? search,
    string? owner,
    string? kind,
    string? stat,
    double? min,
    double? max,
    string? sort,
    bool descending)
{
    private readonly string? _search = Blank(search);
    private readonly string? _owner = Blank(owner);
    private readonly string? _kind = Blank(kind);

    /// <summary>A stat only narrows anything once a bound is given.</summary>
    private readonly string? _stat = min is null && max is null ? null : Blank(stat);

    /// <summary>Whether no filter is set, so every entity matches.</summary>
    public bool IsEmpty => _search is null && _owner is null && _kind is null && _stat is null;

    /// <summary>
    /// The entities that match, ordered by the requested sort or else by
    /// <paramref name="defaultSortKey"/>; in their own order when neither is given.
    /// </summary>
    public IReadOnlyList<GameEntity> Apply(IReadOnlyList<GameEntity> entities, string? defaultSortKey)
    {
        IEnumerable<GameEntity> matched = entities.Where(Matches);

        // A blank or whitespace sort counts as none, and the default key takes its place.
        var key = Blank(sort) ?? defaultSortKey;
        if (key is null)
        {
            return matched.ToList();
        }

        // Only the named columns are matched case-insensitively. Any other key is looked up in
        // Stats as given.
        return key.ToLowerInvariant() switch
        {
            "name" => Sorted(matched, e => e.Name, StringComparer.OrdinalIgnoreCase),
            "kind" => Sorted(matched, e => e.Kind, StringComparer.OrdinalIgnoreCase),
            "owner" => Sorted(matched, e => e.OwnerName ?? e.OwnerId, StringComparer.OrdinalIgnoreCase),
            _ => Sorted(matched, e => e.Stats.TryGetValue(key, out var value) ? value : (double?)null),
        };
    }

    private bool Matches(GameEntity e) =>
        (_search is null
            || e.Name.Contains(_search, StringComparison.OrdinalIgnoreCase)
            || e.Id.Contains(_search, StringComparison.OrdinalIgnoreCase)
            || e.OwnerName?.Contains(_search, StringComparison.OrdinalIgnoreCase) == true)
        && (_owner is null || string.Equals(e.OwnerId, _owner, StringComparison.OrdinalIgnoreCase))
        && (_kind is null || string.Equals(e.Kind, _kind, StringComparison.OrdinalIgnoreCase))
        && (_stat is null
            || (e.Stats.TryGetValue(_stat, out var value) && (min is null || value >= min) && (max is null || value <= max)));

    private List<GameEntity> Sorted<TKey>(IEnumerable<GameEntity> entities, Func<GameEntity, TKey> by, IComparer<TKey>? comparer = null)
    {
        // false sorts before true, so entities with a value come first. Only the ThenBy step is
        // reversed, so nulls stay last when descending.
        IOrderedEnumerable<GameEntity> ranked = entities.OrderBy(e => by(e) is null);
        return (descending ? ranked.ThenByDescending(by, comparer) : ranked.ThenBy(by, comparer)).ToList();
    }

    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
