using System;
using System.Runtime.InteropServices;
using MyFourthGame.Engine.Cameras;
using MyFourthGame.Engine.Configuration;
using MyFourthGame.Engine.Main;
using MyFourthGame.Game.GameObjects;
using MyFourthGame.Game.GameSystems;
using Engine.Rendering;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering.OpenGL;
using OpenTK.Graphics.OpenGL4;

namespace MyFourthGame.Engine.Rendering
{
    /// <summary>
    /// Renders a persistent, pre-cached minimap terrain image with chunk-based fog of war updates.
    /// The minimap is built once and cached as a render target texture. Fog overlay is applied
    /// efficiently by only updating visible/explored chunks as the fog of war system reports changes.
    /// Each frame, the cached minimap texture is simply drawn to the screen.
    /// </summary>
    public static class MiniMapRenderer
    {
        // Chunk size in tiles for fog updates (32x32 tiles)
        private const int FogChunkSize = 32;

        // Track which chunks need redrawing (dirty flags)
        private static bool[,] _fogDirtyChunks;
        private static bool _terrainDirty = true; // forces terrain rebuild if needed

        // Cached minimap render target and per-chunk render targets
        // Chunks align with FogChunkSize so existing dirty tracking works
        private struct MiniMapChunk
        {
            public IRenderTarget Target;
            public bool Exists;
        }
        private static MiniMapRenderer.MiniMapChunk[,] _miniChunks;
        private static int _chunksX;
        private static int _chunksY;
        private static float _lastScale = -1f;
        private static int _lastTilePixelSize = -1;
        private static int _lastMiniSize = -1;

        // Fog refresh interval (10 seconds)
        private const double RefreshIntervalSeconds = 10.0;
        private static double _refreshTimer = 0.0;

        public static MyFourthGame.Engine.Math.IntRect LastRenderBounds { get; private set; }

        /// <summary>
        /// Allocate dirty chunk grid. Called when map size is known or changes.
        /// </summary>
        private static void EnsureFogChunks()
        {
            int mapWidth = TerrainSystem.WidthInTiles;
            int mapHeight = TerrainSystem.HeightInTiles;

            // Ceiling division, so a partial edge chunk still counts. For example, 100 tiles gives
            // (100 + 31) / 32 = 4 chunks, and the last one is 4 tiles wide.
            int chunksX = (mapWidth + FogChunkSize - 1) / FogChunkSize;
            int chunksY = (mapHeight + FogChunkSize - 1) / FogChunkSize;

            // Reallocating clears every flag, so it happens only when the grid shape changes. The
            // counts are stored either way.
            if (_fogDirtyChunks == null || _fogDirtyChunks.GetLength(0) != chunksX || _fogDirtyChunks.GetLength(1) != chunksY)
            {
                _fogDirtyChunks = new bool[chunksX, chunksY];
            }
            _chunksX = chunksX;
            _chunksY = chunksY;
        }

        /// <summary>
        /// Convert tile coordinates to chunk coordinates.
        /// </summary>
        private static void TileToChunk(int tx, int ty, out int cx, out int cy)
        {
            // Out-of-range tiles are clamped to the nearest edge chunk, so a mark just outside the
            // map still lands in a valid cell.
            cx = tx / FogChunkSize;
            cy = ty / FogChunkSize;
            if (cx < 0) cx = 0;
            if (cy < 0) cy = 0;
            if (cx >= _chunksX) cx = _chunksX - 1;
            if (cy >= _chunksY) cy = _chunksY - 1;
        }

        /// <summary>
        /// Mark all chunks as dirty (called when terrain is modified or fog of war is reset).
        /// </summary>
        public static void MarkTerrainDirty()
        {
            // This only sets a flag. Prepare turns it into marking every chunk dirty on its next
            // run.
            _terrainDirty = true;
        }

        /// <summary>
        /// Mark a specific fog tile's chunk as dirty for the next refresh.
        /// Should be called whenever fog state changes for a tile.
        /// </summary>
        public static void MarkFogTileDirty(int tx, int ty)
        {
            // Called first so the flag grid matches the current map size before indexing.
            EnsureFogChunks();
            TileToChunk(tx, ty, out int cx, out int cy);
            _fogDirtyChunks[cx, cy] = true;
        }

        /// <summary>
        /// Ensure minimap chunks are created (lazy initialisation).
        /// </summary>
        private static void EnsureMiniMapChunks(IRenderer renderer, int miniSize, float scale, int tilePixelSize)
        {
            // The same grid drives both the dirty flags and the chunk render targets, so their
            // indices line up.
            EnsureFogChunks();

            // Re-create chunks if chunk grid size changed, or if map/tile scale changed
            if (_miniChunks != null && _miniChunks.GetLength(0) == _chunksX && _miniChunks.GetLength(1) == _chunksY &&
                _lastScale == scale && _lastTilePixelSize == tilePixelSize && _lastMiniSize == miniSize)
            {
                return;
            }

            _miniChunks = new MiniMapChunk[_chunksX, _chunksY];

            for (int cy = 0; cy < _chunksY; cy++)
            {
                for (int cx = 0; cx < _chunksX; cx++)
                {
                    int startTx = cx * FogChunkSize;
                    int startTy = cy * FogChunkSize;
                    // Edge chunks are clipped to the map, so they can be narrower or shorter than
                    // 32 tiles.
                    int endTx = System.Math.Min(startTx + FogChunkSize, TerrainSystem.WidthInTiles);
                    int endTy = System.Math.Min(startTy + FogChunkSize, TerrainSystem.HeightInTiles);

                    int chunkTilesX = endTx - startTx;
                    int chunkTilesY = endTy - startTy;

                    // Clamped to at least 1 pixel, so a render target is never created with a zero
                    // size.
                    int rtW = System.Math.Max(1, chunkTilesX * tilePixelSize);
                    int rtH = System.Math.Max(1, chunkTilesY * tilePixelSize);

                    IRenderTarget target = renderer.CreateRenderTarget(rtW, rtH);
                    _miniChunks[cx, cy] = new MiniMapChunk { Target = target, Exists = true };

                    // Mark new chunks dirty so they get rebuilt
                    if (_fogDirtyChunks != null)
                    {
                        // New targets start with no pixels, so each one must be filled on the next
                        // rebuild pass.
                        _fogDirtyChunks[cx, cy] = true;
                    }
                }
            }

            // Also ensure the chunks are rebuilt
            _terrainDirty = true;

            // Store last scale and tile size
            _lastScale = scale;
            _lastTilePixelSize = tilePixelSize;
            _lastMiniSize = miniSize;
        }

        /// <summary>
        /// Rebuild a single dirty chunk render target (terrain + fog overlay).
        /// </summary>
                 private static void RebuildChunk(IRenderer renderer, int cx, int cy, int tilePixelSize)
        {
            // A missing chunk is left untouched.
            if (_miniChunks == null || !_miniChunks[cx, cy].Exists) return;
            var chunk = _miniChunks[cx, cy];

            // Set render target to this chunk
            renderer.SetRenderTarget(chunk.Target);

            // Compute chunk bounds in tiles
            int startTx = cx * FogChunkSize;
            int startTy = cy * FogChunkSize;
            int endTx = System.Math.Min(startTx + FogChunkSize, TerrainSystem.WidthInTiles);
            int endTy = System.Math.Min(startTy + FogChunkSize, TerrainSystem.HeightInTiles);

            int chunkTilesX = endTx - startTx;
            int chunkTilesY = endTy - startTy;
            // Texture size is tiles times pixels per tile. For example, 32 tiles at 2 px gives a
            // 64 px texture.
            int texW = chunkTilesX * tilePixelSize;
            int texH = chunkTilesY * tilePixelSize;

            // Build pixel buffer for the chunk (RGBA, 4 bytes per pixel)
            byte[] buffer = new byte[texW * texH * 4];

            for (int ty = startTy; ty < endTy; ty++)
            {
                int localTy = ty - startTy;
                int pyStart = localTy * tilePixelSize;

                for (int tx = startTx; tx < endTx; tx++)
                {
                    uint tileColor = ComputeFoggedColor(tx, ty);

                    // ComputeFoggedColor packs colours as ARGB. The bytes below are reordered to
                    // RGBA to match the upload format.
                    byte a = (byte)((tileColor >> 24) & 0xFF);
                    byte r = (byte)((tileColor >> 16) & 0xFF);
                    byte g = (byte)((tileColor >> 8) & 0xFF);
                    byte b = (byte)(tileColor & 0xFF);

                    int px = (tx - startTx) * tilePixelSize;

                    // Each tile fills a tilePixelSize x tilePixelSize block of identical pixels.
                    for (int oy = 0; oy < tilePixelSize; oy++)
                    {
                        int yBase = (pyStart + oy) * texW;
                        for (int ox = 0; ox < tilePixelSize; ox++)
                        {
                            int idx = (yBase + px + ox) * 4;
                            buffer[idx + 0] = r;
                            buffer[idx + 1] = g;
                            buffer[idx + 2] = b;
                            buffer[idx + 3] = a;
                        }
                    }
                }
            }

            // Upload pixels to the chunk's render target texture
            if (chunk.Target is OpenGLRenderTarget glTarget)
            {
                // The array is pinned while TexImage2D reads from its address. TexImage2D copies
                // the data, so the pin is released right after.
                GCHandle handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                IntPtr ptr = handle.AddrOfPinnedObject();

                GL.BindTexture(TextureTarget.Texture2D, glTarget.TextureId);
                GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, texW, texH, 0, PixelFormat.Rgba, PixelType.UnsignedByte, ptr);

                handle.Free();
            }

            // Restore default render target
            renderer.ResetRenderTarget();
        }

        /// <summary>
        /// Draw a mini-map sprite or fall back to a solid rectangle when sprite unavailable.
        /// </summary>
        private static void DrawMiniMapSprite(IRenderer renderer, Sprite sprite, int x, int y, int w, int h, EngineColor color)
        {
            // On the GL renderer, sprites are queued and drawn later in one batch. Otherwise, or
            // when no sprite is given, a solid rectangle is drawn immediately.
            if (renderer is OpenGLRenderer gr && sprite != null)
            {
                gr.QueueMinimapInstance(sprite, x, y, w, h, color);
            }
            else
            {
                renderer.FillRectangle(color, new IntRect(x, y, w, h));
            }
        }

        /// <summary>
        /// Render the minimap cached terrain + dirty-chunk fog overlay to the target or screen.
        /// </summary>
        public static void Render(IRenderer renderer, int canvasWidth, int canvasHeight, Camera camera, int worldWidth, int worldHeight, bool renderToTarget = false)
        {
            // Must match the 200 used in Prepare, or the chunk textures are built for a different
            // scale than they are drawn at.
            int miniSize = 200;
            int margin = 10;
            var settings = Settings.Current.FogOfWar;

            // Determine draw position on screen
            MyFourthGame.Engine.Math.IntRect dest = renderToTarget
                ? new MyFourthGame.Engine.Math.IntRect(0, 0, miniSize, miniSize)
                : new MyFourthGame.Engine.Math.IntRect(canvasWidth - miniSize - margin, canvasHeight - miniSize - margin, miniSize, miniSize);

            LastRenderBounds = dest;

            // Each tile is 16 world units wide and tall.
            int totalWorldWidth = TerrainSystem.WidthInTiles * 16;
            int totalWorldHeight = TerrainSystem.HeightInTiles * 16;

            float scaleX = (float)miniSize / totalWorldWidth;
            float scaleY = (float)miniSize / totalWorldHeight;
            // The smaller axis scale keeps the whole map inside the square. For example, 100 x 50
            // tiles gives 1600 x 800 world units, scales 0.125 and 0.25, and 0.125 is used.
            float scale = System.Math.Min(scaleX, scaleY);

            // Rounded, and never below 1. At scale 0.125 this gives 2 px per tile.
            int tilePixelSize = System.Math.Max(1, (int)System.MathF.Round(16 * scale));

            // Draw a black background/border for the minimap area
            renderer.FillRectangle(new EngineColor(0, 0, 0, 255), new IntRect(dest.X, dest.Y, dest.Width, dest.Height));

            // Draw the persistent chunked cached texture
            for (int cy = 0; cy < _chunksY; cy++)
            {
                for (int cx = 0; cx < _chunksX; cx++)
                {
                    if (_miniChunks != null && _miniChunks[cx, cy].Exists)
                    {
                        int chunkStartTx = cx * FogChunkSize;
                        int chunkStartTy = cy * FogChunkSize;
                        int chunkEndTx = System.Math.Min(chunkStartTx + FogChunkSize, TerrainSystem.WidthInTiles);
                        int chunkEndTy = System.Math.Min(chunkStartTy + FogChunkSize, TerrainSystem.HeightInTiles);

                        int chunkTilesX = chunkEndTx - chunkStartTx;
                        int chunkTilesY = chunkEndTy - chunkStartTy;

                        float destXPos = dest.X + (chunkStartTx * 16 * scale);
                        float destYPos = dest.Y + (chunkStartTy * 16 * scale);
                        float destWidth = chunkTilesX * 16 * scale;
                        float destHeight = chunkTilesY * 16 * scale;

                        // Use exact boundaries to eliminate gaps
                        var chunkRect = new IntRect(
                            (int)System.MathF.Floor(destXPos),
                            (int)System.MathF.Floor(destYPos),
                            (int)System.MathF.Ceiling(destWidth),
                            (int)System.MathF.Ceiling(destHeight)
                        );

                        renderer.DrawRenderTarget(_miniChunks[cx, cy].Target, chunkRect);
                    }
                }
            }

            // Overlay entities

            bool hasFog = settings.FogMode != FogOfWarMode.Disabled;
            // One scale converts world positions for every overlay below.
            float r = scale;

            // 1. Draw Buildings
            foreach (var bldg in Core.BuildingsList)
            {
                if (bldg == null || bldg.IsDestroyed) continue;

                bool isVisible = true;
                if (hasFog)
                {
                    // A building is tested at its WorldPosition point only, not across its full
                    // extent.
                    FogTileState st = Core.FogOfWar.GetStateAtWorld(bldg.WorldPosition.X, bldg.WorldPosition.Y);
                    switch (settings.FogMode)
                    {
                        case FogOfWarMode.Disabled: break;
                        case FogOfWarMode.Enabled:
                        case FogOfWarMode.EnabledSelfHealing:
                            if (st != FogTileState.Visible) isVisible = false;
                            break;
                        case FogOfWarMode.Shroud:
                            if (st == FogTileState.Hidden) isVisible = false;
                            break;
                    }
                }

                // Buildings follow the same fog rules as bots. Enabled modes need Visible, and
                // Shroud hides only Hidden.
                if (!isVisible) continue;

                EngineColor pCol = new EngineColor(128, 128, 128, 255);
                var worldPos = bldg.WorldPosition;
                int sx = dest.X + (int)System.MathF.Round(worldPos.X * r);
                int sy = dest.Y + (int)System.MathF.Round(worldPos.Y * r);
                int w = (int)System.MathF.Round(bldg.Width * r);
                int h = (int)System.MathF.Round(bldg.Height * r);
                DrawMiniMapSprite(renderer, Core.MiniMapSprites.Building, sx, sy, w, h, pCol);
            }

            // 2. Draw Walls
            foreach (var wall in Core.WallsList)
            {
                if (wall == null || wall.IsDestroyed) continue;

                bool isVisible = true;
                if (hasFog)
                {
                    FogTileState st = Core.FogOfWar.GetStateAtWorld(wall.WorldPosition.X, wall.WorldPosition.Y);
                    switch (settings.FogMode)
                    {
                        case FogOfWarMode.Disabled: break;
                        case FogOfWarMode.Enabled:
                        case FogOfWarMode.EnabledSelfHealing:
                            if (st != FogTileState.Visible) isVisible = false;
                            break;
                        case FogOfWarMode.Shroud:
                            if (st == FogTileState.Hidden) isVisible = false;
                            break;
                    }
                }

                if (!isVisible) continue;

                EngineColor pCol = new EngineColor(64, 64, 64, 255);
                var worldPos = wall.WorldPosition;
                int sx = dest.X + (int)System.MathF.Round(worldPos.X * r);
                int sy = dest.Y + (int)System.MathF.Round(worldPos.Y * r);
                int w = (int)System.MathF.Round(wall.Width * r);
                int h = (int)System.MathF.Round(wall.Height * r);
                DrawMiniMapSprite(renderer, Core.MiniMapSprites.Wall, sx, sy, w, h, pCol);
            }


            // 3. Draw Mountains
            foreach (var mountain in Core.MountainsList)
            {
                if (mountain == null) continue;
                // Mountains are hidden only on Hidden tiles, in every fog mode, so explored
                // mountains stay on the map.
                if (hasFog && Core.FogOfWar.GetStateAtWorld(mountain.WorldPosition.X, mountain.WorldPosition.Y) == FogTileState.Hidden)
                    continue;

                EngineColor pCol = new EngineColor(100, 100, 100, 255);
                var worldPos = mountain.WorldPosition;
                int sx = dest.X + (int)System.MathF.Round(worldPos.X * r);
                int sy = dest.Y + (int)System.MathF.Round(worldPos.Y * r);
                int w = (int)System.MathF.Round(mountain.Width * r);
                int h = (int)System.MathF.Round(mountain.Height * r);
                DrawMiniMapSprite(renderer, Core.MiniMapSprites.Mountain, sx, sy, w, h, pCol);
            }

            // 4. Draw Star
            StarPool.RenderToMinimap(renderer, new EngineColor(255, 255, 0, 255), dest.X, dest.Y, r, Core.FogOfWar);

            // 5. Draw Bots via batched instancing
            if (renderer is OpenGLRenderer gr2)
                gr2.DrawMinimapBots(dest.X, dest.Y, r, Core.FogOfWar);

            // 6. Draw Player 1 (Blue 8x8 Square)
            var pPos = Core.Player1.WorldPosition;
            // Uses the entity centre, so the 8 px marker is centred on the player rather than on
            // its top-left corner.
            float centerX = pPos.X + Core.Player1.Entity.Width * 0.5f;
            float centerY = pPos.Y + Core.Player1.Entity.Height * 0.5f;

            int pSize = 8;
            int px = dest.X + (int)System.MathF.Round(centerX * r) - pSize / 2;
            int py = dest.Y + (int)System.MathF.Round(centerY * r) - pSize / 2;

            DrawMiniMapSprite(renderer, Core.MiniMapSprites.Player, px, py, pSize, pSize, new EngineColor(0, 0, 255, 255));

            // Calculate visible world viewport rectangle
            float viewW = canvasWidth / camera.Zoom;
            float viewH = canvasHeight / camera.Zoom;

            float viewX = dest.X + (camera.Position.X * scale);
            float viewY = dest.Y + (camera.Position.Y * scale);
            float viewWidth = viewW * scale;
            float viewHeight = viewH * scale;

            // Clip viewport rectangle to map bounds
            float minMapX = dest.X;
            float minMapY = dest.Y;
            float maxMapX = dest.X + (TerrainSystem.WidthInTiles * 16 * scale);
            float maxMapY = dest.Y + (TerrainSystem.HeightInTiles * 16 * scale);

            float clippedX = viewX;
            float clippedY = viewY;
            float clippedRight = viewX + viewWidth;
            float clippedBottom = viewY + viewHeight;

            // Clipped to the drawn map area so the outline never leaves the terrain.
            if (clippedX < minMapX) clippedX = minMapX;
            if (clippedY < minMapY) clippedY = minMapY;
            if (clippedRight > maxMapX) clippedRight = maxMapX;
            if (clippedBottom > maxMapY) clippedBottom = maxMapY;

            // Clamped at zero, so a camera fully off the map gives an empty rectangle instead of a
            // negative size.
            float clippedWidth = System.MathF.Max(0, clippedRight - clippedX);
            float clippedHeight = System.MathF.Max(0, clippedBottom - clippedY);

            var viewRect = new IntRect(
                (int)System.MathF.Round(clippedX),
                (int)System.MathF.Round(clippedY),
                (int)System.MathF.Round(clippedWidth),
                (int)System.MathF.Round(clippedHeight)
            );

            // Draw clean white outline rectangle
            var whiteColor = new EngineColor(255, 255, 255, 255);
            // Four 1-pixel strips form the outline: top, bottom, left, right.
            renderer.FillRectangle(whiteColor, new IntRect(viewRect.X, viewRect.Y, viewRect.Width, 1));
            renderer.FillRectangle(whiteColor, new IntRect(viewRect.X, viewRect.Y + viewRect.Height - 1, viewRect.Width, 1));
            renderer.FillRectangle(whiteColor, new IntRect(viewRect.X, viewRect.Y, 1, viewRect.Height));
            renderer.FillRectangle(whiteColor, new IntRect(viewRect.X + viewRect.Width - 1, viewRect.Y, 1, viewRect.Height));

            // Calculate true map boundary bounds using rounding
            int mapDrawW = (int)System.MathF.Round(TerrainSystem.WidthInTiles * 16 * scale);
            int mapDrawH = (int)System.MathF.Round(TerrainSystem.HeightInTiles * 16 * scale);
            var mapRect = new IntRect(dest.X, dest.Y, mapDrawW, mapDrawH);

            // Outline map boundaries in white to lock them in
            renderer.FillRectangle(whiteColor, new IntRect(mapRect.X, mapRect.Y, mapRect.Width, 1));
            renderer.FillRectangle(whiteColor, new IntRect(mapRect.X, mapRect.Y + mapRect.Height - 1, mapRect.Width, 1));
            renderer.FillRectangle(whiteColor, new IntRect(mapRect.X, mapRect.Y, 1, mapRect.Height));
            renderer.FillRectangle(whiteColor, new IntRect(mapRect.X + mapRect.Width - 1, mapRect.Y, 1, mapRect.Height));

            // Set input manager bounds for minimap picking
            var uiBounds = renderToTarget ? new MyFourthGame.Engine.Math.IntRect(canvasWidth - miniSize - margin, canvasHeight - miniSize - margin, miniSize, miniSize) : dest;
            MyFourthGame.Engine.Input.InputManager.MinimapBounds = uiBounds;

            // Draw all queued minimap instances in a single batched draw call
            if (renderer is OpenGLRenderer gr3)
                gr3.DrawMinimapInstances();
        }

        /// <summary>
        /// Tick the mini-map fog refresh system.
        /// Should be called once per frame.
        /// </summary>
        public static void Tick(double deltaTime)
        {
            // Every 10 seconds all chunks are marked dirty. This catches fog changes that were
            // never reported through MarkFogTileDirty.
            _refreshTimer += deltaTime;
            if (_refreshTimer >= RefreshIntervalSeconds)
            {
                // The timer resets to zero, so any overshoot past 10 s is dropped rather than
                // carried into the next interval.
                _refreshTimer = 0.0;

                if (_fogDirtyChunks != null)
                {
                    for (int cy = 0; cy < _chunksY; cy++)
                    {
                        for (int cx = 0; cx < _chunksX; cx++)
                        {
                            _fogDirtyChunks[cx, cy] = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Compute the final RGBA color for a single tile, accounting for terrain color and fog state.
        /// </summary>
        private static uint ComputeFoggedColor(int tx, int ty)
        {
            // Get top surface or elevation level at this tile (highest level > 0, or level 0 if none)
            byte paletteIndex = Core.Terrain.GetTopPaletteIndex(tx, ty);
            byte elevation = Core.Terrain.GetAboveGroundElevation(tx, ty);
            uint tileColor = MiniMapColorForPalette(paletteIndex);

            // Apply elevation brightness boost if this tile has elevated terrain
            if (elevation > 0)
            {
                tileColor = ApplyElevationBrightness(tileColor, elevation);
            }

            // Get fog config
            var settings = Settings.Current.FogOfWar;

            // Apply fog of war shading
            if (settings.FogMode != FogOfWarMode.Disabled)
            {
                FogTileState state = Core.FogOfWar.GetState(tx, ty);

                // Hidden tiles are opaque black whatever the terrain, and the elevation boost is
                // discarded.
                if (state == FogTileState.Hidden)
                {
                    // Hidden areas render completely black
                    tileColor = 0xFF000000u;
                }
                else if (state == FogTileState.Explored)
                {
                    // Explored but not visible areas: Fogged in Enabled and EnabledSelfHealing modes
                    if (settings.FogMode != FogOfWarMode.Shroud)
                    {
                        // In Enabled/EnabledSelfHealing mode, explored non-visible gets distance fogging (darkened to 35% brightness)
                        uint a = (tileColor >> 24) & 0xFF;
                        uint r = ((tileColor >> 16) & 0xFF);
                        uint g = ((tileColor >> 8) & 0xFF);
                        uint b = (tileColor & 0xFF);

                        // Alpha is kept and each channel is scaled to 35% and truncated. For
                        // example, 200 becomes 70.
                        r = (uint)(r * 0.35f);
                        g = (uint)(g * 0.35f);
                        b = (uint)(b * 0.35f);

                        tileColor = (a << 24) | (r << 16) | (g << 8) | b;
                    }
                }
                // Visible areas render in full color
            }

            return tileColor;
        }

        /// <summary>
        /// Boost a color's brightness based on elevation level (0-7).
        /// Level 0 = no change, Level 7 = full boost (+50% brightness).
        /// </summary>
        private static uint ApplyElevationBrightness(uint color, byte elevation)
        {
            // Elevation 0-7: scale factor from 1.0 (no boost) to 1.5 (+50% boost)
            float elevNorm = System.Math.Clamp(elevation, (byte)0, (byte)7) / 7.0f;
            float boost = 1.0f + elevNorm * 0.5f; // 1.0 to 1.5

            uint a = (color >> 24) & 0xFF;
            uint r = (color >> 16) & 0xFF;
            uint g = (color >> 8) & 0xFF;
            uint b = (color) & 0xFF;

            // Capped at 255 so a boosted channel cannot spill into the next byte. For example, 200
            // * 1.5 = 300 becomes 255.
            r = (uint)System.Math.Min(255, r * boost);
            g = (uint)System.Math.Min(255, g * boost);
            b = (uint)System.Math.Min(255, b * boost);

            return (a << 24) | (r << 16) | (g << 8) | b;
        }

        /// <summary>
        /// Map a terrain palette index to its ARGB minimap color.
        /// </summary>
        private static uint MiniMapColorForPalette(byte palette)
        {
            // Indices above 7 fall through to the default colour.
            switch (palette)
            {
                case 0: return 0xFF3C6E28u;
                case 1: return 0xFFB07A3Au;
                case 2: return 0xFFE2C48Au;
                case 3: return 0xFF777777u;
                case 4: return 0xFFAAAAAAu;
                case 5: return 0xFF446688u;
                case 6: return 0xFF0033FFu;
                case 7: return 0xFF001133u;
                default: return 0xFF00AA00u;
            }
        }

        /// <summary>
        /// Mark all chunks as dirty (called when terrain is modified or fog of war is reset).
        /// </summary>
        public static void MarkAllFogDirty()
        {
            // Unlike MarkTerrainDirty, this marks every chunk straight away, and the grid is sized
            // first.
            EnsureFogChunks();
            for (int cy = 0; cy < _chunksY; cy++)
            {
                for (int cx = 0; cx < _chunksX; cx++)
                {
                    _fogDirtyChunks[cx, cy] = true;
                }
            }
        }

        /// <summary>
        /// Drop the chunk render targets built for the previous world (called when a game is
        /// loaded). Their GL objects are released, and the next Prepare creates and redraws the
        /// chunks for the new world. Must run on the thread that owns the GL context.
        /// </summary>
        public static void ResetForNewGame()
        {
            if (_miniChunks != null)
            {
                foreach (MiniMapChunk chunk in _miniChunks)
                {
                    if (chunk.Exists && chunk.Target is OpenGLRenderTarget glTarget)
                    {
                        GL.DeleteFramebuffer(glTarget.FboId);
                        GL.DeleteTexture(glTarget.TextureId);
                    }
                }
            }

            _miniChunks = null;
            _terrainDirty = true;
        }

        /// <summary>
        /// Prepare the cached minimap terrain/fog chunks.
        /// Should be called once per frame before rendering the minimap to ensure dirty chunks are updated.
        /// </summary>
        public static void Prepare(IRenderer renderer)
        {
            // Sizes the flag grid first so the loops below stay within bounds.
            EnsureFogChunks();

            // Must stay equal to miniSize in Render, since both derive the scale and tile pixel
            // size from it.
            int miniSize = 200;
            int totalWorldWidth = TerrainSystem.WidthInTiles * 16;
            int totalWorldHeight = TerrainSystem.HeightInTiles * 16;

            float scaleX = (float)miniSize / totalWorldWidth;
            float scaleY = (float)miniSize / totalWorldHeight;
            float scale = System.Math.Min(scaleX, scaleY);
            int tilePixelSize = System.Math.Max(1, (int)System.MathF.Round(16 * scale));

            // Ensure chunks and render targets are created
            EnsureMiniMapChunks(renderer, miniSize, scale, tilePixelSize);

            // Rebuild dirty chunks if terrain or fog changed
            if (_terrainDirty && _fogDirtyChunks != null)
            {
                for (int cy = 0; cy < _chunksY; cy++)
                {
                    for (int cx = 0; cx < _chunksX; cx++)
                    {
                        _fogDirtyChunks[cx, cy] = true;
                    }
                }

                _terrainDirty = false;
            }

            if (_fogDirtyChunks != null)
            {
                for (int cy = 0; cy < _chunksY; cy++)
                {
                    for (int cx = 0; cx < _chunksX; cx++)
                    {
                        // Each chunk is rebuilt at most once per call, and its flag is cleared
                        // only after the rebuild.
                        if (_fogDirtyChunks[cx, cy])
                        {
                            RebuildChunk(renderer, cx, cy, tilePixelSize);
                            _fogDirtyChunks[cx, cy] = false;
                        }
                    }
                }
            }
        }
    }
}
