/*
 * Draws every terrain tile in the camera's view as a 16-unit square, one rectangle per tile. The
 * tile range starts at the tile under the screen's top-left world point, spans the viewport plus a
 * margin, and is clamped to the map. Each tile's packed ARGB colour is then adjusted for fog of
 * war and pop-in fade before being unpacked into an EngineColor.
 */
using MyFourthGame.Engine.Cameras;
using MyFourthGame.Engine.Configuration;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;

public static class TerrainAccessor
{
    public static void RenderTerrain(IRenderer renderer, TerrainSystem terrain, Camera camera, int viewportWidth, int viewportHeight)
    {
        Vector3 topLeftWorld = camera.ScreenToWorld(new FloatPoint(0, 0));
        float startWorldX = topLeftWorld.X;
        float startWorldY = topLeftWorld.Y;

        // Calculate visible tile range with margins
        int minTileX = (int)(startWorldX / 16f);
        int minTileY = (int)(startWorldY / 16f);
        // The span counts viewport pixels divided by 16 plus two margin tiles and does not apply
        // camera zoom. For example, world x 100 gives minTileX 6, and width 800 gives 52 tiles, so
        // maxTileX is 58.
        int tilesX = (viewportWidth / 16) + 2;
        int tilesY = (viewportHeight / 16) + 2;

        // Clamp to valid range
        if (minTileX < 0) minTileX = 0;
        if (minTileY < 0) minTileY = 0;
        // The cast to int truncates toward zero, and negatives are clamped to 0. The upper bounds
        // are clamped to the map size, so tile lookups stay within the terrain.
        int maxTileX = minTileX + tilesX;
        int maxTileY = minTileY + tilesY;
        if (maxTileX > TerrainSystem.WidthInTiles) maxTileX = TerrainSystem.WidthInTiles;
        if (maxTileY > TerrainSystem.HeightInTiles) maxTileY = TerrainSystem.HeightInTiles;

        for (int y = minTileY; y < maxTileY; y++)
        {
            for (int x = minTileX; x < maxTileX; x++)
            {
                uint colorPacked = terrain.GetTopColor(x, y);
                byte popInAlpha = terrain.GetPopInAlpha(x, y);
                
                // Fog of War Shadow Rendering
                var fogSettings = Settings.Current.FogOfWar;
                // Fog settings are read for every tile. With fog off, the terrain colour is used
                // unchanged.
                if (fogSettings.FogMode != FogOfWarMode.Off)
                {
                    var state = Core.FogOfWar.GetState(x, y);
                    if (state == FogTileState.Unexplored)
                    {
                        // Unexplored tiles are drawn fully opaque regardless of pop-in.
                        colorPacked = 0xFF000000; // Opaque black
                        popInAlpha = 255; 
                    }
                    else if (state == FogTileState.Explored && fogSettings.FogMode != FogOfWarMode.Shroud)
                    {
                        // Darken previously explored tiles
                        uint alpha = (colorPacked >> 24) & 0xFF;
                        // Explored tiles keep their alpha, and each colour channel is scaled to 35
                        // percent with truncation, so red 200 becomes 70. In Shroud mode explored
                        // tiles skip this and keep full colour.
                        uint red = (colorPacked >> 16) & 0xFF;
                        uint green = (colorPacked >> 8) & 0xFF;
                        uint blue = colorPacked & 0xFF;
                        float factor = 0.35f; 
                        red = (uint)(red * factor);
                        green = (uint)(green * factor);
                        blue = (uint)(blue * factor);
                        colorPacked = (alpha << 24) | (red << 16) | (green << 8) | blue;
                    }
                }
                // A pop-in alpha below 255 replaces the tile's alpha while RGB stays the same. A
                // tile at 255 keeps the alpha it already had.
                if (popInAlpha < 255)
                {
                    // Replace alpha channel while keeping RGB
                    uint rgb = colorPacked & 0x00FFFFFF;
                    colorPacked = ((uint)popInAlpha << 24) | rgb;
                }
                // Unpacks the final value into bytes A, R, G and B, from the high byte to the low
                // byte.
                byte a = (byte)((colorPacked >> 24) & 0xFF);
                byte r = (byte)((colorPacked >> 16) & 0xFF);
                byte g = (byte)((colorPacked >> 8) & 0xFF);
                byte b = (byte)(colorPacked & 0xFF);
                var color = new MyFourthGame.Engine.Rendering.EngineColor(r, g, b, a);

                // Tile indices become world positions by multiplying by the 16-unit tile size.
                float worldX = x * 16;
                float worldY = y * 16;
                renderer.DrawRectangle(
                    color,
                    new Vector3(worldX, worldY, 0),
                    16,
                    16);
            }
        }
    }
}
