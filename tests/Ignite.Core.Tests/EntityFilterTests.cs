/*
 * Checks EntityFilter on four fixed grids: Apply keeps the entities that match every given
 * criterion and orders them by the chosen column, or by the default stat passed to Apply. IsEmpty
 * tells whether any criterion narrows the list.
 */
using Ignite.Core.Entities;
using Ignite.Game;

namespace Ignite.Core.Tests;

public class EntityFilterTests
{
    private static readonly IReadOnlyList<GameEntity> Grids =
    [
        Grid("g1", "Red Baron", "ship", "p1", "Alice", blocks: 120, speed: 30),
        Grid("g2", "Outpost", "station", "p2", "Bob", blocks: 900),
        Grid("g3", "Drifter", "ship", null, null, blocks: 15, speed: 2),
        Grid("g4", "alice's miner", "ship", "p2", "Bob", blocks: 300, speed: 12),
    ];

    [Theory]
    [InlineData("ALICE", null, null, null, null, null, "g1 g4")]
    [InlineData("g2", null, null, null, null, null, "g2")]
    [InlineData(null, "P2", null, null, null, null, "g2 g4")]
    [InlineData(null, null, "ship", "blocks", 100d, null, "g1 g4")]
    [InlineData(null, null, null, "speed", 5d, 20d, "g4")]
    [InlineData(null, null, null, "speed", null, null, "g1 g2 g3 g4")]
    public void Filters_narrow_by_text_owner_kind_and_stat_range(
        string? search, string? owner, string? kind, string? stat, double? min, double? max, string expected)
    {
        var filter = new EntityFilter(search, owner, kind, stat, min, max, sort: null, descending: false);

        Assert.Equal(expected, Ids(filter.Apply(Grids, null)));
        Assert.Equal(expected == "g1 g2 g3 g4", filter.IsEmpty);
    }

    [Theory]
    [InlineData(null, false, "g3 g1 g4 g2")]
    [InlineData("name", true, "g1 g2 g3 g4")]
    [InlineData("owner", false, "g1 g2 g4 g3")]
    [InlineData("speed", false, "g3 g4 g1 g2")]
    [InlineData("speed", true, "g1 g4 g3 g2")]
    public void Sorts_by_a_column_or_the_default_with_missing_values_last(string? sort, bool descending, string expected) =>
        Assert.Equal(expected, Ids(new EntityFilter(null, null, null, null, null, null, sort, descending).Apply(Grids, "blocks")));

    private static string Ids(IEnumerable<GameEntity> entities) => string.Join(' ', entities.Select(e => e.Id));

    private static GameEntity Grid(string id, string name, string kind, string? ownerId, string? ownerName, double blocks, double? speed = null)
    {
        var stats = new Dictionary<string, double> { ["blocks"] = blocks };
        // Only grids given a speed get the speed stat, so g2 has none.
        if (speed is { } s)
        {
            stats["speed"] = s;
        }

        return new GameEntity(id, name, kind, ownerId, ownerName, null, stats);
    }
}
