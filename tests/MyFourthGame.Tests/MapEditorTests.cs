// The map editor as the player drives it: F12 in and out, scenery icons, the grass and terrain
// sample brushes, sculpting, permanent craters and mountains, and the undo button, all through the
// window's own key and mouse events; plus the rules they rest on: leaving commits the edits as the
// baseline that play damage heals back to, the sample brush keeps its first sample, and undo keeps
// ten actions and restores raised tiles.
using System.Reflection;
using MyFourthGame.Engine.Configuration;
using MyFourthGame.Engine.Input;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Terrain;
using MyFourthGame.Game.GameObjects;
using MyFourthGame.Game.GameSystems;
using OpenTK.Windowing.Common;
using OpenTK.Windowing.Desktop;
using OpenTK.Windowing.GraphicsLibraryFramework;
using Xunit;
using MouseButton = OpenTK.Windowing.GraphicsLibraryFramework.MouseButton;
using ToolMode = MyFourthGame.Game.GameSystems.MapPlacementSystem.MapToolMode;

namespace MyFourthGame.Tests;

/// <summary>
/// Joining the "Game" collection hands these tests the one shared GameHarness; the game state is
/// static and carries over between tests, so each test starts with NewMatch instead of relying on
/// test order.
/// </summary>
[Collection("Game")]
public class MapEditorTests(GameHarness game)
{
    [Fact]
    public void F12EntersTheEditorWhereTheTankAndPauseMenuRestAndLeavesIt()
    {
        game.NewMatch();
        ClickRect(InputManager.BuildPowerPlantRect);
        Assert.True(PlacementSystem.IsPlacing);
        float tankX = Core.Player1.WorldPosition.X;
        // With the undo rect zeroed here, the non-zero width checked inside the editor can only
        // come from the editor laying out its own HUD.
        InputManager.MapUndoRect = default;

        InEditor(() =>
        {
            // Entering the editor cancels the build placement that was started before F12.
            Assert.False(PlacementSystem.IsPlacing);
            Assert.NotEqual(0, InputManager.MapUndoRect.Width);
            // While the editor is open the minimap follows MAPHUDLayout; after leaving it the
            // minimap goes back to RTSHUDLayout.
            Assert.Equal(MAPHUDLayout.MinimapRect(Viewport).Y, InputManager.MinimapBounds.Y);
            game.KeyDown(Keys.D);
            game.Step(20);
            game.KeyUp(Keys.D);
            game.Press(Keys.Escape);
            Assert.False(Core.IsPaused);
            // D held for twenty frames would move the tank in play, so an unchanged X shows that
            // the movement keys do not reach it in the editor; Escape likewise does not pause.
            Assert.Equal(tankX, Core.Player1.WorldPosition.X);
        });

        Assert.False(Core.IsMapEditorActive);
        Assert.Equal(RTSHUDLayout.MinimapRect(Viewport).Y, InputManager.MinimapBounds.Y);
    }

    [Fact]
    public void EditorCratersAndMountainsStayWhilePlayDamageHealsBackToTheEditedBaseline()
    {
        game.NewMatch();
        double healSeconds = Settings.Current.Terrain.HealSecondsPerLayer;
        // At 4 seconds per layer, healing one layer takes about 240 frames at 1/60 s, well inside
        // StepUntil's 2000-frame cap (about 33 s); the finally block puts the setting back for
        // later tests.
        Settings.Current.Terrain.HealSecondsPerLayer = 4;
        try
        {
            (int X, int Y) crater = TileAt(400, 300);
            (int X, int Y) mountain = TileAt(1400, 300);
            InEditor(() =>
            {
                // In the editor a right click makes a permanent crater and Shift with a right
                // click makes a permanent mountain; the checks below expect palette index 7 at the
                // crater's centre and elevation 7 at the mountain's centre.
                game.Click(MouseButton.Right, 400, 300);
                game.KeyDown(Keys.LeftShift);
                game.Click(MouseButton.Right, 1400, 300);
                game.KeyUp(Keys.LeftShift);
            });

            // Dug in play, a crater tile heals back to its edited layer and no further.
            (int X, int Y) ring = TileAt(650, 300);
            // The ring tile lies 250 px from the crater's centre, on its slope, so its edited
            // layer falls strictly between grass and the crater's centre, which is what the 1 to 6
            // range checks.
            byte baseline = Core.Terrain.GetTopPaletteIndex(ring.X, ring.Y);
            Assert.InRange(baseline, 1, 6);
            // The editor is closed now, so this left click is play damage and digs one layer
            // deeper than the baseline.
            game.Click(MouseButton.Left, 650, 300);
            Assert.Equal(baseline + 1, Core.Terrain.GetTopPaletteIndex(ring.X, ring.Y));
            game.StepUntil(() => Core.Terrain.GetTopPaletteIndex(ring.X, ring.Y) == baseline);
            // Five more frames after the tile reaches the baseline show that healing stops there
            // rather than going on toward grass.
            game.Step(5);
            Assert.Equal(baseline, Core.Terrain.GetTopPaletteIndex(ring.X, ring.Y));
            Assert.Equal(7, Core.Terrain.GetTopPaletteIndex(crater.X, crater.Y));
            Assert.Equal(7, Core.Terrain.GetAboveGroundElevation(mountain.X, mountain.Y));

            // Raised in play, the crater ring sinks back to its edited layer, not to grass.
            game.KeyDown(Keys.LeftShift);
            // A Shift right click in play at 900 raises the ground around it, and that reaches the
            // ring tile 250 px away.
            game.Click(MouseButton.Right, 900, 300);
            game.KeyUp(Keys.LeftShift);
            Assert.True(Core.Terrain.GetAboveGroundElevation(ring.X, ring.Y) > 0);
            game.StepUntil(() => Core.Terrain.GetAboveGroundElevation(ring.X, ring.Y) == 0);
            Assert.Equal(baseline, Core.Terrain.GetTopPaletteIndex(ring.X, ring.Y));

            // Dug in play, the edited mountain's slope grows back to its edited height.
            (int X, int Y) slope = TileAt(1650, 300);
            // The slope tile lies 250 px from the mountain's centre, so its edited height is
            // between grass and the peak.
            byte height = Core.Terrain.GetAboveGroundElevation(slope.X, slope.Y);
            Assert.InRange(height, 1, 6);
            game.Click(MouseButton.Left, 1650, 300);
            Assert.Equal(height - 1, Core.Terrain.GetAboveGroundElevation(slope.X, slope.Y));
            game.StepUntil(() => Core.Terrain.GetAboveGroundElevation(slope.X, slope.Y) == height);
        }
        finally
        {
            Settings.Current.Terrain.HealSecondsPerLayer = healSeconds;
        }
    }

    [Fact]
    public void MountainAndTreeIconsPlaceScenerySeveralTimesUntilRightClick()
    {
        game.NewMatch();
        InEditor(() =>
        {
            ClickRect(InputManager.MapMountainUpRect);
            // Clicking the icon puts a MountainUp ghost on the cursor, and every left click after
            // that places a copy.
            Assert.IsType<MountainUp>(MapPlacementSystem.Ghost);
            (int X, int Y) tile = TileAt(500, 300);
            game.Click(MouseButton.Left, 500, 300);
            game.Click(MouseButton.Left, 700, 300);
            Assert.True(MapPlacementSystem.IsPlacing);
            // The scenery lists can hold null slots, so only non-null entries are counted.
            Assert.Equal(2, Core.MountainsList.Count(m => m != null));
            Assert.Equal(AboveTileType.Mountain, Core.AboveTerrain.GetTypeAt(tile.X, tile.Y));

            // A right click leaves placement mode; it does not place anything.
            game.Click(MouseButton.Right, 900, 300);
            Assert.False(MapPlacementSystem.IsPlacing);

            ClickRect(InputManager.MapTreeBatchRect);
            game.Click(MouseButton.Left, 500, 200);
            Assert.IsType<TreeGreenBatch1>(Assert.Single(Core.TreesList, t => t != null));
            game.Click(MouseButton.Right, 900, 300);
        });
    }

    [Fact]
    public void TheGrassBrushPaintsWhileHeldAndNotUnderItsIcon()
    {
        game.NewMatch();
        InEditor(() =>
        {
            IntRect icon = InputManager.MapGrassBrushRect;
            float x = icon.X + icon.Width / 2f;
            float hudTop = Core.ViewportHeight - MAPHUDLayout.HudHeight;
            // The crater dug just above the HUD reaches the tile that lies under the grass icon
            // and gives it a nonzero level, so if that level is unchanged later, the press on the
            // icon did not paint.
            game.Click(MouseButton.Right, x, hudTop - 40);
            (int X, int Y) underIcon = TileAt(x, icon.Y + icon.Height / 2f);
            byte underIconLevel = Core.Terrain.GetTopPaletteIndex(underIcon.X, underIcon.Y);
            Assert.NotEqual(0, underIconLevel);

            // A press held over the icon for a few frames, as a real click is.
            game.MoveMouse(x, icon.Y + icon.Height / 2f);
            // The raw button events are used instead of game.Click, so the button stays down for
            // three frames over the icon.
            Mouse("MouseDown", MouseButton.Left, true);
            game.Step(3);
            Mouse("MouseUp", MouseButton.Left, false);
            game.Step();
            Assert.Equal(ToolMode.GrassBrush, MapPlacementSystem.CurrentToolMode);
            Assert.Equal(underIconLevel, Core.Terrain.GetTopPaletteIndex(underIcon.X, underIcon.Y));

            (int X, int Y) a = TileAt(x, hudTop - 80), b = TileAt(x + 48, hudTop - 80);
            Drag((x, hudTop - 80), (x + 48, hudTop - 80));
            // Both tiles the drag crossed are painted to palette index 0, the grass level.
            Assert.Equal(0, Core.Terrain.GetTopPaletteIndex(a.X, a.Y));
            Assert.Equal(0, Core.Terrain.GetTopPaletteIndex(b.X, b.Y));
            game.Click(MouseButton.Right, x, hudTop - 80);
            Assert.Equal(ToolMode.None, MapPlacementSystem.CurrentToolMode);
        });
    }

    [Fact]
    public void TheSampleBrushPaintsTheFirstSampledLevelUntilRightClickLeavesIt()
    {
        game.NewMatch();
        InEditor(() =>
        {
            game.KeyDown(Keys.LeftShift);
            // Shift with a left click raises the tile at 400,300 to level 1, and that becomes the
            // level the sample brush picks up.
            game.Click(MouseButton.Left, 400, 300);
            game.KeyUp(Keys.LeftShift);
            // A right click on the grass icon, instead of a left click, selects the terrain sample
            // brush.
            ClickRect(InputManager.MapGrassBrushRect, MouseButton.Right);
            Assert.Equal(ToolMode.TerrainSampleBrush, MapPlacementSystem.CurrentToolMode);

            // The stroke starts on the raised tile, so it samples level 1 there and paints it at
            // 440 and 480.
            Drag((400, 300), (440, 300), (480, 300));
            // A second stroke starting on grass paints the first sample, not grass.
            Drag((400, 400), (440, 400));
            foreach ((float x, float y) in new[] { (440f, 300f), (480f, 300f), (400f, 400f), (440f, 400f) })
                Assert.Equal(1, Level(x, y));

            game.Click(MouseButton.Right, 600, 300);
            Assert.Equal(ToolMode.None, MapPlacementSystem.CurrentToolMode);
            // The right click at 600 leaves the brush without painting, so that tile stays at
            // grass level 0.
            Assert.Equal(0, Level(600, 300));
        });
    }

    [Fact]
    public void DraggingWithNoToolLowersAndWithShiftRaisesForGood()
    {
        game.NewMatch();
        InEditor(() =>
        {
            Drag((400, 300), (440, 300), (480, 300));
            game.KeyDown(Keys.LeftShift);
            Drag((400, 400), (440, 400));
            game.KeyUp(Keys.LeftShift);
        });

        // These checks run after the editor is closed, so the dug and raised tiles have been kept;
        // the IsTilePermanent check then shows they are marked permanent.
        Assert.Equal(-1, Level(440, 300));
        Assert.Equal(-1, Level(480, 300));
        Assert.Equal(1, Level(440, 400));
        (int X, int Y) tile = TileAt(440, 300);
        Assert.True(Core.Terrain.IsTilePermanent(tile.X, tile.Y));
    }

    [Fact]
    public void UndoTakesBackPlacementsAndRaisedTiles()
    {
        game.NewMatch();
        InEditor(() =>
        {
            game.KeyDown(Keys.LeftShift);
            game.Click(MouseButton.Left, 400, 300);
            game.KeyUp(Keys.LeftShift);
            ClickRect(InputManager.MapTree1Rect);
            game.Click(MouseButton.Left, 600, 300);
            // The right click only ends tree placement, so the tree is the most recent action and
            // the first undo removes it.
            game.Click(MouseButton.Right, 600, 300);
            Assert.Equal(1, Level(400, 300));
            Assert.Single(Core.TreesList, t => t != null);

            ClickRect(InputManager.MapUndoRect);
            Assert.DoesNotContain(Core.TreesList, t => t != null);
            // The second undo takes back the raise made at the start, so the tile returns from
            // level 1 to 0.
            ClickRect(InputManager.MapUndoRect);
            Assert.Equal(0, Level(400, 300));

            // Grass painted over a dug tile is undone back to the dug tile, still permanent.
            game.Click(MouseButton.Left, 800, 300);
            ClickRect(InputManager.MapGrassBrushRect);
            game.Click(MouseButton.Left, 800, 300);
            game.Click(MouseButton.Right, 800, 300);
            Assert.Equal(0, Level(800, 300));
            ClickRect(InputManager.MapUndoRect);
            Assert.Equal(-1, Level(800, 300));
            (int X, int Y) dug = TileAt(800, 300);
            Assert.True(Core.Terrain.IsTilePermanent(dug.X, dug.Y));
        });
    }

    [Fact]
    public void UndoKeepsTheLastTenActions()
    {
        game.NewMatch();
        InEditor(() =>
        {
            // Eleven digs run from x = 300 to 700 in 40 px steps; with ten actions kept, eleven
            // undos restore only 340 to 700, and the first dig at 300 stays at -1.
            for (int i = 0; i < 11; i++)
                game.Click(MouseButton.Left, 300 + i * 40, 300);
            for (int i = 0; i < 11; i++)
                ClickRect(InputManager.MapUndoRect);

            Assert.Equal(-1, Level(300, 300));
            for (int i = 1; i < 11; i++)
                Assert.Equal(0, Level(300 + i * 40, 300));
        });
    }

    /// <summary>
    /// F12 in, the body, F12 out; the editor is left even when the body fails.
    /// </summary>
    private void InEditor(Action body)
    {
        // F12 toggles the editor, so the same key both enters it here and leaves it in the finally
        // block.
        game.Press(Keys.F12);
        Assert.True(Core.IsMapEditorActive);
        try
        {
            body();
        }
        finally
        {
            // The check keeps F12 from being pressed when the body has already left the editor,
            // because that press would open the editor again.
            if (Core.IsMapEditorActive)
                game.Press(Keys.F12);
        }
    }

    /// <summary>
    /// This is the size the HUD layouts take when computing where the minimap should be.
    /// </summary>
    private static System.Drawing.Size Viewport => new(Core.ViewportWidth, Core.ViewportHeight);

    /// <summary>
    /// The halves are divided as floats, so an odd width or height still clicks the exact centre.
    /// </summary>
    private void ClickRect(IntRect rect, MouseButton button = MouseButton.Left) =>
        game.Click(button, rect.X + rect.Width / 2f, rect.Y + rect.Height / 2f);

    /// <summary>
    /// Left button held from the first point through the others, one frame at each.
    /// </summary>
    private void Drag(params (float X, float Y)[] path)
    {
        // The button goes down at the first point with one frame of its own, and each later point
        // gets its own frame, so the game sees every position while the button is held.
        game.MoveMouse(path[0].X, path[0].Y);
        Mouse("MouseDown", MouseButton.Left, true);
        game.Step();
        foreach ((float x, float y) in path.Skip(1))
        {
            game.MoveMouse(x, y);
            game.Step();
        }
        Mouse("MouseUp", MouseButton.Left, false);
        game.Step();
    }

    /// <summary>
    /// The window's private event field is raised directly, so a press can be held across frames,
    /// which game.Click cannot do because it always pairs down with up.
    /// </summary>
    private void Mouse(string eventName, MouseButton button, bool pressed) =>
        ((Delegate?)typeof(GameWindow).GetField(eventName, BindingFlags.Instance | BindingFlags.NonPublic)!
            .GetValue(game.Host))?.DynamicInvoke(new MouseButtonEventArgs(button, pressed, 0));

    private static (int X, int Y) TileAt(float screenX, float screenY)
    {
        // The screen point goes through the current camera, so the tile it gives depends on where
        // the camera is when this is called.
        Vector3 world = Core.Camera.ScreenToWorld(new FloatPoint(screenX, screenY));
        Core.Terrain.WorldToTile(world.X, world.Y, out int x, out int y);
        return (x, y);
    }

    private static int Level(float screenX, float screenY)
    {
        (int x, int y) = TileAt(screenX, screenY);
        // The signed level reads -1 for one dug layer, +1 for one raised layer and 0 for untouched
        // grass, the values the tests check against.
        return Core.Terrain.GetSignedTerrainLevel(x, y);
    }
}
