// RTS play as Core joins it to the loop: every job is triggered through the window's own key and
// mouse events and read back from the game's state, SoundManager's plays or the framebuffer. Then the
// rules those jobs rest on: placement validity and price, power, wall line spacing, dragging,
// boost and terrain slowdown, fog mode cycle, healing, spawn caps, melee reach and freeze timing.
using System.Drawing;
using System.Reflection;
using MyFourthGame.Engine.Audio;
using MyFourthGame.Engine.Cameras;
using MyFourthGame.Engine.Configuration;
using MyFourthGame.Engine.Input;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.UI;
using MyFourthGame.Game.GameObjects;
using MyFourthGame.Game.GameSystems;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Windowing.Common;
using OpenTK.Windowing.Desktop;
using OpenTK.Windowing.GraphicsLibraryFramework;
using Xunit;
using FloatPoint = MyFourthGame.Engine.Math.FloatPoint;
using IntRect = MyFourthGame.Engine.Math.IntRect;
using MouseButton = OpenTK.Windowing.GraphicsLibraryFramework.MouseButton;
using Vector3 = MyFourthGame.Engine.Math.Vector3;

namespace MyFourthGame.Tests;

[Collection("Game")]
public class RtsPlayTests(GameHarness game)
{
    private static GameplaySettings Gameplay => Settings.Current.Gameplay;

    /// <summary>
    /// A fresh match with the given starting credits and game speed; the settings are put back
    /// at once, since the match has read them.
    /// </summary>
    private void NewMatch(int credits = 100, float speed = 1f)
    {
        int savedCredits = Gameplay.PlayerStartingStarCredits;
        Gameplay.PlayerStartingStarCredits = credits;
        Gameplay.GameSpeedMultiplier = speed;
        game.NewMatch();
        Gameplay.PlayerStartingStarCredits = savedCredits;
    }

    private static float Credits => FactionEconomySystem.GetAvailableStarCredits(Faction.Friendly);

    /// <summary>
    /// A world point given as an offset from the camera's top-left corner, on screen at zoom 1.
    /// </summary>
    private static Vector3 World(float x, float y) =>
        new(Core.Camera.Position.X + x, Core.Camera.Position.Y + y, 0f);

    private static FloatPoint Screen(Vector3 world) => Core.Camera.WorldToScreen(world);

    private void ClickWorld(MouseButton button, Vector3 world)
    {
        FloatPoint s = Screen(world);
        game.Click(button, s.X, s.Y);
    }

    private void ClickIcon(IntRect icon) =>
        game.Click(MouseButton.Left, icon.X + icon.Width / 2, icon.Y + icon.Height / 2);

    private void Hover(Vector3 world)
    {
        FloatPoint s = Screen(world);
        game.MoveMouse(s.X, s.Y);
        game.Step();
    }

    /// <summary>
    /// Picks a Build Menu icon and left-clicks with the ghost centred on the given world point.
    /// </summary>
    private void Place(IntRect icon, Vector3 centre)
    {
        ClickIcon(icon);
        Hover(centre);
        ClickWorld(MouseButton.Left, centre);
    }

    /// <summary>
    /// Moves the cursor as GLFW reports it: the window's MouseState, which the host hands to
    /// Core.EngineTick, and the MouseMove event, which reaches InputManager.
    /// </summary>
    private void MoveCursor(float x, float y)
    {
        PropertyInfo coordinate(string name) => typeof(MouseState).GetProperty(name)!;
        coordinate("X").SetValue(game.Host.MouseState, x);
        coordinate("Y").SetValue(game.Host.MouseState, y);
        game.MoveMouse(x, y);
    }

    private void Mouse(string evt, MouseButton button) =>
        ((Delegate?)typeof(GameWindow).GetField(evt, BindingFlags.Instance | BindingFlags.NonPublic)!
            .GetValue(game.Host))?.DynamicInvoke(new MouseButtonEventArgs(button, evt == "MouseDown", 0));

    /// <summary>
    /// Holds the button from one screen point to another in a few frames and releases it.
    /// </summary>
    private void Drag(MouseButton button, float x0, float y0, float x1, float y1)
    {
        MoveCursor(x0, y0);
        Mouse("MouseDown", button);
        game.Step();
        for (int i = 1; i <= 4; i++)
        {
            MoveCursor(x0 + (x1 - x0) * i / 4f, y0 + (y1 - y0) * i / 4f);
            game.Step();
        }
        Mouse("MouseUp", button);
        game.Step();
    }

    /// <summary>
    /// SoundManager's stopwatch time of the last accepted play of a sound, or -1.
    /// </summary>
    private static double LastPlayed(string sound)
    {
        var plays = (Dictionary<string, double>)typeof(SoundManager)
            .GetField("lastPlay", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        return plays.TryGetValue(sound, out double time) ? time : -1;
    }

    /// <summary>
    /// Puts hostile harvester slot id with its centre on the point and returns it.
    /// </summary>
    private static BotCollector HostileBotAt(int id, float centreX, float centreY)
    {
        BotCollectorPool.X[id] = centreX - BotCollectorPool.Width[id] * 0.5f;
        BotCollectorPool.Y[id] = centreY - BotCollectorPool.Height[id] * 0.5f;
        return BotCollectorPool.Instances[id];
    }

    private static Vector3 PlayerCentre => new(
        Core.Player1.WorldPosition.X + Core.Player1.Width * 0.5f,
        Core.Player1.WorldPosition.Y + Core.Player1.Height * 0.5f, 0f);

    [Fact]
    public void BuildMenuPlacesEveryBuildingAndAWallLineForItsPrice()
    {
        NewMatch(credits: 186);
        var fogProbe = World(100, 200);
        Assert.NotEqual(FogTileState.Visible, Core.FogOfWar.GetStateAtWorld(fogProbe.X, fogProbe.Y));
        double thud = LastPlayed("thud");

        var steps = new (IntRect Icon, Func<Building, bool> Is, int Price, Vector3 Centre)[]
        {
            (InputManager.BuildConstructionYardRect, b => b is ConstructionYard, 72, World(400, 200)),
            (InputManager.BuildPowerPlantRect, b => b is PowerPlant, 5, World(615, 175)),
            (InputManager.BuildBarracksRect, b => b is Barracks, 5, World(805, 175)),
            (InputManager.BuildRefineryRect, b => b is Refinery, 29, World(400, 465)),
            (InputManager.BuildWarFactoryRect, b => b is WarFactory, 29, World(640, 450)),
            (InputManager.BuildRadarRect, b => b is RadarOutpost, 16, World(855, 415)),
            (InputManager.BuildArcherRect, b => b is ArcherTower, 16, World(350, 680)),
        };
        foreach (var step in steps)
        {
            float before = Credits;
            Place(step.Icon, step.Centre);
            Assert.False(PlacementSystem.IsPlacing);
            Assert.True(step.Is(Core.BuildingsList[^1]));
            Assert.Equal(before - step.Price, Credits, 3);
        }
        Assert.Equal(7, Core.BuildingsList.Count);
        Assert.Equal(Core.refinerybotCount, FriendlyBotCollectorPool.Count);
        Assert.True(LastPlayed("thud") > thud);

        // A wall line: the first click anchors, the second lays 40-pixel pylons 50 apart along
        // the snapped heading (here flat) and charges 2 for each.
        ClickIcon(InputManager.BuildWallRect);
        Hover(World(120, 870));
        ClickWorld(MouseButton.Left, World(120, 870));
        Hover(World(440, 875));
        Assert.True(PlacementSystem.IsWallLineActive);
        var pylons = PlacementSystem.WallLinePreviews.Select(p => p.Position).ToList();
        Assert.Equal(7, pylons.Count);
        for (int i = 1; i < pylons.Count; i++)
        {
            Assert.Equal(pylons[0].X + 50f * i, pylons[i].X, 2);
            Assert.Equal(pylons[0].Y, pylons[i].Y, 2);
        }
        ClickWorld(MouseButton.Left, World(440, 875));
        Assert.Equal(7, Core.WallsList.Count);
        Assert.Equal(0f, Credits, 3);

        // All eight sit in one base: the power meter counts 15 + 100 against 20 + 30 + 30 + 40 + 20.
        game.Step();
        var centre = World(500, 400);
        Assert.True(BaseInfrastructureSystem.TryGetBasePower(
            BaseInfrastructureSystem.GetNearestBaseId(centre.X, centre.Y),
            out int generation, out int consumption, out _, out _));
        Assert.Equal((115, 140), (generation, consumption));
        // The construction yard's vision clears fog the player's does not reach.
        Assert.Equal(FogTileState.Visible, Core.FogOfWar.GetStateAtWorld(fogProbe.X, fogProbe.Y));
    }

    [Fact]
    public void PlacementRefusesBadSpotsAndShortFundsSnapsWithShiftAndCancelsWithRightClick()
    {
        NewMatch();

        // A power plant needs a base to join, a building may not cover the tank, and the ghost
        // follows the cursor centred, or snapped to the 16-pixel grid while LeftShift is held.
        ClickIcon(InputManager.BuildPowerPlantRect);
        Hover(World(613, 171));
        Assert.False(PlacementSystem.IsPlacementValid);
        Assert.Equal(World(538, 96).X, PlacementSystem.Ghost.WorldPosition.X, 1);
        game.KeyDown(Keys.LeftShift);
        Hover(World(613, 171));
        game.Step();
        // 150 is an odd number of tiles, so it is the plant's centre that lands on the grid.
        Assert.Equal(0f, (PlacementSystem.Ghost.WorldPosition.X + 75f) % 16f, 3);
        Assert.Equal(0f, (PlacementSystem.Ghost.WorldPosition.Y + 75f) % 16f, 3);
        game.KeyUp(Keys.LeftShift);
        ClickWorld(MouseButton.Left, World(613, 171));
        Assert.True(PlacementSystem.IsPlacing);
        Assert.Empty(Core.BuildingsList);

        double nah = LastPlayed("nah");
        ClickWorld(MouseButton.Right, World(613, 171));
        Assert.False(PlacementSystem.IsPlacing);
        Assert.True(LastPlayed("nah") > nah);
        Assert.Equal(0, Core.Terrain.GetSignedTerrainLevelAtWorld(World(613, 171).X, World(613, 171).Y));

        ClickIcon(InputManager.BuildConstructionYardRect);
        Hover(PlayerCentre);
        Assert.False(PlacementSystem.IsPlacementValid);
        ClickWorld(MouseButton.Left, World(400, 200));
        Assert.Equal(28f, Credits, 3);

        // 28 credits do not buy a refinery: the click is refused and the ghost stays.
        Place(InputManager.BuildRefineryRect, World(400, 465));
        Assert.True(PlacementSystem.IsPlacementValid);
        Assert.True(PlacementSystem.IsPlacing);
        Assert.Single(Core.BuildingsList);
        Assert.Equal(28f, Credits, 3);
        ClickWorld(MouseButton.Right, World(400, 465));
    }

    [Fact]
    public void DraggingMovesABuildingAndAnIllegalDropSnapsBack()
    {
        NewMatch();
        Place(InputManager.BuildConstructionYardRect, World(400, 200));
        Place(InputManager.BuildPowerPlantRect, World(615, 175));
        var plant = Core.BuildingsList[1];
        var start = plant.WorldPosition;

        FloatPoint from = Screen(World(615, 175));
        Drag(MouseButton.Left, from.X, from.Y, from.X + 20, from.Y + 60);
        Assert.Equal(start.X + 20, plant.WorldPosition.X, 1);
        Assert.Equal(start.Y + 60, plant.WorldPosition.Y, 1);
        Assert.False(Core.Player1.HasMoveTarget);

        // Onto the construction yard: the drop is refused and the plant returns to where it was.
        var moved = plant.WorldPosition;
        from = Screen(World(635, 235));
        FloatPoint onto = Screen(World(420, 220));
        Drag(MouseButton.Left, from.X, from.Y, onto.X, onto.Y);
        Assert.Equal(moved.X, plant.WorldPosition.X, 1);
        Assert.Equal(moved.Y, plant.WorldPosition.Y, 1);
    }

    [Fact]
    public void TheTankDrivesWithArrowsAndGoesWhereTheLeftButtonPoints()
    {
        Settings.Current.FogOfWar.FogMode = FogOfWarMode.Shroud;
        NewMatch();
        var start = Core.Player1.WorldPosition;
        var startCentre = PlayerCentre;
        game.KeyDown(Keys.Up);
        game.Step(20);
        game.KeyUp(Keys.Up);
        Assert.True(Core.Player1.WorldPosition.Y < start.Y - 5f);
        Assert.Equal(start.X, Core.Player1.WorldPosition.X, 1);

        var target = World(1100, 300);
        ClickWorld(MouseButton.Left, target);
        Assert.True(Core.Player1.HasMoveTarget);
        game.StepUntil(() => !Core.Player1.HasMoveTarget);
        Assert.InRange(PlayerCentre.X - target.X, -2f, 2f);
        Assert.InRange(PlayerCentre.Y - target.Y, -2f, 2f);

        // Shroud keeps the ground the tank has left in view.
        Assert.Equal(FogTileState.Visible, Core.FogOfWar.GetStateAtWorld(startCentre.X, startCentre.Y));
    }

    [Fact]
    public void BoostSpeedsTheTankAndCratersSlowItAndBuildingsStopIt()
    {
        NewMatch(credits: 1000);
        float Speed(Keys key, bool boost = false)
        {
            var start = Core.Player1.WorldPosition;
            TimeSpan time = Core.GameTime;
            game.KeyDown(key);
            if (boost)
                game.KeyDown(Keys.LeftShift);
            game.Step(10);
            game.KeyUp(key);
            game.KeyUp(Keys.LeftShift);
            var end = Core.Player1.WorldPosition;
            return MathF.Sqrt((end.X - start.X) * (end.X - start.X) + (end.Y - start.Y) * (end.Y - start.Y))
                / (float)(Core.GameTime - time).TotalSeconds;
        }

        float plain = Speed(Keys.D);
        Assert.InRange(Speed(Keys.D, boost: true) / plain, 3.5f, 6.5f);

        // RMB drops a crater whose outer ring lies under the tank: the deeper ground slows it.
        ClickWorld(MouseButton.Right, new Vector3(PlayerCentre.X - 250f, PlayerCentre.Y, 0f));
        Assert.True(TerrainCollision.GetMovementSpeedMultiplierAtWorld(PlayerCentre) < 1f);
        Assert.True(Speed(Keys.S) < plain * 0.9f);

        // A construction yard just right of the tank: driving into it stops at its edge.
        FloatPoint tank = Screen(PlayerCentre);
        Place(InputManager.BuildConstructionYardRect, World(tank.X + 160f, tank.Y));
        Assert.Single(Core.BuildingsList);
        game.KeyDown(Keys.D);
        game.Step(40);
        game.KeyUp(Keys.D);
        float gap = Core.BuildingsList[0].CollisionBounds.Left - Core.Player1.CollisionBounds.Right;
        Assert.InRange(gap, -1f, 5f);

        // Driving diagonally at its top-left corner, where each axis alone is free, stops short.
        var yard = Core.BuildingsList[0].CollisionBounds;
        var box = Core.Player1.CollisionBounds;
        var at = Core.Player1.WorldPosition;
        Core.Player1.WorldPosition = new Vector3(at.X + yard.Left - 1f - box.Right, at.Y + yard.Top - 1f - box.Bottom, 0f);
        game.KeyDown(Keys.D);
        game.KeyDown(Keys.S);
        game.Step(10);
        game.KeyUp(Keys.D);
        game.KeyUp(Keys.S);
        Assert.False(Core.Player1.CollisionBounds.Intersects(yard));
    }

    [Fact]
    public void F4HidesTheHudAndF11ShowsTheFrameRate()
    {
        NewMatch();
        IntRect icon = InputManager.BuildConstructionYardRect;
        game.Press(Keys.F4);
        Assert.False(Core.HUDVisible);
        ClickIcon(icon);
        Assert.False(PlacementSystem.IsPlacing);
        game.Press(Keys.F4);
        Assert.True(Core.HUDVisible);

        int WhitePixelsTopLeft()
        {
            Core.Render(Core.Renderer, new Size(Core.ViewportWidth, Core.ViewportHeight));
            var rgba = new byte[200 * 30 * 4];
            GL.ReadPixels(0, Core.ViewportHeight - 30, 200, 30, OpenTK.Graphics.OpenGL4.PixelFormat.Rgba, PixelType.UnsignedByte, rgba);
            int count = 0;
            for (int i = 0; i < rgba.Length; i += 4)
                if (rgba[i] > 200 && rgba[i + 1] > 200 && rgba[i + 2] > 200)
                    count++;
            return count;
        }

        int without = WhitePixelsTopLeft();
        game.Press(Keys.F11);
        int with = WhitePixelsTopLeft();
        game.Press(Keys.F11);
        Assert.True(with > without, $"white pixels {without} without, {with} with the counter");
    }

    [Fact]
    public void CameraEdgeScrollsPansFollowsWithF5AndF6AndJumpsFromTheMinimap()
    {
        NewMatch();
        Assert.Equal(CameraFollowStyle.RTSFree, CameraSystem.Instance.State.FollowStyle);
        int w = Core.ViewportWidth, h = Core.ViewportHeight;

        float x0 = Core.Camera.Position.X;
        MoveCursor(w - 2, h / 2);
        game.Step(20);
        Assert.True(Core.Camera.Position.X > x0 + 20f);

        var before = Core.Camera.Position;
        Drag(MouseButton.Middle, 900, 500, 800, 400);
        Assert.Equal(before.X + 100, Core.Camera.Position.X, 1);
        Assert.Equal(before.Y + 100, Core.Camera.Position.Y, 1);

        game.Press(Keys.F5);
        Assert.Equal(CameraFollowStyle.DiabloCentered, CameraSystem.Instance.State.FollowStyle);
        Assert.Equal(Core.Player1.WorldPosition.X - w / 2f, Core.Camera.Position.X, 1);
        game.Press(Keys.F6);
        Assert.Equal(CameraFollowStyle.RTSFree, CameraSystem.Instance.State.FollowStyle);

        // Minimap: a click centres the view on that world point, a drag moves it along.
        IntRect mini = InputManager.MinimapBounds;
        float scale = (float)mini.Width / MyFourthGame.Terrain.TerrainSystem.WorldWidth;
        game.Click(MouseButton.Left, mini.X + 40, mini.Y + 60);
        Assert.Equal(40 / scale - w / 2f, Core.Camera.Position.X, 0);
        Assert.Equal(60 / scale - h / 2f, Core.Camera.Position.Y, 0);
        Drag(MouseButton.Left, mini.X + 40, mini.Y + 60, mini.X + 60, mini.Y + 90);
        Assert.Equal(60 / scale - w / 2f, Core.Camera.Position.X, 0);
        Assert.Equal(90 / scale - h / 2f, Core.Camera.Position.Y, 0);
        Assert.False(Core.MinimapOverrideActive);

        // A jump taken in the tank's last frame of driving holds until the tank drives again.
        game.KeyDown(Keys.Right);
        game.Step(5);
        MoveCursor(mini.X + 40, mini.Y + 60);
        Mouse("MouseDown", MouseButton.Left);
        game.Step();
        game.KeyUp(Keys.Right);
        Mouse("MouseUp", MouseButton.Left);
        game.Step(60);
        Assert.Equal(40 / scale - w / 2f, Core.Camera.Position.X, 0);
        Assert.Equal(60 / scale - h / 2f, Core.Camera.Position.Y, 0);
    }

    [Fact]
    public void FogKeysCycleAndToggleTheModeWithANoticeAndSaveIt()
    {
        NewMatch();
        string ini = Path.Combine(AppContext.BaseDirectory, "settings.ini");
        FogOfWarMode start = Settings.Current.FogOfWar.FogMode;
        var seen = new List<FogOfWarMode>();
        for (int i = 0; i < 4; i++)
        {
            game.Press(Keys.F7);
            seen.Add(Settings.Current.FogOfWar.FogMode);
            Assert.Equal(Core.NotificationOwner.FogMode, Core.ActiveNotificationOwner);
            Assert.Contains($"FogMode = {seen[^1]}", File.ReadAllText(ini));
        }
        Assert.Equal(4, seen.Distinct().Count());
        Assert.Equal(start, seen[^1]);
        int shroud = seen.IndexOf(FogOfWarMode.Shroud);
        Assert.Equal(FogOfWarMode.Enabled, seen[(shroud + 1) % 4]);
        Assert.Equal(FogOfWarMode.EnabledSelfHealing, seen[(shroud + 2) % 4]);
        Assert.Equal(FogOfWarMode.Disabled, seen[(shroud + 3) % 4]);

        // F8 turns fog off and back on in the mode it had.
        FogOfWarMode on = start == FogOfWarMode.Disabled ? FogOfWarMode.Shroud : start;
        if (start == FogOfWarMode.Disabled)
            game.Press(Keys.F7);
        game.Press(Keys.F8);
        Assert.Equal(FogOfWarMode.Disabled, Settings.Current.FogOfWar.FogMode);
        game.Press(Keys.F8);
        Assert.Equal(on, Settings.Current.FogOfWar.FogMode);
        if (start == FogOfWarMode.Disabled)
            game.Press(Keys.F8);
        Assert.Equal(start, Settings.Current.FogOfWar.FogMode);
    }

    [Fact]
    public void MouseButtonsDigCraterAndRaiseTerrainThatHealsBack()
    {
        NewMatch();
        var dig = World(700, 300);
        ClickWorld(MouseButton.Left, dig);
        Assert.Equal(-1, Core.Terrain.GetSignedTerrainLevelAtWorld(dig.X, dig.Y));
        Assert.True(Core.Player1.HasMoveTarget);

        var crater = World(400, 700);
        ClickWorld(MouseButton.Right, crater);
        Assert.True(Core.Terrain.GetSignedTerrainLevelAtWorld(crater.X, crater.Y) < -1);

        var mountain = World(1500, 300);
        game.KeyDown(Keys.LeftShift);
        ClickWorld(MouseButton.Right, mountain);
        game.KeyUp(Keys.LeftShift);
        Assert.True(Core.Terrain.GetSignedTerrainLevelAtWorld(mountain.X, mountain.Y) > 1);

        // Damage outside the editor heals one layer per HealSecondsPerLayer of game time.
        Gameplay.GameSpeedMultiplier = 20f;
        game.StepUntil(() => Core.Terrain.GetSignedTerrainLevelAtWorld(dig.X, dig.Y) == 0, 600);
        Gameplay.GameSpeedMultiplier = 1f;
    }

    [Fact]
    public void StarsAndHostileHarvestersSpawnUpToTheirCapsAndTheHarvestersGather()
    {
        NewMatch(speed: 10f);
        game.StepUntil(() => Core.StarsRemaining == Gameplay.MaxStars && BotCollectorPool.Count == Gameplay.MaxBots);
        float[] xs = BotCollectorPool.X[..BotCollectorPool.Count];
        game.Step(20);
        Assert.Equal(Gameplay.MaxStars, Core.StarsRemaining);
        Assert.Equal(Gameplay.MaxBots, BotCollectorPool.Count);
        Assert.NotEqual(xs, BotCollectorPool.X[..BotCollectorPool.Count]);
        game.StepUntil(() => Core.StarsBot > 0, 600);
        Gameplay.GameSpeedMultiplier = 1f;
    }

    [Fact]
    public void ARefinerysHarvestersGatherStarsAndUnloadThemAsCredits()
    {
        NewMatch(credits: 101, speed: 10f);
        Place(InputManager.BuildConstructionYardRect, World(400, 200));
        Place(InputManager.BuildRefineryRect, World(400, 465));
        Assert.Equal(0f, Credits, 3);
        Assert.Equal(Core.refinerybotCount, FriendlyBotCollectorPool.Count);
        double pop = LastPlayed("popsound");

        game.StepUntil(() => Credits > 0f, 1500);
        Gameplay.GameSpeedMultiplier = 1f;
        Assert.True(Core.StarsPlayer > 0);
        Assert.True(LastPlayed("popsound") > pop);
    }

    [Fact]
    public void AnArcherTowerShootsAHostileHarvesterInRange()
    {
        NewMatch();
        game.StepUntil(() => BotCollectorPool.Count > 0);
        Place(InputManager.BuildConstructionYardRect, World(400, 200));
        Place(InputManager.BuildArcherRect, World(600, 200));
        game.Press(Keys.Space);
        var tower = World(600, 200);
        var bot = HostileBotAt(0, tower.X + 300, tower.Y);

        game.StepUntil(() => !Core.BotsList.Contains(bot), 400);
    }

    [Fact]
    public void MeleeKillsOnlyHostileHarvestersWithinReach()
    {
        NewMatch();
        game.StepUntil(() => BotCollectorPool.Count > 1);
        game.Press(Keys.Space);
        // Reach is 60 between centres.
        var near = HostileBotAt(0, PlayerCentre.X + 55f, PlayerCentre.Y);
        var far = HostileBotAt(1, PlayerCentre.X - 70f, PlayerCentre.Y);
        double boom = LastPlayed("sonicboom");

        game.Press(Keys.K);
        Assert.DoesNotContain(near, Core.BotsList);
        Assert.Contains(far, Core.BotsList);
        Assert.True(LastPlayed("sonicboom") > boom);
    }

    [Fact]
    public void SpaceFreezesTheBotsForFiveSecondsThenCoolsDown()
    {
        NewMatch(speed: 4f);
        game.StepUntil(() => Core.StartupGraceComplete && BotCollectorPool.Count > 0);
        TimeSpan before = Core.GameTime;
        game.Press(Keys.Space);
        TimeSpan frozenAt = Core.GameTime;
        Assert.True(Core.botMoveLocked);
        float x = BotCollectorPool.X[0], y = BotCollectorPool.Y[0];
        game.Step(5);
        Assert.Equal((x, y), (BotCollectorPool.X[0], BotCollectorPool.Y[0]));

        // The lock ends five seconds of game time after the press, the next press is refused
        // until twenty seconds after it.
        TimeSpan end = Core.BotMoveLockEndGameTime;
        Assert.InRange(end, before + TimeSpan.FromSeconds(5), frozenAt + TimeSpan.FromSeconds(5));
        game.StepUntil(() => !Core.botMoveLocked);
        Assert.True(Core.GameTime >= end);
        game.Press(Keys.Space);
        Assert.False(Core.botMoveLocked);
        TimeSpan cooled = Core.BotMoveLockCooldownEndGameTime;
        Assert.InRange(cooled, before + TimeSpan.FromSeconds(20), frozenAt + TimeSpan.FromSeconds(20));
        game.StepUntil(() => Core.GameTime >= cooled);
        game.Press(Keys.Space);
        Assert.True(Core.botMoveLocked);
        Gameplay.GameSpeedMultiplier = 1f;
    }

    [Fact]
    public void PathfindingStartsAtLevelZeroAndTheUnlockPopupTakesItsOkClick()
    {
        NewMatch();
        Assert.Equal(Core.PathfindingLevel.Level0, Core.PlayerPathfindingLevel);
        Assert.Equal(Core.PathfindingLevel.Level0, Core.AiPathfindingLevel);

        PathfindingUnlockPopup.Show("Level 1 Pathfinding Unlocked", "Harvesters steer around obstacles");
        game.Step();
        int w = Core.ViewportWidth, h = Core.ViewportHeight;
        game.Click(MouseButton.Left, w / 2, (h - 180) / 2 + 180 - 36 - 22 + 18);
        Assert.False(PathfindingUnlockPopup.IsVisible);
        Assert.False(Core.Player1.HasMoveTarget);
    }
}
