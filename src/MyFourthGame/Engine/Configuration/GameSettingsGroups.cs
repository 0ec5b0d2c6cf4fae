/*
 * Plain option groups whose property initializers supply the defaults every new instance starts
 * with; each group only holds settable values and has no behaviour of its own.
 */
namespace MyFourthGame.Engine.Configuration
{
    public class PlayerSettings
    {
        public float PlayerSpeedBoostMultiplier { get; set; } = 5.0f;
        public float PlayerVisionRadius { get; set; } = 200f;
    }

    public class CombatSettings
    {
        public float ArcherTowerRange { get; set; } = 600f;
        public bool FriendlyFireEnabled { get; set; } = true;
    }

    public class FogSettings
    {
        /// <summary>
        /// A new instance starts in Shroud mode until something assigns another FogOfWarMode value.
        /// </summary>
        public FogOfWarMode FogMode { get; set; } = FogOfWarMode.Shroud;
        
        /// <summary>
        /// Time in seconds for a client/selected actor to heal back 1 lost shroud/explored layer (when not near visible tiles).
        /// </summary>
        public float FogSelfHealSeconds { get; set; } = 10.0f;
    }

    public class TerrainSettings
    {
        /// <summary>
        /// With both defaults the world is 500 × 500 = 250,000 tiles.
        /// </summary>
        public int WorldWidthInTiles { get; set; } = 500;
        public int WorldHeightInTiles { get; set; } = 500;
        /// <summary>
        /// A separate double from FogSelfHealSeconds, even though both default to ten seconds, so
        /// changing one leaves the other at its own value.
        /// </summary>
        public double HealSecondsPerLayer { get; set; } = 10.0;

        // Cross-Level Movement Gravity Constants
        public float AboveGroundMovementSlowdownMultiplier { get; set; } = 0.6f;
        public float BelowGroundMovementSlowdownMultiplier { get; set; } = 0.8f;

        // Crater biome world-tile settings
        public float CraterBiomeSize { get; set; } = 600.0f;        // virtual tiles per crater cluster cell
        public int CraterBiomeIntensity { get; set; } = 7;         // 0–20, craters per cluster
    }

    public class DebugSettings
    {
        public bool DebugDrawChunks { get; set; } = false;
        public bool DebugDrawLOS { get; set; } = false;
        public bool ShowCollisionBounds { get; set; } = false;
    }
}
