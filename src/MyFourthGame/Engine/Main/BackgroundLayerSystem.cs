/*
 * Loads one background sprite and builds a list of tile instances filling a border band
 * ShoulderSize units wide around the terrain map, leaving the map area itself empty. Initialize
 * must run before BuildBackgroundInstances; if the sprite is missing, the build leaves the list
 * empty. Each build clears earlier instances, so it can be rerun after the terrain size changes.
 */
namespace MyFourthGame.Engine.Main
{
    using Math;
    using Rendering;
    using System.Collections.Generic;

    public static class BackgroundLayerSystem
    {
        public const int ShoulderSize = 600;
        public const int TileSize = 16;

        public static Sprite? BackgroundTile;
        public static List<BackgroundTileInstance> Instances = new List<BackgroundTileInstance>();

        public static void Initialize()
        {
            BackgroundTile = SpriteLoader.Load("Assets/Background/blackforest.png");
        }

        public static void BuildBackgroundInstances()
        {
            Instances.Clear();
            if (BackgroundTile == null) return;

            float cellWidth = TileSize;
            float mapW = TerrainSystem.WidthInTiles * TileSize;
            float mapH = TerrainSystem.HeightInTiles * TileSize;

            // Integer division truncates: -600 / 16 = -37, minus 1 gives -38, so the band starts
            // one cell beyond the shoulder edge.
            int startX = -ShoulderSize / (int)cellWidth - 1;
            int startZ = -ShoulderSize / (int)cellWidth - 1;
            // Example: a 100-tile-wide map gives mapW 1600, (1600 + 600) / 16 = 137.5, truncated
            // to 137, plus 1 gives 138.
            int endX = (int)((mapW + ShoulderSize) / cellWidth) + 1;
            int endZ = (int)((mapH + ShoulderSize) / cellWidth) + 1;

            for (int z = startZ; z <= endZ; z++)
            {
                for (int x = startX; x <= endX; x++)
                {
                    float worldX = x * cellWidth;
                    float worldZ = z * cellWidth;

                    // A cell is skipped when its origin lies inside the map rectangle.
                    if (worldX >= 0 && worldX < mapW && worldZ >= 0 && worldZ < mapH)
                        continue;

                    BackgroundTileInstance inst = new BackgroundTileInstance();

                    // The grid's z coordinate goes into the vector's Y component.
                    inst.WorldPosition = new Vector3(worldX, worldZ, 0f);

                    // Each tile is 2 units larger than its 16-unit cell, so neighbouring tiles
                    // overlap.
                    inst.Width = TileSize + 2;
                    inst.Height = TileSize + 2;


                    inst.Sprite = BackgroundTile;

                    Instances.Add(inst);
                }
            }
        }
    }
}
