/*
 * Computes the control panel's screen rectangles from the viewport size, with the origin at the
 * top-left and Y growing downward. The HUD strip sits along the bottom edge and the minimap sits
 * in the bottom-right corner. The resource panel and the build grid are placed inside the strip,
 * and the queue sits above the minimap. The values are recalculated on every call, so they follow
 * window resizes.
 */
using OpenTK.Windowing.Common;
using System.Drawing;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Engine.Rendering.OpenGL;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Input;
using MyFourthGame.Engine.Audio;
using MyFourthGame.Engine;
using MyFourthGame.Engine.Main;
using MyFourthGame.Game.GameObjects;
using MyFourthGame.Game.GameSystems;

namespace MyFourthGame.Game.GameSystems
{
    public static class RTSHUDLayout
    {
        /// <summary>
        /// All sizes are in pixels. The 256-pixel minimap is taller than the 130-pixel strip, so it
        /// reaches above the HUD.
        /// </summary>
        public const int HudHeight = 130;
        public const int Padding = 8;
        public const int MinimapSize = 256;

        public static Rectangle HudRect(Size viewport)
        {
            return new Rectangle(0, viewport.Height - HudHeight, viewport.Width, HudHeight);
        }

        /// <summary>
        /// In a 1280 by 720 viewport, this gives X 1016, Y 456, with a size of 256 by 256.
        /// </summary>
        public static Rectangle MinimapRect(Size viewport)
        {
            return new Rectangle(
                viewport.Width - MinimapSize - Padding,
                viewport.Height - MinimapSize - Padding,
                MinimapSize,
                MinimapSize);
        }

        /// <summary>
        /// In the same 1280 by 720 viewport, this gives (8, 598), 200 wide and 114 tall.
        /// </summary>
        public static Rectangle ResourcesRect(Size viewport)
        {
            Rectangle hud = HudRect(viewport);
            int w = 200;
            return new Rectangle(hud.X + Padding, hud.Y + Padding, w, hud.Height - Padding * 2);
        }

        /// <summary>
        /// Starts one padding step right of the resource panel, at 216 in a 1280 viewport, and
        /// shares the resource panel's top and height.
        /// </summary>
        public static Rectangle BuildGridRect(Size viewport)
        {
            Rectangle hud = HudRect(viewport);
            Rectangle minimap = MinimapRect(viewport);
            Rectangle resources = ResourcesRect(viewport);
            int left = resources.Right + Padding;
            int right = minimap.X - Padding;
            int width = right - left;
            return new Rectangle(left, hud.Y + Padding, width, hud.Height - Padding * 2);
        }

        /// <summary>
        /// Holds a 64-pixel-tall queue one padding step above the minimap, at Y 384 in a
        /// 720-pixel-tall viewport.
        /// </summary>
        public static Rectangle QueueRect(Size viewport)
        {
            Rectangle minimap = MinimapRect(viewport);
            const int queueH = 64;
            return new Rectangle(
                minimap.X,
                minimap.Y - queueH - Padding,
                minimap.Width,
                queueH);
        }
    }
}
