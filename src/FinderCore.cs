/*
 * Marks nearby ground items and blocks with coloured particles on the client. OnGameTick drives
 * it: it clears tracked state when the world, the player entity or the active flag changes,
 * rescans entities every 500 ms and blocks every 650 ms, then spawns particles for whatever is
 * tracked. Both scans decide through substring matches on asset code paths, and colours come from
 * a separate ordered substring table. The config is fetched through a delegate each tick and
 * clamped in place, and Dispose unhooks the two player events that the constructor subscribes.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Finder
{
    public class FinderCore
    {
        private readonly ICoreClientAPI _capi;
        private readonly Func<FinderConfig> _getConfig;

        /// <summary>
        /// This is the vertical extent passed to the entity search; the block scan uses
        /// BlockScanHeight above and below the player instead.
        /// </summary>
        private const float ScanHeight = 20f;
        private const int BlockScanHeight = 10;
        private const long ScanIntervalMs = 500;
        private const long BlockScanIntervalMs = 650;
        /// <summary>
        /// This is the base chance per tracked target per tick, scaled by the amount setting; at
        /// 50% amount each target rolls against 0.05.
        /// </summary>
        private const double VisualParticleChance = 0.1;
        private const float NormalMinParticleQuantity = 1f;
        private const float NormalAddParticleQuantity = 1f;
        private const double MinParticleRevealRange = 10;

        private long _lastScanTime;
        private long _lastBlockScanTime;
        /// <summary>
        /// The scans rebuild both sets and UpdateVisuals reads them every tick; ClearTrackedState
        /// always empties them together.
        /// </summary>
        private readonly HashSet<Entity> _trackedBits = new HashSet<Entity>();
        private readonly HashSet<BlockPos> _trackedBlocks = new HashSet<BlockPos>();
        private SimpleParticleProperties _bitsParticles;
        /// <summary>
        /// This starts true so that the first inactive tick clears state; after that, clearing
        /// repeats only while a set is non-empty.
        /// </summary>
        private bool _wasEnabled = true;
        /// <summary>
        /// OnGameTick compares this with the current player entity each tick, and a different
        /// instance discards all tracking.
        /// </summary>
        private Entity _lastPlayerEntity;
        /// <summary>
        /// This starts empty, which no world key can equal, so the first tick always begins from
        /// cleared state.
        /// </summary>
        private string _currentWorldKey = "";

        /// <summary>
        /// The config is read through getConfig on every tick rather than stored, so changes to the
        /// source object apply on the next tick.
        /// </summary>
        public FinderCore(ICoreClientAPI api, Func<FinderConfig> getConfig, Action saveConfig)
        {
            _capi = api;
            _getConfig = getConfig;

            InitializeParticles();

            _capi.Event.PlayerEntitySpawn += OnPlayerEntitySpawn;
            _capi.Event.PlayerDeath += OnPlayerDeath;
        }

        private void InitializeParticles()
        {
            // Every spawn shares this one template; UpdateVisuals overwrites quantity, position,
            // colour and glow before each SpawnParticles call. The two Vec3f values bound
            // velocity, giving upward drift with up to half a block of sideways motion.
            _bitsParticles = new SimpleParticleProperties(
                NormalMinParticleQuantity,
                NormalMinParticleQuantity + NormalAddParticleQuantity,
                ColorUtil.ToRgba(255, 255, 255, 200),
                new Vec3d(), new Vec3d(),
                new Vec3f(-0.5f, 0.5f, -0.5f),
                new Vec3f(0.5f, 1.5f, 0.5f),
                1, 0.5f, 0.5f, 0.5f, EnumParticleModel.Cube
            );
            _bitsParticles.MinSize = 0.3f;
            _bitsParticles.MaxSize = 0.65f;
            // AddPos spreads spawn points up to half a block from MinPos on each axis.
            _bitsParticles.AddPos.Set(0.5, 0.5, 0.5);
            _bitsParticles.SelfPropelled = true;
            // VertexFlags carries the glow level (0 to 255); this default lasts until the first
            // UpdateVisuals applies the configured value.
            _bitsParticles.VertexFlags = FinderConfig.DefaultParticleGlow;
        }

        /// <summary>
        /// Tries the savegame identifier first, then the seed (seed 12345 gives "seed:12345"), then
        /// a fixed label, so the key is never empty.
        /// </summary>
        private string GetCurrentWorldKey()
        {
            var worldId = _capi?.World?.SavegameIdentifier;
            if (!string.IsNullOrWhiteSpace(worldId)) return worldId;

            var seed = _capi?.World?.Seed;
            return seed.HasValue ? $"seed:{seed.Value}" : "unknown-world";
        }

        private void OnPlayerEntitySpawn(IPlayer player)
        {
            // Recording the spawned entity here means the tick-time comparison later sees no
            // change and does not clear a second time.
            if (player?.Entity != null) _lastPlayerEntity = player.Entity;
        }

        private void OnPlayerDeath(IClientPlayer player)
        {
            ClearTrackedState();
        }

        public void OnGameTick(float deltaTime)
        {
            var playerEntity = _capi?.World?.Player?.Entity;
            if (playerEntity == null) return;

            var worldKey = GetCurrentWorldKey();
            // This is checked before the active flag, so switching worlds clears state even while
            // the finder is inactive.
            if (_currentWorldKey != worldKey)
            {
                _currentWorldKey = worldKey;
                ClearTrackedState();
            }

            var config = GetConfig();

            if (!config.IsActive)
            {
                // State clears on the move into inactive, and later only while either set still
                // holds entries.
                if (_wasEnabled || _trackedBits.Count > 0 || _trackedBlocks.Count > 0) ClearTrackedState();
                _wasEnabled = false;
                return;
            }

            _wasEnabled = true;

            if (_lastPlayerEntity != playerEntity)
            {
                _lastPlayerEntity = playerEntity;
                ClearTrackedState();
            }

            // Each scan has its own timer on world elapsed time. For example, with the last entity
            // scan at 600 and now at 1000, only 400 ms has passed and the scan waits. Visuals
            // still run every tick from the latest results.
            var now = _capi.World.ElapsedMilliseconds;
            if (now - _lastScanTime >= ScanIntervalMs)
            {
                ScanForBits(config);
                _lastScanTime = now;
            }

            if (now - _lastBlockScanTime >= BlockScanIntervalMs)
            {
                ScanForBlocks(config);
                _lastBlockScanTime = now;
            }

            UpdateVisuals(config);
        }

        private void ScanForBits(FinderConfig config)
        {
            // The search covers scanRange horizontally and ScanHeight vertically. The filter
            // callback drops dead, despawning and untracked entities and collects each match into
            // nearby.
            var playerPos = _capi.World.Player.Entity.Pos.XYZ;
            var scanRange = GetScanRange(config);
            var nearby = new List<Entity>();

            _capi.World.GetEntitiesAround(playerPos, scanRange, ScanHeight, e =>
            {
                if (e == null || !e.Alive || e.ShouldDespawn) return false;

                if (ShouldTrackEntity(e, config))
                {
                    nearby.Add(e);
                    return true;
                }
                return false;
            });

            var currentSet = new HashSet<Entity>();
            foreach (var e in nearby)
            {
                // Reveal only items resting on the ground.
                if (e.OnGround && !e.Swimming) currentSet.Add(e);
            }

            // Clean up invalid bits
            var toRemove = new List<Entity>();
            // Entries missing from this scan are removed and then the current ones are added, so
            // the tracked set ends up equal to currentSet.
            foreach (var tracked in _trackedBits)
            {
                if (!(currentSet.Contains(tracked) && tracked.Alive) || tracked.ShouldDespawn)
                    toRemove.Add(tracked);
            }
            foreach (var r in toRemove) _trackedBits.Remove(r);

            // Add new bits
            foreach (var e in currentSet) _trackedBits.Add(e);
        }

        private void ScanForBlocks(FinderConfig config)
        {
            // The box spans scanRange each way horizontally and BlockScanHeight each way
            // vertically. At the default range of 31 that is 63 by 21 by 63, about 83,000 blocks
            // per scan.
            var playerPos = _capi.World.Player.Entity.Pos.AsBlockPos;
            var scanRange = GetScanRange(config);
            var minY = playerPos.Y - BlockScanHeight;
            var maxY = playerPos.Y + BlockScanHeight;
            var valid = new HashSet<BlockPos>();

            _capi.World.BlockAccessor.WalkBlocks(
                new BlockPos(playerPos.X - scanRange, minY, playerPos.Z - scanRange),
                new BlockPos(playerPos.X + scanRange, maxY, playerPos.Z + scanRange),
                (block, x, y, z) =>
                {
                    var code = block?.Code?.Path;
                    if (code == null) return;
                    if (ShouldTrackBlock(block, config)) valid.Add(new BlockPos(x, y, z));
                }, false);

            // The block set is replaced wholesale on each scan, while the entity set is updated
            // entry by entry.
            _trackedBlocks.Clear();
            foreach (var pos in valid) _trackedBlocks.Add(pos);
        }

        private int GetScanRange(FinderConfig config)
        {
            return config.GetClampedScanRange();
        }

        private void UpdateVisuals(FinderConfig config)
        {
            if (!config.ParticlesOn) return;
            
            // The amount percent scales both spawn chance and quantity; at 0 nothing spawns, and
            // at 50 the chance is 0.05 with MinQuantity and AddQuantity of 0.5 each.
            double amountPercent = config.GetClampedParticleAmount() / 100.0;
            if (amountPercent <= 0) return;

            int scanRange = config.GetClampedScanRange();

            // This holds the squared range so that distances need no square root. With range 31
            // the limit is 961, so a target at dx 20, dz 25 (sum 1025) is skipped. Height is not
            // checked.
            double maxParticleRange = scanRange * scanRange;
            double chance = VisualParticleChance * amountPercent;
            
            float minQ = (float)(NormalMinParticleQuantity * amountPercent);
            float addQ = (float)(NormalAddParticleQuantity * amountPercent);

            _bitsParticles.VertexFlags = config.GetClampedParticleGlow();

            var playerPos = _capi.World.Player.Entity.Pos.XYZ;

            // Entities
            foreach (var bit in _trackedBits)
            {
                if (bit == null || !bit.Alive) continue;

                var dx = bit.Pos.X - playerPos.X;
                var dz = bit.Pos.Z - playerPos.Z;
                if ((dx * dx + dz * dz) > maxParticleRange) continue;

                if (_capi.World.Rand.NextDouble() < chance)
                {
                    _bitsParticles.MinQuantity = minQ;
                    _bitsParticles.AddQuantity = addQ;
                    // Particles start an eighth of a block above the item's position.
                    _bitsParticles.MinPos = bit.Pos.XYZ.AddCopy(0, 0.125, 0);
                    _bitsParticles.Color = GetParticleColorForEntity(bit);
                    _capi.World.SpawnParticles(_bitsParticles);
                }
            }

            // Blocks
            foreach (var bPos in _trackedBlocks)
            {
                // Block particles start centred in X and Z, an eighth of a block above the block's
                // lower face.
                var particlePos = bPos.ToVec3d().Add(0.5, 0.125, 0.5);

                var dx = particlePos.X - playerPos.X;
                var dz = particlePos.Z - playerPos.Z;
                if ((dx * dx + dz * dz) > maxParticleRange) continue;

                // The random roll comes before the block lookup, so the lookup and crop check run
                // only for positions that pass the roll.
                if (_capi.World.Rand.NextDouble() < chance)
                {
                    _bitsParticles.MinQuantity = minQ;
                    _bitsParticles.AddQuantity = addQ;

                    // The block is read again here because tracked positions can be up to 650 ms
                    // old. Crops stay tracked but emit nothing until they are mature.
                    var block = _capi.World.BlockAccessor.GetBlock(bPos);
                    if (block == null) continue;

                    var code = block.Code.Path ?? "";

                    if (IsCropBlock(block, code) && !IsMatureCropBlock(block)) continue;

                    _bitsParticles.MinPos = particlePos;
                    _bitsParticles.Color = GetParticleColorForBlock(block);
                    _capi.World.SpawnParticles(_bitsParticles);
                }
            }
        }

        private FinderConfig GetConfig()
        {
            // A missing delegate or a null result falls back to defaults. EnsureValid clamps the
            // returned instance in place, so the caller's object is normalized too.
            var config = _getConfig?.Invoke() ?? new FinderConfig();
            config.EnsureValid();
            return config;
        }

        // --- Color Logic ---

        private static int GetParticleColorForEntity(Entity entity)
        {
            // Ground items are coloured by their stack's collectible code; other entities, and
            // items without a code, get white.
            if (entity is EntityItem entityItem && entityItem.Itemstack?.Collectible?.Code != null)
                return GetColorFromCode(entityItem.Itemstack.Collectible.Code.Path.ToLowerInvariant());
            return ColorUtil.ToRgba(255, 255, 255, 255);
        }

        private static int GetParticleColorForBlock(Block block)
        {
            if (block?.Code == null) return ColorUtil.ToRgba(255, 255, 255, 255);
            return GetColorFromCode(block.Code.Path.ToLowerInvariant());
        }

        /// <summary>
        /// Order matters because checks are substring matches: crop and resin/suevite/meteoric win
        /// before any metal, and "platinum" before "tin", which it contains.
        /// </summary>
        private static int GetColorFromCode(string code)
        {
            if (IsCropCode(code)) return ColorUtil.ToRgba(255, 120, 215, 120);

            if (code.Contains("resin")) return ColorUtil.ToRgba(255, 226, 170, 40);
            if (code.Contains("suevite")) return ColorUtil.ToRgba(255, 139, 90, 65);
            if (code.Contains("meteoric")) return ColorUtil.ToRgba(255, 255, 70, 190);
            
            if (code.Contains("copper") || code.Contains("malachite")) return ColorUtil.ToRgba(255, 184, 115, 51);
            if (code.Contains("gold")) return ColorUtil.ToRgba(255, 255, 215, 0);
            if (code.Contains("silver") || code.Contains("galena") || code.Contains("lead")) return ColorUtil.ToRgba(255, 192, 192, 192);
            if (code.Contains("iron") || code.Contains("hematite") || code.Contains("magnetite") || code.Contains("limonite")) return ColorUtil.ToRgba(255, 161, 157, 148);
            if (code.Contains("platinum")) return ColorUtil.ToRgba(255, 229, 228, 226);
            if (code.Contains("cassiterite") || code.Contains("tin")) return ColorUtil.ToRgba(255, 80, 80, 80);
            if (code.Contains("sphalerite") || code.Contains("zinc")) return ColorUtil.ToRgba(255, 200, 200, 150);
            if (code.Contains("bismuth")) return ColorUtil.ToRgba(255, 255, 0, 255);
            if (code.Contains("chromite")) return ColorUtil.ToRgba(255, 50, 50, 50);
            if (code.Contains("titanium") || code.Contains("ilmenite")) return ColorUtil.ToRgba(255, 120, 120, 120);
            if (code.Contains("uranium")) return ColorUtil.ToRgba(255, 50, 255, 50);
            if (code.Contains("corundum") || code.Contains("corrundum")) return ColorUtil.ToRgba(255, 255, 50, 50);
            if (code.Contains("sylvite") || code.Contains("alum") || code.Contains("kernite")) return ColorUtil.ToRgba(255, 255, 255, 255);
            if (code.Contains("graphite") || code.Contains("anthracite")) return ColorUtil.ToRgba(255, 30, 30, 30);
            if (code.Contains("olivine")) return ColorUtil.ToRgba(255, 128, 200, 128);
            if (code.Contains("manganese")) return ColorUtil.ToRgba(255, 100, 100, 120);
            if (code.Contains("nickel") || code.Contains("nickle")) return ColorUtil.ToRgba(255, 200, 200, 200);
            if (code.Contains("borax")) return ColorUtil.ToRgba(255, 240, 240, 255);
            if (code.Contains("sulphur") || code.Contains("sulfur")) return ColorUtil.ToRgba(255, 255, 255, 0);
            if (code.Contains("fluorite") || code.Contains("flourite")) return ColorUtil.ToRgba(255, 150, 100, 255);
            if (code.Contains("phosphorite")) return ColorUtil.ToRgba(255, 150, 130, 100);
            if (code.Contains("lapis")) return ColorUtil.ToRgba(255, 0, 50, 200);
            if (code.Contains("cinnabar")) return ColorUtil.ToRgba(255, 200, 0, 0);

            return ColorUtil.ToRgba(255, 255, 255, 255);
        }

        // --- Tracking Logic ---

        private static bool ShouldTrackEntity(Entity entity, FinderConfig config)
        {
            // Items are judged by the code of the stack they carry and other entities by their own
            // code; an empty code is never tracked.
            var code = GetSourceCodeForEntity(entity);
            return ShouldTrackCode(code, config);
        }

        private static bool ShouldTrackBlock(Block block, FinderConfig config)
        {
            if (block?.Code == null) return false;
            return ShouldTrackCode(block.Code.Path ?? "", config, block);
        }

        /// <summary>
        /// The checks run in order: resin, meteoric or suevite, crops, then ore, and the first
        /// enabled match wins. Entities pass no block, so they count as crops only by their code.
        /// </summary>
        private static bool ShouldTrackCode(string code, FinderConfig config, Block block = null)
        {
            var lowerCode = (code ?? "").ToLowerInvariant();
            if (string.IsNullOrEmpty(lowerCode)) return false;

            if (config.TrackResin && lowerCode.Contains("resin")) return true;
            if (config.TrackMeteoricSuevite && (lowerCode.Contains("meteoric") || lowerCode.Contains("suevite"))) return true;
            if (config.TrackCrops && IsCropBlock(block, lowerCode)) return true;
            if (config.TrackOreBits && IsOreBitCode(lowerCode)) return true;

            return false;
        }

        private static bool IsCropBlock(Block block, string code)
        {
            // A block with CropProps counts as a crop whatever its code; otherwise a berrybush or
            // crop substring decides.
            if (block?.CropProps != null) return true;
            return IsCropCode(code);
        }

        /// <summary>
        /// A crop counts as mature when its stage equals or exceeds GrowthStages; the "stage"
        /// variant is tried first, then the last code part. A block tracked by its code alone
        /// (a berry bush) has no growth stages to wait for and always counts as mature.
        /// </summary>
        private static bool IsMatureCropBlock(Block block)
        {
            if (block?.CropProps == null) return true;

            var growthStages = block.CropProps.GrowthStages;
            // A crop with no positive stage count is treated as immature, so UpdateVisuals never
            // gives it particles.
            if (growthStages <= 0) return false;

            var stageText = block.Variant?["stage"];
            // For example, with GrowthStages 8, a stage of 8 is mature and a stage of 7 is not.
            if (!string.IsNullOrEmpty(stageText) && int.TryParse(stageText, out var stage))
                return stage >= growthStages;

            var lastCodePart = block.LastCodePart();
            return int.TryParse(lastCodePart, out var legacyStage) && legacyStage >= growthStages;
        }

        private static bool IsCropCode(string code)
        {
            var lowerCode = (code ?? "").ToLowerInvariant();
            return lowerCode.Contains("berrybush") || lowerCode.Contains("crop");
        }

        private static bool IsOreBitCode(string code)
        {
            var lowerCode = (code ?? "").ToLowerInvariant();
            if (string.IsNullOrEmpty(lowerCode)) return false;

            // Resin, suevite and meteoric have their own switches, so they are excluded here even
            // though IsMetalCode's gate and list include them.
            if (lowerCode.Contains("resin") || lowerCode.Contains("suevite")) return false;
            if (lowerCode.Contains("meteoric")) return false;

            return IsMetalCode(lowerCode);
        }

        private static bool IsMetalCode(string code)
        {
            var lowerCode = code.ToLowerInvariant();

            // Metal bits match at once. Any other code needs a nugget, looseores, resin, suevite
            // or meteoric marker before the mineral list is searched by substring; a code
            // containing looseores and cassiterite passes.
            if (lowerCode.Contains("metalbit")) return true;

            if (!lowerCode.Contains("nugget") && !lowerCode.Contains("looseores") && !lowerCode.Contains("resin") && !lowerCode.Contains("suevite") && !lowerCode.Contains("meteoric")) return false;

            string[] metals = {
                "copper", "tin", "gold", "silver", "iron", "bismuth", "zinc", "meteoric",
                "ilmenite", "limonite", "hematite", "magnetite", "cassiterite",
                "nativecopper", "nativegold", "nativesilver", "bismuthinite",
                "sphalerite", "lead", "galena", "chromite", "platinum", "titanium",
                "pentlandite", "malachite", "sylvite", "graphite", "olivine",
                "corundum", "corrundum", "manganese", "alum", "anthracite", "nickel",
                "nickle", "borax", "sulphur", "sulfur", "fluorite",
                "flourite", "kernite", "phosphorite", "lapis", "cinnabar", "uranium",
                "resin", "suevite"
            };

            foreach (var metal in metals)
                if (lowerCode.Contains(metal)) return true;

            return false;
        }

        private static string GetSourceCodeForEntity(Entity entity)
        {
            if (entity is EntityItem entityItem) return entityItem.Itemstack?.Collectible?.Code?.Path ?? "";
            return entity?.Code?.Path ?? "";
        }

        /// <summary>
        /// This is used on world change, player change, death, deactivation and Dispose; the sets
        /// refill once the scan intervals next elapse.
        /// </summary>
        private void ClearTrackedState()
        {
            _trackedBits.Clear();
            _trackedBlocks.Clear();
        }

        /// <summary>
        /// Removes the handlers added in the constructor so the disposed instance stops reacting to
        /// player events.
        /// </summary>
        public void Dispose()
        {
            ClearTrackedState();
            if (_capi != null)
            {
                _capi.Event.PlayerEntitySpawn -= OnPlayerEntitySpawn;
                _capi.Event.PlayerDeath -= OnPlayerDeath;
            }
        }
    }
}
