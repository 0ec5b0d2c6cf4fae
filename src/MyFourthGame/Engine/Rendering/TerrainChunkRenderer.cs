/*
 * Draws the terrain tiles that fall inside the camera view as instanced quads, one cached instance
 * array per render chunk. Render turns the camera into a clamped tile rectangle. It draws only
 * when the renderer is an OpenGLRenderer with UseTerrainInstancing set; in any other case it
 * returns without drawing. The chunk arrays and counts are static and tied to one terrain object
 * and its chunk grid size. A chunk is rebuilt and re-uploaded only when its mesh is not built yet
 * or it is marked dirty; otherwise its stored count is reused for the draw. LoadTerrainSprites
 * must run before the first rebuild, because the palette lookup reads TerrainSprites.Length.
 */
using System;
using MyFourthGame.Engine.Rendering.OpenGL;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Terrain;
using MyFourthGame.Engine.Cameras;

namespace MyFourthGame.Engine.Rendering
{
    /// <summary>
    /// Renders the visible terrain tiles as cached per-chunk instance batches
    /// using the terrain atlas texture.
    /// </summary>
    public static class TerrainChunkRenderer
    {
        // Per-chunk render targets
        private static IRenderTarget[,] _chunkTargets;
        /// <summary>
        /// Each tile is 16 world units square. This value converts view bounds to tiles and also
        /// sets each instance's position and size.
        /// </summary>
        private const int TileSize = 16;

        // Pre-loaded terrain sprites
        public static Sprite[] TerrainSprites;

        // Cached per-chunk terrain instances (persistent)
        private static int _cachedChunksX = -1;
        private static int _cachedChunksY = -1;
        private static TerrainInstance[] _terrainInstances = Array.Empty<TerrainInstance>();
        /// <summary>
        /// One instance array per render chunk, indexed [chunkX, chunkY]. Each array is sized to
        /// that chunk's tile count by EnsureChunkCaches and refilled in place on every rebuild.
        /// </summary>
        private static TerrainInstance[,][] _chunkInstances;
        /// <summary>
        /// Number of valid entries in each chunk's instance array. It is reset to zero whenever the
        /// caches are reallocated, and the draw call uses it as the instance count.
        /// </summary>
        private static int[,] _chunkInstanceCounts;
        /// <summary>
        /// Terrain object the chunk caches were allocated for. A different object, compared with
        /// !=, forces the caches to be reallocated.
        /// </summary>
        private static TerrainSystem _cachedTerrain;

        // ── Main entry point ──────────────────────────────────────────

        public static void Render(
            IRenderer renderer,
            TerrainSystem terrain,
            Camera camera,
            int viewportWidth,
            int viewportHeight)
        {
            // 1. Camera world bounds
            Vector3 topLeftWorld = camera.ScreenToWorld(new FloatPoint(0, 0));
            // The view's world width and height come from the viewport size divided by zoom. For
            // example, a 1280-pixel viewport at zoom 2 covers 640 world units.
            float worldLeft = topLeftWorld.X;
            float worldTop = topLeftWorld.Y;
            float worldRight = worldLeft + viewportWidth / camera.Zoom;
            float worldBottom = worldTop + viewportHeight / camera.Zoom;

            // 2. Clamp to terrain tile bounds
            int firstTileX = (int)MathF.Floor(worldLeft / TileSize);
            int firstTileY = (int)MathF.Floor(worldTop / TileSize);
            // The last-tile bounds are exclusive and get a two-tile margin past the ceiling. For
            // example, worldRight 100 gives ceil(100/16)=7, plus 2, which is 9.
            int lastTileX = (int)MathF.Ceiling(worldRight / TileSize) + 2;
            int lastTileY = (int)MathF.Ceiling(worldBottom / TileSize) + 2;
            // Clamping to 0..WidthInTiles (and HeightInTiles) keeps the exclusive upper bound at
            // most the map size, so a view hanging off the map still yields valid tiles.
            firstTileX = System.Math.Clamp(firstTileX, 0, TerrainSystem.WidthInTiles);
            firstTileY = System.Math.Clamp(firstTileY, 0, TerrainSystem.HeightInTiles);
            lastTileX = System.Math.Clamp(lastTileX, 0, TerrainSystem.WidthInTiles);
            lastTileY = System.Math.Clamp(lastTileY, 0, TerrainSystem.HeightInTiles);

            // The range is empty when the view lies wholly off the map. For example, a view left
            // of x=0 clamps both X bounds to 0.
            if (lastTileX <= firstTileX || lastTileY <= firstTileY)
                return;

            // 3. Persistent per-chunk instanced path
            OpenGLRenderer glRenderer = renderer as OpenGLRenderer;
            // Only the instanced OpenGL path draws terrain.
            if (glRenderer != null && glRenderer.UseTerrainInstancing)
            {
                RenderPersistentOpenGL(glRenderer, terrain, firstTileX, firstTileY, lastTileX, lastTileY);
                return;
            }
        }

        // ── Load pre-split terrain sprites ─────────────────────────────

        /// <summary>
        /// Load all terrain textures from TerrainVisuals.TexturePaths as individual sprites.
        /// </summary>
        public static void LoadTerrainSprites()
        {
            // The sprite array follows the order of TexturePaths, so index i is the sprite chosen
            // for palette value i.
            TerrainSprites = new Sprite[TerrainVisuals.TexturePaths.Length];
            for (int i = 0; i < TerrainVisuals.TexturePaths.Length; i++)
            {
                Sprite sprite = SpriteLoader.Load(TerrainVisuals.TexturePaths[i]);
                TerrainSprites[i] = sprite;
            }
        }

        // ── Private helpers ──────────────────────────────────────────

        private static ushort PaletteToSpriteIndex(byte palette)
        {
            // Palette values with no loaded sprite fall back to index 0. If TerrainSprites has not
            // been loaded yet, reading Length throws.
            if (palette >= TerrainSprites.Length)
                return 0; // Fallback to the first sprite
            return palette;
        }

        /// <summary>
        /// Builds a 4-bit mask with bit 1 for top, 2 for right, 4 for bottom and 8 for left. A bit
        /// is set where the tile sits on the map border or where that neighbour's top palette index
        /// is below depth. For example, depth 3 with top neighbour 1, right neighbour 3, bottom on
        /// the border and left neighbour 5 gives 1|4 = 5. The mask is returned as a float for the
        /// instance field.
        /// </summary>
        private static float CalculateDepthEdgeMask(TerrainSystem terrain, int tileX, int tileY, byte depth)
        {
            // The border test runs first and short-circuits, so neighbours outside the map are
            // never read.
            if (depth == 0) return 0f;
            int mask = 0;
            if (tileY == 0 || terrain.GetTopPaletteIndex(tileX, tileY - 1) < depth) mask |= 1;
            if (tileX == TerrainSystem.WidthInTiles - 1 || terrain.GetTopPaletteIndex(tileX + 1, tileY) < depth) mask |= 2;
            if (tileY == TerrainSystem.HeightInTiles - 1 || terrain.GetTopPaletteIndex(tileX, tileY + 1) < depth) mask |= 4;
            if (tileX == 0 || terrain.GetTopPaletteIndex(tileX - 1, tileY) < depth) mask |= 8;
            return mask;
        }

        /// <summary>
        /// Same bit layout as the depth mask, but it compares above-ground elevations. A bit marks
        /// a side where the neighbour is lower, or where the tile is on the map border.
        /// </summary>
        private static float CalculateRaisedEdgeMask(TerrainSystem terrain, int tileX, int tileY, byte elevation)
        {
            if (elevation == 0) return 0f;
            int mask = 0;
            if (tileY == 0 || terrain.GetAboveGroundElevation(tileX, tileY - 1) < elevation) mask |= 1;
            if (tileX == TerrainSystem.WidthInTiles - 1 || terrain.GetAboveGroundElevation(tileX + 1, tileY) < elevation) mask |= 2;
            if (tileY == TerrainSystem.HeightInTiles - 1 || terrain.GetAboveGroundElevation(tileX, tileY + 1) < elevation) mask |= 4;
            if (tileX == 0 || terrain.GetAboveGroundElevation(tileX - 1, tileY) < elevation) mask |= 8;
            return mask;
        }

        private static void EnsureTerrainInstanceCapacity(int requiredCount)
        {
            if (requiredCount <= _terrainInstances.Length) return;
            int newCap = System.Math.Max(1, _terrainInstances.Length);
            while (newCap < requiredCount) newCap *= 2;
            Array.Resize(ref _terrainInstances, newCap);
        }

        // ── Persistent per-chunk cache management ──────────────────

        private static void EnsureChunkCaches(TerrainSystem terrain)
        {
            // A different terrain object or a changed chunk grid size discards every cached array
            // and resets all counts to zero.
            bool terrainChanged = _cachedTerrain != terrain;
            bool dimsChanged = _chunkInstances == null
                || _chunkInstances.GetLength(0) != terrain.RenderChunksX
                || _chunkInstances.GetLength(1) != terrain.RenderChunksY;

            if (!terrainChanged && !dimsChanged)
                return;

            _cachedTerrain = terrain;
            _chunkInstances = new TerrainInstance[terrain.RenderChunksX, terrain.RenderChunksY][];
            _chunkInstanceCounts = new int[terrain.RenderChunksX, terrain.RenderChunksY];

            for (int cy = 0; cy < terrain.RenderChunksY; cy++)
            {
                for (int cx = 0; cx < terrain.RenderChunksX; cx++)
                {
                    terrain.GetRenderChunkBounds(cx, cy,
                        out int firstTileX, out int firstTileY,
                        out int lastTileX, out int lastTileY);
                    // Chunk bounds are exclusive at the high end. For example, tiles 32..64 by
                    // 0..32 give 32*32 = 1024 instances.
                    int tileCount = (lastTileX - firstTileX) * (lastTileY - firstTileY);
                    _chunkInstances[cx, cy] = new TerrainInstance[tileCount];
                    _chunkInstanceCounts[cx, cy] = 0;
                }
            }
        }

        /// <summary>
        /// Rebuild terrain tiles for a single render chunk and upload to persistent VBO.
        /// Called lazily when a chunk is first needed or after it has been dirtied.
        /// </summary>
        private static void RebuildAndUploadChunk(
            OpenGLRenderer renderer, TerrainSystem terrain, int chunkX, int chunkY)
        {
            // Refills one chunk's instance array in row-major order (y outer, x inner), records
            // how many were written, and hands the array to the instancing system for that chunk's
            // slot.
            terrain.GetRenderChunkBounds(chunkX, chunkY,
                out int firstTileX, out int firstTileY,
                out int lastTileX, out int lastTileY);

            // Build mesh (CPU-side tile colors)
            terrain.RebuildRenderChunk(chunkX, chunkY);
            // mesh.Colors is read with the same running index as the instances, so its order must
            // match this y-then-x traversal.
            TerrainSystem.ChunkMesh mesh = terrain.GetChunkMesh(chunkX, chunkY);

            // Build instances from mesh colors and palette indices
            TerrainInstance[] bucket = _chunkInstances[chunkX, chunkY];
            int instanceIndex = 0;

            for (int y = firstTileY; y < lastTileY; y++)
            {
                for (int x = firstTileX; x < lastTileX; x++)
                {
                    byte palette = terrain.GetTopPaletteIndex(x, y);
                    byte elevation = terrain.GetAboveGroundElevation(x, y);
                    // Raised tiles always show sprite 0 and get no depth mask. Flat tiles use
                    // their palette as both the sprite index and the depth for the depth mask.
                    byte displayPalette = elevation > 0 ? (byte)0 : palette;
                    ushort spriteIndex = PaletteToSpriteIndex(displayPalette);
                    float depthMask = elevation == 0 ? CalculateDepthEdgeMask(terrain, x, y, palette) : 0f;
                    float raisedMask = CalculateRaisedEdgeMask(terrain, x, y, elevation);

                    // If the atlas has no UVs for the sprite, the instance samples the whole
                    // texture, 0..1 on both axes.
                    if (!renderer.TryGetTerrainAtlasUV(spriteIndex,
                        out float u0, out float v0,
                        out float u1, out float v1))
                    {
                        u0 = 0f;
                        v0 = 0f;
                        u1 = 1f;
                        v1 = 1f;
                    }

                    // A tile's world position is its index times 16. For example, tile (3,5) is
                    // placed at (48,80).
                    float worldX = x * TileSize;
                    float worldY = y * TileSize;

                    bucket[instanceIndex] = new TerrainInstance
                    {
                        WorldPos = new Vector3(worldX - 0f, worldY - 0f, 0f),
                        Width = TileSize,
                        Height = TileSize,
                        DepthEdgeMask = depthMask,
                        RaisedEdgeMask = raisedMask,
                        Elevation = elevation,
                        Color = mesh.Colors[instanceIndex],
                        TextureId = renderer.GetTerrainAtlasTextureId(),
                        U0 = u0,
                        V0 = v0,
                        U1 = u1,
                        V1 = v1
                    };
                    instanceIndex++;
                }
            }

            // The count is stored so later frames can draw this chunk without rebuilding it.
            _chunkInstanceCounts[chunkX, chunkY] = instanceIndex;

            // Upload to persistent VBO at this chunk's slot
            renderer._terrainInstancingSystem.UpdateTerrainChunk(chunkX, chunkY, bucket, instanceIndex);
        }

        /// <summary>
        /// Maps the visible tile rectangle to chunk indices, rebuilds any chunk that needs it, then
        /// issues one instanced draw per visible chunk.
        /// </summary>
        private static void RenderPersistentOpenGL(
            OpenGLRenderer renderer,
            TerrainSystem terrain,
            int firstTileX, int firstTileY,
            int lastTileX, int lastTileY)
        {
            // Ensure CPU cache is initialized for current terrain
            EnsureChunkCaches(terrain);

            // Compute visible chunk range from viewport tile bounds
            int firstChunkX = firstTileX / 32;
            int firstChunkY = firstTileY / 32;
            // Chunks here are 32 tiles wide, and the last tile bound is exclusive, hence the -1.
            // For example, tiles 40..100 cover chunks 1 through 3, since 99/32 = 3.
            int lastChunkX = (lastTileX - 1) / 32;
            int lastChunkY = (lastTileY - 1) / 32;
            // Clamping keeps the chunk indices inside the terrain's chunk grid, which is the size
            // the caches were allocated with.
            firstChunkX = System.Math.Clamp(firstChunkX, 0, terrain.RenderChunksX - 1);
            firstChunkY = System.Math.Clamp(firstChunkY, 0, terrain.RenderChunksY - 1);
            lastChunkX = System.Math.Clamp(lastChunkX, 0, terrain.RenderChunksX - 1);
            lastChunkY = System.Math.Clamp(lastChunkY, 0, terrain.RenderChunksY - 1);

            for (int cy = firstChunkY; cy <= lastChunkY; cy++)
            {
                for (int cx = firstChunkX; cx <= lastChunkX; cx++)
                {
                    bool meshMissing = !terrain.IsChunkMeshBuilt(cx, cy);
                    bool dirty = terrain.IsRenderChunkDirty(cx, cy);

                    // The rebuild happens before the draw, so the count read next reflects the
                    // freshly uploaded data.
                    if (meshMissing || dirty)
                    {
                        RebuildAndUploadChunk(renderer, terrain, cx, cy);
                    }

                    int instanceCount = _chunkInstanceCounts[cx, cy];

                    // Draw the chunk's cached instances
                    renderer._terrainInstancingSystem.DrawTerrainChunk(cx, cy, instanceCount);
                }
            }
        }
    }
}
