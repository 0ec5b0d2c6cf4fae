/*
 * Holds one wall piece: its id, sprite, position, size and rotation, plus an axis-aligned bounding
 * rectangle built from position and size.
 */
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Engine.Math;
namespace MyFourthGame.Game.GameObjects
{
    public class WallEntity
    {
        public string WallID
        {
            get;
            private set;
        }
        public Vector3 WorldPosition
        {
            get;
            set;
        } 
        public int Width { get; set; } = 20;
        public int Height { get; set; } = 20;
        public float Rotation { get; set; }

        public Engine.Rendering.Sprite Sprite { get; set; }

        /// <summary>
        /// The sprite must not be null, because its pixel data is checked at once and loaded from
        /// the bitmap when missing.
        /// </summary>
        public WallEntity(string id, Engine.Rendering.Sprite sprite, Vector3 worldPos)
        {
            WallID = id;
            Sprite = sprite;
            if (!Sprite.HasPixelData || Sprite.PixelData == null)
                SpriteLoader.LoadPixelDataFromBitmap(Sprite);
            WorldPosition = worldPos;
        }

        /// <summary>World-space bounding rect.</summary>
        public FloatRect WorldBounds =>
            new FloatRect(WorldPosition.X, WorldPosition.Y, Width, Height);
    }
}
