/*
 * Contract for placeable objects: a settable world position plus a read-only integer size and
 * sprite.
 */
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;

namespace MyFourthGame.Game.GameSystems
{
    public interface IPlaceable
    {
        Vector3 WorldPosition { get; set; }
        int Width { get; }
        int Height { get; }
        Sprite Sprite { get; }
    }
}
