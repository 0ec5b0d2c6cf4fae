/*
 * Stores one above-ground tile type per map tile in a row-major array and answers type and
 * blocking queries by tile or world coordinate. The grid is saved as one byte per tile and can be
 * restored only into a grid of the same size.
 */
using System;
using System.IO;
using MyFourthGame.Engine.Math;
using System.Runtime.CompilerServices;

namespace MyFourthGame.Engine.Terrain
{
    public sealed class AboveTerrainSystem
    {
        public readonly int Width;
        public readonly int Height;
        public readonly int TileSize;
        public AboveTileType[] Type;

        public AboveTerrainSystem(int width, int height, int tileSize)
        {
            this.Width = width;
            this.Height = height;
            this.TileSize = tileSize;

            int n = width * height;
            this.Type = new AboveTileType[n];
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int Idx(int x, int y) { return y * Width + x; }

        public AboveTileType GetTypeAt(int tx, int ty)
        {
            // Outside the grid reads as Cliff, while SetTypeAt silently ignores writes there.
            if (tx < 0 || ty < 0 || tx >= Width || ty >= Height) return AboveTileType.Cliff;
            return Type[Idx(tx, ty)];
        }

        public void SetTypeAt(int tx, int ty, AboveTileType t)
        {
            if (tx < 0 || ty < 0 || tx >= Width || ty >= Height) return;
            Type[Idx(tx, ty)] = t;
        }

        public byte[] CaptureSaveState()
        {
            byte[] savedTypes = new byte[Type.Length];
            for (int i = 0; i < Type.Length; i++)
            {
                savedTypes[i] = (byte)Type[i];
            }

            return savedTypes;
        }

        public void RestoreSaveState(byte[] savedTypes)
        {
            if (savedTypes == null)
            {
                throw new ArgumentNullException(nameof(savedTypes));
            }

            if (savedTypes.Length != Type.Length)
            {
                throw new InvalidDataException("Saved above-ground terrain dimensions do not match the current Ai Command world.");
            }

            // Values above 3 are rejected. Because tiles are written as they are checked, a bad
            // byte leaves the tiles before it already replaced.
            for (int i = 0; i < Type.Length; i++)
            {
                byte savedType = savedTypes[i];
                if (savedType > 3)
                {
                    throw new InvalidDataException($"Saved above-ground terrain contains invalid tile type {savedType}.");
                }

                Type[i] = (AboveTileType)savedType;
            }
        }

        public bool IsBlockedAtWorld(float worldX, float worldY)
        {
            // The division is floored, so with TileSize 32 a worldX of -10 gives tile -1.
            // Positions outside the grid count as unblocked, unlike GetTypeAt.
            int tx = (int)global::System.Math.Floor(worldX / TileSize);
            int ty = (int)global::System.Math.Floor(worldY / TileSize);
            if (tx < 0 || ty < 0 || tx >= Width || ty >= Height) return false;
            AboveTileType tile = Type[Idx(tx, ty)];
            return tile == AboveTileType.Cliff || tile == AboveTileType.Mountain || tile == AboveTileType.Tree;
        }
    }
}
