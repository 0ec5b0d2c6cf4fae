/*
 * Stores above-ground tile types in one flat row-major array of Width × Height cells. It offers
 * bounds-checked reads and writes, and a query that tells whether a world position falls on a
 * blocking tile.
 */
using System.Runtime.CompilerServices;

namespace MyFourthGame.Engine.Terrain
{
    public sealed class AboveTerrainSystem
    {
        public readonly int Width;
        public readonly int Height;
        public readonly int TileSize;

        // [storage]
        public AboveTileType[] Type;

        public AboveTerrainSystem(int width, int height, int tileSize)
        {
            Width = width;
            Height = height;
            TileSize = tileSize;

            int size = width * height;

            Type = new AboveTileType[size];
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int Idx(int x, int y) => y * Width + x;

        /// <summary>
        /// Coordinates outside the grid read as Cliff; SetTypeAt silently ignores them.
        /// </summary>
        public AboveTileType GetTypeAt(int tx, int ty)
        {
            if (tx < 0 || ty < 0 || tx >= Width || ty >= Height)
                return AboveTileType.Cliff;

            return Type[Idx(tx, ty)];
        }

        public void SetTypeAt(int tx, int ty, AboveTileType t)
        {
            if (tx < 0 || ty < 0 || tx >= Width || ty >= Height) return;
            Type[Idx(tx, ty)] = t;
        }

        /// <summary>
        /// Converts world units to a tile by dividing by TileSize. Unlike GetTypeAt, a point
        /// outside the grid counts as not blocked. Only Cliff, Mountain and Tree tiles block.
        /// </summary>
        public bool IsBlockedAtWorld(float worldX, float worldY)
        {
            // The division is floored, so -0.5 tiles becomes -1 and fails the bounds check.
            int tx = (int)global::System.Math.Floor(worldX / TileSize);
            int ty = (int)global::System.Math.Floor(worldY / TileSize);

            if (tx < 0 || ty < 0 || tx >= Width || ty >= Height)
                return false;

            var type = Type[Idx(tx, ty)];
            return type == AboveTileType.Cliff
                   || type == AboveTileType.Mountain
                   || type == AboveTileType.Tree;
        }
    }
}
