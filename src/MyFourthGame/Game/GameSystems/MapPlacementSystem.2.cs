/*
 * Runs the map editor's tools each frame: placing mountain and tree ghosts, painting grass, and a
 * terrain depth brush that reads the top-layer palette under a click and paints one step deeper
 * while the button stays down. All state is static and shared. CurrentToolMode picks which branch
 * of Update runs, IsPlacing and Ghost describe a pending placement, and ClickConsumedThisFrame
 * tells other input code that a tool used the mouse. Update snaps and validates the ghost, then
 * HandleClick or Place commits it with undo records and at once starts a fresh ghost of the same
 * kind. Brush strokes open one undo action per stroke and commit it on release or in
 * CancelAllTools.
 */
using System;
using MyFourthGame.Game.GameSystems;
using MyFourthGame.Engine.Main;
using Input = MyFourthGame.Engine.Input;
using Math = MyFourthGame.Engine.Math;
using Audio = MyFourthGame.Engine.Audio;
using Rendering = MyFourthGame.Engine.Rendering;
using Terrain = MyFourthGame.Engine.Terrain;

namespace MyFourthGame.Game.GameSystems
{
    public static class MapPlacementSystem
    {
        /// <summary>
        /// True while a ghost follows the cursor. BeginPlacement clears it again when the type
        /// string matches no known kind.
        /// </summary>
        public static bool IsPlacing { get; private set; } = false;
        /// <summary>
        /// Holds the result of the last CheckPlacementValidity run from Update. Place refuses while
        /// it is false, so a ghost must be validated at least once before it can be placed.
        /// </summary>
        public static bool IsPlacementValid { get; private set; } = false;
        /// <summary>
        /// The preview object. On a successful Place this same instance is added to the mountain or
        /// tree list, and a new instance becomes the next ghost.
        /// </summary>
        public static IPlaceable Ghost { get; private set; } = null;

        public enum MapToolMode
        {
            None,
            Placement,
            GrassBrush,
            TerrainDepthBrush,
        }

        /// <summary>
        /// Public field that decides which Update branch runs. Only in None can a left click start
        /// the terrain depth brush.
        /// </summary>
        public static MapToolMode CurrentToolMode = MapToolMode.None;

        /// <summary>
        /// Set when a bot intersects the ghost. It does not make placement invalid, but Place uses
        /// it to flag the overlapping bots.
        /// </summary>
        public static bool HasBotOverlap { get; private set; } = false;
        public static bool HasStarOverlap { get; private set; } = false;
        /// <summary>
        /// Set whenever a tool uses the mouse this frame and cleared by ResetClickConsumed, so
        /// other handlers can skip the same click.
        /// </summary>
        public static bool ClickConsumedThisFrame { get; set; } = false;

        /// <summary>
        /// Palette index the depth brush paints, one above the sampled top palette. It is 0 and
        /// unsampled after a reset.
        /// </summary>
        private static byte _terrainDepthBrushPalette;
        private static bool _terrainDepthBrushSampled;
        /// <summary>
        /// Shared by both brushes so that each stroke's single BeginAction is matched by exactly
        /// one CommitAction.
        /// </summary>
        private static bool _brushUndoActionActive;
        private const float CLEARANCE = 20f;
        /// <summary>
        /// Last tile painted by the depth brush. The -1 sentinel never equals a real tile index, so
        /// the first tile of a stroke always paints.
        /// </summary>
        private static int _lastTerrainBrushTileX = -1;
        private static int _lastTerrainBrushTileY = -1;

        public static void ResetClickConsumed()
        {
            ClickConsumedThisFrame = false;
        }

        public static void UpdateClickConsumption()
        {
        }

        /// <summary>
        /// Returns the depth brush to its unsampled state. It leaves the tool mode and the open
        /// undo action untouched, so callers handle those themselves.
        /// </summary>
        private static void ResetTerrainDepthBrush()
        {
            _terrainDepthBrushPalette = 0;
            _terrainDepthBrushSampled = false;
            _lastTerrainBrushTileX = -1;
            _lastTerrainBrushTileY = -1;
        }

        /// <summary>
        /// Creates the ghost with a fresh GUID id and its HUD image. An unknown type leaves
        /// IsPlacing false and Ghost null while the mode stays Placement, so Update returns before
        /// the snapping code.
        /// </summary>
        public static void BeginPlacement(string type)
        {
            ResetTerrainDepthBrush();
            CurrentToolMode = MapToolMode.Placement;
            IsPlacing = true;
            Ghost = null;
            // Matching is exact and case-sensitive, and it uses the same strings that Place passes
            // back when it requeues.
            if (type == "MountainUp")
                Ghost = new GameObjects.MountainUp(Guid.NewGuid().ToString(), MAPHUDSystem.MountainUP);
            else if (type == "MountainDown")
                Ghost = new GameObjects.MountainDown(Guid.NewGuid().ToString(), MAPHUDSystem.MountainDOWN);
            else if (type == "MountainLeft")
                Ghost = new GameObjects.MountainLeft(Guid.NewGuid().ToString(), MAPHUDSystem.MountainLEFT);
            else if (type == "MountainRight")
                Ghost = new GameObjects.MountainRight(Guid.NewGuid().ToString(), MAPHUDSystem.MountainRIGHT);
            else if (type == "TreeTall1")
                Ghost = new GameObjects.TreeGreenTall1(Guid.NewGuid().ToString(), MAPHUDSystem.TreeTall1);
            else if (type == "TreeTall2")
                Ghost = new GameObjects.TreeGreenTall2(Guid.NewGuid().ToString(), MAPHUDSystem.TreeTall2);
            else if (type == "TreeBatch1")
                Ghost = new GameObjects.TreeGreenBatch1(Guid.NewGuid().ToString(), MAPHUDSystem.TreeBatch1);
            else if (type == "TreeTall3")
                Ghost = new GameObjects.TreeGreenTall3(Guid.NewGuid().ToString(), MAPHUDSystem.TreeTall3);
            else
                IsPlacing = false;
        }

        /// <summary>
        /// Marks the click consumed, drops any ghost, and selects the grass brush. Any other name
        /// turns every tool off. An open brush undo action is not committed here.
        /// </summary>
        public static void BeginBrush(string brushName)
        {
            ClickConsumedThisFrame = true;
            IsPlacing = false;
            Ghost = null;
            ResetTerrainDepthBrush();

            if (brushName == "GrassBrush")
            {
                CurrentToolMode = MapToolMode.GrassBrush;
            }
            else
            {
                CurrentToolMode = MapToolMode.None;
            }
        }

        /// <summary>
        /// Order matters. The editor check comes first, then the depth-brush trigger, then each
        /// brush branch, which returns early so that ghost snapping never runs during a stroke.
        /// </summary>
        public static void Update()
        {
            // Leaving the editor resets the depth brush's sampling, but keeps the tool mode and
            // any open undo action.
            if (!Core.IsMapEditorActive)
            {
                ResetTerrainDepthBrush();
                return;
            }

            // While a minimap drag holds the override, the mouse counts as over the minimap even
            // off its bounds, so the drag never paints the map.
            bool isMouseOverMinimap = Core.MinimapOverrideActive || Core.IsMouseOverMinimap(Input.InputManager.MousePosition.X, Input.InputManager.MousePosition.Y);

            // Terrain depth brush: pick-then-paint in one stroke when on Top terrain layer.
            if (CurrentToolMode == MapToolMode.None && Input.InputManager.WasMouseJustPressed(Input.MouseButton.Left) && !isMouseOverMinimap)
            {
                Math.Vector3 screenMouse0 = Core.Camera.ScreenToWorld(new Math.FloatPoint(Input.InputManager.MousePosition.X, Input.InputManager.MousePosition.Y));
                Core.Terrain.WorldToTile(screenMouse0.X, screenMouse0.Y, out int samTx, out int samTy);
                // Clicks that map to tiles outside the terrain, including negative ones, do not
                // start the brush and fall through to the later branches.
                if (samTx >= 0 && samTy >= 0 && samTx < TerrainSystem.WidthInTiles && samTy < TerrainSystem.HeightInTiles)
                {
                    byte topPalette = Core.Terrain.GetTopPaletteIndex(samTx, samTy);
                    // A top palette of 7 or more cannot go deeper. For example, a top palette of 3
                    // gives a brush palette of 4.
                    if (topPalette < 7)
                    {
                        _terrainDepthBrushPalette = (byte)(topPalette + 1);
                        _terrainDepthBrushSampled = true;
                        CurrentToolMode = MapToolMode.TerrainDepthBrush;
                        ClickConsumedThisFrame = true;
                    }
                }
            }

            // The mode set just above is handled in the same frame, so the clicked tile is painted
            // immediately.
            if (CurrentToolMode == MapToolMode.TerrainDepthBrush)
            {
                if (!_brushUndoActionActive)
                {
                    MapEditorUndoSystem.BeginAction();
                    _brushUndoActionActive = true;
                }

                // Releasing the button ends the stroke. The undo action is committed and the mode
                // returns to None, so the next click samples a new palette.
                if (!Input.InputManager.IsMouseDown(Input.MouseButton.Left))
                {
                    if (_brushUndoActionActive)
                    {
                        MapEditorUndoSystem.CommitAction();
                        _brushUndoActionActive = false;
                    }

                    ResetTerrainDepthBrush();
                    CurrentToolMode = MapToolMode.None;
                    return;
                }

                // While over the minimap the stroke and its undo action stay open, but nothing is
                // painted.
                if (isMouseOverMinimap)
                    return;

                if (!_terrainDepthBrushSampled)
                    return;

                Math.Vector3 screenMouse = Core.Camera.ScreenToWorld(new Math.FloatPoint(Input.InputManager.MousePosition.X, Input.InputManager.MousePosition.Y));
                Core.Terrain.WorldToTile(screenMouse.X, screenMouse.Y, out int curTx, out int curTy);
                // Paints only when the cursor enters a new tile, so holding still does not reapply
                // the brush every frame.
                if (curTx != _lastTerrainBrushTileX || curTy != _lastTerrainBrushTileY)
                {
                    MapBrushSystem.ApplyTerrainDepthBrushAtWorld(screenMouse.X, screenMouse.Y, _terrainDepthBrushPalette);
                    _lastTerrainBrushTileX = curTx;
                    _lastTerrainBrushTileY = curTy;
                }

                ClickConsumedThisFrame = true;
                return;
            }

            // Unlike the depth brush, this mode stays active after release and only commits the
            // stroke. The undo action opens lazily, so frames with the button up or over the
            // minimap create none.
            if (CurrentToolMode == MapToolMode.GrassBrush)
            {
                if (!Input.InputManager.IsMouseDown(Input.MouseButton.Left))
                {
                    if (_brushUndoActionActive)
                    {
                        MapEditorUndoSystem.CommitAction();
                        _brushUndoActionActive = false;
                    }
                    return;
                }

                if (isMouseOverMinimap)
                    return;

                if (!_brushUndoActionActive)
                {
                    MapEditorUndoSystem.BeginAction();
                    _brushUndoActionActive = true;
                }

                // Applied on every held frame, with no per-tile check like the depth brush has.
                Math.Vector3 screenMouse = Core.Camera.ScreenToWorld(new Math.FloatPoint(Input.InputManager.MousePosition.X, Input.InputManager.MousePosition.Y));
                MapBrushSystem.ApplyGrassBrushAtWorld(screenMouse.X, screenMouse.Y);
                ClickConsumedThisFrame = true;
                return;
            }

            // Only the placement tool gets past here.
            if (!IsPlacing || Ghost == null)
                return;

            // Update mouse tracking
            Math.Vector3 screenMousePos = Core.Camera.ScreenToWorld(new Math.FloatPoint(Input.InputManager.MousePosition.X, Input.InputManager.MousePosition.Y));
            // Offsets the ghost by half its size so the cursor sits at its center. For example, a
            // 48-wide ghost with the cursor at x=100 starts at 76.
            Math.Vector3 targetPos = new Math.Vector3(screenMousePos.X - (Ghost.Width * 0.5f), screenMousePos.Y - (Ghost.Height * 0.5f), 0);


            // Snap Ghost to Grid using centered footprint math
            int tilesWide = Ghost.Width / 16;
            // The divisions truncate, so a 40-pixel side counts as 2 tiles.
            int tilesHigh = Ghost.Height / 16;

            // With an odd footprint such as 3x3 tiles (48x48), the center is snapped to a tile
            // center. For example, a cursor at x=100 snaps to 104, giving a left edge of 80, which
            // is a multiple of 16. Even or mixed footprints snap the left edge instead.
            if ((tilesWide % 2 == 1) && (tilesHigh % 2 == 1))
            {
                // Odd tile footprints: center on cursor, snap to the tile center under it
                float centerX = targetPos.X + Ghost.Width * 0.5f;
                float centerY = targetPos.Y + Ghost.Height * 0.5f;
                // Floor selects the tile that contains the center, and +8 moves to that tile's
                // midpoint.
                centerX = MathF.Floor(centerX / 16f) * 16f + 8f;
                centerY = MathF.Floor(centerY / 16f) * 16f + 8f;
                targetPos.X = centerX - Ghost.Width * 0.5f;
                targetPos.Y = centerY - Ghost.Height * 0.5f;
            }
            else
            {
                // Even tile footprints (or mixed): snap top-left origin to grid
                targetPos.X = MathF.Round(targetPos.X / 16f) * 16f;
                targetPos.Y = MathF.Round(targetPos.Y / 16f) * 16f;
            }

            // The position is written before validation, so the ghost also follows the cursor over
            // spots where it cannot be placed.
            Ghost.WorldPosition = targetPos;

            // Validate Placement
            IsPlacementValid = CheckPlacementValidity();
        }

        /// <summary>
        /// Does nothing unless a ghost is active. Any button marks the click consumed, but only
        /// left (place) and right (cancel) act.
        /// </summary>
        public static void HandleClick(Input.MouseButton button)
        {
            if (!IsPlacing)
                return;

            ClickConsumedThisFrame = true;

            if (button == Input.MouseButton.Left)
            {
                Place();
            }
            else if (button == Input.MouseButton.Right)
            {
                Cancel();
            }
        }
        /// <summary>
        /// Does nothing until the last Update judged the spot valid. A placed ghost is kept in the
        /// world and replaced by a new one of the same type.
        /// </summary>
        public static void Place()
        {
            if (!IsPlacing || Ghost == null)
                return;

            if (!IsPlacementValid)
                return;

            // The type is resolved before Ghost is replaced. A null here means the tool turns off
            // after this placement.
            string requeueType = null;
            if (Ghost is GameObjects.MountainUp)
                requeueType = "MountainUp";
            else if (Ghost is GameObjects.MountainDown)
                requeueType = "MountainDown";
            else if (Ghost is GameObjects.MountainLeft)
                requeueType = "MountainLeft";
            else if (Ghost is GameObjects.MountainRight)
                requeueType = "MountainRight";
            else if (Ghost is GameObjects.TreeGreenTall1)
                requeueType = "TreeTall1";
            else if (Ghost is GameObjects.TreeGreenTall2)
                requeueType = "TreeTall2";
            else if (Ghost is GameObjects.TreeGreenBatch1)
                requeueType = "TreeBatch1";
            else if (Ghost is GameObjects.TreeGreenTall3)
                requeueType = "TreeTall3";

            // The rectangle is captured now because the requeue below replaces Ghost.
            Math.FloatRect ghostRect = new Math.FloatRect(Ghost.WorldPosition.X, Ghost.WorldPosition.Y, Ghost.Width, Ghost.Height);

            if (Ghost is GameObjects.MountainUp || Ghost is GameObjects.MountainDown || Ghost is GameObjects.MountainLeft || Ghost is GameObjects.MountainRight)
            {
                MapEditorUndoSystem.BeginAction();
                // Tiles are captured before any change so that undo can restore them. The -1 keeps
                // the last pixel inside the footprint: X=80 and width 48 give tiles 5 to 7.
                MapEditorUndoSystem.CaptureTileArea(
                    (int)(Ghost.WorldPosition.X / 16f),
                    (int)(Ghost.WorldPosition.Y / 16f),
                    (int)((Ghost.WorldPosition.X + Ghost.Width - 1) / 16f),
                    (int)((Ghost.WorldPosition.Y + Ghost.Height - 1) / 16f));
                MapEditorUndoSystem.RecordCreatedFeature(Ghost);
                Core.MountainsList.Add(Ghost);
                // The scenery buffer is rebuilt only when the OpenGL renderer is in use.
                if (Core.Renderer is Rendering.OpenGL.OpenGLRenderer _openGlMt) _openGlMt.BuildPersistentSceneryBuffer();

                int tileSize = 16;
                int startTileX = (int)(Ghost.WorldPosition.X / tileSize);
                int startTileY = (int)(Ghost.WorldPosition.Y / tileSize);
                int endTileX = (int)((Ghost.WorldPosition.X + Ghost.Width - 1) / tileSize);
                int endTileY = (int)((Ghost.WorldPosition.Y + Ghost.Height - 1) / tileSize);

                var visualChunksDirty = new System.Collections.Generic.HashSet<(int, int)>();

                for (int tx = startTileX; tx <= endTileX; tx++)
                {
                    for (int ty = startTileY; ty <= endTileY; ty++)
                    {
                        // Every tile under a mountain becomes Mountain above-terrain and is marked
                        // impassable for collision.
                        Core.AboveTerrain.SetTypeAt(tx, ty, Terrain.AboveTileType.Mountain);
                        Game.GameSystems.TerrainCollision.SetImpassable(tx, ty, true);

                        // Visual chunks are 32 tiles wide. The HashSet marks each chunk once, and
                        // chunks outside the chunk grid are skipped.
                        int visualChunkX = tx / 32;
                        int visualChunkY = ty / 32;
                        if (visualChunkX >= 0 && visualChunkY >= 0 && visualChunkX < ChunkSystem.ChunksX && visualChunkY < ChunkSystem.ChunksY)
                            visualChunksDirty.Add((visualChunkX, visualChunkY));
                    }
                }

                foreach (var (chunkX, chunkY) in visualChunksDirty)
                {
                    // Passes the chunk's first tile, so chunk (2,1) is marked through tile
                    // (64,32).
                    int localX = chunkX * 32;
                    int localY = chunkY * 32;
                    Core.TerrainSystem.MarkChunkDirtyForTile(localX, localY);
                }
                // Committed after all tile changes so that a single undo step removes the mountain
                // together with its tiles.
                MapEditorUndoSystem.CommitAction();
            }

            // Trees change no terrain tiles or collision; only the created feature is recorded.
            if (Ghost is GameObjects.TreeGreenTall1 || Ghost is GameObjects.TreeGreenTall2 || Ghost is GameObjects.TreeGreenBatch1 || Ghost is GameObjects.TreeGreenTall3)
            {
                MapEditorUndoSystem.BeginAction();
                MapEditorUndoSystem.RecordCreatedFeature(Ghost);
                Core.TreesList.Add(Ghost);
                if (Core.Renderer is Rendering.OpenGL.OpenGLRenderer _openGlTree) _openGlTree.BuildPersistentSceneryBuffer();
                MapEditorUndoSystem.CommitAction();
            }

            // Displacement logic
            if (HasBotOverlap)
            {
                var bounds = ChunkSystem.GetChunksOverlappingRect(ghostRect);

                foreach (var chunk in bounds)
                {
                    var chunkBots = chunk.BotIndices;
                    int bCount = chunkBots.Count;
                    for (int b = 0; b < bCount; b++) 
                    {
                        var botIndex = chunkBots[b];
                        // Indices outside the pool are skipped. A bot listed in two chunks is
                        // simply flagged twice.
                        if (botIndex < 0 || botIndex >= BotCollectorPool.Count)
                            continue;
                        float bx = BotCollectorPool.X[botIndex];
                        float by = BotCollectorPool.Y[botIndex];
                        Math.FloatRect botRect = new Math.FloatRect(bx, by, BotCollectorPool.Width[botIndex], BotCollectorPool.Height[botIndex]);
                        if (ghostRect.Intersects(botRect))
                        {
                            BotCollectorPool.PushFromPlacement[botIndex] = true;
                        }
                    }
                }
            }

            Audio.SoundManager.PlayPlacementSound();

            // Requeueing gives a new ghost with a new id, so the same object can be placed
            // repeatedly until the user cancels with a right click.
            if (requeueType != null)
            {
                BeginPlacement(requeueType);
            }
            else
            {
                CurrentToolMode = MapToolMode.None;
                IsPlacing = false;
                Ghost = null;
            }
        }

        /// <summary>
        /// Plays the cancel sound. An open brush undo action is left uncommitted here.
        /// </summary>
        public static void Cancel()
        {
            IsPlacing = false;
            Ghost = null;
            ResetTerrainDepthBrush();
            CurrentToolMode = MapToolMode.None;
            Audio.SoundManager.PlayPlacementCancelSound();
        }

        /// <summary>
        /// The cancel sound plays only when a ghost was active. Any open brush undo action is
        /// committed so that none is left dangling.
        /// </summary>
        public static void CancelAllTools()
        {
            if (IsPlacing)
            {
                Cancel();
            }
            else
            {
                IsPlacing = false;
                Ghost = null;
                CurrentToolMode = MapToolMode.None;
                ResetTerrainDepthBrush();
            }
            if (_brushUndoActionActive)
            {
                MapEditorUndoSystem.CommitAction();
                _brushUndoActionActive = false;
            }
            ResetClickConsumed();
        }

        /// <summary>
        /// Resets both overlap flags first so stale values never survive. It returns on the first
        /// failed check, so HasBotOverlap stays false when an earlier check rejects the spot. The
        /// checks run in this order: bounds, terrain, buildings, walls, mountains, trees, player,
        /// bots, stars.
        /// </summary>
        private static bool CheckPlacementValidity()
        {
            HasBotOverlap = false;
            HasStarOverlap = false;

            if (Ghost == null)
                return false;

            // Check for invalid NaNs or bad dimensions
            if (float.IsNaN(Ghost.WorldPosition.X) || float.IsNaN(Ghost.WorldPosition.Y) ||
                float.IsNaN(Ghost.Width) || float.IsNaN(Ghost.Height) ||
                Ghost.Width <= 0 || Ghost.Height <= 0)
                return false;

            Math.FloatRect ghostRect = new Math.FloatRect(Ghost.WorldPosition.X, Ghost.WorldPosition.Y, Ghost.Width, Ghost.Height);

            // Secondary check
            if (float.IsNaN(ghostRect.X) || float.IsNaN(ghostRect.Y) ||
                float.IsNaN(ghostRect.Width) || float.IsNaN(ghostRect.Height) ||
                ghostRect.Width <= 0 || ghostRect.Height <= 0)
                return false;

            Math.FloatRect exactGhostRect = ghostRect;

            // 1. Must be within world bounds
            if (!PlacementValidation.IsInsideWorld(ghostRect))
                return false;

            // 1b. Must not overlap impassable terrain
            if (TerrainCollision.IntersectsImpassable(ghostRect))
                return false;

            // 2. Building Overlap
            if (PlacementValidation.IntersectsAnyBuilding(ghostRect, null))
                return false;

            // 2b. Wall Overlap
            if (PlacementValidation.IntersectsAnyWall(ghostRect, null))
                return false;

            // Any ghost is blocked by mountains. Tree ghosts may overlap trees, but mountain
            // ghosts may not. Null list entries are skipped.
            bool isTree = Ghost is GameObjects.TreeGreenTall1 || Ghost is GameObjects.TreeGreenTall2 || Ghost is GameObjects.TreeGreenBatch1 || Ghost is GameObjects.TreeGreenTall3;

            // 3. Mountain Overlap
            foreach (var obj in Core.MountainsList)
            {
                if (obj != null)
                {
                    Math.FloatRect objRect = new Math.FloatRect(obj.WorldPosition.X, obj.WorldPosition.Y, obj.Width, obj.Height);
                    if (ghostRect.Intersects(objRect))
                        return false;
                }
            }

            // 4. Trees Overlap (placing trees against other trees is allowed, mountains are not)
            if (!isTree)
            {
                foreach (var obj in Core.TreesList)
                {
                    if (obj != null)
                    {
                        Math.FloatRect objRect = new Math.FloatRect(obj.WorldPosition.X, obj.WorldPosition.Y, obj.Width, obj.Height);
                        if (ghostRect.Intersects(objRect))
                            return false;
                    }
                }
            }

            // 5. Player Overlap
            Math.FloatRect playerRect = Core.Player1.WorldBounds;
            if (exactGhostRect.Intersects(playerRect))
                return false;

            // 6. Bot Tracking
            var chunks = ChunkSystem.GetChunksOverlappingRect(ghostRect);
            foreach (var chunk in chunks)
            {
                var chunkBots = chunk.BotIndices;
                int botCount = chunkBots.Count;
                for (int b = 0; b < botCount; b++)
                {
                        var botIndex = chunkBots[b];
                        if (botIndex < 0 || botIndex >= BotCollectorPool.Count)
                            continue;
                        float bx = BotCollectorPool.X[botIndex];
                        float by = BotCollectorPool.Y[botIndex];
                        Math.FloatRect botRect = new Math.FloatRect(bx, by, BotCollectorPool.Width[botIndex], BotCollectorPool.Height[botIndex]);
                        if (ghostRect.Intersects(botRect))
                        {
                            HasBotOverlap = true;
                        }
                    }
            }

            // 7. Star Collision
            var starChunks = ChunkSystem.GetChunksOverlappingRect(ghostRect);
            // Chunks are queried again for stars. Only active stars count, and the first hit
            // rejects the spot.
            foreach (var chunk in starChunks)
            {
                var chunkStars = chunk.StarIndices;
                int starCount = chunkStars.Count;
                for (int s = 0; s < starCount; s++)
                {
                    var starIdx = chunkStars[s];
                    if (GameObjects.StarPool.GetActive(starIdx))
                    {
                        Math.Vector3 sPos = GameObjects.StarPool.GetPosition(starIdx);
                        int sw = GameObjects.StarPool.GetWidth(starIdx);
                        int sh = GameObjects.StarPool.GetHeight(starIdx);
                        Math.FloatRect sRect = new Math.FloatRect(sPos.X, sPos.Y, sw, sh);

                        if (ghostRect.Intersects(sRect))
                        {
                            HasStarOverlap = true;
                            return false; // Stars completely block placement if overlapping, unlike bots
                        }
                    }
                }
            }

            return true;
        }
    }
}
