/*
 * Drives the map editor's tools each frame. The placement tool shows a ghost that follows the
 * mouse and snaps to the 16-pixel grid. The ghost is checked against world bounds, impassable
 * tiles, buildings, walls, scenery, the player, bots and stars. Three drag brushes paint grass,
 * paint a sampled terrain level, or raise and lower terrain. All tool state lives in static fields
 * shared by Update, HandleClick, Place and the cancel methods, and CurrentToolMode picks which
 * branch of Update runs. Update must run before HandleClick in a frame so that Place sees a
 * validity result for the current mouse position. Each brush stroke and placement is wrapped in
 * one MapEditorUndoSystem action, and MiniMapController separately turns minimap clicks into
 * absolute camera jumps and drags into world-space camera deltas.
 */
using System;
using MyFourthGame.Engine.Audio;
using MyFourthGame.Engine.Input;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering.OpenGL;
using MyFourthGame.Engine.Terrain;

namespace MyFourthGame.Game.GameSystems
{
    /// <summary>
    /// Holds one editor session at a time: at most one ghost and at most one open brush undo
    /// action, both tracked by the static fields below.
    /// </summary>
    public static class MapPlacementSystem
    {
        private const float CLEARANCE = 20f;
        /// <summary>
        /// True only after a BeginPlacement with a known type, until Cancel, a brush pick or an
        /// unknown type clears it. HandleClick ignores clicks while it is false.
        /// </summary>
        public static bool IsPlacing { get; private set; }
        /// <summary>
        /// The object previewed under the mouse. After a successful Place this same instance is
        /// added to a scenery list and a fresh ghost replaces it, so the placed object stops
        /// following the mouse.
        /// </summary>
        public static IPlaceable? Ghost { get; private set; }
        /// <summary>
        /// Selects which branch of Update runs. None also serves as the idle state, from which a
        /// fresh left click outside the minimap starts a sculpt stroke.
        /// </summary>
        public static MapToolMode CurrentToolMode = MapToolMode.None;
        /// <summary>
        /// Written only by Update from CheckPlacementValidity, so Place acts on the result of the
        /// last Update call rather than on a fresh check.
        /// </summary>
        public static bool IsPlacementValid { get; private set; } = false;
        /// <summary>
        /// Set when the ghost touches a bot. This does not make the placement invalid, but Place
        /// uses it to flag those bots to be pushed away.
        /// </summary>
        public static bool HasBotOverlap { get; private set; } = false;
        /// <summary>
        /// Set when the ghost touches an active star; unlike a bot overlap, this makes the
        /// placement invalid.
        /// </summary>
        public static bool HasStarOverlap { get; private set; } = false;
        /// <summary>
        /// Raised by tools that used the mouse this frame. Within this class only
        /// ResetClickConsumed lowers it, so it stays raised until that reset is called.
        /// </summary>
        public static bool ClickConsumedThisFrame { get; set; } = false;
        /// <summary>
        /// Placement and the two picked brushes are entered through BeginPlacement and BeginBrush.
        /// TerrainSculptBrush is entered only from None, by a left press in Update.
        /// </summary>
        public enum MapToolMode
        {
            None,
            Placement,
            GrassBrush,
            TerrainSampleBrush,
            TerrainSculptBrush
        }
        public static void ResetClickConsumed() => ClickConsumedThisFrame = false;
        public static void UpdateClickConsumption()
        {
        }

        /// <summary>
        /// Maps a type name to a fresh ghost with a new Guid id and a sprite from MAPHUDSystem. An
        /// unknown name leaves Ghost null and IsPlacing false while CurrentToolMode is still
        /// Placement. In that state Update's placement branch returns early, no sculpt stroke can
        /// start and clicks are ignored.
        /// </summary>
        public static void BeginPlacement(string type)
        {
            // Fresh terrain-depth stroke whenever ANY tool is picked
            ResetTerrainDepthBrush();

            CurrentToolMode = MapToolMode.Placement;
            IsPlacing = true;
            // Cleared before the lookup so an unknown type cannot leave the previous ghost in
            // place.
            Ghost = null;

            if (type == "MountainUp")
            {
                Ghost = new GameObjects.MountainUp(Guid.NewGuid().ToString(), MAPHUDSystem.MountainUP);
            }
            else if (type == "MountainDown")
            {
                Ghost = new GameObjects.MountainDown(Guid.NewGuid().ToString(), MAPHUDSystem.MountainDOWN);
            }
            else if (type == "MountainLeft")
            {
                Ghost = new GameObjects.MountainLeft(Guid.NewGuid().ToString(), MAPHUDSystem.MountainLEFT);
            }
            else if (type == "MountainRight")
            {
                Ghost = new GameObjects.MountainRight(Guid.NewGuid().ToString(), MAPHUDSystem.MountainRIGHT);
            }
            else if (type == "TreeTall1")
            {
                Ghost = new GameObjects.TreeGreenTall1(Guid.NewGuid().ToString(), MAPHUDSystem.TreeTall1);
            }
            else if (type == "TreeTall2")
            {
                Ghost = new GameObjects.TreeGreenTall2(Guid.NewGuid().ToString(), MAPHUDSystem.TreeTall2);
            }
            else if (type == "TreeBatch1")
            {
                Ghost = new GameObjects.TreeGreenBatch1(Guid.NewGuid().ToString(), MAPHUDSystem.TreeBatch1);
            }
            else if (type == "TreeTall3")
            {
                Ghost = new GameObjects.TreeGreenTall3(Guid.NewGuid().ToString(), MAPHUDSystem.TreeTall3);
            }
            else
            {
                // invalid type
                IsPlacing = false;
            }
        }

        /// <summary>
        /// Switches to a drag brush and drops any placement ghost. Only GrassBrush and
        /// TerrainSampleBrush are recognised. Any other name falls back to None, the state in which
        /// a fresh left click starts a sculpt stroke.
        /// </summary>
        public static void BeginBrush(string brushName)
        {
            ClickConsumedThisFrame = true;
            IsPlacing = false;
            Ghost = null;
            // Fresh terrain-depth stroke whenever ANY tool is picked
            ResetTerrainDepthBrush();
            switch (brushName)
            {
                case "GrassBrush":
                    CurrentToolMode = MapToolMode.GrassBrush;
                    break;
                case "TerrainSampleBrush":
                    CurrentToolMode = MapToolMode.TerrainSampleBrush;
                    break;
                default:
                    CurrentToolMode = MapToolMode.None;
                    break;
            }
        }

        // Terrain-depth editor brush state
        private static int _sampledTerrainLevel = 0;
        /// <summary>
        /// Set by the first in-bounds stamp of the sample brush. Releasing the mouse does not clear
        /// it, so later strokes keep painting the first sampled level. It is cleared only by
        /// ResetTerrainDepthBrush, which runs on a tool pick, a cancel, a sculpt release or editor
        /// exit.
        /// </summary>
        private static bool _terrainLevelSampled = false;

        // Terrain-level sculpt brush tool state
        private static bool _terrainSculptRaises = false;

        /// <summary>
        /// Resets the brush-session state between strokes.
        /// </summary>
        private static void ResetTerrainDepthBrush()
        {
            // This reset does not touch _brushUndoActionActive. Undo commits happen separately, as
            // in the release branches and CancelAllTools.
            _sampledTerrainLevel = 0;
            _terrainLevelSampled = false;
            _terrainSculptRaises = false;
            // -1 matches no real tile, so the next stamp always counts as a new tile.
            _lastTerrainBrushTileX = -1;
            _lastTerrainBrushTileY = -1;
        }

        /// <summary>
        /// Last tile stamped by the sample or sculpt brush. A brush stamps only when the mouse
        /// reaches a different tile, so holding still does not restamp.
        /// </summary>
        private static int _lastTerrainBrushTileX = -1;
        private static int _lastTerrainBrushTileY = -1;
        /// <summary>
        /// True while a brush stroke has an undo action open through BeginAction. Each brush branch
        /// commits it on mouse release, so a whole drag undoes as one step.
        /// </summary>
        private static bool _brushUndoActionActive = false;

        /// <summary>
        /// Runs once per frame. Exactly one tool branch runs, chosen by CurrentToolMode after the
        /// idle-to-sculpt switch. Every brush branch returns early while the cursor is over the
        /// minimap, so no brush stamp lands under it.
        /// </summary>
        public static void Update()
        {
            // Editor modes work only while the map editor is active.
            if (!Core.IsMapEditorActive)
            {
                // Leaving the editor drops the sampled level and tile memory, so the next session
                // starts with nothing sampled.
                ResetTerrainDepthBrush();
                return;
            }

            // Click-lock: if this click belongs to the editor's minimap, the
            // minimap owns it — no tool may treat it as a map action.
            bool mapEditorClickOnMinimap = Core.MinimapOverrideActive || Core.IsMouseOverMinimap(
                InputManager.MousePosition.X, InputManager.MousePosition.Y);

            // Terrain-sculpt tool: start a new stroke on a fresh click outside the
            // minimap
            if (CurrentToolMode == MapToolMode.None
                && InputManager.WasMouseJustPressed(MouseButton.Left)
                && !mapEditorClickOnMinimap)
            {
                // Shift held = raise; otherwise = lower.
                _terrainSculptRaises = InputManager.IsKeyDown(KeyCode.LeftShift)
                                       || InputManager.IsKeyDown(KeyCode.RightShift);
                // Forgetting the last tile makes the press tile count as new. The sculpt branch
                // below runs in this same frame, so the first stamp lands on the press frame.
                _lastTerrainBrushTileX = -1;
                _lastTerrainBrushTileY = -1;
                // Raise or lower is fixed at press time; pressing or releasing Shift mid-drag does
                // not change this stroke.
                CurrentToolMode = MapToolMode.TerrainSculptBrush;
            }

            if (CurrentToolMode == MapToolMode.TerrainSampleBrush)
            {
                // Release ends the stroke: the undo action is committed and the last tile
                // forgotten, but the sampled level is kept and sample mode stays selected.
                if (!InputManager.IsMouseDown(MouseButton.Left))
                {
                    if (_brushUndoActionActive) { MapEditorUndoSystem.CommitAction(); _brushUndoActionActive = false; }
                    _lastTerrainBrushTileX = -1;
                    _lastTerrainBrushTileY = -1;
                    return;
                }
                if (mapEditorClickOnMinimap) return;
                // First stamp: sample the terrain at the clicked tile
                Vector3 mousePosForTerrain = Core.Camera.ScreenToWorld(
                    new FloatPoint(InputManager.MousePosition.X, InputManager.MousePosition.Y));
                Core.Terrain.WorldToTile(mousePosForTerrain.X, mousePosForTerrain.Y,
                                         out int sampleTileX, out int sampleTileY);
                // Off-map tiles are skipped before sampling or opening an undo action. A stroke
                // that starts off the map therefore samples the first in-bounds tile it reaches.
                if (sampleTileX < 0 || sampleTileY < 0
                    || sampleTileX >= TerrainSystem.WidthInTiles
                    || sampleTileY >= TerrainSystem.HeightInTiles)
                    return;
                if (!_terrainLevelSampled)
                {
                    _sampledTerrainLevel = Core.Terrain.GetSignedTerrainLevel(sampleTileX, sampleTileY);
                    _terrainLevelSampled = true;
                }
                if (!_brushUndoActionActive)
                {
                    MapEditorUndoSystem.BeginAction();
                    _brushUndoActionActive = true;
                }
                // Example: a drag over tiles (3,4), (3,4), (4,4) stamps twice, once for each
                // change of tile.
                if (sampleTileX != _lastTerrainBrushTileX || sampleTileY != _lastTerrainBrushTileY)
                {
                    // Applies the stored level from the first sample rather than re-reading the
                    // tile under the cursor.
                    MapBrushSystem.ApplyTerrainLevelBrushAtWorld(
                        mousePosForTerrain.X, mousePosForTerrain.Y, _sampledTerrainLevel);
                    _lastTerrainBrushTileX = sampleTileX;
                    _lastTerrainBrushTileY = sampleTileY;
                }
                ClickConsumedThisFrame = true;
            }
            else if (CurrentToolMode == MapToolMode.TerrainSculptBrush)
            {
                // Unlike the sample brush, release also returns to None, so the next press outside
                // the minimap starts a new stroke with a fresh Shift reading.
                if (!InputManager.IsMouseDown(MouseButton.Left))
                {
                    // Release: commit the stroke and reset
                    if (_brushUndoActionActive) { MapEditorUndoSystem.CommitAction(); _brushUndoActionActive = false; }
                    ResetTerrainDepthBrush();
                    CurrentToolMode = MapToolMode.None;
                    return;
                }
                if (mapEditorClickOnMinimap) return;
                // First stamp opens the undo action; per-tile de-dup mirrors the
                // sample brush
                if (!_brushUndoActionActive)
                {
                    MapEditorUndoSystem.BeginAction();
                    _brushUndoActionActive = true;
                }
                Vector3 sculptPos = Core.Camera.ScreenToWorld(
                    new FloatPoint(InputManager.MousePosition.X, InputManager.MousePosition.Y));
                Core.Terrain.WorldToTile(sculptPos.X, sculptPos.Y,
                                         out int sculptTileX, out int sculptTileY);
                // Each tile steps once per entry. Going from tile A to B and back to A steps A a
                // second time, because only the most recent tile is remembered.
                if (sculptTileX != _lastTerrainBrushTileX || sculptTileY != _lastTerrainBrushTileY)
                {
                    MapBrushSystem.AdjustTerrainLevelBrushAtWorld(
                        sculptPos.X, sculptPos.Y, _terrainSculptRaises ? +1 : -1);
                    _lastTerrainBrushTileX = sculptTileX;
                    _lastTerrainBrushTileY = sculptTileY;
                }
                ClickConsumedThisFrame = true;
            }
            else if (CurrentToolMode == MapToolMode.GrassBrush)
            {
                // The grass brush keeps no tile memory and stays selected after release; only its
                // undo action ends.
                if (!InputManager.IsMouseDown(MouseButton.Left))
                {
                    if (_brushUndoActionActive) { MapEditorUndoSystem.CommitAction(); _brushUndoActionActive = false; }
                    return;
                }
                if (mapEditorClickOnMinimap) return;
                if (!_brushUndoActionActive)
                {
                    MapEditorUndoSystem.BeginAction();
                    _brushUndoActionActive = true;
                }
                Vector3 mousePos = Core.Camera.ScreenToWorld(
                    new FloatPoint(InputManager.MousePosition.X, InputManager.MousePosition.Y));
                // Stamps on every held frame, even when the mouse has not moved.
                MapBrushSystem.ApplyGrassBrushAtWorld(mousePos.X, mousePos.Y);
                ClickConsumedThisFrame = true;
            }
            else // Placement mode (or anything else not handled above)
            {
                // Also covers the Placement mode left by an unknown type, where Ghost is null.
                if (!IsPlacing || Ghost == null) return;

                Vector3 mousePos = Core.Camera.ScreenToWorld(
                    new FloatPoint(InputManager.MousePosition.X, InputManager.MousePosition.Y));

                // Centres the ghost on the cursor before snapping.
                Vector3 ghostPos = new Vector3(mousePos.X - Ghost.Width * 0.5f, mousePos.Y - Ghost.Height * 0.5f, 0);

                // Tile counts use integer division, so a 40-pixel side counts as 2 tiles, an even
                // count.
                int tilesWide = Ghost.Width / 16;
                int tilesHigh = Ghost.Height / 16;

                // Snap to center of the tile that mouse is over if both dimensions are odd (1x1, 3x3, 5x5, 7x7...)
                if ((tilesWide % 2 == 1) && (tilesHigh % 2 == 1))
                {
                    float centerX = ghostPos.X + Ghost.Width * 0.5f;
                    float centerY = ghostPos.Y + Ghost.Height * 0.5f;
                    // Odd case example: a 48x48 ghost with the mouse at (100, 70) has its centre
                    // snapped to (104, 72), giving a position of (80, 48).
                    centerX = MathF.Floor(centerX / 16f) * 16f + 8f;
                    centerY = MathF.Floor(centerY / 16f) * 16f + 8f;
                    ghostPos.X = centerX - Ghost.Width * 0.5f;
                    ghostPos.Y = centerY - Ghost.Height * 0.5f;
                }
                else
                {
                    // Snap to grid for other combinations
                    ghostPos.X = MathF.Round(ghostPos.X / 16f) * 16f;
                    // Even case example: a 32x32 ghost with the mouse at (100, 70) starts at (84,
                    // 54) and rounds to (80, 48).
                    ghostPos.Y = MathF.Round(ghostPos.Y / 16f) * 16f;
                }

                // Validity is recomputed right after moving, so IsPlacementValid matches the
                // snapped position set here.
                Ghost.WorldPosition = ghostPos;

                // Update validity
                IsPlacementValid = CheckPlacementValidity();
            }
        }

        /// <summary>
        /// Ignored unless a ghost session is active. Any button then marks the click consumed,
        /// though only left and right do anything.
        /// </summary>
        public static void HandleClick(MouseButton button)
        {
            if (!IsPlacing) return;

            ClickConsumedThisFrame = true;

            if (button == MouseButton.Left)
            {
                Place();
            }
            else if (button == MouseButton.Right)
            {
                Cancel();
            }
        }

        /// <summary>
        /// Commits the ghost only when the last validity check passed. The type name is read first
        /// because BeginPlacement later replaces Ghost with a fresh instance of the same kind for
        /// consecutive placement.
        /// </summary>
        public static void Place()
        {
            if (!IsPlacing || Ghost == null) return;

            // Check validity
            if (!IsPlacementValid) return;

            // Get ghost type for consecutive placement
            string? ghostType = null;
            if (Ghost is GameObjects.MountainUp) ghostType = "MountainUp";
            else if (Ghost is GameObjects.MountainDown) ghostType = "MountainDown";
            else if (Ghost is GameObjects.MountainLeft) ghostType = "MountainLeft";
            else if (Ghost is GameObjects.MountainRight) ghostType = "MountainRight";
            else if (Ghost is GameObjects.TreeGreenTall1) ghostType = "TreeTall1";
            else if (Ghost is GameObjects.TreeGreenTall2) ghostType = "TreeTall2";
            else if (Ghost is GameObjects.TreeGreenBatch1) ghostType = "TreeBatch1";
            else if (Ghost is GameObjects.TreeGreenTall3) ghostType = "TreeTall3";

            // Built before Ghost is handed to a list, for the bot push step further down.
            FloatRect ghostRect = new FloatRect(
                Ghost.WorldPosition.X,
                Ghost.WorldPosition.Y,
                Ghost.Width,
                Ghost.Height
            );

            // Mountains change terrain as well as the scenery list, so their undo action also
            // captures the covered tiles.
            if (Ghost is GameObjects.MountainUp || Ghost is GameObjects.MountainDown ||
                Ghost is GameObjects.MountainLeft || Ghost is GameObjects.MountainRight)
            {
                MapEditorUndoSystem.BeginAction();
                // The tile rectangle is captured before the loop below changes any tile, so undo
                // can restore the tiles as they were.
                MapEditorUndoSystem.CaptureTileArea(
                    (int)(Ghost.WorldPosition.X / 16f), (int)(Ghost.WorldPosition.Y / 16f),
                    (int)((Ghost.WorldPosition.X + Ghost.Width - 1) / 16f), (int)((Ghost.WorldPosition.Y + Ghost.Height - 1) / 16f));
                MapEditorUndoSystem.RecordCreatedFeature(Ghost);
                Core.MountainsList.Add(Ghost);

                // Rebuild the GPU scenery buffer so the placed mountain shows.
                if (Core.Renderer is OpenGLRenderer placeGl)
                {
                    placeGl.BuildPersistentSceneryBuffer();
                }

                // The -1 keeps an edge that falls exactly on a tile boundary out of the next tile.
                // A mountain at x=80 that is 32 wide covers tiles 5 and 6, not 7.
                int tileSize = 16;
                int startX = (int)(Ghost.WorldPosition.X / tileSize);
                int startY = (int)(Ghost.WorldPosition.Y / tileSize);
                int endX = (int)((Ghost.WorldPosition.X + Ghost.Width - 1) / tileSize);
                int endY = (int)((Ghost.WorldPosition.Y + Ghost.Height - 1) / tileSize);
                var affectedChunks = new System.Collections.Generic.HashSet<(int chunkX, int chunkY)>();
                for (int x = startX; x <= endX; x++)
                {
                    for (int y = startY; y <= endY; y++)
                    {
                        Core.AboveTerrain.SetTypeAt(x, y, AboveTileType.Mountain);
                        TerrainCollision.SetImpassable(x, y, true);
                        // Chunks span 32 tiles per side here, so tile (40, 5) falls in chunk (1,
                        // 0). The HashSet keeps each chunk once, however many tiles it covers.
                        int chunkX = x / 32;
                        int chunkY = y / 32;
                        if (chunkX >= 0 && chunkY >= 0 && chunkX < ChunkSystem.ChunksX && chunkY < ChunkSystem.ChunksY)
                            affectedChunks.Add((chunkX, chunkY));
                    }
                }
                foreach (var (chunkX, chunkY) in affectedChunks)
                {
                    int tileX = chunkX * 32;
                    int tileY = chunkY * 32;
                    // The chunk's first tile identifies that chunk to MarkChunkDirtyForTile.
                    Core.TerrainSystem.MarkChunkDirtyForTile(tileX, tileY);
                }
                MapEditorUndoSystem.CommitAction();
            }

            // Trees only touch the scenery list; no tiles change.
            if (Ghost is GameObjects.TreeGreenTall1 || Ghost is GameObjects.TreeGreenTall2 ||
                Ghost is GameObjects.TreeGreenBatch1 || Ghost is GameObjects.TreeGreenTall3)
            {
                MapEditorUndoSystem.BeginAction();
                MapEditorUndoSystem.RecordCreatedFeature(Ghost);
                Core.TreesList.Add(Ghost);

                // Rebuild the GPU scenery buffer so the placed tree shows.
                if (Core.Renderer is OpenGLRenderer treeGl)
                {
                    treeGl.BuildPersistentSceneryBuffer();
                }
                MapEditorUndoSystem.CommitAction();
            }

            // Flag overlapping bots to be pushed away from the placement.
            if (HasBotOverlap)
            {
                // Relies on HasBotOverlap from the last validity check, then repeats its chunk
                // scan to flag every bot the ghost rectangle intersects.
                var chunks = ChunkSystem.GetChunksOverlappingRect(ghostRect);
                foreach (var chunk in chunks)
                {
                    var candidates = chunk.BotIndices;
                    int botCount = candidates.Count;
                    for (int i = 0; i < botCount; i++)
                    {
                        int idx = candidates[i];
                        // Indices outside the pool are skipped.
                        if (idx < 0 || idx >= BotCollectorPool.Count) continue;
                        float bx = BotCollectorPool.X[idx];
                        float by = BotCollectorPool.Y[idx];
                        var botRect = new FloatRect(bx, by,
                            BotCollectorPool.Width[idx],
                            BotCollectorPool.Height[idx]);
                        if (ghostRect.Intersects(botRect))
                            BotCollectorPool.PushFromPlacement[idx] = true;
                    }
                }
            }

            SoundManager.PlayPlacementSound();

            // Consecutive placement
            if (ghostType != null)
            {
                // Restarts with a new ghost of the same type so the user can keep placing; the
                // placed instance stays in its list.
                BeginPlacement(ghostType);
                // Stay in placement mode
            }
            else
            {
                CurrentToolMode = MapToolMode.None;
                IsPlacing = false;
                Ghost = null;
            }
        }

        /// <summary>
        /// Ends placement or any brush and plays the cancel sound. It does not commit an open brush
        /// undo action; CancelAllTools does that.
        /// </summary>
        public static void Cancel()
        {
            IsPlacing = false;
            Ghost = null;
            // Reset brush/tool state fully on Cancel (terrain-depth session memory)
            ResetTerrainDepthBrush();
            CurrentToolMode = MapToolMode.None;

            SoundManager.PlayPlacementCancelSound();
        }

        /// <summary>
        /// Cancels Placement, brushes, and the terrain-adjust session together.
        /// </summary>
        public static void CancelAllTools()
        {
            // Cancel runs only while placing, so the cancel sound plays only for a live ghost;
            // otherwise the same state is reset silently.
            if (IsPlacing)
                Cancel();
            else
            {
                IsPlacing = false;
                Ghost = null;
                CurrentToolMode = MapToolMode.None;
                ResetTerrainDepthBrush();
            }
            // An undo action is open only during a held brush stroke. Committing here keeps the
            // edits made so far as one undoable step.
            if (_brushUndoActionActive) { MapEditorUndoSystem.CommitAction(); _brushUndoActionActive = false; }
            ResetClickConsumed();
        }

        /// <summary>
        /// Returns false at the first hard conflict, in this order: bad ghost values, outside the
        /// world, impassable terrain, buildings, walls, mountains, trees, the player, then active
        /// stars. Trees are skipped when the ghost is a tree, so trees may overlap trees. Bot
        /// overlap only sets HasBotOverlap and never fails the check. Both flags are reset first,
        /// so an early return leaves them false.
        /// </summary>
        private static bool CheckPlacementValidity()
        {
            HasBotOverlap = false;
            HasStarOverlap = false;

            // Safety check
            if (Ghost == null || float.IsNaN(Ghost.WorldPosition.X) || float.IsNaN(Ghost.WorldPosition.Y) ||
                float.IsNaN(Ghost.Width) || float.IsNaN(Ghost.Height) || Ghost.Width <= 0 || Ghost.Height <= 0)
                return false;

            FloatRect ghostRect = new FloatRect(
                Ghost.WorldPosition.X,
                Ghost.WorldPosition.Y,
                Ghost.Width,
                Ghost.Height
            );

            if (float.IsNaN(ghostRect.X) || float.IsNaN(ghostRect.Y) || float.IsNaN(ghostRect.Width) || float.IsNaN(ghostRect.Height) ||
                ghostRect.Width <= 0 || ghostRect.Height <= 0)
                return false;

            FloatRect fenceCheckRect = ghostRect;

            if (!PlacementValidation.IsInsideWorld(ghostRect))
                return false;

            if (TerrainCollision.IntersectsImpassable(ghostRect))
                return false;

            if (PlacementValidation.IntersectsAnyBuilding(ghostRect))
                return false;

            if (PlacementValidation.IntersectsAnyWall(ghostRect))
                return false;

            bool isGhostTree = Ghost is GameObjects.TreeGreenTall1 ||
                               Ghost is GameObjects.TreeGreenTall2 ||
                               Ghost is GameObjects.TreeGreenBatch1 ||
                               Ghost is GameObjects.TreeGreenTall3;

            foreach (IPlaceable placeable in Core.MountainsList)
            {
                if (placeable == null) continue;

                FloatRect placeableRect = new FloatRect(
                    placeable.WorldPosition.X,
                    placeable.WorldPosition.Y,
                    placeable.Width,
                    placeable.Height
                );

                // Every ghost, tree or mountain, must stay clear of every mountain.
                if (ghostRect.Intersects(placeableRect)) return false;
            }

            if (!isGhostTree)
            {
                foreach (IPlaceable placeable in Core.TreesList)
                {
                    if (placeable == null) continue;

                    FloatRect placeableRect = new FloatRect(
                        placeable.WorldPosition.X,
                        placeable.WorldPosition.Y,
                        placeable.Width,
                        placeable.Height
                    );

                    if (ghostRect.Intersects(placeableRect)) return false;
                }
            }

            FloatRect playerRect = Core.Player1.WorldBounds;
            // Placement fails while the ghost overlaps the player's current bounds.
            if (fenceCheckRect.Intersects(playerRect)) return false;

            // Overlap checks for bots (SoA) and stars (SoA) mapped to pools
            {
                // Bots are found through the chunks the ghost covers rather than the whole pool.
                // The loop keeps scanning after a hit because a bot overlap does not end the
                // check.
                var chunks = ChunkSystem.GetChunksOverlappingRect(ghostRect);
                foreach (var chunk in chunks)
                {
                    var candidates = chunk.BotIndices;
                    int botCount = candidates.Count;
                    for (int i = 0; i < botCount; i++)
                    {
                        int idx = candidates[i];
                        if (idx < 0 || idx >= BotCollectorPool.Count) continue;
                        float bx = BotCollectorPool.X[idx];
                        float by = BotCollectorPool.Y[idx];
                        var botRect = new FloatRect(bx, by,
                            BotCollectorPool.Width[idx],
                            BotCollectorPool.Height[idx]);
                        if (ghostRect.Intersects(botRect))
                            HasBotOverlap = true;
                    }
                }
            }

            {
                var chunks = ChunkSystem.GetChunksOverlappingRect(ghostRect);
                foreach (var chunk in chunks)
                {
                    var candidates = chunk.StarIndices;
                    int starCount = candidates.Count;
                    for (int i = 0; i < starCount; i++)
                    {
                        int idx = candidates[i];
                        // Inactive star slots are skipped, so only live stars block placement.
                        if (!Game.GameObjects.StarPool.GetActive(idx)) continue;
                        var pos = Game.GameObjects.StarPool.GetPosition(idx);
                        int sw = Game.GameObjects.StarPool.GetWidth(idx);
                        int sh = Game.GameObjects.StarPool.GetHeight(idx);
                        var starRect = new FloatRect(pos.X, pos.Y, sw, sh);
                        if (ghostRect.Intersects(starRect))
                        {
                            HasStarOverlap = true;
                            return false;
                        }
                    }
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Keeps drag state between frames in isDragging and the last local cursor position.
    /// </summary>
    public static class MiniMapController
    {
        private static bool isDragging = false;
        /// <summary>
        /// Last cursor position relative to the minimap's top-left corner, clamped to the minimap.
        /// </summary>
        private static IntPoint lastMousePosLocal;

        /// <summary>
        /// Order matters here. A press starts a drag, and the drag step then runs in the same frame
        /// with a zero delta, because lastMousePosLocal was just set to the cursor.
        /// </summary>
        public static void Update()
        {
            IntRect mini = InputManager.MinimapBounds;
            // A minimap with zero width or height disables all minimap input.
            if (mini.Width == 0 || mini.Height == 0) return;

            Vector3 mPosRaw = InputManager.MousePosition;
            int mx = (int)mPosRaw.X, my = (int)mPosRaw.Y;

            bool mouseInsideRect = mx >= mini.X && mx < mini.X + mini.Width &&
                                   my >= mini.Y && my < mini.Y + mini.Height;

            // The local position can be negative or past the far edge while the mouse is outside
            // the minimap.
            IntPoint mousePosLocal = new IntPoint(mx - mini.X, my - mini.Y);

            // single click → jump
            if (InputManager.WasMouseJustPressed(MouseButton.Left) && mouseInsideRect)
            {
                // Snap the viewport before jumping.
                CameraSystem.Instance.ForceViewportSnap(mousePosLocal);
                JumpTo(mousePosLocal);
                isDragging = true;
                lastMousePosLocal = mousePosLocal;

                // Minimap override is active while dragging
                Core.MinimapOverrideActive = true;
            }

            // stop dragging
            if (InputManager.WasMouseJustReleased(MouseButton.Left) && isDragging)
            {
                isDragging = false;

                Core.MinimapOverrideActive = false;
            }

            // continue dragging
            if (isDragging && InputManager.IsMouseDown(MouseButton.Left))
            {
                // clamp cursor to the minimap while dragging
                int lx = Math.Clamp(mousePosLocal.X, 0, mini.Width - 1);
                int ly = Math.Clamp(mousePosLocal.Y, 0, mini.Height - 1);
                // Example on a 200x100 minimap: a cursor at local (230, -5) clamps to (199, 0).
                IntPoint mousePosLocalClamped = new IntPoint(lx, ly);

                // when mouse is outside minimap, pause dragging; resume when mouse returns
                if (!mouseInsideRect)
                {
                    // Storing the clamped edge point means the first delta after the cursor
                    // returns is measured from where it left. Leaving at (199, 40) and returning
                    // at (190, 40) drags by -9 pixels.
                    lastMousePosLocal = mousePosLocalClamped;
                    return;
                }

                // drag pixel delta
                int deltaX = mousePosLocalClamped.X - lastMousePosLocal.X;
                int deltaY = mousePosLocalClamped.Y - lastMousePosLocal.Y;

                DragDelta(deltaX, deltaY);
                lastMousePosLocal = mousePosLocalClamped;
            }
        }

        // map click is an absolute destination in world space
        private static void JumpTo(IntPoint miniPos)
        {
            // Uses the smaller of the two axis scales so the whole world fits the minimap.
            // Example: a 200x100 minimap over a 4000x4000 world gives scales 0.05 and 0.025, so
            // 0.025 is used. A click at (50, 40) then requests a jump to world (2000, 1600).
            IntRect mini = InputManager.MinimapBounds;
            float scaleX = (float)mini.Width / TerrainSystem.WorldWidth;
            float scaleY = (float)mini.Height / TerrainSystem.WorldHeight;

            float scale = MathF.Min(scaleX, scaleY);

            float worldX = miniPos.X / scale;
            float worldY = miniPos.Y / scale;

            CameraSystem.Instance.RequestMinimapJump(new Vector3(worldX, worldY, 0));
        }

        // map drag: pixel delta converted to a world delta
        private static void DragDelta(int dx, int dy)
        {
            // Converts both the previous and the new local point to world space and requests only
            // their difference. The camera therefore moves relative to its current place instead
            // of jumping.
            IntRect mini = InputManager.MinimapBounds;

            IntPoint p0 = lastMousePosLocal;
            IntPoint p1 = new IntPoint(p0.X + dx, p0.Y + dy);

            // Both points are clamped again so a delta never reaches past the minimap edge.
            int x0 = Math.Clamp(p0.X, 0, mini.Width - 1);
            int y0 = Math.Clamp(p0.Y, 0, mini.Height - 1);
            int x1 = Math.Clamp(p1.X, 0, mini.Width - 1);
            int y1 = Math.Clamp(p1.Y, 0, mini.Height - 1);

            IntPoint mp0 = new IntPoint(x0, y0);
            IntPoint mp1 = new IntPoint(x1, y1);

            System.Drawing.Size miniSize = new System.Drawing.Size(mini.Width, mini.Height);

            Vector3 w0 = CameraSystem.Instance.MinimapToWorld(mp0, miniSize);
            Vector3 w1 = CameraSystem.Instance.MinimapToWorld(mp1, miniSize);

            Vector3 deltaWorld = new Vector3(w1.X - w0.X, w1.Y - w0.Y, 0f);

            CameraSystem.Instance.RequestMinimapDrag(deltaWorld);

            // Update stores the same value right after this call.
            lastMousePosLocal = mp1;
        }
    }
}
