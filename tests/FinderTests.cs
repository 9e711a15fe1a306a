/*
 * Checks the mod end to end through the in-memory client: each test places blocks and items, may
 * write a config file, then starts FinderModSystem and advances the game clock. xUnit builds a new
 * instance for every test, so each test gets its own temporary config folder, world and mod
 * system, and Dispose tears them down. Run returns only the spawns made during that call, and
 * Spots reduces them to a set of positions, which most assertions compare. Settings tests read the
 * saved file back through StoredSettings to see what the mod stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Xunit;

namespace Finder.Tests
{
    /// <summary>
    /// Runs the mod as the game does: FinderModSystem started on the stand-in client, with rolls
    /// that always succeed so every due spawn happens.
    /// </summary>
    public class FinderTests : IDisposable
    {
        /// <summary>
        /// Only NextDouble is overridden, so only draws made through NextDouble are fixed at 0;
        /// Next and the other Random methods still vary.
        /// </summary>
        private class SureRandom : Random
        {
            public override double NextDouble() => 0;
        }

        /// <summary>
        /// Packs to 0xFFB87333; alpha 255 sets the sign bit, so the int is negative.
        /// </summary>
        private static readonly int CopperColor = ColorUtil.ToRgba(255, 184, 115, 51);

        private readonly string _configFolder = Path.Combine(Path.GetTempPath(), "finder-" + Guid.NewGuid());
        private readonly ClientApi _api;
        /// <summary>
        /// Not readonly because the migration test swaps in a fresh mod system; Dispose then
        /// disposes whichever one is current.
        /// </summary>
        private FinderModSystem _mod = new FinderModSystem();

        public FinderTests()
        {
            _api = new ClientApi(_configFolder);
            _api.World.Rand = new SureRandom();
        }

        public void Dispose()
        {
            // Unregisters the mod's tick listener; tests that already disposed _mod reach this a
            // second time.
            _mod.Dispose();
            // Deleted recursively because the mod's own save also writes into this folder.
            if (Directory.Exists(_configFolder)) Directory.Delete(_configFolder, true);
        }

        private string ConfigPath => Path.Combine(_configFolder, "FinderConfig.json");

        private JObject StoredSettings => JObject.Parse(File.ReadAllText(ConfigPath));

        private void WriteConfig(string json)
        {
            Directory.CreateDirectory(_configFolder);
            File.WriteAllText(ConfigPath, json);
        }

        /// <summary>
        /// growthStages 0 leaves CropProps null, as on a block that does not grow; a null stage
        /// leaves the key out, so Variant["stage"] reads null.
        /// </summary>
        private void PutBlock(string code, int x, int y, int z, int growthStages = 0, string stage = null)
        {
            var block = new Block { Code = new AssetLocation(code) };
            if (growthStages > 0) block.CropProps = new BlockCropProperties { GrowthStages = growthStages };
            if (stage != null) block.Variant["stage"] = stage;
            _api.World.BlockAccessor.Blocks[new BlockPos(x, y, z)] = block;
        }

        /// <summary>
        /// Y stays 0, the player's height by default; with OnGround true and Swimming and
        /// ShouldDespawn false, the item starts out resting on dry ground, and tests flip one flag
        /// on the returned item.
        /// </summary>
        private EntityItem DropItem(string code, double x, double z)
        {
            var item = new EntityItem
            {
                Itemstack = new ItemStack { Collectible = new CollectibleObject { Code = new AssetLocation(code) } },
                OnGround = true
            };
            item.Pos.X = x;
            item.Pos.Z = z;
            _api.World.Entities.Add(item);
            return item;
        }

        /// <summary>
        /// Advances the game loop and returns what was spawned meanwhile; 700 ms holds a scan of
        /// both kinds.
        /// </summary>
        private List<ParticleSpawn> Run(long ms = 700)
        {
            // SpawnedParticles keeps every spawn since the world was made, so the count taken
            // first marks where this run's spawns begin.
            var before = _api.World.SpawnedParticles.Count;
            _api.AdvanceClock(ms);
            return _api.World.SpawnedParticles.Skip(before).ToList();
        }

        /// <summary>
        /// Repeated spawns at one spot collapse to one entry, so tests compare where particles
        /// rose, not how often.
        /// </summary>
        private static HashSet<(double, double, double)> Spots(List<ParticleSpawn> spawns) =>
            spawns.Select(p => (p.X, p.Y, p.Z)).ToHashSet();

        [Fact]
        public void StartWritesDefaultSettingsAndShowsLooseOreUntilDisposed()
        {
            PutBlock("looseores-nativecopper-granite", 2, 0, 2);
            _mod.StartClientSide(_api);

            var settings = StoredSettings;
            Assert.Equal(FinderConfig.DefaultScanRange, (int)settings["ScanRange"]);
            Assert.True((bool)settings["ParticlesOn"]);
            // Block 2,0,2 gives its centre on X and Z (2 + 0.5) and 0.125 above its base.
            Assert.Equal(new[] { (2.5, 0.125, 2.5) }, Spots(Run()));

            _mod.Dispose();
            // Dispose unregistered the tick listener, so the clock moves on but nothing more
            // spawns.
            Assert.Empty(Run());
        }

        [Fact]
        public void OnlyItemsRestingOnDryGroundInRangeGetParticles()
        {
            DropItem("nugget-nativecopper", 3, 3);
            DropItem("nugget-nativecopper", 5, 5).Swimming = true;
            DropItem("nugget-nativecopper", -3, 3).OnGround = false;
            DropItem("nugget-nativecopper", 3, -3).ShouldDespawn = true;
            // Only the first item counts: the others are swimming, airborne, despawning or out of
            // range.
            DropItem("nugget-nativecopper", 40, 0);
            _mod.StartClientSide(_api);

            var spawns = Run();
            // Items spot at their own X and Z with no half-block offset; only Y gains 0.125.
            Assert.Equal(new[] { (3.0, 0.125, 3.0) }, Spots(spawns));
            Assert.All(spawns, p => Assert.Equal(CopperColor, p.Color));
        }

        [Fact]
        public void LooseOreResinAndRipeCropGetParticlesAtTheBlockCentre()
        {
            PutBlock("looseores-nativecopper-granite", 2, 0, 2);
            PutBlock("log-resin-pine-ud", -2, 0, 2);
            PutBlock("crop-flax-9", 2, 0, -2, 9, "9");
            // Stage 3 of 9 is not ripe, so this crop gets no particles, unlike the stage 9 flax
            // above.
            PutBlock("crop-flax-3", -2, 0, -2, 9, "3");
            PutBlock("bigberrybush-blueberry-ripe", 0, 0, -3);
            // Eleven blocks above the player, this ore is left out even though it is straight
            // overhead.
            PutBlock("looseores-nativecopper-granite", 0, 11, 0);
            _mod.StartClientSide(_api);

            Assert.Equal(new[] { (2.5, 0.125, 2.5), (-1.5, 0.125, 2.5), (2.5, 0.125, -1.5), (0.5, 0.125, -2.5) }.ToHashSet(), Spots(Run()));
        }

        [Fact]
        public void LegacyEnabledKeyIsMigratedOnce()
        {
            // Only the old key is present; false must carry over to ParticlesOn.
            WriteConfig("{ \"Enabled\": false }");
            PutBlock("looseores-nativecopper-granite", 2, 0, 2);
            _mod.StartClientSide(_api);
            Assert.Empty(Run());

            var settings = StoredSettings;
            Assert.False((bool)settings["ParticlesOn"]);
            // Turning ParticlesOn back on and restarting shows particles again, so the old key is
            // not applied a second time.
            settings["ParticlesOn"] = true;
            WriteConfig(settings.ToString());
            _mod.Dispose();
            // Same _api, so the world, clock and config folder carry over to the new mod system.
            _mod = new FinderModSystem();
            _mod.StartClientSide(_api);
            Assert.NotEmpty(Run());
        }

        [Fact]
        public void OutOfRangeSettingsAreClampedAndGlowReachesParticles()
        {
            // Both values are out of range; the ore at 31 is found and the one at 40 is not, once
            // ScanRange is held to MaxScanRange.
            WriteConfig("{ \"ScanRange\": 100, \"ParticleGlowLevel\": 999 }");
            PutBlock("looseores-nativecopper-granite", 31, 0, 0);
            PutBlock("looseores-nativecopper-granite", 40, 0, 0);
            _mod.StartClientSide(_api);

            var spawns = Run();
            Assert.Equal(new[] { (31.5, 0.125, 0.5) }, Spots(spawns));
            Assert.All(spawns, p => Assert.Equal(FinderConfig.MaxParticleGlow, p.Glow));
            // The clamped range is written back to the file, not only used in memory.
            Assert.Equal(FinderConfig.MaxScanRange, (int)StoredSettings["ScanRange"]);
        }

        [Theory]
        [InlineData("{ \"TrackResin\": false }", true)]
        [InlineData("{ \"ParticleAmount\": 0 }", false)]
        public void SettingsHideWhatTheyTurnOff(string settings, bool oreShown)
        {
            // Turning off resin leaves the ore shown; ParticleAmount 0 hides both.
            WriteConfig(settings);
            PutBlock("looseores-nativecopper-granite", 2, 0, 2);
            PutBlock("log-resin-pine-ud", -2, 0, 2);
            _mod.StartClientSide(_api);

            Assert.Equal(oreShown ? new[] { (2.5, 0.125, 2.5) }.ToHashSet() : new HashSet<(double, double, double)>(), Spots(Run()));
        }

        [Fact]
        public void WorldSwitchAndDeathClearTrackingUntilTheNextScan()
        {
            PutBlock("looseores-nativecopper-granite", 2, 0, 2);
            DropItem("nugget-nativecopper", 3, 3);
            _mod.StartClientSide(_api);
            Assert.Equal(2, Spots(Run()).Count);

            // A new savegame identifier counts as a world switch; the next 50 ms spawn nothing.
            _api.World.SavegameIdentifier = "another-world";
            Assert.Empty(Run(50));
            // Ends right on an entity scan, so the 50 ms after the death hold no scan.
            Assert.Equal(2, Spots(Run(750)).Count);

            // Death and then respawn, with a new player entity at the same position, clear
            // tracking the same way the world switch did.
            _api.KillPlayer();
            _api.RespawnPlayer();
            Assert.Empty(Run(50));
            Assert.Equal(2, Spots(Run()).Count);
        }

        [Theory]
        [InlineData("crop-goldenrod-9", 9, 255, 120, 215, 120)]
        [InlineData("nugget-meteoriciron", 0, 255, 255, 70, 190)]
        [InlineData("log-resin-ironwood-ud", 0, 255, 226, 170, 40)]
        [InlineData("nugget-platinum", 0, 255, 229, 228, 226)]
        public void ColourFollowsTheFirstMatchingRule(string code, int growthStages, int a, int r, int g, int b)
        {
            PutBlock(code, 2, 0, 2, growthStages);
            _mod.StartClientSide(_api);

            // A nugget code is placed here as a block; every spawn must share the one expected
            // colour.
            Assert.Equal(new[] { ColorUtil.ToRgba(a, r, g, b) }, Run().Select(p => p.Color).Distinct());
        }

        [Theory]
        [InlineData("nugget-nativecopper", true, true, true)]
        [InlineData("metalbit-tinbronze", true, true, true)]
        [InlineData("ore-rich-nativecopper-granite", true, true, false)]
        [InlineData("ingot-copper", true, true, false)]
        [InlineData("nugget-meteoriciron", true, false, false)]
        [InlineData("suevite", true, false, false)]
        [InlineData("nugget-meteoriciron", false, true, true)]
        public void OreBitFilterTakesNuggetsLooseOresAndMetalBitsOnly(string code, bool oreBits, bool meteoricSuevite, bool shown)
        {
            // bool.ToString gives True or False, so it is lowercased to form valid JSON literals.
            WriteConfig($"{{ \"TrackOreBits\": {oreBits.ToString().ToLowerInvariant()}, \"TrackMeteoricSuevite\": {meteoricSuevite.ToString().ToLowerInvariant()} }}");
            DropItem(code, 3, 3);
            _mod.StartClientSide(_api);

            Assert.Equal(shown, Run().Count > 0);
        }

        [Theory]
        [InlineData("crop-flax-9", null, true)]
        [InlineData("crop-flax-8", null, false)]
        [InlineData("crop-flax-x", "9", true)]
        [InlineData("crop-flax-9", "3", false)]
        public void CropStageIsReadFromItsVariantThenItsCode(string code, string stage, bool shown)
        {
            // The stage variant wins over the code: crop-flax-x with stage 9 shows and crop-flax-9
            // with stage 3 does not; with no variant the last code part, 9 or 8, decides.
            PutBlock(code, 2, 0, 2, 9, stage);
            _mod.StartClientSide(_api);

            Assert.Equal(shown, Run().Count > 0);
        }
    }
}
