/*
 * RTSHUDLayout computes the screen rectangles of the HUD strip, the resources panel, the build
 * grid, the minimap and the queue from the viewport size. RTSHUDSystem draws the strip, the
 * resource totals and an eight-button build menu each frame. It publishes each button's rectangle
 * to InputManager, so click hit-testing follows the layout of the last render. Building sprites
 * are fetched once through a static loaded flag.
 */
using System.Drawing;
using MyFourthGame.Engine.Input;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Game.GameObjects;
using IntRect = MyFourthGame.Engine.Rendering.IntRect;

namespace MyFourthGame.Game.GameSystems;

public static class RTSHUDLayout
{
    public const int HudHeight = 130;

    public const int Padding = 8;

    public const int MinimapSize = 256;

    public static Rectangle HudRect(Size viewport)
    {
        // A full-width strip 130 tall along the bottom; with a 720-tall viewport it starts at y
        // 590.
        return new Rectangle(0, viewport.Height - HudHeight, viewport.Width, HudHeight);
    }

    public static Rectangle MinimapRect(Size viewport)
    {
        // Anchored to the bottom-right corner inside the padding. At 256 tall it reaches above the
        // 130-tall HUD strip.
        int x = viewport.Width - MinimapSize - Padding;
        int y = viewport.Height - MinimapSize - Padding;
        return new Rectangle(x, y, MinimapSize, MinimapSize);
    }

    public static Rectangle ResourcesRect(Size viewport)
    {
        Rectangle hud = HudRect(viewport);
        int width = 200;
        // 200 wide and 130 - 16 = 114 tall, inset by the padding from the HUD's top-left corner.
        return new Rectangle(hud.X + Padding, hud.Y + Padding, width, hud.Height - 2 * Padding);
    }

    /// <summary>
    /// The grid starts after the resources panel and ends one padding before the minimap.
    /// Example: with a 1280-wide viewport, x is 216 and the width is 1008 - 216 = 792.
    /// </summary>
    public static Rectangle BuildGridRect(Size viewport)
    {
        Rectangle hud = HudRect(viewport);
        Rectangle minimap = MinimapRect(viewport);
        Rectangle res = ResourcesRect(viewport);
        int x = res.Right + Padding;
        int y = hud.Y + Padding;
        int buildGridRight = minimap.X - Padding;
        int buildGridWidth = buildGridRight - x;
        int buildGridHeight = hud.Height - 2 * Padding;
        return new Rectangle(x, y, buildGridWidth, buildGridHeight);
    }

    public static Rectangle QueueRect(Size viewport)
    {
        Rectangle minimap = MinimapRect(viewport);
        int queueHeight = 64;
        // Same width as the minimap, 64 tall, with one padding gap above it; with a 720-tall
        // viewport the minimap starts at 456 and the queue at 384.
        return new Rectangle(minimap.X, minimap.Y - queueHeight - Padding, minimap.Width, queueHeight);
    }
}

public class RTSHUDSystem
{
    /// <summary>
    /// Colors with partial alpha let the world show through the HUD panels.
    /// </summary>
    private readonly EngineColor HudBackground = new(0, 0, 0, 180);
    private readonly EngineColor PanelBackground = new(40, 40, 40, 200);
    private readonly EngineColor BorderColor = new(255, 255, 255, 80);
    private readonly EngineColor TextColor = new(255, 255, 255, 255);

    public void Update(Size viewportSize, IntPoint mousePos)
    {
    }

    /// <summary>
    /// Static, so all instances share these sprites; EnsureLoaded fills them.
    /// </summary>
    private static Sprite ArcherSprite;
    private static Sprite WallSprite;
    private static Sprite BarracksSprite;
    private static Sprite ConstructionYardSprite;
    private static Sprite PowerPlantSprite;
    private static Sprite RadarSprite;
    private static Sprite RefinerySprite;
    private static Sprite WarFactorySprite;

    public void Render(IRenderer renderer, Size viewportSize)
    {
        Rectangle hud = RTSHUDLayout.HudRect(viewportSize);
        renderer.FillRectangle(HudBackground, new IntRect(hud.X, hud.Y, hud.Width, hud.Height));

        Rectangle res = RTSHUDLayout.ResourcesRect(viewportSize);
        renderer.FillRectangle(PanelBackground, new IntRect(res.X, res.Y, res.Width, res.Height));

        renderer.DrawText("Resources", res.X + 10, res.Y + 10, TextColor);
        renderer.DrawText("Stars", res.X + 10, res.Y + 40, TextColor);
        // Sums across all live refineries, and the "0" format rounds the total to a whole number.
        renderer.DrawText(GetStoredStarResources(Faction.Friendly).ToString("0"), res.X + 120, res.Y + 40, TextColor);
        renderer.DrawText("Power", res.X + 10, res.Y + 60, TextColor);
        renderer.DrawText("0", res.X + 120, res.Y + 60, TextColor);
        renderer.DrawText("Ai Stars", res.X + 10, res.Y + 80, TextColor);
        renderer.DrawText(GetStoredStarResources(Faction.Hostile).ToString("0"), res.X + 120, res.Y + 80, TextColor);

        Rectangle grid = RTSHUDLayout.BuildGridRect(viewportSize);
        renderer.FillRectangle(PanelBackground, new IntRect(grid.X, grid.Y, grid.Width, grid.Height));
        renderer.DrawText("Build Menu", grid.X + 10, grid.Y + 10, TextColor);

        // Buttons are 64 square with a 76 stride (a 12-unit gap). The eight-button row spans 10 +
        // 532 + 64 = 606 units from the grid's left edge, whatever the grid's width.
        int buttonSize = 64;
        int buttonX = grid.X + 10;
        int buttonY = grid.Y + 40;
        IntRect r1 = new(buttonX, buttonY, buttonSize, buttonSize);
        IntRect r2 = new(buttonX + 76, buttonY, buttonSize, buttonSize);
        IntRect r3 = new(buttonX + 152, buttonY, buttonSize, buttonSize);
        IntRect r4 = new(buttonX + 228, buttonY, buttonSize, buttonSize);
        IntRect r5 = new(buttonX + 304, buttonY, buttonSize, buttonSize);
        IntRect r6 = new(buttonX + 380, buttonY, buttonSize, buttonSize);
        IntRect r7 = new(buttonX + 456, buttonY, buttonSize, buttonSize);
        IntRect r8 = new(buttonX + 532, buttonY, buttonSize, buttonSize);

        // The buttons never overlap, so the order of these fills does not change the result.
        renderer.FillRectangle(PanelBackground, r7);
        renderer.FillRectangle(PanelBackground, r8);
        renderer.FillRectangle(PanelBackground, r3);
        renderer.FillRectangle(PanelBackground, r1);
        renderer.FillRectangle(PanelBackground, r2);
        renderer.FillRectangle(PanelBackground, r6);
        renderer.FillRectangle(PanelBackground, r4);
        renderer.FillRectangle(PanelBackground, r5);

        renderer.DrawSpriteScreenSpace(ConstructionYardSprite, r1);
        renderer.DrawSpriteScreenSpace(PowerPlantSprite, r2);
        renderer.DrawSpriteScreenSpace(BarracksSprite, r3);
        renderer.DrawSpriteScreenSpace(RefinerySprite, r4);
        renderer.DrawSpriteScreenSpace(WarFactorySprite, r5);
        renderer.DrawSpriteScreenSpace(RadarSprite, r6);
        renderer.DrawSpriteScreenSpace(ArcherSprite, r7);
        renderer.DrawSpriteScreenSpace(WallSprite, r8);

        // These rectangles are republished on every Render and converted from the rendering
        // IntRect to the math IntRect. Each one must match the sprite drawn in the same rectangle
        // above, or a click would start the wrong build.
        InputManager.BuildArcherRect = new MyFourthGame.Engine.Math.IntRect(r7.X, r7.Y, r7.Width, r7.Height);
        InputManager.BuildWallRect = new MyFourthGame.Engine.Math.IntRect(r8.X, r8.Y, r8.Width, r8.Height);
        InputManager.BuildConstructionYardRect = new MyFourthGame.Engine.Math.IntRect(r1.X, r1.Y, r1.Width, r1.Height);
        InputManager.BuildPowerPlantRect = new MyFourthGame.Engine.Math.IntRect(r2.X, r2.Y, r2.Width, r2.Height);
        InputManager.BuildBarracksRect = new MyFourthGame.Engine.Math.IntRect(r3.X, r3.Y, r3.Width, r3.Height);
        InputManager.BuildRefineryRect = new MyFourthGame.Engine.Math.IntRect(r4.X, r4.Y, r4.Width, r4.Height);
        InputManager.BuildRadarRect = new MyFourthGame.Engine.Math.IntRect(r6.X, r6.Y, r6.Width, r6.Height);
        InputManager.BuildWarFactoryRect = new MyFourthGame.Engine.Math.IntRect(r5.X, r5.Y, r5.Width, r5.Height);

        EnsureLoaded();
    }

    /// <summary>
    /// Refineries store both factions' stars; any faction other than Friendly reads the hostile
    /// amount. With no live refinery the result is 0.
    /// </summary>
    public static float GetStoredStarResources(Faction faction)
    {
        float total = 0;
        for (int i = 0; i < Core.BuildingsList.Count; i++)
        {
            if (Core.BuildingsList[i] is not Refinery refinery || refinery.IsDestroyed)
                continue;
            total += faction == Faction.Friendly
                ? refinery.FriendlyStoredStarResources
                : refinery.HostileStoredStarResources;
        }
        return total;
    }

    /// <summary>
    /// Static, so the sprite lookups happen once for the process, not once per instance.
    /// </summary>
    private static bool loaded;
    private static void EnsureLoaded()
    {
        if (loaded)
            return;
        ConstructionYardSprite = SpriteRegistry.Get("Buildings/constructionyard_00.png");
        PowerPlantSprite = SpriteRegistry.Get("Buildings/powerplant_00.png");
        BarracksSprite = SpriteRegistry.Get("Buildings/barracks_00.png");
        RefinerySprite = SpriteRegistry.Get("Buildings/refinery_00.png");
        WarFactorySprite = SpriteRegistry.Get("Buildings/warfactory_00.png");
        RadarSprite = SpriteRegistry.Get("Buildings/radaroutpost_00.png");
        ArcherSprite = SpriteRegistry.Get("Buildings/archertower_00.png");
        WallSprite = SpriteRegistry.Get("Buildings/concretewall_00.png");
        loaded = true;
    }
}
