using System;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Finder.Example
{
    /// <summary>
    /// Plays the game's part with the stand-in for its client API: loads a world file, starts the
    /// mod, runs 10 seconds of game time and prints each spot where particles rose.
    /// </summary>
    public static class Program
    {
        private const long GameTimeMs = 10000;

        public static void Main(string[] args)
        {
            var worldFile = Path.GetFullPath(args[0]);
            var api = new ClientApi(Path.Combine(Path.GetDirectoryName(worldFile), "ModConfig"));
            foreach (var line in File.ReadLines(worldFile))
                AddToWorld(api.World, line.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries));

            var mod = new FinderModSystem();
            mod.StartClientSide(api);
            api.AdvanceClock(GameTimeMs);
            mod.Dispose();

            var spots = api.World.SpawnedParticles.GroupBy(p => (p.X, p.Y, p.Z, p.Color, p.Glow)).ToList();
            if (spots.Count == 0) Console.WriteLine("No particles rose.");
            foreach (var spot in spots)
                Console.WriteLine($"particles at {spot.Key.X} {spot.Key.Y} {spot.Key.Z}: colour {spot.Key.Color:X8}, glow {spot.Key.Glow}, {spot.Count()} spawns");
        }

        /// <summary>
        /// One line of the world file: player X Y Z, block CODE X Y Z [growthstages=N] [KEY=VALUE ...]
        /// or item CODE X Y Z [swimming] [airborne] [despawning].
        /// </summary>
        private static void AddToWorld(ClientWorld world, string[] words)
        {
            if (words.Length == 0) return;
            if (words[0] == "player")
            {
                SetPos(world.Player.Entity, words, 1);
            }
            else if (words[0] == "block")
            {
                var block = new Block { Code = new AssetLocation(words[1]) };
                foreach (var pair in words.Skip(5).Select(w => w.Split('=')))
                {
                    if (pair[0] == "growthstages") block.CropProps = new BlockCropProperties { GrowthStages = int.Parse(pair[1]) };
                    else block.Variant[pair[0]] = pair[1];
                }
                world.BlockAccessor.Blocks[new BlockPos(int.Parse(words[2]), int.Parse(words[3]), int.Parse(words[4]))] = block;
            }
            else if (words[0] == "item")
            {
                var item = new EntityItem
                {
                    Itemstack = new ItemStack { Collectible = new CollectibleObject { Code = new AssetLocation(words[1]) } },
                    Swimming = words.Contains("swimming"),
                    OnGround = !words.Contains("airborne"),
                    ShouldDespawn = words.Contains("despawning")
                };
                SetPos(item, words, 2);
                world.Entities.Add(item);
            }
        }

        private static void SetPos(Entity entity, string[] words, int first)
        {
            entity.Pos.X = double.Parse(words[first]);
            entity.Pos.Y = double.Parse(words[first + 1]);
            entity.Pos.Z = double.Parse(words[first + 2]);
        }
    }
}
