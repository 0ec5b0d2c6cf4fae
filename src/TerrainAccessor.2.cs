/*
 * Draws the visible part of the tile grid as one filled rectangle per tile, starting from the
 * world point under the screen's top-left corner and clamped to the map. Each tile's color comes
 * from the terrain's top color and pop-in alpha. Fog of war may then black the tile out or dim it,
 * and finally a pop-in alpha below 255 replaces the color's alpha.
 */
using MyFourthGame.Engine.Math;

public static class TerrainAccessor
{
    public static void RenderTerrain(
        MyFourthGame.Engine.Rendering.IRenderer renderer,
        TerrainSystem terrain,
        MyFourthGame.Engine.Cameras.Camera camera,
        int viewportWidth,
        int viewportHeight)
    {
        var world = camera.ScreenToWorld(new FloatPoint(0, 0));
        float wx = world.X;
        float wy = world.Y;

        // With 32-unit tiles, a top-left world point of (70, 10) gives start tile (2, 0).
        int startX = (int)(wx / TerrainSystem.TileSize);
        int startY = (int)(wy / TerrainSystem.TileSize);

        // Two extra columns and rows cover partly visible tiles at the edges.
        int visibleCols = viewportWidth / TerrainSystem.TileSize + 2;
        int visibleRows = viewportHeight / TerrainSystem.TileSize + 2;

        // Start indices are clamped before the end is computed, so the range stays visibleCols
        // wide when the view begins left of or above the map.
        if (startX < 0) startX = 0;
        if (startY < 0) startY = 0;

        int endX = startX + visibleCols;
        int endY = startY + visibleRows;

        if (endX > TerrainSystem.WidthInTiles) endX = TerrainSystem.WidthInTiles;
        if (endY > TerrainSystem.HeightInTiles) endY = TerrainSystem.HeightInTiles;

        for (int y = startY; y < endY; y++)
        {
            for (int x = startX; x < endX; x++)
            {
                uint colorValue = terrain.GetTopColor(x, y);
                byte alpha = terrain.GetPopInAlpha(x, y);

                var fog = MyFourthGame.Engine.Configuration.Settings.Current.FogOfWar;

                if (fog.FogMode != FogOfWarMode.Off)
                {
                    FogTileState state =
                        MyFourthGame.Engine.Main.Core.FogOfWar.GetState(x, y);

                    if (state == FogTileState.Hidden)
                    {
                        // Hidden tiles become opaque black, and their alpha of 255 also keeps
                        // pop-in fading from applying.
                        colorValue = 0xFF000000;
                        alpha = 255;
                    }
                    else if (state == FogTileState.Explored &&
                             fog.FogMode != FogOfWarMode.Shroud)
                    {
                        // Explored tiles are dimmed to 35 percent unless the mode is Shroud; a red
                        // of 200 becomes 70, and alpha is kept.
                        uint a = (colorValue >> 24) & 0xFFu;
                        uint r = (colorValue >> 16) & 0xFFu;
                        uint g = (colorValue >> 8) & 0xFFu;
                        uint b = colorValue & 0xFFu;

                        float dim = 0.35f;
                        r = (uint)(r * dim);
                        g = (uint)(g * dim);
                        b = (uint)(b * dim);

                        colorValue = (a << 24) | (r << 16) | (g << 8) | b;
                    }
                }

                // Only a fading tile's alpha overrides the color's own alpha; the RGB part is
                // kept.
                if (alpha < 255)
                {
                    uint baseRgb = colorValue & 0x00FFFFFFu;
                    colorValue = ((uint)alpha << 24) | baseRgb;
                }

                byte aOut = (byte)((colorValue >> 24) & 0xFFu);
                byte rOut = (byte)((colorValue >> 16) & 0xFFu);
                byte gOut = (byte)((colorValue >> 8) & 0xFFu);
                byte bOut = (byte)(colorValue & 0xFFu);

                var color = new MyFourthGame.Engine.Rendering.EngineColor(rOut, gOut, bOut, aOut);
                // Tile indices scale back to world coordinates for drawing.
                float px = x * TerrainSystem.TileSize;
                float py = y * TerrainSystem.TileSize;

                renderer.DrawRectangle(color, new Vector3(px, py, 0f),
                                       TerrainSystem.TileSize, TerrainSystem.TileSize);
            }
        }
    }
}
