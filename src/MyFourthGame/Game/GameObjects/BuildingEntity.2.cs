/*
 * Holds a building's id, sprite, position, rotation and drag state. WorldBounds builds a rectangle
 * from the position and the integer size, 40 by 40 by default, using the position as its origin
 * and ignoring Rotation and Z.
 */
using System;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;

namespace MyFourthGame.Game.GameObjects
{
    public class BuildingEntity
    {
        public string BuildingID { get; private set; }
        public Vector3 WorldPosition { get; set; }
        public float Rotation { get; set; }
        public Sprite BuildingImage { get; set; }
        public bool IsDragging { get; set; }
        public FloatPoint DragOffset { get; set; }
        public int Width { get; set; } = 40;
        public int Height { get; set; } = 40;

        public BuildingEntity(string id, Sprite sprite, Vector3 worldPos)
        {
            BuildingID = id;
            BuildingImage = sprite;
            WorldPosition = worldPos;
        }

        public Engine.Math.FloatRect WorldBounds => new Engine.Math.FloatRect(WorldPosition.X, WorldPosition.Y, Width, Height);
    }
}
