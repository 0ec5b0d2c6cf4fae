// The start: the real host, Core and renderer run frames under Xvfb and build the world; the tank
// drives, the wheel zooms, the pause menu opens and quits; settings load, fall back and show the
// invalid-settings popup; the bridge maps OpenTK keys; click flags are reset at the end of a tick.
using System.Globalization;
using MyFourthGame.Engine.Configuration;
using MyFourthGame.Engine.Input;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Rendering.OpenGL;
using MyFourthGame.Engine.UI;
using MyFourthGame.Game.GameSystems;
using MyFourthGame.Platform;
using OpenTK.Windowing.GraphicsLibraryFramework;
using Xunit;
using MouseButton = OpenTK.Windowing.GraphicsLibraryFramework.MouseButton;

namespace MyFourthGame.Tests;

[Collection("Game")]
public class StartTests(GameHarness game)
{
    private static readonly string SettingsPath = Path.Combine(AppContext.BaseDirectory, "settings.ini");

    [Fact]
    public void TheGameStartsWithTheWorldAndTheTankDrives()
    {
        Assert.IsType<OpenGLRenderer>(Core.Renderer);
        Assert.NotNull(Core.Terrain);
        Assert.NotNull(Core.FogOfWar);
        // The settings start the camera in RTS free roam, where it stays put while the tank is
        // on screen; F5 makes it follow the tank, F6 puts the setting's style back.
        game.Press(Keys.F5);
        float startX = Core.Player1.WorldPosition.X;
        float cameraStartX = Core.Camera.Position.X;

        game.KeyDown(Keys.D);
        game.Step(30);
        game.KeyUp(Keys.D);
        game.Step();
        game.Press(Keys.F6);

        Assert.True(Core.Player1.WorldPosition.X > startX + 10f);
        Assert.True(Core.Camera.Position.X > cameraStartX);
    }

    [Fact]
    public void TheWheelZooms()
    {
        float zoom = Core.Camera.Zoom;

        game.Wheel(1f);
        game.Step();

        Assert.True(Core.Camera.Zoom > zoom);
    }

    [Fact]
    public void EscapeOpensThePauseMenuAndQuitAsksBeforeExiting()
    {
        game.Press(Keys.Escape);
        Assert.True(Core.IsPaused);
        Assert.Equal(PauseMenuState.Main, PauseMenuSystem.State);
        Assert.Equal(PauseMenuSystem.MainMenuFocus.NewGame, PauseMenuSystem.FocusedMainMenuControl);

        game.Press(Keys.Down);
        Assert.Equal(PauseMenuSystem.MainMenuFocus.SaveGame, PauseMenuSystem.FocusedMainMenuControl);

        game.Click(MouseButton.Left, 350, 535);
        Assert.Equal(PauseMenuState.ConfirmQuit, PauseMenuSystem.State);
        game.Press(Keys.Escape);
        Assert.False(Core.RequestExit);

        game.Click(MouseButton.Left, 350, 175);
        Assert.False(Core.IsPaused);
        Assert.Equal(PauseMenuState.Hidden, PauseMenuSystem.State);
    }

    [Fact]
    public void QuitConfirmedRequestsExit()
    {
        game.Press(Keys.Escape);
        game.Click(MouseButton.Left, 350, 535);
        PauseMenuSystem.UpdateQuitConfirmationLayout(Core.ViewportWidth, Core.ViewportHeight);
        var quit = PauseMenuSystem.BtnConfirmQuitYes;

        game.Click(MouseButton.Left, quit.X + 5, quit.Y + 5);

        Assert.True(Core.RequestExit);
        Core.RequestExit = false;
        PauseMenuSystem.Hide();
    }

    [Fact]
    public void ABrokenIniGivesTheDefaultsAndThePopupUntilOk()
    {
        File.WriteAllText(SettingsPath, File.ReadAllText(SettingsPath).Replace("LogicalWidth = 1920", "LogicalWidth = abc"));
        try
        {
            Core.LoadSettings();

            Assert.Equal(new GameSettings().Display.LogicalWidth, Settings.Current.Display.LogicalWidth);
            Assert.True(EngineModalPopup.IsVisible);
            game.Press(Keys.Enter);
            Assert.False(EngineModalPopup.IsVisible);
        }
        finally
        {
            // A missing ini is written from the embedded defaults. The popup flag is raised once
            // per run and never cleared, so the reload shows the popup again: close it.
            File.Delete(SettingsPath);
            Core.LoadSettings();
            EngineModalPopup.Hide();
        }

        Assert.True(File.Exists(SettingsPath));
        Assert.Contains("LogicalWidth = 1920", File.ReadAllText(SettingsPath));
    }

    [Fact]
    public void SettingsReadAndWriteTheSameInAnyCulture()
    {
        CultureInfo previous = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            IniFile ini = IniFile.Load(SettingsPath);

            Assert.Equal(1.4f, ini.GetFloat("Graphics", "PostFxBrightness"));
            Assert.Contains("PostFxBrightness = 1.4", new GameSettings().Dump());
        }
        finally
        {
            CultureInfo.CurrentCulture = previous;
        }
    }

    [Fact]
    public void TheBridgeMapsOpenTkKeysToKeyCodes()
    {
        Assert.Equal(KeyCode.LeftCtrl, OpenTKInputBridge.ToKeyCode(Keys.LeftControl));
        Assert.Equal(KeyCode.KeypadEnter, OpenTKInputBridge.ToKeyCode(Keys.KeyPadEnter));
        Assert.Equal(KeyCode.F12, OpenTKInputBridge.ToKeyCode(Keys.F12));
        Assert.Equal(KeyCode.D5, OpenTKInputBridge.ToKeyCode(Keys.D5));
        Assert.Equal(KeyCode.None, OpenTKInputBridge.ToKeyCode(Keys.Unknown));
        Assert.Equal(KeyCode.None, OpenTKInputBridge.ToKeyCode(Keys.Menu));
    }

    [Fact]
    public void ClickFlagsAreResetAtTheEndOfATick()
    {
        PlacementSystem.ClickConsumedThisFrame = true;
        MapPlacementSystem.ClickConsumedThisFrame = true;

        game.Step();

        Assert.False(PlacementSystem.ClickConsumedThisFrame);
        Assert.False(MapPlacementSystem.ClickConsumedThisFrame);
    }
}
