/*
 * Applies the map editor's brushes to a single terrain tile at a world position, recording undo
 * state through MapEditorUndoSystem before each change. The grass brush resets the tile and clears
 * away every mountain, tree, building and wall whose bounds meet it. Removed mountains and trees
 * also have their whole footprint reset, and the scenery buffer and minimap are refreshed. The
 * depth brush sets a tile's top palette, or peels one elevation layer when the tile is raised.
 * Tile snapshots only take effect when the caller has opened an undo action, since the capture
 * calls do nothing otherwise.
 */
using System;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Engine.Rendering.OpenGL;
using MyFourthGame.Engine.Terrain;

namespace MyFourthGame.Game.GameSystems;

public static class MapBrushSystem
{
    public static void ApplyGrassBrushAtWorld(float worldX, float worldY)
    {
        // Tracks whether any mountain or tree slot was emptied, so the scenery buffer is rebuilt
        // at most once per call.
        bool renderableMapObjectRemoved = false;

        Core.Terrain.WorldToTile(worldX, worldY, out int tileX, out int tileY);

        // Positions outside the map change nothing and record nothing.
        if (tileX < 0 ||
            tileY < 0 ||
            tileX >= TerrainSystem.WidthInTiles ||
            tileY >= TerrainSystem.HeightInTiles)
        {
            return;
        }

        // World units per tile; for example, tile (3,5) gives a brush rectangle at (48,80) of size
        // 16 by 16.
        const int tileSize = 16;

        float tileWorldX = tileX * tileSize;
        float tileWorldY = tileY * tileSize;

        FloatRect brushTileRect =
            new FloatRect(
                tileWorldX,
                tileWorldY,
                tileSize,
                tileSize);

        // Taken before ClearPermanentAndHealingForTile so the snapshot holds the tile's pre-edit
        // state; CaptureTile keeps only the first snapshot of a tile per action.
        MapEditorUndoSystem.CaptureTile(tileX, tileY);

        Core.Terrain.ClearPermanentAndHealingForTile(
            tileX,
            tileY);

        // ------------------------------------------------------------
        // Remove mountains and trees touching the painted tile
        // ------------------------------------------------------------

        for (int i = 0; i < Core.MountainsList.Count; i++)
        {
            IPlaceable mountain =
                Core.MountainsList[i];

            if (mountain == null)
            {
                continue;
            }

            FloatRect mountainRect =
                new FloatRect(
                    mountain.WorldPosition.X,
                    mountain.WorldPosition.Y,
                    mountain.Width,
                    mountain.Height);

            if (!brushTileRect.Intersects(mountainRect))
            {
                continue;
            }

            // Recorded with its list index while the mountain is still in the list; Undo puts it
            // back at that index.
            MapEditorUndoSystem.RecordRemovedFeature(i, mountain);

            // Footprint in tiles, inclusive: a mountain at x=40 with width 32 gives (int)(40/16)=2
            // to (int)(71/16)=4, so tiles 2 to 4. The -1 keeps a right edge that lands exactly on
            // a tile boundary from claiming the next tile.
            int tileMinX =
                (int)(mountain.WorldPosition.X / tileSize);

            int tileMinY =
                (int)(mountain.WorldPosition.Y / tileSize);

            int tileMaxX =
                (int)((mountain.WorldPosition.X + mountain.Width - 1) / tileSize);

            int tileMaxY =
                (int)((mountain.WorldPosition.Y + mountain.Height - 1) / tileSize);

            // Every footprint tile is snapshotted before any of them is reset below; CaptureTile
            // skips out-of-map tiles.
            MapEditorUndoSystem.CaptureTileArea(
                tileMinX,
                tileMinY,
                tileMaxX,
                tileMaxY);

            // The slot is nulled rather than removed so the list keeps its length and other
            // features keep their indices, which the recorded ListIndex and this loop's counter
            // both rely on.
            Core.MountainsList[i] = null;
            renderableMapObjectRemoved = true;

            int clearMinX =
                (int)(mountain.WorldPosition.X / tileSize);

            int clearMinY =
                (int)(mountain.WorldPosition.Y / tileSize);

            int clearMaxX =
                (int)((mountain.WorldPosition.X + mountain.Width - 1) / tileSize);

            int clearMaxY =
                (int)((mountain.WorldPosition.Y + mountain.Height - 1) / tileSize);

            for (int markX = clearMinX;
                 markX <= clearMaxX;
                 markX++)
            {
                for (int markY = clearMinY;
                     markY <= clearMaxY;
                     markY++)
                {
                    // Footprint tiles can fall outside the map when a feature sits at an edge;
                    // those are skipped.
                    if (markX < 0 ||
                        markY < 0 ||
                        markX >= TerrainSystem.WidthInTiles ||
                        markY >= TerrainSystem.HeightInTiles)
                    {
                        continue;
                    }

                    // Each tile under the mountain goes back to a plain state: no above-tile type,
                    // not permanent, top palette 0, pop-in alpha 0, passable, and its chunk marked
                    // for redraw.
                    Core.AboveTerrain.SetTypeAt(
                        markX,
                        markY,
                        AboveTileType.None);

                    Core.Terrain.ClearPermanentAndHealingForTile(
                        markX,
                        markY);

                    Core.Terrain.SetTopPaletteIndex(
                        markX,
                        markY,
                        0);

                    Core.Terrain.SetPopInAlpha(
                        markX,
                        markY,
                        0);

                    Core.TerrainSystem.MarkChunkDirtyForTile(
                        markX,
                        markY);

                    TerrainCollision.SetImpassable(
                        markX,
                        markY,
                        false);
                }
            }
        }

        for (int i = 0; i < Core.TreesList.Count; i++)
        {
            IPlaceable tree =
                Core.TreesList[i];

            if (tree == null)
            {
                continue;
            }

            FloatRect treeRect =
                new FloatRect(
                    tree.WorldPosition.X,
                    tree.WorldPosition.Y,
                    tree.Width,
                    tree.Height);

            if (!brushTileRect.Intersects(treeRect))
            {
                continue;
            }

            MapEditorUndoSystem.RecordRemovedFeature(i, tree);

            // Tree footprint, inclusive, computed the same way as for mountains.
            int tileMinX =
                (int)(tree.WorldPosition.X / tileSize);

            int tileMinY =
                (int)(tree.WorldPosition.Y / tileSize);

            int tileMaxX =
                (int)((tree.WorldPosition.X + tree.Width - 1) / tileSize);

            int tileMaxY =
                (int)((tree.WorldPosition.Y + tree.Height - 1) / tileSize);

            MapEditorUndoSystem.CaptureTileArea(
                tileMinX,
                tileMinY,
                tileMaxX,
                tileMaxY);

            Core.TreesList[i] = null;
            renderableMapObjectRemoved = true;

            int clearMinX =
                (int)(tree.WorldPosition.X / tileSize);

            int clearMinY =
                (int)(tree.WorldPosition.Y / tileSize);

            int clearMaxX =
                (int)((tree.WorldPosition.X + tree.Width - 1) / tileSize);

            int clearMaxY =
                (int)((tree.WorldPosition.Y + tree.Height - 1) / tileSize);

            for (int markX = clearMinX;
                 markX <= clearMaxX;
                 markX++)
            {
                for (int markY = clearMinY;
                     markY <= clearMaxY;
                     markY++)
                {
                    if (markX < 0 ||
                        markY < 0 ||
                        markX >= TerrainSystem.WidthInTiles ||
                        markY >= TerrainSystem.HeightInTiles)
                    {
                        continue;
                    }

                    // Unlike mountains, tiles under a tree keep their palette, pop-in alpha and
                    // permanence; only the above-tile type, collision and chunk are reset.
                    Core.AboveTerrain.SetTypeAt(
                        markX,
                        markY,
                        AboveTileType.None);

                    TerrainCollision.SetImpassable(
                        markX,
                        markY,
                        false);

                    Core.Terrain.MarkChunkDirtyForTile(
                        markX,
                        markY);
                }
            }
        }

        // The persistent scenery buffer is rebuilt only on the OpenGL renderer, and only when a
        // slot was actually emptied.
        if (renderableMapObjectRemoved &&
            Core.Renderer is OpenGLRenderer openGL)
        {
            openGL.BuildPersistentSceneryBuffer();
        }

        // ------------------------------------------------------------
        // Remove buildings and walls touching the painted tile
        // ------------------------------------------------------------

        for (int i = 0; i < Core.BuildingsList.Count; i++)
        {
            Building building =
                Core.BuildingsList[i];

            // Buildings that are already destroyed are skipped, so Destroy is not called on them
            // again.
            if (building == null || building.IsDestroyed)
            {
                continue;
            }

            FloatRect buildingRect =
                new FloatRect(
                    building.WorldPosition.X,
                    building.WorldPosition.Y,
                    building.Width,
                    building.Height);

            if (!brushTileRect.Intersects(buildingRect))
            {
                continue;
            }

            // This method records nothing with MapEditorUndoSystem for buildings or walls.
            building.Destroy();
        }

        for (int i = 0; i < Core.WallsList.Count; i++)
        {
            Wall wall =
                Core.WallsList[i];

            if (wall == null || wall.IsDestroyed)
            {
                continue;
            }

            FloatRect wallRect =
                new FloatRect(
                    wall.WorldPosition.X,
                    wall.WorldPosition.Y,
                    wall.Width,
                    wall.Height);

            if (!brushTileRect.Intersects(wallRect))
            {
                continue;
            }

            wall.Destroy();
        }

        // The painted tile itself gets palette 0 and pop-in alpha 0 last, after the features over
        // it are gone.
        Core.Terrain.SetTopPaletteIndex(
            tileX,
            tileY,
            0);

        Core.Terrain.SetPopInAlpha(
            tileX,
            tileY,
            0);

        Core.Terrain.MarkChunkDirtyForTile(
            tileX,
            tileY);

        MiniMapRenderer.MarkTerrainDirty();
    }

    public static void ApplyTerrainDepthBrushAtWorld(float worldX, float worldY, byte targetPaletteIndex)
    {
        Core.Terrain.WorldToTile(worldX, worldY, out int tileX, out int tileY);

        if (tileX < 0 || tileY < 0 || tileX >= TerrainSystem.WidthInTiles || tileY >= TerrainSystem.HeightInTiles)
            return;

        byte aboveGround = Core.Terrain.GetAboveGroundElevation(tileX, tileY);
        // Palette indices are held to 0..7; a request of 9 becomes 7.
        byte requestedPalette = Math.Clamp(targetPaletteIndex, (byte)0, (byte)7);

        // A flat tile already showing the requested palette needs nothing, so no snapshot is taken
        // and a stroke over such tiles leaves the undo action empty.
        if (aboveGround == 0 && Core.Terrain.GetTopPaletteIndex(tileX, tileY) == requestedPalette) return;

        // Map editor stamps are permanent custom terrain states, not weather-affected natural terrain.
        MapEditorUndoSystem.CaptureTile(tileX, tileY);

        Core.Terrain.MarkTilePermanent(tileX, tileY);

        // A raised tile loses one layer and this call does not set the palette; the palette is set
        // only on a call that finds the elevation at zero.
        if (aboveGround > 0)
        {
            Core.Terrain.DestroySingleLayerAt(tileX, tileY);
            return;
        }

        // The palette change is followed by the same alpha, chunk and minimap updates the grass
        // brush uses.
        Core.Terrain.SetTopPaletteIndex(tileX, tileY, requestedPalette);
        Core.Terrain.SetPopInAlpha(tileX, tileY, 0);
        Core.Terrain.MarkChunkDirtyForTile(tileX, tileY);
        MiniMapRenderer.MarkTerrainDirty();
    }
}
