/*
 * Computes screen rectangles for the map editor HUD from the viewport size. These are a full-width
 * strip 220 px tall at the bottom, a 256 px minimap inset 8 px from the bottom-right corner, a
 * tools panel at the strip's left and the build grid to its right. A 48 px queue strip sits above
 * the minimap.
 */
using System.Drawing;

namespace MyFourthGame.Game.GameSystems;

/// <summary>
/// Layout constants + Rect helpers for Map Editor HUD.
/// </summary>
public static class MAPHUDLayout
{
    public const int HudHeight = 220;
    public const int Padding = 8;

    public const int MinimapSize = 256;

    public static Rectangle HudRect(Size viewport)
        => new Rectangle(0, viewport.Height - HudHeight, viewport.Width, HudHeight);

    public static Rectangle MinimapRect(Size viewport)
        => new Rectangle(viewport.Width - MinimapSize - Padding,
                         viewport.Height - MinimapSize - Padding,
                         MinimapSize, MinimapSize);

    public static Rectangle UnitInfoRect(Size viewport)
    {
        Rectangle hud = HudRect(viewport);
        Rectangle minimap = MinimapRect(viewport);

        int width = 200;

        return new Rectangle(
            hud.X + Padding,
            hud.Y + Padding,
            width,
            (hud.Height - Padding * 2)
        );
    }

    public static Rectangle BuildGridRect(Size viewport)
    {
        Rectangle hud = HudRect(viewport);
        Rectangle minimap = MinimapRect(viewport);
        Rectangle unitInfo = UnitInfoRect(viewport);

        int left = unitInfo.Right + Padding;
        // Example at 1280 × 720: left = 208 + 8 = 216 and width = (1016 - 8) - 216 = 792,
        // so the grid ends at x = 1008, one padding before the minimap.
        int width = (minimap.X - Padding) - left;

        return new Rectangle(
            left,
            hud.Y + Padding,
            width,
            hud.Height - Padding * 2
        );
    }

    public static Rectangle QueueRect(Size viewport)
    {
        Rectangle minimap = MinimapRect(viewport);
        const int height = 48;

        // At 720 px high the minimap top is 456, so this strip spans y 400 to 448.
        return new Rectangle(
            minimap.X,
            minimap.Y - height - Padding,
            minimap.Width,
            height
        );
    }
}
