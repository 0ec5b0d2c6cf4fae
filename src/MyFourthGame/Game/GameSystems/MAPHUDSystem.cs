/*
 * Draws the map editor tool panel each frame: a backdrop, an Undo button in the tools panel, and a
 * row of nine 64 px icons for the grass brush, four mountains and four trees. Every button
 * rectangle is drawn and then copied into a matching InputManager field, so the stored rectangles
 * always follow the current viewport layout from MAPHUDLayout. The icon sprites are static and
 * fetched from SpriteRegistry once, on the first Render, through EnsureLoaded.
 */
using System.Drawing;
using MyFourthGame.Engine;
using MyFourthGame.Engine.Input;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Game.GameObjects;
using IntRect = MyFourthGame.Engine.Rendering.IntRect;

namespace MyFourthGame.Game.GameSystems;

public class MAPHUDSystem
{
    private readonly EngineColor HudBackground = new(0, 0, 0, 180);
    private readonly EngineColor PanelBackground = new(40, 40, 40, 200);
    private readonly EngineColor BorderColor = new(255, 255, 255, 80);
    private readonly EngineColor TextColor = new(255, 255, 255, 255);

    /// <summary>
    /// Static, so every MAPHUDSystem instance shares these sprites; they stay null until the first
    /// Render calls EnsureLoaded.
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

    private static bool loaded = false;

    public void Update(Size viewportSize, IntPoint mousePos)
    {
    }

    public void Render(IRenderer renderer, Size viewportSize)
    {
        // Loads the sprites before any DrawSpriteScreenSpace call below uses them.
        EnsureLoaded();

        // Background panel
        Rectangle hud = MAPHUDLayout.HudRect(viewportSize);
        renderer.FillRectangle(HudBackground, new IntRect(hud.X, hud.Y, hud.Width, hud.Height));
        Rectangle unitInfoRect = MAPHUDLayout.UnitInfoRect(viewportSize);
        renderer.FillRectangle(PanelBackground, new IntRect(unitInfoRect.X, unitInfoRect.Y, unitInfoRect.Width, unitInfoRect.Height));

        renderer.DrawText("Tools", unitInfoRect.X + 10, unitInfoRect.Y + 10, TextColor);

        int iconSize = 64;

        // Undo action panel
        int undoX = unitInfoRect.X + 10;
        int undoY = unitInfoRect.Y + 40;
        // Example at 1280 × 720: the tools panel starts at (8, 508), so the Undo button sits at
        // (18, 548), 64 px square.
        IntRect undoRect = new IntRect(undoX, undoY, iconSize, iconSize);
        renderer.FillRectangle(PanelBackground, undoRect);
        renderer.DrawSpriteScreenSpace(UndoIcon, undoRect);
        // Drawing uses the rendering IntRect, while InputManager stores the Engine.Math IntRect,
        // so each rectangle is copied field by field into the other type.
        InputManager.MapUndoRect = new MyFourthGame.Engine.Math.IntRect(undoRect.X, undoRect.Y, undoRect.Width, undoRect.Height);

        // Build tools panel.
        Rectangle buildGrid = MAPHUDLayout.BuildGridRect(viewportSize);
        renderer.FillRectangle(PanelBackground, new IntRect(buildGrid.X, buildGrid.Y, buildGrid.Width, buildGrid.Height));

        renderer.DrawText("Map Editor Menu", buildGrid.X + 10, buildGrid.Y + 10, TextColor);

        // Grass-brush icon sits in the first slot, ahead of the mountain/tree row.
        int icon = 64;
        int x = buildGrid.X + 10;
        int y = buildGrid.Y + 40;
        // 0*74 matches the spacing of the later slots, since 74 = icon + 10 gap.
        IntRect grassBrushRect     = new IntRect(x + 0*74,   y, icon, icon);
        renderer.FillRectangle(PanelBackground, grassBrushRect);
        renderer.DrawSpriteScreenSpace(GrassBrushIcon, grassBrushRect);
        InputManager.MapGrassBrushRect    = new MyFourthGame.Engine.Math.IntRect(grassBrushRect.X,    grassBrushRect.Y,    grassBrushRect.Width,    grassBrushRect.Height);

        // Slot n starts at x + n × 74. With the grid at 216, x is 226 and the last slot, 8, spans
        // 818 to 882.
        IntRect mountainUpRect     = new IntRect(x + 1*(icon + 10), y, icon, icon);
        IntRect mountainDownRect   = new IntRect(x + 2*(icon + 10), y, icon, icon);
        IntRect mountainLeftRect   = new IntRect(x + 3*(icon + 10), y, icon, icon);
        IntRect mountainRightRect  = new IntRect(x + 4*(icon + 10), y, icon, icon);
        IntRect tree1Rect          = new IntRect(x + 5*(icon + 10), y, icon, icon);
        IntRect tree2Rect          = new IntRect(x + 6*(icon + 10), y, icon, icon);
        IntRect treeBatch1Rect     = new IntRect(x + 7*(icon + 10), y, icon, icon);
        IntRect treeTall3Rect      = new IntRect(x + 8*(icon + 10), y, icon, icon);

        // Backgrounds are filled before the sprites so each icon draws on top of its panel.
        renderer.FillRectangle(PanelBackground, mountainUpRect);
        renderer.FillRectangle(PanelBackground, mountainDownRect);
        renderer.FillRectangle(PanelBackground, mountainLeftRect);
        renderer.FillRectangle(PanelBackground, mountainRightRect);
        renderer.FillRectangle(PanelBackground, tree1Rect);
        renderer.FillRectangle(PanelBackground, tree2Rect);
        renderer.FillRectangle(PanelBackground, treeBatch1Rect);
        renderer.FillRectangle(PanelBackground, treeTall3Rect);
        renderer.DrawSpriteScreenSpace(MountainUP, mountainUpRect);
        renderer.DrawSpriteScreenSpace(MountainDOWN, mountainDownRect);
        renderer.DrawSpriteScreenSpace(MountainLEFT, mountainLeftRect);
        renderer.DrawSpriteScreenSpace(MountainRIGHT, mountainRightRect);
        renderer.DrawSpriteScreenSpace(TreeTall1, tree1Rect);
        renderer.DrawSpriteScreenSpace(TreeTall2, tree2Rect);
        renderer.DrawSpriteScreenSpace(TreeBatch1, treeBatch1Rect);
        renderer.DrawSpriteScreenSpace(TreeTall3, treeTall3Rect);

        // These rectangles are written on every Render, so a viewport resize updates them on the
        // next frame.
        InputManager.MapMountainUpRect    = new MyFourthGame.Engine.Math.IntRect(mountainUpRect.X,    mountainUpRect.Y,    mountainUpRect.Width,    mountainUpRect.Height);
        InputManager.MapMountainDownRect  = new MyFourthGame.Engine.Math.IntRect(mountainDownRect.X,  mountainDownRect.Y,  mountainDownRect.Width,  mountainDownRect.Height);
        InputManager.MapMountainLeftRect  = new MyFourthGame.Engine.Math.IntRect(mountainLeftRect.X,  mountainLeftRect.Y,  mountainLeftRect.Width,  mountainLeftRect.Height);
        InputManager.MapMountainRightRect = new MyFourthGame.Engine.Math.IntRect(mountainRightRect.X, mountainRightRect.Y, mountainRightRect.Width, mountainRightRect.Height);
        InputManager.MapTree1Rect         = new MyFourthGame.Engine.Math.IntRect(tree1Rect.X,         tree1Rect.Y,         tree1Rect.Width,         tree1Rect.Height);
        InputManager.MapTree2Rect         = new MyFourthGame.Engine.Math.IntRect(tree2Rect.X,         tree2Rect.Y,         tree2Rect.Width,         tree2Rect.Height);
        InputManager.MapTreeBatchRect     = new MyFourthGame.Engine.Math.IntRect(treeBatch1Rect.X,    treeBatch1Rect.Y,    treeBatch1Rect.Width,    treeBatch1Rect.Height);
        InputManager.MapTree3Rect         = new MyFourthGame.Engine.Math.IntRect(treeTall3Rect.X,     treeTall3Rect.Y,     treeTall3Rect.Width,     treeTall3Rect.Height);
    }

    private static void EnsureLoaded()
    {
        if (loaded)
            return;

        MountainUP = SpriteRegistry.Get("Assets/Terrain/mountain-up.png");
        MountainDOWN = SpriteRegistry.Get("Assets/Terrain/mountain-down.png");
        MountainLEFT = SpriteRegistry.Get("Assets/Terrain/mountain-left.png");
        MountainRIGHT = SpriteRegistry.Get("Assets/Terrain/mountain-right.png");

        TreeTall1 = SpriteRegistry.Get("Assets/Terrain/tree_green_tall_1.png");
        TreeTall2 = SpriteRegistry.Get("Assets/Terrain/tree_green_tall_2.png");
        TreeBatch1 = SpriteRegistry.Get("Assets/Terrain/tree_green_batch_1.png");
        TreeTall3 = SpriteRegistry.Get("Assets/Terrain/tree_green_tall_3.png");

        GrassBrushIcon = SpriteRegistry.Get("Assets/Editor/grass_brush.png");
        UndoIcon = SpriteRegistry.Get("Assets/Editor/undobutton.png");

        // Set only after every sprite has been fetched, so any later Render skips loading.
        loaded = true;
    }
}
