// Stand-in for Space Engineers 1's entities: the world's grids, each with a size, blocks, an owner and a
// position it moves from at its velocity every frame. Grids sharing a group are mechanically joined.
using System.Collections.Generic;
using System.Linq;
using Sandbox.Engine.Physics;
using Sandbox.Game.Multiplayer;
using VRage.Game;
using VRage.Game.Components;
using VRage.Game.Entity;
using VRageMath;

namespace VRageMath
{
    public struct Vector3D
    {
        public Vector3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X;
        public double Y;
        public double Z;

        public static explicit operator Vector3(Vector3D v) => new Vector3((float)v.X, (float)v.Y, (float)v.Z);
    }

    public struct Vector3
    {
        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public float X;
        public float Y;
        public float Z;

        public float Length() => (float)System.Math.Sqrt(X * X + Y * Y + Z * Z);

        public static implicit operator Vector3D(Vector3 v) => new Vector3D(v.X, v.Y, v.Z);
    }

    public struct Color
    {
        public Color(byte r, byte g, byte b)
        {
            R = r;
            G = g;
            B = b;
        }

        public byte R;
        public byte G;
        public byte B;

        public static Color White => new Color(255, 255, 255);
    }
}

namespace VRage.ModAPI
{
    public interface IMyEntity
    {
        long EntityId { get; }
        string DisplayName { get; }
    }
}

namespace VRage.Game
{
    public enum MyCubeSize : byte
    {
        Large,
        Small,
    }
}

namespace VRage.Game.Components
{
    public sealed class MyPositionComponent
    {
        internal Vector3D Position;

        public Vector3D GetPosition() => Position;
    }
}

namespace VRage.Game.Entity
{
    /// <summary>Something in the world.</summary>
    public class MyEntity : VRage.ModAPI.IMyEntity
    {
        protected MyEntity(long entityId, string displayName)
        {
            EntityId = entityId;
            DisplayName = displayName;
        }

        public long EntityId { get; }
        public string DisplayName { get; }
        public MyPositionComponent PositionComp { get; } = new MyPositionComponent();
        public bool MarkedForClose { get; private set; }
        public bool Closed { get; private set; }

        /// <summary>Removes it from the world.</summary>
        public void Close()
        {
            MarkedForClose = true;
            Closed = true;
            Sandbox.Game.Entities.MyEntities.Remove(this);
        }
    }

    /// <summary>Marks the entity type an object builder makes.</summary>
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public sealed class MyEntityTypeAttribute : System.Attribute
    {
    }
}

namespace Sandbox.Engine.Physics
{
    public static class MyPhysics
    {
        /// <summary>How fast the world runs against real time.</summary>
        public static float SimulationRatio => Sync.ServerSimulationRatio;
    }

    public sealed class MyPhysicsBody
    {
        public Vector3 LinearVelocity { get; internal set; }

        /// <summary>Brings it to a stop.</summary>
        public void ClearSpeed() => LinearVelocity = default(Vector3);
    }
}

namespace Sandbox.Game.Entities
{
    /// <summary>Every entity in the loaded world, by id.</summary>
    public static class MyEntities
    {
        private static readonly Dictionary<long, MyEntity> s_entities = new Dictionary<long, MyEntity>();

        public static ICollection<MyEntity> GetEntities() => s_entities.Values.ToList();

        public static bool TryGetEntityById(long entityId, out MyEntity entity) => s_entities.TryGetValue(entityId, out entity);

        internal static void Add(MyEntity entity) => s_entities[entity.EntityId] = entity;

        internal static void Remove(MyEntity entity) => s_entities.Remove(entity.EntityId);

        internal static void Clear() => s_entities.Clear();

        /// <summary>Moves every grid along its velocity for one frame.</summary>
        internal static void Simulate(double seconds)
        {
            foreach (var grid in s_entities.Values.OfType<MyCubeGrid>())
            {
                Vector3D velocity = grid.Physics.LinearVelocity;
                var position = grid.PositionComp.Position;
                grid.PositionComp.Position = new Vector3D(position.X + velocity.X * seconds,
                    position.Y + velocity.Y * seconds, position.Z + velocity.Z * seconds);
            }
        }
    }

    /// <summary>A ship or station.</summary>
    public sealed class MyCubeGrid : MyEntity
    {
        internal MyCubeGrid(long entityId, string displayName, MyCubeSize size, bool isStatic, int blocks, int pcu,
            long owner, long groupId, Vector3D position, Vector3D velocity) : base(entityId, displayName)
        {
            GridSizeEnum = size;
            IsStatic = isStatic;
            BlocksCount = blocks;
            BlocksPCU = pcu;
            GroupId = groupId;
            if (owner != 0) BigOwners.Add(owner);
            PositionComp.Position = position;
            Physics.LinearVelocity = isStatic ? default(Vector3) : (Vector3)velocity;
        }

        public MyCubeSize GridSizeEnum { get; }
        public bool IsStatic { get; }
        public int BlocksCount { get; }
        public int BlocksPCU { get; }

        /// <summary>The identities owning most of it.</summary>
        public List<long> BigOwners { get; } = new List<long>();

        public MyPhysicsBody Physics { get; } = new MyPhysicsBody();

        /// <summary>The projector showing it, for a projection; the stand-in's worlds hold none.</summary>
        public MyEntity Projector { get; }

        /// <summary>Grids with the same group id are joined by rotors, pistons or hinges; 0 is none.</summary>
        internal long GroupId { get; }
    }

    public sealed class MyCubeGridGroups
    {
        public static readonly MyCubeGridGroups Static = new MyCubeGridGroups();

        public MyGridGroups Mechanical { get; } = new MyGridGroups();
    }

    public sealed class MyGridGroups
    {
        /// <summary>The grids joined to <paramref name="grid"/>, itself among them.</summary>
        public List<MyCubeGrid> GetGroupNodes(MyCubeGrid grid) => grid.GroupId == 0
            ? new List<MyCubeGrid> { grid }
            : MyEntities.GetEntities().OfType<MyCubeGrid>().Where(g => g.GroupId == grid.GroupId).ToList();
    }
}
