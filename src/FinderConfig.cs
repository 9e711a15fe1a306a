/*
 * Holds the finder's settings as a JSON object: a particle toggle, scan range, glow, particle
 * amount and one tracking switch per category. EnsureValid clamps the numbers and moves an old
 * Enabled key into ParticlesOn.
 */
using System;
using Newtonsoft.Json;

namespace Finder
{
    public class FinderConfig
    {
        public const int MinScanRange = 1;
        public const int MaxScanRange = 32;
        public const int DefaultScanRange = 31;
        
        public const int MinParticleGlow = 0;
        public const int MaxParticleGlow = 255;
        public const int DefaultParticleGlow = 100;

        public const int MinParticleAmount = 0;
        public const int MaxParticleAmount = 100;
        public const int DefaultParticleAmount = 100;

        /// <summary>
        /// This field is set only when older JSON still has an Enabled key; null means there is
        /// nothing to migrate.
        /// </summary>
        [JsonProperty("Enabled")]
        private bool? _enabledLegacy;

        /// <summary>
        /// Activity is the same flag as ParticlesOn, so turning particles off also stops all
        /// scanning.
        /// </summary>
        public bool IsActive => ParticlesOn;

        public bool ParticlesOn { get; set; } = true;
        public int ScanRange { get; set; } = DefaultScanRange;
        public int ParticleGlowLevel { get; set; } = DefaultParticleGlow;
        public int ParticleAmount { get; set; } = DefaultParticleAmount;
        
        public bool TrackOreBits { get; set; } = true;
        public bool TrackMeteoricSuevite { get; set; } = true;
        public bool TrackResin { get; set; } = true;
        public bool TrackCrops { get; set; } = true;
        
        /// <summary>
        /// Each getter returns the value forced into its range and leaves the property unchanged; a
        /// ScanRange of 40 gives 32, and 0 gives 1.
        /// </summary>
        public int GetClampedScanRange() => Math.Clamp(ScanRange, MinScanRange, MaxScanRange);
        public int GetClampedParticleGlow() => Math.Clamp(ParticleGlowLevel, MinParticleGlow, MaxParticleGlow);
        public int GetClampedParticleAmount() => Math.Clamp(ParticleAmount, MinParticleAmount, MaxParticleAmount);

        public void EnsureValid()
        {
            ScanRange = GetClampedScanRange();
            ParticleGlowLevel = GetClampedParticleGlow();
            ParticleAmount = GetClampedParticleAmount();
            
            // This runs after clamping and clears the legacy value once used, so a later call
            // cannot undo a toggle made since.
            if (_enabledLegacy.HasValue)
            {
                ParticlesOn = _enabledLegacy.Value;
                _enabledLegacy = null; // Clear legacy after migration
            }
        }
    }
}
