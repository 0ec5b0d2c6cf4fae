/*
 * Draws the map editor's bottom HUD and publishes each button's screen rectangle into static
 * fields on InputManager, so click hit-testing uses the same geometry that was just drawn. Render
 * loads the button sprites once and fills the HUD strip. It then draws the tools panel with its
 * undo button, and the editor menu panel with a row of nine brush buttons: grass, four mountain
 * directions and four tree variants. All rectangles come from MAPHUDLayout and are written only
 * inside Render, so input sees positions from the latest frame and only once Render has run;
 * Update does nothing.
 */
using MyFourthGame.Engine.Input;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Game.Entities.Types;
using System;
using System.Drawing;
using static MyFourthGame.Engine.Main.Core;
using IntRect = MyFourthGame.Engine.Rendering.IntRect;

namespace MyFourthGame.Game.GameSystems;

public class MAPHUDSystem
{
    private readonly EngineColor HudBackground =
    new EngineColor(0, 0, 0, 180);

    private readonly EngineColor PanelBackground =
        new EngineColor(40, 40, 40, 200);

    private readonly EngineColor BorderColor =
        new EngineColor(255, 255, 255, 80);

    private readonly EngineColor TextColor =
        new EngineColor(255, 255, 255, 255);

    /// <summary>
    /// Shared by every instance and null until EnsureLoaded fills them during the first Render.
    /// </summary>
    public static Sprite MountainUP;
    public static Sprite MountainDOWN;
    public static Sprite MountainLEFT;
    public static Sprite MountainRIGHT;
    public static Sprite TreeTall1;
    public static Sprite TreeTall2;
    public static Sprite TreeBatch1;
    public static Sprite TreeTall3;
    public static Sprite GrassBrushIcon;
    public static Sprite UndoIcon;

    /// <summary>
    /// Set only after all ten sprites are assigned, so the registry lookups run once per process.
    /// </summary>
    private static bool loaded;

    public void Update(Size viewportSize, IntPoint mousePos)
    {
    }

    public void Render(IRenderer renderer, Size viewportSize)
    {
        // Must run before any DrawSpriteScreenSpace below, since the icon fields stay null until
        // it has.
        EnsureLoaded();
        Rectangle hudRect =
            MAPHUDLayout.HudRect(viewportSize);

        // Bottom HUD background
        renderer.FillRectangle(
            HudBackground,
            new IntRect(
                hudRect.X,
                hudRect.Y,
                hudRect.Width,
                hudRect.Height));

        // ------------------------------------------------------------
        // Unit Info Panel
        // ------------------------------------------------------------

        Rectangle infoRect =
            MAPHUDLayout.UnitInfoRect(viewportSize);

        renderer.FillRectangle(
            PanelBackground,
            new IntRect(
                infoRect.X,
                infoRect.Y,
                infoRect.Width,
                infoRect.Height));

        renderer.DrawText(
        "Tools",
            infoRect.X + 10,
            infoRect.Y + 10,
            TextColor);

        // The heading takes the top 40 pixels and the undo button starts below it. On a 1080-high
        // viewport the panel spans y=868 to 1072 and the 64-pixel button spans y=908 to 972.
        int btnSize2 = 64;

        IntRect undoRect = new IntRect(
            infoRect.X + 10,
            infoRect.Y + 40,
            btnSize2,
            btnSize2);

        // Each button gets a panel-coloured backing square first so the icon is drawn over it.
        renderer.FillRectangle(
            PanelBackground,
            undoRect);

        renderer.DrawSpriteScreenSpace(
            UndoIcon,
            undoRect);

        // InputManager stores the engine math IntRect, while the renderer takes the rendering
        // IntRect aliased at the top, so the values are copied field by field into the undo
        // button's hit area.
        Engine.Input.InputManager.MapUndoRect =
            new MyFourthGame.Engine.Math.IntRect(
                undoRect.X,
                undoRect.Y,
                undoRect.Width,
                undoRect.Height);

        // ------------------------------------------------------------
        // Build Tools Panel
        // ------------------------------------------------------------

        Rectangle buildRect =
            MAPHUDLayout.BuildGridRect(viewportSize);

        renderer.FillRectangle(
            PanelBackground,
            new IntRect(
                buildRect.X,
                buildRect.Y,
                buildRect.Width,
                buildRect.Height));

        renderer.DrawText(
            "Map Editor Menu",
            buildRect.X + 10,
            buildRect.Y + 10,
            TextColor);

        // Buttons step by btnSize plus a 10-pixel gap, so slot n is at buildingsX + n*74. On a
        // 1920-wide viewport buildingsX is 226, the grass button is at 226 and the last tree at
        // 818, ending at 882 inside a panel that ends at 1648. The row needs 666 pixels past the
        // panel's left edge, which the panel has only when the viewport is at least 1154 wide.
        int btnSize = 64;

        int buildingsX =
            buildRect.X + 10;

        int buttonY =
            buildRect.Y + 40;

        // Written as 0 * btnSize, which equals 0 * (btnSize + 10), so grass follows the same
        // 74-pixel spacing as the rest of the row.
        IntRect grassRect = new IntRect(
            buildingsX + 0 * (btnSize),
            buttonY,
            btnSize,
            btnSize);

        renderer.FillRectangle(
            PanelBackground,
            grassRect);

        renderer.DrawSpriteScreenSpace(
            GrassBrushIcon,
            grassRect);

        Engine.Input.InputManager.MapGrassBrushRect =
            new MyFourthGame.Engine.Math.IntRect(
                grassRect.X,
                grassRect.Y,
                grassRect.Width,
                grassRect.Height);

        IntRect mountainUpRect = new IntRect(
            buildingsX + 1 * (btnSize + 10),
            buttonY,
            btnSize,
            btnSize);

        IntRect mountainDownRect = new IntRect(
            buildingsX + 2 * (btnSize + 10),
            buttonY,
            btnSize,
            btnSize);

        IntRect mountainLeftRect = new IntRect(
            buildingsX + 3 * (btnSize + 10),
            buttonY,
            btnSize,
            btnSize);

        IntRect mountainRightRect = new IntRect(
            buildingsX + 4 * (btnSize + 10),
            buttonY,
            btnSize,
            btnSize);

        IntRect tree1Rect = new IntRect(
            buildingsX + 5 * (btnSize + 10),
            buttonY,
            btnSize,
            btnSize);

        IntRect tree2Rect = new IntRect(
            buildingsX + 6 * (btnSize + 10),
            buttonY,
            btnSize,
            btnSize);

        IntRect treeBatchRect = new IntRect(
            buildingsX + 7 * (btnSize + 10),
            buttonY,
            btnSize,
            btnSize);

        IntRect tree3Rect = new IntRect(
            buildingsX + 8 * (btnSize + 10),
            buttonY,
            btnSize,
            btnSize);

        // All backings are filled before any icon is drawn; order within each group does not
        // matter because the 64-pixel squares on a 74-pixel step never overlap.
        renderer.FillRectangle(
            PanelBackground,
            mountainUpRect);

        renderer.FillRectangle(
            PanelBackground,
            mountainDownRect);

        renderer.FillRectangle(
            PanelBackground,
            mountainLeftRect);

        renderer.FillRectangle(
            PanelBackground,
            mountainRightRect);

        renderer.FillRectangle(
            PanelBackground,
            tree1Rect);

        renderer.FillRectangle(
            PanelBackground,
            tree2Rect);

        renderer.FillRectangle(
            PanelBackground,
            treeBatchRect);

        renderer.FillRectangle(
            PanelBackground,
            tree3Rect);

        renderer.DrawSpriteScreenSpace(
            MountainUP,
            mountainUpRect);

        renderer.DrawSpriteScreenSpace(
            MountainDOWN,
            mountainDownRect);

        renderer.DrawSpriteScreenSpace(
            MountainLEFT,
            mountainLeftRect);

        renderer.DrawSpriteScreenSpace(
            MountainRIGHT,
            mountainRightRect);

        renderer.DrawSpriteScreenSpace(
            TreeTall1,
            tree1Rect);

        renderer.DrawSpriteScreenSpace(
            TreeTall2,
            tree2Rect);

        renderer.DrawSpriteScreenSpace(
            TreeBatch1,
            treeBatchRect);

        renderer.DrawSpriteScreenSpace(
            TreeTall3,
            tree3Rect);

        // Each brush button's hit area is published from the same rectangle its icon was drawn
        // into, so a click test against these fields matches what is on screen.
        Engine.Input.InputManager.MapMountainUpRect =
            new MyFourthGame.Engine.Math.IntRect(
                mountainUpRect.X,
                mountainUpRect.Y,
                mountainUpRect.Width,
                mountainUpRect.Height);

        Engine.Input.InputManager.MapMountainDownRect =
            new MyFourthGame.Engine.Math.IntRect(
                mountainDownRect.X,
                mountainDownRect.Y,
                mountainDownRect.Width,
                mountainDownRect.Height);

        Engine.Input.InputManager.MapMountainLeftRect =
            new MyFourthGame.Engine.Math.IntRect(
                mountainLeftRect.X,
                mountainLeftRect.Y,
                mountainLeftRect.Width,
                mountainLeftRect.Height);

        Engine.Input.InputManager.MapMountainRightRect =
            new MyFourthGame.Engine.Math.IntRect(
                mountainRightRect.X,
                mountainRightRect.Y,
                mountainRightRect.Width,
                mountainRightRect.Height);

        Engine.Input.InputManager.MapTree1Rect =
            new MyFourthGame.Engine.Math.IntRect(
                tree1Rect.X,
                tree1Rect.Y,
                tree1Rect.Width,
                tree1Rect.Height);

        Engine.Input.InputManager.MapTree2Rect =
            new MyFourthGame.Engine.Math.IntRect(
                tree2Rect.X,
                tree2Rect.Y,
                tree2Rect.Width,
                tree2Rect.Height);

        Engine.Input.InputManager.MapTreeBatchRect =
            new MyFourthGame.Engine.Math.IntRect(
                treeBatchRect.X,
                treeBatchRect.Y,
                treeBatchRect.Width,
                treeBatchRect.Height);

        Engine.Input.InputManager.MapTree3Rect =
            new MyFourthGame.Engine.Math.IntRect(
                tree3Rect.X,
                tree3Rect.Y,
                tree3Rect.Width,
                tree3Rect.Height);
    }
    /// <summary>
    /// Looks up each sprite path in SpriteRegistry once. If any lookup throws, loaded stays false
    /// and the next Render retries all ten.
    /// </summary>
    private static void EnsureLoaded()
    {
        if (loaded)
            return;

        MountainUP =
         SpriteRegistry.Get("Assets/Terrain/mountain-up.png");

        MountainDOWN =
            SpriteRegistry.Get("Assets/Terrain/mountain-down.png");

        MountainLEFT =
            SpriteRegistry.Get("Assets/Terrain/mountain-left.png");

        MountainRIGHT =
            SpriteRegistry.Get("Assets/Terrain/mountain-right.png");

        TreeTall1 =
            SpriteRegistry.Get("Assets/Terrain/tree_green_tall_1.png");

        TreeTall2 =
            SpriteRegistry.Get("Assets/Terrain/tree_green_tall_2.png");

        TreeBatch1 =
            SpriteRegistry.Get("Assets/Terrain/tree_green_batch_1.png");

        TreeTall3 =
            SpriteRegistry.Get("Assets/Terrain/tree_green_tall_3.png");

        GrassBrushIcon =
            SpriteRegistry.Get("Assets/Editor/grass_brush.png");

        UndoIcon =
            SpriteRegistry.Get("Assets/Editor/undobutton.png");

        loaded = true;
    }
}
