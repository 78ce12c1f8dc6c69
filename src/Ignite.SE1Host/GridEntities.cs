using System;
using System.Collections.Generic;
using System.Linq;
using Ignite.Bridge;
using Sandbox.Game.Entities;
using Sandbox.Game.Multiplayer;
using Sandbox.Game.World;
using VRage.Game.Entity;

namespace Ignite.SE1Host
{
    /// <summary>
    /// The placeables a server holds: ships and stations that belong to
    /// players. Asteroids are deliberately left out - they are the world's
    /// furniture, not something anyone administrates.
    ///
    /// A construct made of several mechanically connected grids is, to the game,
    /// several grids: each is one physics body. Operators think in constructs, not
    /// bodies, so we report the main grid of every mechanically connected group and
    /// count the rest as one thing.
    /// </summary>
    static class GridEntities
    {
        public const string Delete = "delete";
        public const string Stop = "stop";

        public static BridgeEntityList Snapshot()
        {
            var list = new BridgeEntityList();
            var counted = new HashSet<long>();

            // A snapshot of the live list, because the game owns it and is not
            // going to wait for us to finish reading it.
            foreach (var entity in MyEntities.GetEntities().ToList())
            {
                var grid = entity as MyCubeGrid;
                if (grid == null || grid.MarkedForClose || grid.Closed) continue;

                // A blueprint on the projector is a ghost, not a ship.
                if (grid.Projector != null || counted.Contains(grid.EntityId)) continue;

                var group = GroupOf(grid);
                // Every grid of the group is marked, so its other members are skipped later and
                // each construct is reported once.
                foreach (var g in group) counted.Add(g.EntityId);

                list.Entities.Add(Describe(group));
            }
            return list;
        }

        static BridgeEntity Describe(List<MyCubeGrid> group)
        {
            // The biggest grid of the group is the one that looks like the ship.
            var main = group.OrderByDescending(g => g.BlocksCount).ThenBy(g => g.EntityId).First();

            var pos = main.PositionComp.GetPosition();
            var owner = OwnerOf(main);

            var entity = new BridgeEntity
            {
                Id = main.EntityId.ToString(),
                Name = string.IsNullOrEmpty(main.DisplayName) ? main.EntityId.ToString() : main.DisplayName,
                Kind = main.IsStatic ? "Station" : main.GridSizeEnum == VRage.Game.MyCubeSize.Large ? "Large ship" : "Small ship",
                OwnerId = owner.id,
                OwnerName = owner.name,
                X = pos.X, Y = pos.Y, Z = pos.Z
            };

            entity.Stats = new Dictionary<string, double>
            {
                ["blocks"] = group.Sum(g => g.BlocksCount),
                ["pcu"] = group.Sum(g => g.BlocksPCU),
                ["grids"] = group.Count,
                ["speed"] = Math.Round(main.Physics?.LinearVelocity.Length() ?? 0, 1)
            };

            return entity;
        }

        /// <summary>Who a grid belongs to, by Steam id when the game knows one.</summary>
        static (string id, string name) OwnerOf(MyCubeGrid grid)
        {
            var owners = grid.BigOwners;
            if (owners == null || owners.Count == 0) return (null, null);

            // Only the first of the big owners is reported.
            var owner = owners[0];
            var players = MySession.Static?.Players;

            var identity = players?.TryGetIdentity(owner);
            var steam = players?.TryGetSteamId(owner) ?? 0ul;

            // A Steam id of 0 means none is known, so the owner falls back to "identity:" plus its
            // identity id. The name may still be null.
            return (steam != 0 ? steam.ToString() : "identity:" + owner, identity?.DisplayName);
        }

        static List<MyCubeGrid> GroupOf(MyCubeGrid grid)
        {
            var nodes = MyCubeGridGroups.Static?.Mechanical.GetGroupNodes(grid);
            // If the game has no group for this grid, the grid alone is its construct.
            return nodes != null && nodes.Count > 0 ? nodes.ToList() : new List<MyCubeGrid> { grid };
        }

        /// <summary>Returns how many constructs were affected and a line to show in chat.</summary>
        public static (int count, string message) Apply(string action, IEnumerable<string> ids)
        {
            var names = new List<string>();
            var missing = 0;

            foreach (var id in ids)
            {
                // An unparsable id, an unknown entity, a non-grid or a grid already closing all
                // count as gone rather than as an error.
                if (!long.TryParse(id, out var entityId) ||
                    !MyEntities.TryGetEntityById(entityId, out var entity) ||
                    !(entity is MyCubeGrid grid) ||
                    grid.MarkedForClose)
                {
                    missing++;
                    continue;
                }

                var group = GroupOf(grid);

                switch (action)
                {
                    case Delete:
                        // Grids already marked for close are left alone.
                        foreach (var g in group.Where(g => !g.MarkedForClose)) g.Close();
                        break;
                    case Stop:
                        // Halting a construct is stopping every grid of it. Close
                        // would destroy the ship, which is not what Stop means.
                        foreach (var g in group) g.Physics?.ClearSpeed();
                        break;
                    default:
                        // This throws partway through the loop, and anything already done for
                        // earlier ids stays done.
                        throw new InvalidOperationException("No action '" + action + "' for grids.");
                }

                // This names the grid the id pointed at, which need not be the group's main grid.
                names.Add(grid.DisplayName);
            }

            var verb = action == Delete ? "Deleted" : "Stopped";
            var message = names.Count == 0
                ? "Nothing was there to " + action + "."
                : verb + " " + names.Count + " " + (names.Count == 1 ? "construct" : "constructs") +
                  ": " + string.Join(", ", names.Take(10)) + (names.Count > 10 ? ", ..." : "") + ".";

            if (missing > 0) message += " " + missing + " had already gone.";

            return (names.Count, message);
        }
    }
}
