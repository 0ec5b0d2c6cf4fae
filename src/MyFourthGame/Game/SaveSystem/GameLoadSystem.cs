/*
 * Loads a saved match in two phases. PrepareLoad reads the file and validates it without touching
 * the live world. RestorePreparedWorld then tears down and rebuilds the live systems from the
 * checked snapshot. LoadGame chains the two, so a read or validation failure throws before
 * anything is cleared. The restore cancels interaction state, empties the pools and rebuilds the
 * world at the saved size. It then applies each section in a fixed order and finally refreshes the
 * caches and GPU data.
 */
using System;
using MyFourthGame.Engine.Cameras;
using MyFourthGame.Engine.Input;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Engine.Rendering.OpenGL;
using MyFourthGame.Game.GameObjects;
using MyFourthGame.Game.GameSystems;

namespace MyFourthGame.Game.SaveSystem
{
    /// <summary>
    /// Main transaction for Load Game. Mutable world systems are prepared
    /// only after the selected save has fully validated.
    /// </summary>
    public static class GameLoadSystem
    {
        /// <summary>
        /// Returns a validated snapshot and leaves the live world unchanged, so a caller can
        /// inspect or reject the save before committing to a restore.
        /// </summary>
        public static GameSaveData PrepareLoad(string saveFilePath)
        {
            // A null, empty or whitespace-only path is rejected before any file access.
            if (string.IsNullOrWhiteSpace(saveFilePath))
                throw new ArgumentException(
                    "An Ai Command save-file path is required.",
                    nameof(saveFilePath));

            GameSaveData saveData = GameSaveSystem.ReadSave(saveFilePath);

            // Throws on the first failed check, so nothing is returned for a bad save.
            GameLoadValidationSystem.Validate(saveData);

            return saveData;
        }

        public static void LoadGame(string saveFilePath)
        {
            // PrepareLoad completes before RestorePreparedWorld starts, so a bad file leaves the
            // current match untouched.
            RestorePreparedWorld(PrepareLoad(saveFilePath));
        }

        /// <summary>
        /// Drops everything tied to interaction in the previous session: drags, placement and map
        /// tools, editor undo history, input state, consumed-click flags and live bullets. None of
        /// it then carries over into the restored world.
        /// </summary>
        private static void PrepareLiveWorldForRestore()
        {
            Core.DragSystem.ResetForNewGame();

            if (PlacementSystem.IsPlacing)
                PlacementSystem.Cancel();

            MapPlacementSystem.CancelAllTools();

            MapEditorUndoSystem.Clear();

            InputManager.ResetAll();

            // Consumed-click flags are cleared after all tools have been cancelled, so the first
            // click in the restored world is not swallowed by a flag left from before.
            PlacementSystem.ResetClickConsumed();
            MapPlacementSystem.ResetClickConsumed();
            Core.DragSystem.ResetClickConsumed();

            BulletPool.Clear();
        }

        /// <summary>
        /// Clears transient camera motion and state, then writes back the zoom, the three positions
        /// and the velocity exactly as saved. FollowStyle is assigned after State.Reset, so the
        /// saved style is the value left in place; the int was checked against the enum during
        /// validation.
        /// </summary>
        private static void RestoreCamera(CameraSaveData saveData)
        {
            CameraSystem.Instance.ResetTransient();
            CameraSystem.Instance.State.Reset();

            Core.Camera.SetZoom(saveData.Zoom);

            Core.Camera.Position = saveData.Position;
            Core.Camera.PreviousPosition = saveData.PreviousPosition;
            Core.Camera.CurrentPosition = saveData.CurrentPosition;
            Core.Camera.Velocity = saveData.Velocity;

            CameraSystem.Instance.State.FollowStyle =
                (CameraFollowStyle)saveData.FollowStyle;
        }

        /// <summary>
        /// Runs after every restore step. The power cache is invalidated and then rebuilt from the
        /// restored buildings. The minimap is reset with terrain and fog marked dirty, and
        /// structure and star GPU data are flagged for a full refresh. The scenery buffer is
        /// rebuilt only when the renderer is the OpenGL one.
        /// </summary>
        private static void FinalizeRestoredWorld()
        {
            BaseInfrastructureSystem.InvalidatePowerCache();
            BaseInfrastructureSystem.EnsurePowerCache();

            MiniMapRenderer.ResetForNewGame();
            MiniMapRenderer.MarkTerrainDirty();
            MiniMapRenderer.MarkAllFogDirty();

            StructureGpuChangeTracker.RequestFullReset();
            MyFourthGame.Game.GameObjects.StarPool.MarkAllActiveStarsDirty();

            if (MyFourthGame.Engine.Main.Core.Renderer is OpenGLRenderer gpuRenderer)
                gpuRenderer.BuildPersistentSceneryBuffer();
        }

        /// <summary>
        /// Applies a previously validated snapshot to the live world.
        /// </summary>
        private static void RestorePreparedWorld(GameSaveData saveData)
        {
            // Validated again here, so the live world is never cleared on the strength of an
            // unchecked object.
            GameLoadValidationSystem.Validate(saveData);

            // Checked before any clearing, because PlayerSaveSystem.Restore later writes into this
            // existing player instance.
            if (MyFourthGame.Engine.Main.Core.Player1 == null)
                throw new InvalidOperationException(
                    "Cannot restore the prepared save because the live player instance is missing.");

            PrepareLiveWorldForRestore();

            // Pools and infrastructure are emptied before RebuildWorldForLoad, so no object from
            // the old match survives into the new world.
            CollectorSaveSystem.ClearCollectorsForLoad();
            WorldObjectSaveSystem.ClearWorldObjectsForLoad();

            BaseInfrastructureSystem.Reset();
            MyFourthGame.Game.GameObjects.StarPool.Clear();

            Core.RebuildWorldForLoad(
                saveData.WorldWidthInTiles,
                saveData.WorldHeightInTiles);

            // Terrain is applied after the rebuild, which sets the same tile dimensions the
            // terrain arrays were validated against.
            Core.Terrain.RestoreSaveState(saveData.Terrain);

            WorldObjectSaveSystem.RestoreWorldObjects(
                saveData.Buildings,
                saveData.Walls,
                saveData.Mountains,
                saveData.Trees);

            MyFourthGame.Game.GameObjects.StarPool.RestoreSaveState(saveData.Stars);

            // Collector restore is given the star and building data, so it runs after both the
            // star pool and the world objects are rebuilt.
            CollectorSaveSystem.RestoreCollectors(
                saveData.HostileCollectors,
                saveData.FriendlyCollectors,
                saveData.Stars,
                saveData.Buildings);

            PlayerSaveSystem.Restore(MyFourthGame.Engine.Main.Core.Player1, saveData.Player);

            Core.FogOfWar.RestoreSaveState(saveData.Fog);

            Core.RestorePersistentSessionState(
                saveData.GameTimeTicks,
                saveData.Session.PlayerPathfindingLevel,
                saveData.Session.AiPathfindingLevel,
                saveData.Session.StarsRemaining,
                saveData.Session.StarSpawnDue,
                saveData.Session.BotSpawnDue,
                saveData.Session.BotMoveLocked,
                saveData.Session.BotMoveLockEndGameTimeTicks,
                saveData.Session.BotMoveLockCooldownEndGameTimeTicks,
                saveData.Session.HudVisible);

            FactionEconomySystem.RestoreSaveState(
                saveData.Session.PlayerStartingStarCreditsRemaining,
                saveData.Session.AiStartingStarCreditsRemaining);

            // Camera restore and the final refresh come last, once every world system holds
            // restored data.
            RestoreCamera(saveData.Camera);

            FinalizeRestoredWorld();
        }
    }
}
