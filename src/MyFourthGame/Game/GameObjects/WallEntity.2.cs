/*
 * Holds a wall's id, sprite, position, rotation and size, loading the sprite's pixel data at
 * construction when it is absent, and derives world bounds from position and size.
 */
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;

namespace MyFourthGame.Game.GameObjects
{
    public class WallEntity
    {
        public string WallID { get; private set; }

        public Vector3 WorldPosition { get; set; }
        public float Rotation { get; set; }

        public Sprite Sprite { get; set; }

        public int Width { get; set; } = 20;
        public int Height { get; set; } = 20;

        public WallEntity(string id, Sprite sprite, Vector3 worldPos)
        {
            WallID = id;
            Sprite = sprite;
            // Loads from the bitmap when the flag reports no pixel data or the array is null; a
            // null sprite throws here.
            if (Sprite.HasPixelData == false || Sprite.PixelData == null)
            {
                SpriteLoader.LoadPixelDataFromBitmap(Sprite);
            }
            WorldPosition = worldPos;
        }
        /// <summary>
        /// Bounds start at WorldPosition and span Width by Height, 20 by 20 unless reassigned.
        /// </summary>
        public FloatRect WorldBounds => new FloatRect(WorldPosition.X, WorldPosition.Y, Width, Height);
    }
}
