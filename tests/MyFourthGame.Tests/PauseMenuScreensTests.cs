// The pause menu screens: New Game builds a fresh match; the settings tabs show their fields, move
// focus with keys, write each change to settings.ini at once and put it in effect, repeat held
// arrows, check typed values, rebind keys (refusing duplicates) and restore one tab's defaults;
// the help text follows the live bindings and scrolls; the modal popup and the notices. Then the
// rules under them: every value type round-trips through the ini, a file missing a key is rebuilt,
// and the loader refuses or clamps what is out of range.
using System.Globalization;
using System.Reflection;
using MyFourthGame.Engine.Audio;
using MyFourthGame.Engine.Cameras;
using MyFourthGame.Engine.Configuration;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Engine.UI;
using MyFourthGame.Game.GameObjects;
using MyFourthGame.Game.GameSystems;
using OpenTK.Windowing.Common;
using OpenTK.Windowing.Desktop;
using OpenTK.Windowing.GraphicsLibraryFramework;
using Xunit;
using InputManager = MyFourthGame.Engine.Input.InputManager;
using MouseButton = OpenTK.Windowing.GraphicsLibraryFramework.MouseButton;
using Id = MyFourthGame.Engine.UI.SettingsMenuSystem.SettingControlId;

namespace MyFourthGame.Tests;

/// <summary>
/// This test class shares the one GameHarness and its static game state with the other "Game"
/// tests, and those tests run one at a time.
/// </summary>
[Collection("Game")]
public class PauseMenuScreensTests(GameHarness game)
{
    [Fact]
    public void NewGameFromTheMenuGivesAFreshMatchAndClosesTheMenu()
    {
        game.NewMatch();
        var yardIcon = InputManager.BuildConstructionYardRect;
        // The construction yard icon puts its ghost on the cursor; the move and the extra frame
        // let the ghost follow the cursor to the spot before the click places the building there.
        game.Click(MouseButton.Left, yardIcon.X + yardIcon.Width / 2, yardIcon.Y + yardIcon.Height / 2);
        game.MoveMouse(Core.ViewportWidth / 2 - 400, Core.ViewportHeight / 2 - 200);
        game.Step();
        game.Click(MouseButton.Left, Core.ViewportWidth / 2 - 400, Core.ViewportHeight / 2 - 200);
        Assert.Contains(Core.BuildingsList, building => building != null);
        // Placing the building spends credits, so after New Game the check that the balance equals
        // the starting credits shows the economy was reset.
        Assert.True(FactionEconomySystem.GetAvailableStarCredits(Faction.Player) < Settings.Current.Gameplay.PlayerStartingStarCredits);

        game.Press(Keys.Escape);
        // Escape opens the pause menu, which New Game needs; the button closes the menu and
        // unpauses as it builds the new match.
        Click(PauseMenuSystem.BtnNewGame);

        Assert.Equal(PauseMenuState.Hidden, PauseMenuSystem.State);
        Assert.False(Core.IsPaused);
        Assert.DoesNotContain(Core.BuildingsList, building => building != null);
        Assert.Equal(Settings.Current.Gameplay.PlayerStartingStarCredits, FactionEconomySystem.GetAvailableStarCredits(Faction.Player));
    }

    [Fact]
    public void EachTabShowsItsFieldsAndTheKeysMoveFocusAndSwitchTabs()
    {
        game.Press(Keys.Escape);
        // From where the pause menu opens, three Downs and Enter are expected to reach the
        // Settings screen.
        game.Press(Keys.Down);
        game.Press(Keys.Down);
        game.Press(Keys.Down);
        game.Press(Keys.Enter);
        Assert.Equal(PauseMenuState.Settings, PauseMenuSystem.State);
        // Clicking the General tab makes the loop start at General, whichever tab an earlier test
        // left selected.
        Click(SettingsMenuSystem.GeneralTabBounds);

        // The rows are indexed by (int)tab, so their order must match the SettingsMenuTab
        // declaration order: General, Graphics, Audio, Controls.
        string[][] labels =
        [
            ["Game Speed Multiplier", "Harvester Field Memory", "Fog Mode", "Show Collision Bounds"],
            ["Menu Theme", "Fullscreen Mode", "World Brightness", "Camera Follow Style", "Minimap Return Protection"],
            ["Master Volume", "Music Volume", "SFX Volume", "Unit Voice Volume"],
            ["Move Up", "Drop Bomb", "Toggle Fog On / Off", "Pause Game"]
        ];
        foreach (SettingsMenuTab tab in Enum.GetValues<SettingsMenuTab>())
        {
            Assert.Equal(tab, SettingsMenuSystem.SelectedTab);
            List<string> drawn = DrawnText(renderer => SettingsMenuRenderer.Render(renderer, Core.ViewportWidth, Core.ViewportHeight));
            Assert.All(labels[(int)tab], label => Assert.Contains(label, drawn));
            game.KeyDown(Keys.LeftControl);
            // Ctrl+Tab moves to the next tab; after the last tab it wraps back to General, which
            // the check after the loop relies on.
            game.Press(Keys.Tab);
            game.KeyUp(Keys.LeftControl);
        }

        Assert.Equal(SettingsMenuTab.General, SettingsMenuSystem.SelectedTab);
        // A click focuses a box; in its middle it opens the typed value, which Escape cancels.
        Click(Bounds(Id.GameSpeedMultiplier), 0.5f);
        game.Press(Keys.Escape);
        // From Game Speed, Down focuses Max Bots, Tab then moves on to Player Starting Star
        // Credits, and Right moves on to Terrain Heal Interval, in that order.
        game.Press(Keys.Down);
        Assert.Equal(Id.MaxBots, SettingsMenuSystem.FocusedControl);
        game.Press(Keys.Tab);
        Assert.Equal(Id.PlayerStartingStarCredits, SettingsMenuSystem.FocusedControl);
        game.Press(Keys.Right);
        Assert.Equal(Id.TerrainHealInterval, SettingsMenuSystem.FocusedControl);

        // The first Escape leaves Settings for the main pause menu, and the second closes the menu
        // and unpauses.
        game.Press(Keys.Escape);
        Assert.Equal(PauseMenuState.Main, PauseMenuSystem.State);
        game.Press(Keys.Escape);
        Assert.False(Core.IsPaused);
    }

    [Fact]
    public void ANumberAToggleACycleAndASliderAreSavedAtOnceInEffectAndSurviveARestart()
    {
        // The restore object copies settings.ini when it is created here, before anything changes,
        // and writes it back at the end of the test even when an assertion fails.
        using var restore = new SettingsRestore();
        OpenSettings(SettingsMenuTab.General);
        // At 0.9 of its width the click lands on the plus arrow; one step up writes the 21 checked
        // below.
        Click(Bounds(Id.MaxBots), 0.9f);
        Click(Bounds(Id.FriendlyFire), 0.5f);
        Click(Bounds(Id.FogMode), 0.5f);
        Assert.Equal("21", Ini("Gameplay", "MaxBots"));
        Assert.Equal("false", Ini("Combat", "FriendlyFireEnabled"));
        Assert.Equal("Enabled", Ini("FogOfWar", "FogMode"));
        // Besides being written to the ini, the new fog mode has to be in effect at once in the
        // fog-of-war system.
        Assert.Equal(FogOfWarMode.Enabled, Core.FogOfWar.LastEnabledFogMode);

        Click(SettingsMenuSystem.GraphicsTabBounds);
        Click(Bounds(Id.MenuTheme), 0.5f);
        Click(Bounds(Id.PostFxBrightness), 0.9f);
        Click(Bounds(Id.CameraFollow), 0.5f);
        Assert.Equal("SilverNeonBlue", Ini("Display", "MenuTheme"));
        Assert.Equal("1.5", Ini("Graphics", "PostFxBrightness"));
        Assert.Equal("DiabloCentered", Ini("Camera", "CameraFollow"));
        Assert.Equal(CameraFollowStyle.DiabloCentered, CameraSystem.Instance.State.FollowStyle);

        Click(SettingsMenuSystem.AudioTabBounds);
        var master = Bounds(Id.MasterVolume);
        // The slider track runs from X + 5 to X + Width - 5; for example, with a width of 210 the
        // click lands at X + 5 + 50, a quarter of the 200 px track, which sets 0.25.
        game.Click(MouseButton.Left, master.X + 5 + (master.Width - 10) * 0.25f, master.Y + master.Height / 2);
        Assert.Equal("0.25", Ini("Audio", "MasterVolume"));
        Assert.Equal(0.25f, SoundManager.MasterVolume);
        // Enter on the focused slider keeps the chosen volume.
        Assert.Equal(Id.MasterVolume, SettingsMenuSystem.FocusedControl);
        game.Press(Keys.Enter);
        Assert.Equal("0.25", Ini("Audio", "MasterVolume"));

        // Reading the file again stands in for a restart: every value must come back from disk,
        // not from memory.
        Settings.Load(Settings.FilePath);
        Assert.Equal(21, Settings.Current.Gameplay.MaxBots);
        Assert.False(Settings.Current.Combat.FriendlyFireEnabled);
        Assert.Equal(FogOfWarMode.Enabled, Settings.Current.FogOfWar.FogMode);
        Assert.Equal(MenuTheme.SilverNeonBlue, Settings.Current.Display.MenuTheme);
        Assert.Equal(1.5f, Settings.Current.Graphics.PostFxBrightness);
        Assert.Equal(CameraFollowStyle.DiabloCentered, Settings.Current.Camera.CameraFollow);
        Assert.Equal(0.25f, Settings.Current.Audio.MasterVolume);
    }

    [Fact]
    public void AHeldArrowRepeatsAndATypedValueIsCheckedBeforeItIsSaved()
    {
        using var restore = new SettingsRestore();
        OpenSettings(SettingsMenuTab.General);
        var maxBots = Bounds(Id.MaxBots);
        // The point 5 px from the right edge is on the plus arrow, and the button is held down
        // there without a release.
        game.MoveMouse(maxBots.X + maxBots.Width - 5, maxBots.Y + 5);
        Mouse("MouseDown", true);
        // One press held down has to repeat until Max Bots reaches at least 23, and the ini is
        // then checked against whatever value the repeat stopped at.
        game.StepUntil(() => Settings.Current.Gameplay.MaxBots >= 23);
        Mouse("MouseUp", false);
        game.Step();
        Assert.Equal(Settings.Current.Gameplay.MaxBots.ToString(CultureInfo.InvariantCulture), Ini("Gameplay", "MaxBots"));

        Click(maxBots, 0.5f);
        // 99999 is above the 0 to 10000 range, so Enter keeps the editor open with the reason
        // shown and writes nothing.
        Type("99999");
        game.Press(Keys.Enter);
        Assert.True(SettingsNumericEditor.IsInvalid);
        Assert.Equal("Valid range: 0 to 10000", SettingsNumericEditor.ValidationReason);
        // Five Backspaces clear the five digits typed before.
        for (int i = 0; i < 5; i++)
            game.Press(Keys.Backspace);
        Type("150");
        game.Press(Keys.Enter);
        Assert.False(SettingsNumericEditor.IsEditing);
        Assert.Equal("150", Ini("Gameplay", "MaxBots"));

        Click(maxBots, 0.5f);
        Type("7");
        // Escape cancels only the typed value: the Settings screen stays open, and Max Bots keeps
        // the 150 saved before.
        game.Press(Keys.Escape);
        Assert.False(SettingsNumericEditor.IsEditing);
        Assert.Equal(PauseMenuState.Settings, PauseMenuSystem.State);
        Assert.Equal(150, Settings.Current.Gameplay.MaxBots);

        // A heal interval in range but under one decimal is taken as typed.
        Click(Bounds(Id.TerrainHealInterval), 0.5f);
        // 0.03 is stored as typed instead of being rounded to one decimal; the check allows 4
        // decimal places for floating-point error.
        Type("0.03");
        game.Press(Keys.Enter);
        Assert.False(SettingsNumericEditor.IsEditing);
        Assert.Equal(0.03, Settings.Current.Terrain.HealSecondsPerLayer, 4);

        // At the top of its range an arrow changes nothing.
        Click(Bounds(Id.CraterBiomeIntensity), 0.9f);
        Assert.Equal(7, Settings.Current.Terrain.CraterBiomeIntensity);
    }

    [Fact]
    public void ARebindingWorksInPlayADuplicateIsRefusedAndEscapeCancels()
    {
        using var restore = new SettingsRestore();
        game.NewMatch();
        OpenSettings(SettingsMenuTab.Controls);
        Click(Bounds(Id.MoveUp), 0.5f);
        // The next key pressed while the box waits for one becomes the binding and is written to
        // the ini by its key name.
        game.Press(Keys.I);
        Assert.Equal("I", Ini("KeyBindings", "MoveUp"));

        Click(Bounds(Id.MoveDown), 0.5f);
        game.Press(Keys.I);
        Assert.True(EngineModalPopup.IsVisible);
        Assert.Equal("S", Settings.Current.KeyBindings.MoveDown);
        // A click at this point below the centre of the screen closes the popup.
        game.Click(MouseButton.Left, Core.ViewportWidth / 2, Core.ViewportHeight / 2 + 110);
        Assert.False(EngineModalPopup.IsVisible);

        Click(Bounds(Id.MoveDown), 0.5f);
        // D is refused as well, and this time Space closes the popup.
        game.Press(Keys.D);
        Assert.True(EngineModalPopup.IsVisible);
        game.Press(Keys.Space);
        Assert.False(EngineModalPopup.IsVisible);

        Click(Bounds(Id.MoveDown), 0.5f);
        // Escape while the box waits for a key cancels only the capture; the menu stays on
        // Settings.
        game.Press(Keys.Escape);
        Assert.False(SettingsMenuSystem.IsCapturingKeyBinding);
        Assert.Equal(PauseMenuState.Settings, PauseMenuSystem.State);

        Click(Bounds(Id.FreezeBots), 0.5f);
        // A mouse button can be bound too; the middle button is captured and stored by name.
        game.Click(MouseButton.Middle, 10, 10);
        Assert.Equal("MouseMiddle", Ini("KeyBindings", "FreezeBots"));

        Click(SettingsMenuSystem.OkButtonBounds);
        game.Press(Keys.Escape);
        float startY = Core.Player1.WorldPosition.Y;
        game.KeyDown(Keys.I);
        game.Step(20);
        game.KeyUp(Keys.I);
        game.Step();
        Assert.True(Core.Player1.WorldPosition.Y < startY - 5f);
    }

    [Fact]
    public void RestoreDefaultsResetsOnlyTheSelectedTabAndOkGoesBackToTheMenu()
    {
        using var restore = new SettingsRestore();
        OpenSettings(SettingsMenuTab.General);
        Click(Bounds(Id.MaxBots), 0.9f);
        Click(SettingsMenuSystem.ControlsTabBounds);
        Click(Bounds(Id.MoveUp), 0.5f);
        game.Press(Keys.I);
        Click(SettingsMenuSystem.AudioTabBounds);
        var master = Bounds(Id.MasterVolume);
        // A click at X + 5 lands on the start of the slider track and sets the volume to 0.
        game.Click(MouseButton.Left, master.X + 5, master.Y + master.Height / 2);
        Assert.Equal(0f, SoundManager.MasterVolume);

        Click(SettingsMenuSystem.RestoreDefaultsButtonBounds);
        Assert.Equal("0.8", Ini("Audio", "MasterVolume"));
        Assert.Equal(0.8f, SoundManager.MasterVolume);
        // Restoring defaults on the Audio tab leaves the General and Controls changes alone.
        Assert.Equal("21", Ini("Gameplay", "MaxBots"));
        Assert.Equal("I", Ini("KeyBindings", "MoveUp"));

        Click(SettingsMenuSystem.ControlsTabBounds);
        Click(SettingsMenuSystem.RestoreDefaultsButtonBounds);
        Assert.Equal("W", Ini("KeyBindings", "MoveUp"));
        Assert.Equal("21", Ini("Gameplay", "MaxBots"));

        Click(SettingsMenuSystem.OkButtonBounds);
        Assert.Equal(PauseMenuState.Main, PauseMenuSystem.State);
    }

    [Fact]
    public void HelpListsTheLiveBindingsAndTheWheelScrollsIt()
    {
        using var restore = new SettingsRestore();
        // The binding is changed directly in memory; the help text must show it without the file
        // or the menu being involved, and the restore object reloads the file afterwards.
        Settings.Current.KeyBindings.MoveUp = "I";
        game.Press(Keys.Escape);
        Click(PauseMenuSystem.BtnHelp);
        Assert.Equal(PauseMenuState.Help, PauseMenuSystem.State);

        List<string> top = DrawnText(renderer => HelpScreen.Render(renderer, Core.ViewportWidth, Core.ViewportHeight));
        Assert.Contains("- Move the player with I, A, S, D, or LMB", top);
        Assert.Contains("MOVEMENT", top);
        Assert.DoesNotContain("- RMB Create permanent craters, rivers, and lakes", top);

        // A negative wheel offset scrolls down; the two frames let the scroll take effect before
        // the text is recorded.
        game.Wheel(-2f);
        game.Step(2);
        List<string> scrolled = DrawnText(renderer => HelpScreen.Render(renderer, Core.ViewportWidth, Core.ViewportHeight));
        Assert.DoesNotContain("MOVEMENT", scrolled);
        Assert.Contains("- RMB Create permanent craters, rivers, and lakes", scrolled);

        // The positive offset scrolls back up before Escape returns to the main menu.
        game.Wheel(5f);
        game.Step(2);
        game.Press(Keys.Escape);
        Assert.Equal(PauseMenuState.Main, PauseMenuSystem.State);
    }

    [Fact]
    public void TheWheelAndTheFogKeyShowTheirNotices()
    {
        using var restore = new SettingsRestore();
        float zoom = Core.Camera.Zoom;
        // Clearing the notice system first keeps a notice left from an earlier test from being
        // counted here.
        NotificationPopupSystem.Reset();
        game.Wheel(-1f);
        game.Step();
        Assert.True(NotificationPopupSystem.IsPopupActive);
        Assert.Equal(Core.NotificationOwner.Zoom, Core.ActiveNotificationOwner);

        // The fog notice takes the slot from the zoom notice, which stops drawing under it.
        game.Press(Keys.F7);
        Assert.Equal(Core.NotificationOwner.FogMode, Core.ActiveNotificationOwner);
        Assert.False(NotificationPopupSystem.IsPopupActive);
        // The camera is shared by every test in the collection, so the zoom changed by the wheel
        // is put back.
        Core.Camera.SetZoom(zoom);
    }

    [Fact]
    public void EveryValueTypeRoundTripsThroughTheIniAndAFileMissingAKeyIsRebuilt()
    {
        using var restore = new SettingsRestore();
        // One PersistValue call is made for each stored value type: int, float, double, bool, each
        // enum and a string binding.
        Settings.PersistValue("Gameplay", "MaxBots", 1234);
        Settings.PersistValue("Graphics", "PostFxBrightness", 2.3f);
        Settings.PersistValue("Terrain", "HealSecondsPerLayer", 12.7);
        Settings.PersistValue("Display", "StartFullscreen", false);
        Settings.PersistValue("Display", "MenuTheme", MenuTheme.GunmetalCrimson);
        Settings.PersistValue("Display", "FullscreenMode", FullscreenMode.Exclusive);
        Settings.PersistValue("Camera", "CameraMode", CameraMode.FreeRoam);
        Settings.PersistValue("Camera", "CameraPriority", CameraControlPriority.MouseClicks);
        Settings.PersistValue("Camera", "CameraFollow", CameraFollowStyle.StarCraftOutOfBounds);
        Settings.PersistValue("KeyBindings", "FreezeBots", "MouseX1");

        GameSettings loaded = SettingsLoader.Load(Settings.FilePath);
        Assert.Equal(1234, loaded.Gameplay.MaxBots);
        Assert.Equal(2.3f, loaded.Graphics.PostFxBrightness);
        // The double is compared to 4 decimal places so that floating-point error in the text form
        // does not fail the check.
        Assert.Equal(12.7, loaded.Terrain.HealSecondsPerLayer, 4);
        Assert.False(loaded.Display.StartFullscreen);
        Assert.Equal(MenuTheme.GunmetalCrimson, loaded.Display.MenuTheme);
        Assert.Equal(FullscreenMode.Exclusive, loaded.Display.FullscreenMode);
        Assert.Equal(CameraMode.FreeRoam, loaded.Camera.CameraMode);
        Assert.Equal(CameraControlPriority.MouseClicks, loaded.Camera.CameraPriority);
        Assert.Equal(CameraFollowStyle.StarCraftOutOfBounds, loaded.Camera.CameraFollow);
        Assert.Equal("MouseX1", loaded.KeyBindings.FreezeBots);

        // Without the key to patch, the file is rebuilt from the embedded template and the
        // settings in memory, then the new value.
        File.WriteAllLines(Settings.FilePath, File.ReadAllLines(Settings.FilePath).Where(line => !line.StartsWith("MaxBots")));
        Settings.PersistValue("Gameplay", "MaxBots", 77);
        Assert.Single(File.ReadAllLines(Settings.FilePath), line => line.StartsWith("MaxBots"));
        loaded = SettingsLoader.Load(Settings.FilePath);
        Assert.Equal(77, loaded.Gameplay.MaxBots);
        // The values from memory that went into the rebuilt file must load back equal to the
        // current settings.
        Assert.Equal(Settings.Current.Graphics.PostFxBrightness, loaded.Graphics.PostFxBrightness);
        Assert.Equal(Settings.Current.Camera.CameraFollow, loaded.Camera.CameraFollow);
    }

    [Fact]
    public void TheLoaderRefusesABadFileAndClampsAVolume()
    {
        using var restore = new SettingsRestore();
        string good = File.ReadAllText(Settings.FilePath);
        var defaults = new GameSettings();
        (string from, string to)[] refused =
        [
            ("MaxBots = 20", "MaxBots = 10001"),
            ("MeleeKill = K", "MeleeKill = w"),
            ("CameraFollow = RTSFree", "CameraFollow = Sideways"),
            ("MaxClusterStarsExclusive = 12", "MaxClusterStarsExclusive = 6"),
            ("FriendlyFireEnabled = true", "FriendlyFireEnabled = yes")
        ];
        foreach (var (from, to) in refused)
        {
            File.WriteAllText(Settings.FilePath, good.Replace("MaxStars = 20", "MaxStars = 33").Replace(from, to));
            // MaxStars is set to 33 in every variant, so reading the default instead of 33 proves
            // the whole file was rejected.
            Assert.Equal(defaults.Gameplay.MaxStars, SettingsLoader.Load(Settings.FilePath).Gameplay.MaxStars);
        }

        // An out-of-range volume does not refuse the file: 1.4 is clamped to 1, the 33 for
        // MaxStars is kept, and the reason names MasterVolume.
        File.WriteAllText(Settings.FilePath, good.Replace("MaxStars = 20", "MaxStars = 33").Replace("MasterVolume = 0.8", "MasterVolume = 1.4"));
        GameSettings clamped = SettingsLoader.Load(Settings.FilePath);
        Assert.Equal(1f, clamped.Audio.MasterVolume);
        Assert.Equal(33, clamped.Gameplay.MaxStars);
        Assert.Contains("MasterVolume", SettingsLoader.ValidationReason);
    }

    private void OpenSettings(SettingsMenuTab tab)
    {
        // Escape opens the pause menu, whose Settings button is then clicked; any tab other than
        // the first three falls to the Controls tab.
        game.Press(Keys.Escape);
        Click(PauseMenuSystem.BtnSettings);
        Click(tab switch
        {
            SettingsMenuTab.General => SettingsMenuSystem.GeneralTabBounds,
            SettingsMenuTab.Graphics => SettingsMenuSystem.GraphicsTabBounds,
            SettingsMenuTab.Audio => SettingsMenuSystem.AudioTabBounds,
            _ => SettingsMenuSystem.ControlsTabBounds
        });
    }

    private static MyFourthGame.Engine.Math.IntRect Bounds(Id control)
    {
        // The assertion makes a missing control fail the test, instead of clicking a default
        // rectangle.
        Assert.True(SettingsMenuSystem.TryGetControlBounds(control, out var bounds));
        return bounds;
    }

    /// <summary>
    /// A click at the given fraction of the width: below a third is a numeric box's minus arrow,
    /// above two thirds its plus arrow, the middle its typed value.
    /// </summary>
    private void Click(MyFourthGame.Engine.Math.IntRect bounds, float across = 0.5f) =>
        game.Click(MouseButton.Left, bounds.X + bounds.Width * across, bounds.Y + bounds.Height / 2);

    private void Type(string text)
    {
        // Each character is raised as its own TextInput event, and one frame afterwards lets the
        // editor take them in.
        foreach (char character in text)
            Raise("TextInput", new TextInputEventArgs(character));
        game.Step();
    }

    private void Mouse(string eventName, bool pressed) =>
        Raise(eventName, new MouseButtonEventArgs(MouseButton.Left, pressed, 0));

    /// <summary>
    /// The event is read from GameWindow's private field; a null delegate means nothing is
    /// subscribed, and then nothing is raised.
    /// </summary>
    private void Raise(string eventName, object args) =>
        ((Delegate?)typeof(GameWindow).GetField(eventName, BindingFlags.Instance | BindingFlags.NonPublic)!
            .GetValue(game.Host))?.DynamicInvoke(args);

    /// <summary>
    /// The file is read fresh on every call, so the checks see what was written to disk rather than
    /// the settings in memory.
    /// </summary>
    private static string Ini(string section, string key) => IniFile.Load(Settings.FilePath).Get(section, key);

    /// <summary>
    /// The text a screen draws, caught by a renderer that records DrawText and DrawTextCentered.
    /// </summary>
    private static List<string> DrawnText(Action<IRenderer> render)
    {
        // The proxy implements IRenderer by routing every call through TextRecorder.Invoke; the
        // cast through object gets at the recorder and its list.
        IRenderer renderer = DispatchProxy.Create<IRenderer, TextRecorder>();
        render(renderer);
        return ((TextRecorder)(object)renderer).Text;
    }

    public class TextRecorder : DispatchProxy
    {
        public List<string> Text { get; } = new();

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            // Only calls whose names start with DrawText are recorded, taking the first argument
            // as the text; every other call does nothing and returns null.
            if (method!.Name.StartsWith("DrawText"))
                Text.Add((string)args![0]!);
            return null;
        }
    }

    /// <summary>
    /// Puts settings.ini and the settings read from it back, with what the game took from them at
    /// start, and closes the menu, the editor and any popup.
    /// </summary>
    private sealed class SettingsRestore : IDisposable
    {
        /// <summary>
        /// These snapshots are taken when the object is constructed, which is the test's first
        /// line, before any change.
        /// </summary>
        private readonly string _ini = File.ReadAllText(Settings.FilePath);
        private readonly FogOfWarMode _lastEnabledFogMode = Core.FogOfWar.LastEnabledFogMode;

        public void Dispose()
        {
            // Open editors, popups and the menu are closed first, then the file is written back
            // and reloaded, and last the systems that keep their own copies (volume, camera follow
            // and priority, fog mode) get the restored values.
            SettingsNumericEditor.Cancel();
            EngineModalPopup.Hide();
            PauseMenuSystem.Hide();
            File.WriteAllText(Settings.FilePath, _ini);
            Settings.Load(Settings.FilePath);
            SoundManager.SetMasterVolume(Settings.Current.Audio.MasterVolume);
            CameraSystem.Instance.State.FollowStyle = Settings.Current.Camera.CameraFollow;
            CameraSystem.Instance.State.Priority = Settings.Current.Camera.CameraPriority;
            Core.FogOfWar.LastEnabledFogMode = _lastEnabledFogMode;
        }
    }
}
