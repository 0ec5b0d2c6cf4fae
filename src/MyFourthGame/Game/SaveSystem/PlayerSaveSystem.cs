/*
 * Moves the player's tank state between the live Player and a PlayerSaveData. Capture and Restore
 * go through the player's own CapturePersistenceState and RestorePersistenceState, so this class
 * never touches the player's private fields and only copies the flat PersistenceState to and from
 * the settable save properties. ValidateRestoreData checks a saved record without touching the live
 * player, and Restore runs it again, so an unchecked record is never written into the player.
 */
using System;
using System.IO;
using MyFourthGame.Game.GameObjects;

namespace MyFourthGame.Game.SaveSystem
{
    /// <summary>
    /// Holds no state of its own. The only live object it reads or writes is the Player passed in.
    /// </summary>
    public static class PlayerSaveSystem
    {
        /// <summary>
        /// Player.MaxHP is an instance property fixed at 100. The summary statistics use the same
        /// 0 to 100 range for the player's health.
        /// </summary>
        private const int MaximumPlayerHealth = 100;

        /// <summary>
        /// Copies the player's persistence snapshot into a new save record. The record shares
        /// nothing with the live player.
        /// </summary>
        public static PlayerSaveData Capture(Player player)
        {
            Player.PersistenceState state = player.CapturePersistenceState();

            return new PlayerSaveData
            {
                PlayerID = state.PlayerID,
                WorldX = state.WorldX,
                WorldY = state.WorldY,
                PreviousX = state.PreviousX,
                PreviousY = state.PreviousY,
                Width = state.Width,
                Height = state.Height,
                Speed = state.Speed,
                Health = state.Health,
                CollisionWidth = state.CollisionWidth,
                CollisionHeight = state.CollisionHeight,
                FacingAngle = state.FacingAngle,
                MoveTargetX = state.MoveTargetX,
                MoveTargetY = state.MoveTargetY,
                HasMoveTarget = state.HasMoveTarget,
                IsInWorld = state.IsInWorld,
                LastRenderTerrainLevel = state.LastRenderTerrainLevel,
                TerrainBounceTimer = state.TerrainBounceTimer
            };
        }

        /// <summary>
        /// A null record raises ArgumentNullException. Every content problem raises
        /// InvalidDataException naming the field: a blank PlayerID, a non-finite number, a size
        /// that is not positive, a negative speed or bounce timer, or health outside 0 to 100.
        /// Positions and the move target may be any finite value, and LastRenderTerrainLevel is
        /// not checked, because int.MinValue is its legitimate "not sampled yet" value.
        /// </summary>
        public static void ValidateRestoreData(PlayerSaveData saveData)
        {
            if (saveData == null)
                throw new ArgumentNullException(nameof(saveData));

            if (string.IsNullOrWhiteSpace(saveData.PlayerID))
                throw new InvalidDataException(
                    "Saved player has no PlayerID.");

            if (!IsFinite(saveData.WorldX) ||
                !IsFinite(saveData.WorldY))
            {
                throw new InvalidDataException(
                    "Saved player contains an invalid world position.");
            }

            if (!IsFinite(saveData.PreviousX) ||
                !IsFinite(saveData.PreviousY))
            {
                throw new InvalidDataException(
                    "Saved player contains an invalid previous position.");
            }

            // The move target is checked even when HasMoveTarget is false, because restore copies
            // it into the player either way.
            if (!IsFinite(saveData.MoveTargetX) ||
                !IsFinite(saveData.MoveTargetY))
            {
                throw new InvalidDataException(
                    "Saved player contains an invalid move target.");
            }

            if (saveData.Width <= 0 || saveData.Height <= 0)
                throw new InvalidDataException(
                    $"Saved player contains invalid dimensions {saveData.Width}x{saveData.Height}.");

            if (saveData.CollisionWidth <= 0 || saveData.CollisionHeight <= 0)
                throw new InvalidDataException(
                    $"Saved player contains invalid collision dimensions {saveData.CollisionWidth}x{saveData.CollisionHeight}.");

            // IsFinite is tested first, because NaN compares false against zero and would
            // otherwise pass the sign test. Speed may be zero but not negative.
            if (!IsFinite(saveData.Speed) || saveData.Speed < 0f)
                throw new InvalidDataException(
                    $"Saved player speed {saveData.Speed} is invalid.");

            if (saveData.Health < 0 || saveData.Health > MaximumPlayerHealth)
                throw new InvalidDataException(
                    $"Saved player health {saveData.Health} is outside 0 to {MaximumPlayerHealth}.");

            if (!IsFinite(saveData.FacingAngle))
                throw new InvalidDataException(
                    "Saved player contains an invalid facing angle.");

            // The live timer counts down and is clamped at zero, so a negative value cannot come
            // from a real capture.
            if (!IsFinite(saveData.TerrainBounceTimer) ||
                saveData.TerrainBounceTimer < 0f)
            {
                throw new InvalidDataException(
                    "Saved player contains an invalid terrain bounce timer.");
            }
        }

        /// <summary>
        /// Validates the record again, then writes it into the existing player through
        /// RestorePersistenceState, which also reselects the facing sprite. A rejected record
        /// leaves the player unchanged.
        /// </summary>
        public static void Restore(Player player, PlayerSaveData saveData)
        {
            ValidateRestoreData(saveData);

            player.RestorePersistenceState(new Player.PersistenceState(
                saveData.PlayerID,
                saveData.WorldX,
                saveData.WorldY,
                saveData.PreviousX,
                saveData.PreviousY,
                saveData.Width,
                saveData.Height,
                saveData.Speed,
                saveData.Health,
                saveData.CollisionWidth,
                saveData.CollisionHeight,
                saveData.FacingAngle,
                saveData.MoveTargetX,
                saveData.MoveTargetY,
                saveData.HasMoveTarget,
                saveData.IsInWorld,
                saveData.LastRenderTerrainLevel,
                saveData.TerrainBounceTimer));
        }

        /// <summary>
        /// True for ordinary numbers, including zero and negatives. False for NaN and for both
        /// positive and negative infinity.
        /// </summary>
        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
