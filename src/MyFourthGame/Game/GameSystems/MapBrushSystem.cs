/*
 * Edits the map tile under a world position. The grass brush strips the tile back to a bare base,
 * and the level brushes set or step its signed terrain level. Before changing anything, each brush
 * captures the affected tiles and removed scenery into MapEditorUndoSystem, which keeps them only
 * while an undo action is open. The grass brush nulls the slots of overlapping mountains and trees
 * and clears the stones and collision under their footprints. It rebuilds the scenery buffer once,
 * destroys overlapping buildings and walls, then resets the tile and marks its chunk and the
 * minimap dirty.
 */
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Terrain;
using MyFourthGame.Game.GameObjects;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Rendering.OpenGL;

namespace MyFourthGame.Game.GameSystems;

public static class MapBrushSystem
{
    public static void ApplyGrassBrushAtWorld(float worldX, float worldY)
    {
        // Set whenever a mountain or tree slot is nulled, so the persistent scenery buffer is
        // rebuilt once after both loops instead of once per feature.
        bool terrainScenerySlotChanged = false;
        Core.Terrain.WorldToTile(worldX, worldY, out int tileX, out int tileY);
        // A point off the map changes nothing and captures nothing.
        if (tileX < 0 || tileY < 0 || tileX >= TerrainSystem.WidthInTiles || tileY >= TerrainSystem.HeightInTiles)
            return;

        // The tile rectangle and the feature footprints below assume 16 world units per tile; tile
        // (3,2) gives the rectangle (48, 32, 16, 16).
        int tileSize = 16;
        float tileWorldX = tileX * tileSize;
        float tileWorldY = tileY * tileSize;
        FloatRect tileRect = new FloatRect(tileWorldX, tileWorldY, tileSize, tileSize);
        // Captured before any change so the snapshot holds the state before the brush ran.
        // CaptureTile keeps only the first capture of a tile per action.
        MapEditorUndoSystem.CaptureTile(tileX, tileY);
        Core.Terrain.ClearPermanentAndHealingForTile(tileX, tileY);

        // Clear mountains overlapping this tile
        for (int i = 0; i < Core.MountainsList.Count; i++)
        {
            IPlaceable mountain = Core.MountainsList[i];
            if (mountain == null)
                continue;
            FloatRect mRect = new FloatRect(mountain.WorldPosition.X, mountain.WorldPosition.Y, mountain.Width, mountain.Height);
            if (tileRect.Intersects(mRect))
            {
                // The list index is recorded so Undo can put the mountain back into the same slot.
                MapEditorUndoSystem.RecordRemovedFeature(i, mountain);
                int originTileX = (int)(mountain.WorldPosition.X / tileSize);
                int originTileY = (int)(mountain.WorldPosition.Y / tileSize);
                // The -1 stops a feature that ends exactly on a tile boundary from claiming the
                // next tile. Example: X = 32 and Width = 32 give origin tile 2 and last tile (32 +
                // 32 - 1) / 16 = 3.
                int spanX = (int)((mountain.WorldPosition.X + mountain.Width - 1) / tileSize);
                int spanY = (int)((mountain.WorldPosition.Y + mountain.Height - 1) / tileSize);
                // The whole footprint is captured before clearing, so Undo can restore the stones,
                // palette and collision under it and not just the brushed tile.
                MapEditorUndoSystem.CaptureTileArea(originTileX, originTileY, spanX, spanY);
                // The slot is set to null rather than removed, so the indices recorded for other
                // features stay valid. Every loop over these lists skips null entries.
                Core.MountainsList[i] = null;
                terrainScenerySlotChanged = true;
                // Clear above-terrain stones under this mountain's full multi-tile footprint.
                int mtx = (int)(mountain.WorldPosition.X / tileSize);
                int mty = (int)(mountain.WorldPosition.Y / tileSize);
                int mtxMax = (int)((mountain.WorldPosition.X + mountain.Width - 1) / tileSize);
                int mtyMax = (int)((mountain.WorldPosition.Y + mountain.Height - 1) / tileSize);
                for (int tx = mtx; tx <= mtxMax; tx++)
                {
                    for (int ty = mty; ty <= mtyMax; ty++)
                    {
                        // A footprint can reach past the map edge, so only tiles inside the map
                        // are changed.
                        if (tx >= 0 && ty >= 0 && tx < TerrainSystem.WidthInTiles && ty < TerrainSystem.HeightInTiles)
                        {
                            Core.AboveTerrain.SetTypeAt(tx, ty, AboveTileType.None);
                            Core.Terrain.ClearPermanentAndHealingForTile(tx, ty);
                            Core.Terrain.SetTopPaletteIndex(tx, ty, 0);
                            Core.Terrain.SetPopInAlpha(tx, ty, 0);
                            Core.TerrainSystem.MarkChunkDirtyForTile(tx, ty);
                            TerrainCollision.SetImpassable(tx, ty, false);
                        }
                    }
                }
            }
        }

        // Clear trees overlapping this tile
        for (int i = 0; i < Core.TreesList.Count; i++)
        {
            IPlaceable tree = Core.TreesList[i];
            if (tree == null)
                continue;
            FloatRect tRect = new FloatRect(tree.WorldPosition.X, tree.WorldPosition.Y, tree.Width, tree.Height);
            if (tileRect.Intersects(tRect))
            {
                MapEditorUndoSystem.RecordRemovedFeature(i, tree);
                int originTileX = (int)(tree.WorldPosition.X / tileSize);
                int originTileY = (int)(tree.WorldPosition.Y / tileSize);
                int spanX = (int)((tree.WorldPosition.X + tree.Width - 1) / tileSize);
                int spanY = (int)((tree.WorldPosition.Y + tree.Height - 1) / tileSize);
                MapEditorUndoSystem.CaptureTileArea(originTileX, originTileY, spanX, spanY);
                Core.TreesList[i] = null;
                terrainScenerySlotChanged = true;
                // Clear above-terrain stones under this tree's multi-tile footprint.
                int ttx = (int)(tree.WorldPosition.X / tileSize);
                int tty = (int)(tree.WorldPosition.Y / tileSize);
                int ttxMax = (int)((tree.WorldPosition.X + tree.Width - 1) / tileSize);
                int ttyMax = (int)((tree.WorldPosition.Y + tree.Height - 1) / tileSize);
                for (int tx = ttx; tx <= ttxMax; tx++)
                {
                    for (int ty = tty; ty <= ttyMax; ty++)
                    {
                        if (tx >= 0 && ty >= 0 && tx < TerrainSystem.WidthInTiles && ty < TerrainSystem.HeightInTiles)
                        {
                            Core.AboveTerrain.SetTypeAt(tx, ty, AboveTileType.None);
                            TerrainCollision.SetImpassable(tx, ty, false);
                            Core.Terrain.MarkChunkDirtyForTile(tx, ty);
                        }
                    }
                }
            }
        }

        // The scenery buffer is rebuilt only when the active renderer is the OpenGL one.
        if (terrainScenerySlotChanged && Core.Renderer is OpenGLRenderer persistentRenderer)
            persistentRenderer.BuildPersistentSceneryBuffer();

        // Remove buildings overlapping
        for (int i = 0; i < Core.BuildingsList.Count; i++)
        {
            Building b = Core.BuildingsList[i];
            if (b == null)
                continue;
            // Already destroyed buildings are skipped, so Destroy is not called on them again.
            if (b.IsDestroyed)
                continue;
            FloatRect bRect = new FloatRect(b.WorldPosition.X, b.WorldPosition.Y, b.Width, b.Height);
            if (tileRect.Intersects(bRect))
            {
                // Buildings and walls are removed through Destroy and are not recorded for undo.
                // Undo restores only tiles, mountains and trees.
                b.Destroy();
            }
        }

        // Remove walls overlapping
        for (int i = 0; i < Core.WallsList.Count; i++)
        {
            Wall w = Core.WallsList[i];
            if (w == null)
                continue;
            if (w.IsDestroyed)
                continue;
            FloatRect wRect = new FloatRect(w.WorldPosition.X, w.WorldPosition.Y, w.Width, w.Height);
            if (tileRect.Intersects(wRect))
            {
                w.Destroy();
            }
        }

        // Reset tile to dirt base
        Core.Terrain.SetTopPaletteIndex(tileX, tileY, 0);
        // Palette index 0 and pop-in alpha 0 return the tile to its dirt base.
        Core.Terrain.SetPopInAlpha(tileX, tileY, 0);
        // Force a chunk mesh rebuild covering this tile
        Core.Terrain.MarkChunkDirtyForTile(tileX, tileY);

        // Persistent minimap cache — bust so the stamped tile actually appears
        // on the next draw.
        MiniMapRenderer.MarkTerrainDirty();
    }

    /// <summary>
    /// Sets a signed terrain level on the tile under a world position.
    /// </summary>
    public static void ApplyTerrainLevelBrushAtWorld(
        float worldX, float worldY, int signedLevel)
    {
        Core.Terrain.WorldToTile(
            worldX, worldY, out int tileX, out int tileY);
        if (tileX < 0 || tileY < 0
            || tileX >= TerrainSystem.WidthInTiles
            || tileY >= TerrainSystem.HeightInTiles)
        {
            return;
        }

        // The tile is captured before its level changes, so the whole stroke can be undone as one
        // action.
        MapEditorUndoSystem.CaptureTile(tileX, tileY);
        Core.Terrain.SetSignedTerrainLevel(tileX, tileY, signedLevel);
    }

    /// <summary>
    /// Adjusts the signed terrain level of the tile under a world position
    /// in the given direction.
    /// </summary>
    public static void AdjustTerrainLevelBrushAtWorld(
        float worldX, float worldY, int direction)
    {
        Core.Terrain.WorldToTile(
            worldX, worldY, out int tileX, out int tileY);
        if (tileX < 0 || tileY < 0
            || tileX >= TerrainSystem.WidthInTiles
            || tileY >= TerrainSystem.HeightInTiles)
        {
            return;
        }

        MapEditorUndoSystem.CaptureTile(tileX, tileY);
        // The direction value is passed through unchanged; AdjustSignedTerrainLevel decides how it
        // steps the level.
        Core.Terrain.AdjustSignedTerrainLevel(
            tileX, tileY, direction);
    }
}
