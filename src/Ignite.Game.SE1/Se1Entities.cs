/*
 * Exposes the grids the host reports as game entities. SnapshotAsync asks the bridge for
 * "listEntities" and maps each reported grid through ToEntity. ApplyAsync sends "entityAction"
 * with an action id and grid ids, then reports how many were affected. Both first call
 * Unavailable, which needs a connected bridge and hostCanList returning true. A snapshot turns
 * that reason into an empty result, whereas an action throws it.
 */
using Ignite.Bridge;
using Ignite.Game.SpaceEngineers;

namespace Ignite.Game.SE1;

/// <summary>
/// The grids the host reports, and the actions it applies to them. Both need a host
/// that is attached and new enough to list them.
/// </summary>
internal sealed class Se1Entities(SpaceEngineersBridgeClient bridge, Func<bool> hostCanList) : IGameEntities
{
    private readonly SpaceEngineersBridgeClient bridge = bridge;
    private readonly Func<bool> hostCanList = hostCanList;

    public string DisplayName => "Grids";

    public IReadOnlyList<GameEntityColumn> Columns { get; } =
    [
        new("blocks", "Blocks"),
        new("pcu", "PCU",
            "Performance cost: what the server pays to simulate it."),
        new("grids", "Grids",
            "Grids joined by rotors, pistons and hinges, counted as one."),
        new("speed", "Speed",
            "Metres per second, of the biggest grid.")
    ];

    /// <summary>
    /// ApplyAsync sends these ids to the host unchanged as the action name; only delete is marked
    /// destructive.
    /// </summary>
    public IReadOnlyList<GameEntityAction> Actions { get; } =
    [
        new("delete", "Delete", Destructive: true,
            Description: "Removes the construct and everything joined to it by rotors, " +
                         "pistons and hinges. Anyone seated in it goes with it."),
        new("stop", "Stop", Destructive: false,
            Description: "Brings it to a halt, for a ship drifting away or spinning out " +
                         "of control.")
    ];

    public async Task<GameEntitySnapshot> SnapshotAsync(CancellationToken ct = default)
    {
        var unavailable = Unavailable();
        if (unavailable is not null) return GameEntitySnapshot.None(unavailable);

        var result = await bridge.AskAsync("listEntities", new { },
            TimeSpan.FromSeconds(30), ct);
        var list = result.DataAs<BridgeEntityList>();
        // A failed call, or a reply that does not parse as a list, both give an empty snapshot
        // carrying the host's output text when there is one.
        if (!result.Success || list is null)
            return GameEntitySnapshot.None(result.Output ?? "The host did not answer with the grids.");
        // A successful reply can still carry the host's own error, which also ends in an empty
        // snapshot.
        if (list.Error is not null) return GameEntitySnapshot.None(list.Error);

        List<GameEntity> entities = new();
        entities.AddRange(list.Entities.Select(ToEntity));
        return new GameEntitySnapshot(entities, DateTimeOffset.UtcNow);
    }

    public async Task<GameEntityActionResult> ApplyAsync(string actionId,
        IReadOnlyList<string> entityIds, CancellationToken ct = default)
    {
        var unavailable = Unavailable();
        // Unlike SnapshotAsync, an unavailable host makes an action throw rather than return a
        // result.
        if (unavailable is not null) throw new InvalidOperationException(unavailable);

        var result = await bridge.AskAsync<BridgeEntityAction>("entityAction",
            new BridgeEntityAction { Action = actionId, Ids = entityIds.ToList() },
            TimeSpan.FromMinutes(1), ct);
        if (!result.Success)
            throw new InvalidOperationException(result.Output ?? "The host refused the action.");

        // A reply with no data or no "affected" property counts as 0; GetInt32 throws if the value
        // is not a 32-bit integer.
        var affected = result.Data is { } data && data.TryGetProperty("affected", out var n)
            ? n.GetInt32()
            : 0;
        return new GameEntityActionResult(affected, result.Output ?? "Done.");
    }

    /// <summary>
    /// Returns null when listing may proceed, otherwise the message to show. Connection is checked
    /// first, so hostCanList is only called while connected.
    /// </summary>
    private string? Unavailable() =>
        bridge.Connected
            ? hostCanList() ? null
                : "This server's host is older than entity management. Restart it to " +
                  "pick up the new host."
            : "The server is not running, or the host has not attached yet.";

    /// <summary>
    /// A position is built only when X, Y and Z are all present; one missing axis leaves the
    /// position null.
    /// </summary>
    internal static GameEntity ToEntity(BridgeEntity e) => new(
        e.Id, e.Name, e.Kind, e.OwnerId, e.OwnerName,
        e.X is { } x && e.Y is { } y && e.Z is { } z ? new GameEntityPosition(x, y, z) : null,
        e.Stats);
}
