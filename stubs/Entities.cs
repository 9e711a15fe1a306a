// Stand-in for the game's client API (not the game): entities and their positions.
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common.Entities
{
    public class Entity
    {
        public AssetLocation Code { get; set; }
        public bool Alive { get; set; } = true;
        public bool ShouldDespawn { get; set; }
        public bool OnGround { get; set; }
        public bool Swimming { get; set; }
        public EntityPos Pos { get; } = new EntityPos();
    }

    public class EntityPos
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public Vec3d XYZ => new Vec3d(X, Y, Z);

        public BlockPos AsBlockPos => new BlockPos((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Floor(Z));
    }
}
