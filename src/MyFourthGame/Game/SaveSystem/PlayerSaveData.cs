/*
 * Plain data class for the player's tank in a saved match. It mirrors Player.PersistenceState field
 * for field, as settable properties that System.Text.Json can fill through the parameterless
 * constructor. Positions keep only X and Y, because the player restores them with Z = 0. The class
 * has no logic: PlayerSaveSystem fills it from the live player, checks it before a load and writes
 * it back.
 */
namespace MyFourthGame.Game.SaveSystem
{
    /// <summary>
    /// Properties without an initializer keep their type default when the saved data leaves them
    /// out, so PlayerID is then null and the sizes are 0. PlayerSaveSystem.ValidateRestoreData
    /// rejects both.
    /// </summary>
    public sealed class PlayerSaveData
    {
        public string PlayerID { get; set; }

        public float WorldX { get; set; }
        public float WorldY { get; set; }

        /// <summary>
        /// The position at the start of the last update, which interpolation blends with the
        /// current position.
        /// </summary>
        public float PreviousX { get; set; }
        public float PreviousY { get; set; }

        public int Width { get; set; }
        public int Height { get; set; }

        public float Speed { get; set; }

        /// <summary>
        /// The player's hit points, 0 to 100 (Player.MaxHP).
        /// </summary>
        public int Health { get; set; }

        public int CollisionWidth { get; set; }
        public int CollisionHeight { get; set; }

        /// <summary>
        /// Heading in degrees; restore reselects the facing sprite from it.
        /// </summary>
        public float FacingAngle { get; set; }

        /// <summary>
        /// Only followed while HasMoveTarget is true.
        /// </summary>
        public float MoveTargetX { get; set; }
        public float MoveTargetY { get; set; }
        public bool HasMoveTarget { get; set; }

        public bool IsInWorld { get; set; }

        /// <summary>
        /// int.MinValue means the terrain level had not been sampled yet, so the first update after
        /// loading records the level without starting a bounce.
        /// </summary>
        public int LastRenderTerrainLevel { get; set; }

        /// <summary>
        /// Seconds left of the visual terrain bounce; 0 when no bounce is running.
        /// </summary>
        public float TerrainBounceTimer { get; set; }
    }
}
