/*
 * Checks a whole save object and throws InvalidDataException at the first problem, so a call that
 * returns means the loader may restore. Validate covers the header, world size and game time, then
 * hands over to ValidateVersion2. ValidateVersion2 checks presentation metadata and the preview
 * header, and confirms every world section is present. Only then does it call the section-level
 * validators, passing the saved width and height to terrain and fog. None of these methods touch
 * live game state.
 */
using System;
using System.IO;
using MyFourthGame.Game.GameSystems;

namespace MyFourthGame.Game.SaveSystem
{
    /// <summary>
    /// Validates a complete save-file object before mapping it onto the
    /// live world.
    /// </summary>
    public static class GameLoadValidationSystem
    {
        /// <summary>
        /// A null object raises ArgumentNullException. Every content problem raises
        /// InvalidDataException with a message naming the field.
        /// </summary>
        public static void Validate(GameSaveData saveData)
        {
            if (saveData == null)
                throw new ArgumentNullException(nameof(saveData));

            // Exact match only: any other format version, older or newer, is rejected.
            if (saveData.FormatVersion !=
                GameSaveData.CurrentFormatVersion)
            {
                throw new InvalidDataException(
                    $"This Ai Command build requires save format version {GameSaveData.CurrentFormatVersion}, " +
                    $"but the selected save uses version {saveData.FormatVersion}.");
            }

            // Ordinal comparison, so any difference in case or characters fails.
            if (!string.Equals(
                saveData.EngineName,
                "My4thGame Engine",
                StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    $"The selected save belongs to unsupported engine `{saveData.EngineName}`.");
            }

            if (!string.Equals(
                saveData.GameName,
                "Ai Command",
                StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    $"The selected save belongs to unsupported game `{saveData.GameName}`.");
            }

            // Both sides must be at least one tile, so 128x0 is rejected here before any per-tile
            // check uses these values.
            if (saveData.WorldWidthInTiles <= 0 ||
                saveData.WorldHeightInTiles <= 0)
            {
                throw new InvalidDataException(
                    $"The selected save contains invalid world dimensions {saveData.WorldWidthInTiles}x{saveData.WorldHeightInTiles}.");
            }

            if (saveData.GameTimeTicks < 0)
            {
                throw new InvalidDataException(
                    $"The selected save contains invalid game time {saveData.GameTimeTicks}.");
            }

            // Runs last, so the header and dimensions it relies on are already known to be sane.
            ValidateVersion2(saveData);
        }

        /// <summary>
        /// Rejects negative pathfinding levels, credit remainders, star counts and absolute lock
        /// times. Zero is allowed everywhere. No upper bounds are enforced, and the lock end and
        /// cooldown end are not compared with each other or with the game time.
        /// </summary>
        private static void ValidateSession(
            SessionSaveData saveData,
            long gameTimeTicks)
        {
            if (saveData.PlayerPathfindingLevel < 0)
                throw new InvalidDataException(
                    $"Saved player pathfinding level {saveData.PlayerPathfindingLevel} is invalid.");

            if (saveData.AiPathfindingLevel < 0)
                throw new InvalidDataException(
                    $"Saved AI pathfinding level {saveData.AiPathfindingLevel} is invalid.");

            if (saveData.PlayerStartingStarCreditsRemaining < 0)
                throw new InvalidDataException(
                    $"Saved player starting-credit remainder {saveData.PlayerStartingStarCreditsRemaining} is invalid.");

            if (saveData.AiStartingStarCreditsRemaining < 0)
                throw new InvalidDataException(
                    $"Saved AI starting-credit remainder {saveData.AiStartingStarCreditsRemaining} is invalid.");

            if (saveData.StarsRemaining < 0)
                throw new InvalidDataException(
                    $"Saved remaining-star count {saveData.StarsRemaining} is invalid.");

            if (saveData.BotMoveLockEndGameTimeTicks < 0)
                throw new InvalidDataException(
                    "Saved bot movement-lock end time is invalid.");

            if (saveData.BotMoveLockCooldownEndGameTimeTicks < 0)
                throw new InvalidDataException(
                    "Saved bot movement-lock cooldown end time is invalid.");

            if (gameTimeTicks < 0)
                throw new InvalidDataException(
                    "Saved game time is invalid.");
        }

        /// <summary>
        /// Every component of the four vectors must be finite, zoom must be finite and within
        /// range, and FollowStyle must name a declared CameraFollowStyle member. This makes the
        /// cast back to the enum during restore yield a real member.
        /// </summary>
        private static void ValidateCamera(CameraSaveData saveData)
        {
            if (!IsFinite(saveData.Position.X) ||
                !IsFinite(saveData.Position.Y) ||
                !IsFinite(saveData.Position.Z))
            {
                throw new InvalidDataException(
                    "Saved camera contains an invalid position.");
            }

            if (!IsFinite(saveData.PreviousPosition.X) ||
                !IsFinite(saveData.PreviousPosition.Y) ||
                !IsFinite(saveData.PreviousPosition.Z))
            {
                throw new InvalidDataException(
                    "Saved camera contains an invalid previous position.");
            }

            if (!IsFinite(saveData.CurrentPosition.X) ||
                !IsFinite(saveData.CurrentPosition.Y) ||
                !IsFinite(saveData.CurrentPosition.Z))
            {
                throw new InvalidDataException(
                    "Saved camera contains an invalid current position.");
            }

            if (!IsFinite(saveData.Velocity.X) ||
                !IsFinite(saveData.Velocity.Y) ||
                !IsFinite(saveData.Velocity.Z))
            {
                throw new InvalidDataException(
                    "Saved camera contains an invalid velocity.");
            }

            // IsFinite is tested first because NaN compares false against both bounds and would
            // otherwise slip past the range test. The range is inclusive: 0.25 and 4.0 pass, while
            // 0.2 or 4.5 fail.
            if (!IsFinite(saveData.Zoom) ||
                saveData.Zoom < 0.25f ||
                saveData.Zoom > 4.0f)
            {
                throw new InvalidDataException(
                    $"Saved camera zoom {saveData.Zoom} is outside the supported range.");
            }

            // Enum.IsDefined with an int accepts only the value of a declared member. Any other
            // stored number fails here instead of becoming an undefined enum value on restore.
            if (!Enum.IsDefined(
                typeof(MyFourthGame.Engine.Cameras.CameraFollowStyle),
                saveData.FollowStyle))
            {
                throw new InvalidDataException(
                    $"Saved camera contains invalid follow style {saveData.FollowStyle}.");
            }
        }

        /// <summary>
        /// True for ordinary numbers, including zero and negatives. False for NaN and for both
        /// positive and negative infinity.
        /// </summary>
        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Checks run in dependency order: presentation first, then null checks for every world
        /// section, then the detailed validators. The validators can dereference those sections
        /// only because the null checks before them have passed.
        /// </summary>
        private static void ValidateVersion2(GameSaveData saveData)
        {
            if (saveData.Presentation == null)
                throw new InvalidDataException(
                    "The selected save is missing presentation metadata.");

            if (string.IsNullOrWhiteSpace(saveData.Presentation.DisplayName))
                throw new InvalidDataException(
                    "The selected save has no display name.");

            // The length test comes before indexing, so the eight byte reads below cannot go out
            // of range; an empty preview fails here.
            if (saveData.Presentation.PreviewPng == null ||
                saveData.Presentation.PreviewPng.Length < 8)
                throw new InvalidDataException(
                    "The selected save has no valid viewscreen preview.");

            if (saveData.Presentation.Statistics == null)
                throw new InvalidDataException(
                    "The selected save is missing summary statistics.");

            byte[] preview = saveData.Presentation.PreviewPng;

            // Compares the first eight bytes with the fixed PNG file signature. Only this header
            // is checked, not the image data after it.
            bool validPngSignature =
                preview[0] == 137 &&
                preview[1] == 80 &&
                preview[2] == 78 &&
                preview[3] == 71 &&
                preview[4] == 13 &&
                preview[5] == 10 &&
                preview[6] == 26 &&
                preview[7] == 10;

            if (!validPngSignature)
                throw new InvalidDataException(
                    "The selected save contains an invalid viewscreen preview.");

            SaveStatisticsData summary = saveData.Presentation.Statistics;

            // Health must lie in 0 to 100 inclusive.
            if (summary.PlayerHealth < 0 || summary.PlayerHealth > 100)
                throw new InvalidDataException(
                    $"The selected save contains invalid summary player health {summary.PlayerHealth}.");

            if (summary.FriendlyUnits < 0 ||
                summary.HostileUnits < 0 ||
                summary.LivingBuildings < 0 ||
                summary.ActiveStars < 0)
            {
                throw new InvalidDataException(
                    "The selected save contains invalid negative summary counts.");
            }

            // The NaN tests are needed because NaN < 0 is false. Positive infinity also passes the
            // sign test, so infinities are rejected explicitly.
            if (summary.FriendlyStoredResources < 0.0f ||
                summary.HostileStoredResources < 0.0f ||
                float.IsNaN(summary.FriendlyStoredResources) ||
                float.IsNaN(summary.HostileStoredResources) ||
                float.IsInfinity(summary.FriendlyStoredResources) ||
                float.IsInfinity(summary.HostileStoredResources))
            {
                throw new InvalidDataException(
                    "The selected save contains invalid summary resource values.");
            }

            // Each section is checked for null even though GameSaveData initialises them, because
            // an object read from a file can still carry null in any of them.
            if (saveData.Session == null)
                throw new InvalidDataException(
                    "The selected save is missing session state.");

            if (saveData.Player == null)
                throw new InvalidDataException(
                    "The selected save is missing player state.");

            if (saveData.Camera == null)
                throw new InvalidDataException(
                    "The selected save is missing camera state.");

            if (saveData.Terrain == null)
                throw new InvalidDataException(
                    "The selected save is missing terrain state.");

            if (saveData.Fog == null)
                throw new InvalidDataException(
                    "The selected save is missing fog state.");

            if (saveData.Buildings == null)
                throw new InvalidDataException(
                    "The selected save is missing building state.");

            if (saveData.Walls == null)
                throw new InvalidDataException(
                    "The selected save is missing wall state.");

            if (saveData.Mountains == null)
                throw new InvalidDataException(
                    "The selected save is missing mountain state.");

            if (saveData.Trees == null)
                throw new InvalidDataException(
                    "The selected save is missing tree state.");

            if (saveData.Stars == null)
                throw new InvalidDataException(
                    "The selected save is missing star-pool state.");

            if (saveData.HostileCollectors == null)
                throw new InvalidDataException(
                    "The selected save is missing hostile collector state.");

            if (saveData.FriendlyCollectors == null)
                throw new InvalidDataException(
                    "The selected save is missing friendly collector state.");

            // Session checks receive the game time as well, so both values are judged together.
            ValidateSession(
                saveData.Session,
                saveData.GameTimeTicks);

            ValidateCamera(saveData.Camera);

            PlayerSaveSystem.ValidateRestoreData(
                saveData.Player);

            // Terrain and fog are validated detached from the live systems, against the saved
            // dimensions rather than the current world size. The world is rebuilt to those saved
            // dimensions on load.
            TerrainSystem.ValidateDetachedRestoreData(
                saveData.Terrain,
                saveData.WorldWidthInTiles,
                saveData.WorldHeightInTiles);

            FogOfWarSystem.ValidateDetachedRestoreData(
                saveData.Fog,
                saveData.WorldWidthInTiles,
                saveData.WorldHeightInTiles);

            WorldObjectSaveSystem.ValidateRestoreData(
                saveData.Buildings,
                saveData.Walls,
                saveData.Mountains,
                saveData.Trees);

            // Stars are validated before collectors. Collector validation also receives the star
            // and building data, the same arguments RestoreCollectors gets on load.
            MyFourthGame.Game.GameObjects.StarPool.ValidateRestoreData(
                saveData.Stars);

            CollectorSaveSystem.ValidateRestoreData(
                saveData.HostileCollectors,
                saveData.FriendlyCollectors,
                saveData.Stars,
                saveData.Buildings);
        }
    }
}
