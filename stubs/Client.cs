// Stand-in for the game's client API (not the game): the client, its world, game loop, events,
// renderer and mod config folder, all held in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public interface ICoreClientAPI
    {
        ClientWorld World { get; }
        ClientEvents Event { get; }
        T LoadModConfig<T>(string filename);
        void StoreModConfig<T>(T data, string filename);
    }

    public interface IClientPlayer : IPlayer { }

    public class ClientPlayer : IClientPlayer
    {
        public Entity Entity { get; set; } = new Entity { Code = new AssetLocation("player") };
    }

    /// <summary>
    /// The client as the host runs it: mod configs live in configFolder.
    /// </summary>
    public class ClientApi : ICoreClientAPI
    {
        private readonly string _configFolder;

        public ClientApi(string configFolder)
        {
            _configFolder = configFolder;
            Event = new ClientEvents(World);
        }

        public ClientWorld World { get; } = new ClientWorld();
        public ClientEvents Event { get; }

        /// <summary>
        /// Null (the type's default) when the file does not exist.
        /// </summary>
        public T LoadModConfig<T>(string filename)
        {
            var path = Path.Combine(_configFolder, filename);
            return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : default;
        }

        public void StoreModConfig<T>(T data, string filename)
        {
            Directory.CreateDirectory(_configFolder);
            File.WriteAllText(Path.Combine(_configFolder, filename), JsonConvert.SerializeObject(data, Formatting.Indented));
        }

        /// <summary>
        /// The game loop: moves the clock on a millisecond at a time and calls each tick listener
        /// whose interval has passed.
        /// </summary>
        public void AdvanceClock(long milliseconds)
        {
            for (var end = World.ElapsedMilliseconds + milliseconds; World.ElapsedMilliseconds < end;)
            {
                World.ElapsedMilliseconds++;
                Event.CallDueListeners();
            }
        }

        public void KillPlayer()
        {
            World.Player.Entity.Alive = false;
            Event.RaisePlayerDeath(World.Player);
        }

        /// <summary>
        /// Makes a new player entity where the old one was.
        /// </summary>
        public void RespawnPlayer()
        {
            var oldPos = World.Player.Entity.Pos;
            World.Player.Entity = new Entity { Code = new AssetLocation("player") };
            World.Player.Entity.Pos.X = oldPos.X;
            World.Player.Entity.Pos.Y = oldPos.Y;
            World.Player.Entity.Pos.Z = oldPos.Z;
            Event.RaisePlayerEntitySpawn(World.Player);
        }
    }

    /// <summary>
    /// What the renderer was asked to draw in one spawn.
    /// </summary>
    public record ParticleSpawn(double X, double Y, double Z, int Color, int Glow, float MinQuantity, float AddQuantity);

    public class ClientWorld
    {
        public string SavegameIdentifier { get; set; }
        public int Seed { get; set; }
        public ClientPlayer Player { get; } = new ClientPlayer();
        public long ElapsedMilliseconds { get; internal set; }
        public Random Rand { get; set; } = new Random();
        public BlockAccessor BlockAccessor { get; } = new BlockAccessor();
        public List<Entity> Entities { get; } = new List<Entity>();
        public List<ParticleSpawn> SpawnedParticles { get; } = new List<ParticleSpawn>();

        /// <summary>
        /// Entities within horRange on X and Z and vertRange on Y that pass the filter.
        /// </summary>
        public Entity[] GetEntitiesAround(Vec3d position, float horRange, float vertRange, Func<Entity, bool> matches)
        {
            return Entities.Where(e => Math.Abs(e.Pos.X - position.X) <= horRange
                && Math.Abs(e.Pos.Z - position.Z) <= horRange
                && Math.Abs(e.Pos.Y - position.Y) <= vertRange
                && matches(e)).ToArray();
        }

        public void SpawnParticles(SimpleParticleProperties particles)
        {
            SpawnedParticles.Add(new ParticleSpawn(particles.MinPos.X, particles.MinPos.Y, particles.MinPos.Z,
                particles.Color, particles.VertexFlags, particles.MinQuantity, particles.AddQuantity));
        }
    }

    /// <summary>
    /// Blocks by position; a position never set reads as air.
    /// </summary>
    public class BlockAccessor
    {
        private static readonly Block Air = new Block { Code = new AssetLocation("air") };

        public Dictionary<BlockPos, Block> Blocks { get; } = new Dictionary<BlockPos, Block>();

        public Block GetBlock(BlockPos pos) => Blocks.TryGetValue(pos, out var block) ? block : Air;

        /// <summary>
        /// Calls onBlock for every position of the box, both corners included.
        /// </summary>
        public void WalkBlocks(BlockPos minPos, BlockPos maxPos, Action<Block, int, int, int> onBlock, bool centerOrder)
        {
            for (var x = minPos.X; x <= maxPos.X; x++)
                for (var y = minPos.Y; y <= maxPos.Y; y++)
                    for (var z = minPos.Z; z <= maxPos.Z; z++)
                        onBlock(GetBlock(new BlockPos(x, y, z)), x, y, z);
        }
    }

    public class ClientEvents
    {
        private class TickListener
        {
            public Action<float> OnTick;
            public int IntervalMs;
            public long LastCallMs;
        }

        private readonly ClientWorld _world;
        private readonly Dictionary<long, TickListener> _tickListeners = new Dictionary<long, TickListener>();
        private long _nextListenerId;

        public ClientEvents(ClientWorld world)
        {
            _world = world;
        }

        public event Action<IClientPlayer> PlayerEntitySpawn;
        public event Action<IClientPlayer> PlayerDeath;

        public long RegisterGameTickListener(Action<float> onTick, int millisecondInterval)
        {
            _tickListeners[++_nextListenerId] = new TickListener
            {
                OnTick = onTick, IntervalMs = millisecondInterval, LastCallMs = _world.ElapsedMilliseconds
            };
            return _nextListenerId;
        }

        public void UnregisterGameTickListener(long listenerId) => _tickListeners.Remove(listenerId);

        /// <summary>
        /// Hands each due listener the seconds since its last call.
        /// </summary>
        internal void CallDueListeners()
        {
            var now = _world.ElapsedMilliseconds;
            foreach (var listener in _tickListeners.Values.ToList())
            {
                if (now - listener.LastCallMs < listener.IntervalMs) continue;
                listener.OnTick((now - listener.LastCallMs) / 1000f);
                listener.LastCallMs = now;
            }
        }

        internal void RaisePlayerDeath(IClientPlayer player) => PlayerDeath?.Invoke(player);

        internal void RaisePlayerEntitySpawn(IClientPlayer player) => PlayerEntitySpawn?.Invoke(player);
    }
}
