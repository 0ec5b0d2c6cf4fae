/*
 * Derives every map editor HUD rectangle from the viewport size alone; nothing is stored, so each
 * call reflects the current size. The bottom strip and the bottom-right minimap are the anchors:
 * the tools panel sits at the strip's left end, the build grid fills the strip between that panel
 * and the minimap, and the queue box sits above the minimap.
 */
using System.Drawing;

namespace MyFourthGame.Game.GameSystems;

public static class MAPHUDLayout
{
    public const int HudHeight = 220;

    public const int Padding = 8;

    public const int MinimapSize = 256;

    public static Rectangle HudRect(Size viewport) =>
        new Rectangle(
            0,
            viewport.Height - HudHeight,
            viewport.Width,
            HudHeight
        );

    /// <summary>
    /// Anchored to the viewport corner rather than to the strip, so the 256-pixel square rises
    /// above the HUD top: on a 1080-high viewport the strip starts at y=860 and the minimap at
    /// y=816.
    /// </summary>
    public static Rectangle MinimapRect(Size viewport) =>
        new Rectangle(
            viewport.Width - MinimapSize - Padding,
            viewport.Height - MinimapSize - Padding,
            MinimapSize,
            MinimapSize
        );

    public static Rectangle UnitInfoRect(Size viewport)
    {
        Rectangle hud = HudRect(viewport);
        Rectangle minimap = MinimapRect(viewport);

        int width = 200;

        return new Rectangle(
            hud.X + Padding,
            hud.Y + Padding,
            width,
            hud.Height - Padding * 2
        );
    }

    /// <summary>
    /// Spans from the tools panel to one Padding before the minimap. On a 1920-wide viewport this
    /// gives x=216 and width=1432.
    /// </summary>
    public static Rectangle BuildGridRect(Size viewport)
    {
        Rectangle hud = HudRect(viewport);
        Rectangle minimap = MinimapRect(viewport);
        Rectangle unit = UnitInfoRect(viewport);

        int x = unit.Right + Padding;
        int width = (minimap.X - Padding) - x;

        return new Rectangle(
            x,
            hud.Y + Padding,
            width,
            hud.Height - Padding * 2
        );
    }

    public static Rectangle QueueRect(Size viewport)
    {
        Rectangle minimap = MinimapRect(viewport);

        // Above minimap
        return new Rectangle(
            minimap.X,
            minimap.Y - 48 - Padding,
            minimap.Width,
            48
        );
    }
}
