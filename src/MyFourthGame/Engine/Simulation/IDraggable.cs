/*
 * Contract for draggable objects: OnDrag receives a world-space position delta, OnDragEnd ends the
 * drag, and position, size and bounds are exposed.
 */
using MyFourthGame.Engine.Math;

namespace MyFourthGame.Engine.Simulation
{
    public interface IDraggable
    {
        void OnDrag(Vector3 delta);
        void OnDragEnd();

        Vector3 WorldPosition { get; set; }
        int Width { get; }
        int Height { get; }
        FloatRect Bounds { get; }
    }
}
