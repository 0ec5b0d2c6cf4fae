/*
 * Holds a building's id, sprite, world position, size, rotation and drag state, and derives the
 * world rectangle used for it.
 */
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;

namespace MyFourthGame.Game.GameObjects
{
    /// <summary>
    /// Entita budovy se všemi vlastnostmi potřebnými pro renderování a kolize.
    /// </summary>
    public class BuildingEntity
    {
        public string BuildingID { get; private set; }
        public Vector3 WorldPosition { get; set; }
        public int Width { get; set; } = 40;
        public int Height { get; set; } = 40;
        public float Rotation { get; set; } = 0f;
        public Sprite BuildingImage { get; set; }
        public bool IsDragging { get; set; } = false;
        public FloatPoint DragOffset { get; set; }

        public BuildingEntity(string id, Sprite sprite, Vector3 worldPos)
        {
            BuildingID = id;
            BuildingImage = sprite;
            WorldPosition = worldPos;
        }

        /// <summary>
        /// Built fresh on each read from WorldPosition and the 40 by 40 default size; Rotation is
        /// not applied. Example: position (100,50) gives the rect 100,50,40,40.
        /// </summary>
        public FloatRect WorldBounds => new FloatRect(WorldPosition.X, WorldPosition.Y, Width, Height);
    }
}
