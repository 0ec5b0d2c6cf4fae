/*
 * Lets a click and drag on the minimap move the camera. A press inside it snaps the viewport,
 * jumps to the matching world point, and sets Core.MinimapOverrideActive so the map editor treats
 * the mouse as over the minimap for the whole drag. While the button is held, each frame's
 * movement in minimap pixels becomes a world delta for the camera, and release clears the
 * override.
 */
using System;
using MyFourthGame.Engine.Input;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Math;
using Input = MyFourthGame.Engine.Input;

namespace MyFourthGame.Game.GameSystems
{
    public static class MiniMapController
    {
        private static bool isDragging;
        /// <summary>
        /// Last cursor position in minimap-local pixels, always clamped to the bounds during a
        /// drag.
        /// </summary>
        private static IntPoint lastMousePosLocal;

        public static void Update()
        {
            IntRect bounds = Input.InputManager.MinimapBounds;
            // Zero-size bounds mean there is no minimap to use. Skipping here also keeps JumpTo
            // from dividing by a zero scale.
            if (bounds.Width == 0 || bounds.Height == 0) return;
            Vector3 mousePos = Input.InputManager.MousePosition;
            int localX = (int)mousePos.X;
            int localY = (int)mousePos.Y;
            bool inMap = localX >= bounds.X && localX < bounds.X + bounds.Width && localY >= bounds.Y && localY < bounds.Y + bounds.Height;
            // These coordinates are relative to the minimap and can be negative or too large while
            // the cursor is outside it.
            IntPoint localPos = new IntPoint(localX - bounds.X, localY - bounds.Y);
            if (Input.InputManager.WasMouseJustPressed(MouseButton.Left) && inMap)
            {
                CameraSystem.Instance.ForceViewportSnap(localPos); JumpTo(localPos); isDragging = true; lastMousePosLocal = localPos;
                Core.MinimapOverrideActive = true;
            }
            if (Input.InputManager.WasMouseJustReleased(MouseButton.Left) && isDragging)
            {
                isDragging = false;
                Core.MinimapOverrideActive = false;
            }
            if (isDragging && Input.InputManager.IsMouseDown(MouseButton.Left))
            {
                int clampedX = Math.Clamp(localPos.X, 0, bounds.Width - 1);
                int clampedY = Math.Clamp(localPos.Y, 0, bounds.Height - 1);
                IntPoint clampedPos = new IntPoint(clampedX, clampedY);

                // Outside the map the camera does not move, and the clamped edge point is stored
                // so that re-entering measures its movement from the edge.
                if (!inMap)
                {
                    lastMousePosLocal = clampedPos;
                    return;
                }

                int dx = clampedPos.X - lastMousePosLocal.X; int dy = clampedPos.Y - lastMousePosLocal.Y;
                DragDelta(dx, dy);
                lastMousePosLocal = clampedPos;
            }
        }
        /// <summary>
        /// Uses the smaller axis scale so the world keeps its aspect ratio. For 200x100 bounds over
        /// a 3200x3200 world the scale is 0.03125, so pixel (50,50) maps to world (1600,1600).
        /// </summary>
        private static void JumpTo(IntPoint miniPos)
        {
            IntRect bounds = Input.InputManager.MinimapBounds;
            float sX = (float)bounds.Width / TerrainSystem.WorldWidth; float sY = (float)bounds.Height / TerrainSystem.WorldHeight;
            float scale = MathF.Min(sX, sY);
            float worldX = miniPos.X / scale; float worldY = miniPos.Y / scale;
            CameraSystem.Instance.RequestMinimapJump(new Vector3(worldX, worldY, 0));
        }
        /// <summary>
        /// Converts both clamped endpoints through MinimapToWorld and sends only their difference,
        /// so the camera moves by the drag instead of jumping.
        /// </summary>
        private static void DragDelta(int dx, int dy)
        {
            IntRect bounds = Input.InputManager.MinimapBounds;
            IntPoint startLocal = lastMousePosLocal;
            IntPoint endLocal = new IntPoint(startLocal.X + dx, startLocal.Y + dy);

            int startX = Math.Clamp(startLocal.X, 0, bounds.Width - 1);
            int startY = Math.Clamp(startLocal.Y, 0, bounds.Height - 1);
            int endX = Math.Clamp(endLocal.X, 0, bounds.Width - 1);
            int endY = Math.Clamp(endLocal.Y, 0, bounds.Height - 1);

            IntPoint clampedStart = new IntPoint(startX, startY);
            IntPoint clampedEnd = new IntPoint(endX, endY);

            System.Drawing.Size size = new System.Drawing.Size(bounds.Width, bounds.Height);
            Vector3 worldStart = CameraSystem.Instance.MinimapToWorld(clampedStart, size);
            Vector3 worldEnd = CameraSystem.Instance.MinimapToWorld(clampedEnd, size);

            Vector3 worldDelta = new Vector3(worldEnd.X - worldStart.X, worldEnd.Y - worldStart.Y, 0);
            CameraSystem.Instance.RequestMinimapDrag(worldDelta);
            lastMousePosLocal = clampedEnd;
        }

    }
}
