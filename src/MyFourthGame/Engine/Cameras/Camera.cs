/*
 * Holds a camera's world position, which is the top-left of the view, and its zoom, and converts
 * between world and screen coordinates by subtracting the position and scaling by zoom.
 */
using System;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.UI;

namespace MyFourthGame.Engine.Cameras;

public class Camera
{
    public Vector3 Position = Vector3.Zero;

    public Vector3 PreviousPosition = Vector3.Zero;
    public Vector3 CurrentPosition = Vector3.Zero;
    public Vector3 Velocity = Vector3.Zero;

    public float Zoom { get; private set; } = 1f;

    public void SetZoom(float zoom)
    {
        if (EngineModalPopup.IsVisible)
        {
            return;
        }

        // Requests are ignored while a modal popup is visible; otherwise 5 is stored as 4 and 0.1
        // as 0.25.
        Zoom = System.Math.Clamp(zoom, 0.250f, 4f);
    }

    public FloatPoint WorldToScreen(Vector3 world)
    {
        float sx = (world.X - Position.X) * Zoom;
        float sy = (world.Y - Position.Y) * Zoom;

        // Results are rounded to whole pixels, so ScreenToWorld recovers a point only to within
        // half a pixel divided by zoom.
        int x = (int)MathF.Round(sx);
        int y = (int)MathF.Round(sy);

        return new FloatPoint(x, y);
    }

    public Vector3 ScreenToWorld(FloatPoint screen)
    {
        return new Vector3((screen.X / Zoom) + Position.X, (screen.Y / Zoom) + Position.Y, 0);
    }

    public Vector3 ScreenToWorld(IntPoint screen)
    {
        return ScreenToWorld(new FloatPoint(screen.X, screen.Y));
    }
}
