/*
 * Captures the live match into a new GameSaveData without writing anything to disk. Capture checks
 * that player, terrain, fog and camera exist and that fog and terrain share the same tile size,
 * then reads each system's save state. Buildings, stars and collectors are captured once and used
 * both as stored sections and as input to the summary, so the summary always describes the saved
 * data. Session and camera values are copied from Core, the economy system and the camera system.
 */
using System;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Game.GameObjects;
using MyFourthGame.Game.GameSystems;

namespace MyFourthGame.Game.SaveSystem
{
    /// <summary>
    /// Builds the in-memory data object for the current world. This phase
    /// performs only state capture; file writing is handled separately.
    /// </summary>
    public static class GameSaveSnapshotSystem
    {
        /// <summary>
        /// Throws InvalidOperationException if a required system is missing, before any state is
        /// read.
        /// </summary>
        public static GameSaveData Capture()
        {
            if (MyFourthGame.Engine.Main.Core.Player1 == null)
                throw new InvalidOperationException(
                    "Cannot save because the player has not been initialized.");

            if (MyFourthGame.Engine.Main.Core.Terrain == null)
                throw new InvalidOperationException(
                    "Cannot save because terrain has not been initialized.");

            if (MyFourthGame.Engine.Main.Core.FogOfWar == null)
                throw new InvalidOperationException(
                    "Cannot save because fog of war has not been initialized.");

            MyFourthGame.Engine.Cameras.Camera camera =
                MyFourthGame.Engine.Main.Core.Camera
                ?? throw new InvalidOperationException(
                    "Cannot save because the camera has not been initialized.");

            // Load validates fog against the saved terrain width and height, so a mismatched pair
            // would produce an unloadable save. Capture refuses it here instead.
            if (MyFourthGame.Engine.Main.Core.FogOfWar.Width !=
                    TerrainSystem.WidthInTiles ||
                MyFourthGame.Engine.Main.Core.FogOfWar.Height !=
                    TerrainSystem.HeightInTiles)
            {
                throw new InvalidOperationException(
                    $"Cannot save because fog dimensions " +
                    $"{MyFourthGame.Engine.Main.Core.FogOfWar.Width}x{MyFourthGame.Engine.Main.Core.FogOfWar.Height} " +
                    $"do not match terrain dimensions " +
                    $"{TerrainSystem.WidthInTiles}x{TerrainSystem.HeightInTiles}.");
            }

            int widthInTiles = TerrainSystem.WidthInTiles;
            int heightInTiles = TerrainSystem.HeightInTiles;

            // Read once into locals so the same objects feed both the stored sections and
            // CapturePresentation.
            FogSaveData fogSaveData = MyFourthGame.Engine.Main.Core.FogOfWar.CaptureSaveState();
            BuildingSaveData[] buildings = WorldObjectSaveSystem.CaptureBuildings();
            StarPoolSaveData starSaveData = MyFourthGame.Game.GameObjects.StarPool.CaptureSaveState();
            CollectorPoolSaveData hostileCollectors = CollectorSaveSystem.CaptureHostileCollectors();
            CollectorPoolSaveData friendlyCollectors = CollectorSaveSystem.CaptureFriendlyCollectors();

            // The header is written with exactly the values load validation demands.
            return new GameSaveData
            {
                FormatVersion = GameSaveData.CurrentFormatVersion,
                EngineName = "My4thGame Engine",
                GameName = "Ai Command",
                SavedAtUtc = DateTime.UtcNow,

                WorldWidthInTiles = widthInTiles,
                WorldHeightInTiles = heightInTiles,
                GameTimeTicks = MyFourthGame.Engine.Main.Core.GameTime.Ticks,

                Presentation = CapturePresentation(
                    buildings,
                    hostileCollectors,
                    friendlyCollectors,
                    starSaveData),

                Session = CaptureSession(),
                Player = PlayerSaveSystem.Capture(MyFourthGame.Engine.Main.Core.Player1),
                Camera = CaptureCamera(camera),
                Terrain = MyFourthGame.Engine.Main.Core.Terrain.CaptureSaveState(),
                Fog = fogSaveData,
                Buildings = buildings,
                Walls = WorldObjectSaveSystem.CaptureWalls(),
                Mountains = WorldObjectSaveSystem.CaptureMountains(),
                Trees = WorldObjectSaveSystem.CaptureTrees(),
                Stars = starSaveData,
                HostileCollectors = hostileCollectors,
                FriendlyCollectors = friendlyCollectors
            };
        }

        /// <summary>
        /// Counts living buildings and sums their stored resources, skipping null entries, entries
        /// with Exists false and destroyed entries. For example, three buildings holding 10, 0 and
        /// 5 friendly resources, with the second destroyed, give two living buildings and 15
        /// friendly resources. Unit counts come from the collector pools and the star count from
        /// ActiveCount.
        /// </summary>
        private static SavePresentationData CapturePresentation(
            BuildingSaveData[] buildings,
            CollectorPoolSaveData hostileCollectors,
            CollectorPoolSaveData friendlyCollectors,
            StarPoolSaveData stars)
        {
            int livingBuildings = 0;
            float friendlyResources = 0.0f;
            float hostileResources = 0.0f;

            for (int i = 0; i < buildings.Length; i++)
            {
                BuildingSaveData building = buildings[i];

                if (building == null || !building.Exists || building.IsDestroyed)
                    continue;

                livingBuildings++;
                friendlyResources += building.FriendlyStoredStarResources;
                hostileResources += building.HostileStoredStarResources;
            }

            // The pending screenshot is cloned, so later changes to its buffer do not alter the
            // snapshot. Load needs a preview of at least eight bytes, so a pending screenshot must
            // exist before Capture for the save to be loadable.
            return new SavePresentationData
            {
                PreviewPng = SaveGameScreenshotSystem.HasPendingScreenshot
                    ? (byte[])SaveGameScreenshotSystem.PendingScreenshotPng.Clone()
                    : Array.Empty<byte>(),
                Statistics = new SaveStatisticsData
                {
                    PlayerHealth = MyFourthGame.Engine.Main.Core.Player1.HP,
                    FriendlyUnits = friendlyCollectors.Count,
                    HostileUnits = hostileCollectors.Count,
                    LivingBuildings = livingBuildings,
                    ActiveStars = stars.ActiveCount,
                    FriendlyStoredResources = friendlyResources,
                    HostileStoredResources = hostileResources
                }
            };
        }

        /// <summary>
        /// Copies counters and flags from Core and FactionEconomySystem. Pathfinding levels pass
        /// through a byte cast, so only 0 to 255 is stored, and the lock end times are stored as
        /// tick counts.
        /// </summary>
        private static SessionSaveData CaptureSession()
        {
            return new SessionSaveData
            {
                PlayerPathfindingLevel = (byte)MyFourthGame.Engine.Main.Core.PlayerPathfindingLevel,
                AiPathfindingLevel = (byte)MyFourthGame.Engine.Main.Core.AiPathfindingLevel,

                PlayerStartingStarCreditsRemaining =
                    MyFourthGame.Game.GameSystems.FactionEconomySystem.PlayerStartingStarCreditsRemaining,

                AiStartingStarCreditsRemaining =
                    MyFourthGame.Game.GameSystems.FactionEconomySystem.AiStartingStarCreditsRemaining,

                StarsRemaining = MyFourthGame.Engine.Main.Core.StarsRemaining,
                StarSpawnDue = MyFourthGame.Engine.Main.Core.StarSpawnDue,
                BotSpawnDue = MyFourthGame.Engine.Main.Core.BotSpawnDue,
                BotMoveLocked = MyFourthGame.Engine.Main.Core.botMoveLocked,

                BotMoveLockEndGameTimeTicks =
                    MyFourthGame.Engine.Main.Core.BotMoveLockEndGameTime.Ticks,

                BotMoveLockCooldownEndGameTimeTicks =
                    MyFourthGame.Engine.Main.Core.BotMoveLockCooldownEndGameTime.Ticks,

                HudVisible = MyFourthGame.Engine.Main.Core.HUDVisible
            };
        }

        /// <summary>
        /// FollowStyle is stored as its int value; load checks it with Enum.IsDefined and casts it
        /// back to CameraFollowStyle.
        /// </summary>
        private static CameraSaveData CaptureCamera(
            MyFourthGame.Engine.Cameras.Camera camera)
        {
            return new CameraSaveData
            {
                Position = camera.Position,
                PreviousPosition = camera.PreviousPosition,
                CurrentPosition = camera.CurrentPosition,
                Velocity = camera.Velocity,
                Zoom = camera.Zoom,
                FollowStyle = (int)CameraSystem.Instance.State.FollowStyle
            };
        }
    }
}
