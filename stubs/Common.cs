// Stand-in for the game's client API (not the game): mod systems, players, blocks, items and
// particles.
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    /// <summary>
    /// What the game calls when it loads a mod on the client and when it unloads it.
    /// </summary>
    public abstract class ModSystem
    {
        public virtual void StartClientSide(ICoreClientAPI api) { }

        public virtual void Dispose() { }
    }

    public interface IPlayer
    {
        Entity Entity { get; }
    }

    public record AssetLocation(string Path);

    public class CollectibleObject
    {
        public AssetLocation Code { get; set; }
    }

    public class ItemStack
    {
        public CollectibleObject Collectible { get; set; }
    }

    /// <summary>
    /// An item lying in the world.
    /// </summary>
    public class EntityItem : Entity
    {
        public ItemStack Itemstack { get; set; }
    }

    public class Block : CollectibleObject
    {
        /// <summary>
        /// Set only on blocks that grow as crops.
        /// </summary>
        public BlockCropProperties CropProps { get; set; }
        public VariantDictionary Variant { get; } = new VariantDictionary();

        /// <summary>
        /// The part of the code after its last dash.
        /// </summary>
        public string LastCodePart() => Code.Path.Substring(Code.Path.LastIndexOf('-') + 1);
    }

    public class BlockCropProperties
    {
        public int GrowthStages { get; set; }
    }

    /// <summary>
    /// A block's variant values by key; a missing key reads as null.
    /// </summary>
    public class VariantDictionary : Dictionary<string, string>
    {
        public new string this[string key]
        {
            get => TryGetValue(key, out var value) ? value : null;
            set => base[key] = value;
        }
    }

    public enum EnumParticleModel
    {
        Quad,
        Cube
    }

    /// <summary>
    /// One spawn of particles; the renderer reads it when it is spawned.
    /// </summary>
    public class SimpleParticleProperties
    {
        public float MinQuantity, AddQuantity, MinSize, MaxSize;
        public int Color, VertexFlags;
        public Vec3d MinPos, AddPos;
        public bool SelfPropelled;

        public SimpleParticleProperties(float minQuantity, float maxQuantity, int color, Vec3d minPos, Vec3d maxPos,
            Vec3f minVelocity, Vec3f maxVelocity, float lifeLength, float gravityEffect, float minSize, float maxSize,
            EnumParticleModel model)
        {
            MinQuantity = minQuantity;
            AddQuantity = maxQuantity - minQuantity;
            Color = color;
            MinPos = minPos;
            AddPos = new Vec3d(maxPos.X - minPos.X, maxPos.Y - minPos.Y, maxPos.Z - minPos.Z);
            MinSize = minSize;
            MaxSize = maxSize;
        }
    }
}
