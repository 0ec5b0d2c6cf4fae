/*
 * Static helpers that draw debug overlays through an IRenderer: an outline around each chunk's
 * bounds and a circle around the player.
 */
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using System.Collections.Generic;

public static class DebugDraw
{
    /// <summary>
    /// Draws each chunk's Bounds as four separate lines at z = 0; an empty sequence draws nothing.
    /// </summary>
    public static void DrawChunkBounds(IRenderer renderer, IEnumerable<ChunkSystem.Chunk> chunks, EngineColor color)
    {
        foreach (var c in chunks)
        {
            float x = c.Bounds.X;
            float y = c.Bounds.Y;
            float w = c.Bounds.Width;
            float h = c.Bounds.Height;

            renderer.DrawLine(color, new Vector3(x, y, 0f), new Vector3(x + w, y, 0f));         // Top
            renderer.DrawLine(color, new Vector3(x, y + h, 0f), new Vector3(x + w, y + h, 0f)); // Bottom
            renderer.DrawLine(color, new Vector3(x, y, 0f), new Vector3(x, y + h, 0f));         // Left
            renderer.DrawLine(color, new Vector3(x + w, y, 0f), new Vector3(x + w, y + h, 0f)); // Right
        }
    }

    public static void DrawLOSCircle(IRenderer renderer, Vector3 playerPos, float radius)
    {
        // The colour is fixed, and only the centre and radius vary.
        renderer.DrawCircle(new EngineColor(0, 128, 255, 180), playerPos, radius);
    }
}
