/*
 * Plain records for game entities: id, name, kind, optional owner and 3D position, and numeric
 * stats keyed by name. Column and action records carry keys or ids with labels, optional
 * descriptions and, for actions, a destructive flag.
 */
using System.Collections.Generic;

namespace Ignite.Game;

public sealed record GameEntity(
    string Id,
    string Name,
    string Kind,
    string? OwnerId,
    string? OwnerName,
    GameEntityPosition? Position,
    IReadOnlyDictionary<string, double> Stats);

public sealed record GameEntityPosition(
    double X,
    double Y,
    double Z);

public sealed record GameEntityColumn(
    string Key,
    string Label,
    string? Description = null);

public sealed record GameEntityAction(
    string Id,
    string Label,
    bool Destructive,
    string? Description = null);
