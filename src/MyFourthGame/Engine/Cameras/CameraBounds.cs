/*
 * Clamps a requested camera position so the view stays inside the world plus a 600-unit margin on
 * every side, or centers the whole area when the view is larger than it.
 */
using System;
using System.Drawing;
using MyFourthGame.Engine.Math;

namespace MyFourthGame.Engine.Cameras;

public static class CameraBounds
{
    public static Vector3 ClampToBackground(Vector3 requestedPosition, Size viewportSize, Camera camera)
    {
        float worldWidth = TerrainSystem.WorldWidth;
        float worldHeight = TerrainSystem.WorldHeight;
        const float padding = 600f;

        float minX = -padding;
        float minY = -padding;
        float maxX = worldWidth + padding;
        float maxY = worldHeight + padding;
        float allowedWidth = maxX - minX;
        float allowedHeight = maxY - minY;
        // The visible world size shrinks as zoom grows: a 1920-pixel viewport at zoom 2 covers 960
        // units.
        float visibleWidth = viewportSize.Width / camera.Zoom;
        float visibleHeight = viewportSize.Height / camera.Zoom;

        float clampedX;
        if (visibleWidth >= allowedWidth)
        {
            // With a 1000-unit world the allowed span is 2200; a 3000-unit view gives -600 - 400 =
            // -1000, which leaves 400 units of overhang on each side.
            clampedX = minX - ((visibleWidth - allowedWidth) / 2f);
        }
        else
        {
            float maxCameraX = maxX - visibleWidth;
            // Otherwise the left edge is held between -600 and the point where the view's right
            // edge meets the far margin.
            clampedX = System.Math.Max(minX, System.Math.Min(maxCameraX, requestedPosition.X));
        }

        float clampedY;
        if (visibleHeight >= allowedHeight)
        {
            clampedY = minY - ((visibleHeight - allowedHeight) / 2f);
        }
        else
        {
            float maxCameraY = maxY - visibleHeight;
            clampedY = System.Math.Max(minY, System.Math.Min(maxCameraY, requestedPosition.Y));
        }

        return new Vector3(clampedX, clampedY, 0);
    }
}
