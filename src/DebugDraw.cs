/*
 * Outlines each chunk's rectangle with four line segments, and marks a radius around a given
 * position with a fixed semi-transparent blue circle, drawing only through the supplied renderer.
 * Both methods keep no state, so they can be called in any order.
 */
using System.Collections.Generic;
using ChunkSystem;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;

/// <summary>
/// Draws debug information such as chunk boundaries, collision shapes and LOS radius.
/// Used for inspection only; it does not affect gameplay.
/// </summary>
public static class DebugDraw
{
    /// <summary>
    /// Draws a rectangle for each chunk in world coordinates.
    /// </summary>
    /// <param name="renderer">Renderer used for drawing lines.</param>
    /// <param name="chunks">List of chunks to outline.</param>
    /// <param name="color">Colour of the outlines.</param>
    public static void DrawChunkBounds(IRenderer renderer, IEnumerable<Chunk> chunks, EngineColor color)
    {
        // Chunks are outlined independently, so overlapping or adjacent chunks draw their shared
        // edges twice.
        foreach (var c in chunks)
        {
            // Bounds is read as a top-left corner plus a size, so the right and bottom edges are
            // at left + width and top + height; a chunk at (64, 0) with width 32 gets its right
            // edge at x 96.
            float left = c.Bounds.X;
            float top = c.Bounds.Y;
            float width = c.Bounds.Width;
            float height = c.Bounds.Height;
            // draw the four edges of the chunk
            renderer.DrawLine(color, new Vector3(left, top, 0), new Vector3(left + width, top, 0));
            // The bottom, left and right edges follow; with the top edge they close the outline,
            // all drawn at z 0, and each corner is shared by two segments.
            renderer.DrawLine(color, new Vector3(left, top + height, 0), new Vector3(left + width, top + height, 0));
            renderer.DrawLine(color, new Vector3(left, top, 0), new Vector3(left, top + height, 0));
            renderer.DrawLine(color, new Vector3(left + width, top, 0), new Vector3(left + width, top + height, 0));
        }
    }

    /// <summary>
    /// Draws the visible-unit radius circle around the player for debugging.
    /// </summary>
    /// <param name="renderer">Renderer.</param>
    /// <param name="playerPos">Player world position.</param>
    /// <param name="radius">Radius to mark.</param>
    public static void DrawLOSCircle(IRenderer renderer, Vector3 playerPos, float radius)
    {
        // A semi‑transparent blue circle
        renderer.DrawCircle(new EngineColor(0, 128, 255, 180), playerPos, radius);
    }
}
