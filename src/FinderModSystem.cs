using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Finder
{
    /// <summary>
    /// The class the game calls when it loads the mod on the client: loads the settings, starts
    /// the tracker and runs it on every game tick.
    /// </summary>
    public class FinderModSystem : ModSystem
    {
        private const string ConfigFileName = "FinderConfig.json";
        private const int TickIntervalMs = 50;

        private ICoreClientAPI _capi;
        private FinderConfig _config;
        private FinderCore _core;
        private long _tickListenerId;

        public override void StartClientSide(ICoreClientAPI api)
        {
            _capi = api;
            _config = api.LoadModConfig<FinderConfig>(ConfigFileName) ?? new FinderConfig();
            // Stored after EnsureValid, so a missing file is written with the defaults and an old
            // "Enabled" key is migrated once.
            _config.EnsureValid();
            SaveConfig();

            _core = new FinderCore(api, () => _config, SaveConfig);
            _tickListenerId = api.Event.RegisterGameTickListener(_core.OnGameTick, TickIntervalMs);
        }

        private void SaveConfig()
        {
            _capi.StoreModConfig(_config, ConfigFileName);
        }

        public override void Dispose()
        {
            _capi?.Event.UnregisterGameTickListener(_tickListenerId);
            _core?.Dispose();
        }
    }
}
