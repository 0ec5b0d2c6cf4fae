// Save and load: the pause menu's Save Game screen (name box, preview, overwrite), the Load Game
// list (browse, invalid saves, load), Delete, and the round trip of a whole match through the
// save file, all driven with the window's own keys, text and clicks.
using System.Reflection;
using System.Text.Json;
using MyFourthGame.Engine.Configuration;
using MyFourthGame.Engine.Input;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.UI;
using MyFourthGame.Game.GameObjects;
using MyFourthGame.Game.GameSystems;
using MyFourthGame.Game.SaveSystem;
using OpenTK.Windowing.Common;
using OpenTK.Windowing.Desktop;
using OpenTK.Windowing.GraphicsLibraryFramework;
using Xunit;
using MouseButton = OpenTK.Windowing.GraphicsLibraryFramework.MouseButton;

namespace MyFourthGame.Tests;

/// <summary>
/// Tests in one xUnit collection run one after another, so the static game state (Core,
/// PauseMenuSystem, the popups, the Saves folder) is never used by two tests at once. xUnit makes a
/// new instance for each test and calls Dispose after it.
/// </summary>
[Collection("Game")]
public class SaveLoadTests(GameHarness game) : IDisposable
{
    /// <summary>
    /// The tests read and write save files here directly. A file written through SavePath shows up
    /// in the Load list, and a save made from the menu appears here.
    /// </summary>
    private static readonly string SaveFolder = Path.Combine(AppContext.BaseDirectory, "Saves");

    /// <summary>
    /// Runs after every test, even a failing one, so leftover saves and any open popup or menu
    /// cannot change how the next test starts.
    /// </summary>
    public void Dispose()
    {
        // Every save these tests make starts with "T7".
        if (Directory.Exists(SaveFolder))
            foreach (string path in Directory.GetFileSystemEntries(SaveFolder, "T7*"))
                if (Directory.Exists(path)) Directory.Delete(path); else File.Delete(path);
        // Hiding both popups and the menu returns input to the game, so the next test's first
        // Escape opens the pause menu instead of closing something.
        EngineModalPopup.Hide();
        FogModePopup.Hide();
        PauseMenuSystem.Hide();
    }

    [Fact]
    public void ASavedMatchLoadsBackAsItWasAndPlayGoesOn()
    {
        // A small world keeps the save file small; the settings and a default match come back at
        // the end.
        GameSettings settings = Settings.Current;
        (int credits, int width, int height) = (settings.Gameplay.PlayerStartingStarCredits,
            settings.Terrain.WorldWidthInTiles, settings.Terrain.WorldHeightInTiles);
        // These values take effect through the NewMatch call below. They are put back in the
        // finally block whether or not an assertion fails.
        settings.Gameplay.PlayerStartingStarCredits = 1000;
        // A chained assignment: both the width and the height become 150 tiles.
        settings.Terrain.WorldWidthInTiles = settings.Terrain.WorldHeightInTiles = 150;
        try
        {
            // The new match is built with the changed settings.
            game.NewMatch();
            SaveNewMatchAndLoad();
        }
        finally
        {
            (settings.Gameplay.PlayerStartingStarCredits, settings.Terrain.WorldWidthInTiles,
                settings.Terrain.WorldHeightInTiles) = (credits, width, height);
            PauseMenuSystem.Hide();
            // A fresh match on the restored settings gives later tests in the collection the
            // default world.
            game.NewMatch();
        }
    }

    /// <summary>
    /// Builds some state, saves it, and replaces it with a new match. It then loads the save and
    /// checks that the captured world matches the one taken before saving, byte for byte.
    /// </summary>
    private void SaveNewMatchAndLoad()
    {
        // A base with a refinery (which brings friendly harvesters), a crater, and some play time
        // for the hostile harvesters to spawn.
        Place(InputManager.BuildConstructionYardRect, 1300, 400);
        Place(InputManager.BuildRefineryRect, 1300, 700);
        game.Click(MouseButton.Right, 700, 300);
        // Ten frames of play time before the checks below.
        game.Step(10);
        // Guards the round trip from passing trivially: the world being saved must hold both
        // buildings and both kinds of harvester.
        Assert.Equal(2, Core.BuildingsList.Count);
        Assert.True(FriendlyBotCollectorPool.Count > 0 && BotCollectorPool.Count > 0);

        OpenSaveScreen();
        // Captured after the Save screen opens, while the game is paused, so it is the state that
        // gets written.
        string expected = WorldJson();
        SetName("T7 round trip");
        ClickRect(PauseMenuSystem.BtnConfirmSave);
        Assert.Equal(PauseMenuState.Main, PauseMenuSystem.State);
        Assert.Equal("Game Saved", PauseMenuSystem.PauseMenuNotification);
        Assert.True(File.Exists(SavePath("T7 round trip")));

        // The NotEqual below proves that the later Equal comes from loading and not from an
        // unchanged world.
        game.NewMatch();
        Assert.Empty(Core.BuildingsList);
        Assert.NotEqual(expected, WorldJson());

        OpenLoadScreen();
        // The Load screen selects the save just written, and its name and statistics are read from
        // that file before anything is loaded.
        Assert.Equal("T7 round trip", LoadGameMenuSystem.DisplayName);
        Assert.Equal(2, LoadGameMenuSystem.Statistics.LivingBuildings);
        Assert.NotNull(LoadGameMenuSystem.PreviewSprite);
        ClickRect(PauseMenuSystem.BtnConfirmLoad);

        Assert.False(EngineModalPopup.IsVisible);
        Assert.Equal(PauseMenuState.Main, PauseMenuSystem.State);
        // The load notice goes through FogModePopup's private static _text, read here by
        // reflection. The save notice goes through PauseMenuNotification instead.
        Assert.StartsWith("Game Loaded", (string)typeof(FogModePopup).GetField("_text", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!);
        Assert.Equal(expected, WorldJson());

        // Escape closes the menu. Game time moving on after two steps shows the loaded match runs
        // unpaused.
        TimeSpan loadedTime = Core.GameTime;
        game.Press(Keys.Escape);
        game.Step(2);
        Assert.True(Core.GameTime > loadedTime);
    }

    [Fact]
    public void TheSaveScreenShowsTheGameNotTheMenuInItsPreview()
    {
        game.Press(Keys.Escape);

        // The paused game drawn without the menu, then the preview taken behind the Save screen.
        PauseMenuSystem.State = PauseMenuState.Hidden;
        // With the state forced to Hidden for one frame, the capture shows only the paused game.
        // Main is restored before the Save screen opens.
        SaveGameScreenshotSystem.RequestCapture();
        game.Step();
        byte[] withoutMenu = SaveGameScreenshotSystem.PendingScreenshotPng;
        PauseMenuSystem.State = PauseMenuState.Main;
        OpenSaveScreen();

        // The default name has the form Save_yyyy-MM-dd_HH.mm.ss.
        Assert.Matches(@"^Save_\d{4}-\d\d-\d\d_\d\d\.\d\d\.\d\d$", SaveGameMenuSystem.SaveName);
        Assert.Equal(BotCollectorPool.Count, SaveGameMenuSystem.Statistics.HostileUnits);
        Assert.Equal((480, 225), (SaveGameMenuSystem.PreviewSprite!.Width, SaveGameMenuSystem.PreviewSprite.Height));
        // Byte-equal PNGs show that the preview taken behind the Save screen leaves the menu out.
        Assert.Equal(withoutMenu, SaveGameScreenshotSystem.PendingScreenshotPng);
    }

    [Fact]
    public void TheNameBoxEditsAndOnlyValidNamesAreSaved()
    {
        OpenSaveScreen();

        SetName("Alpha base!");
        // The "!" is dropped as it is typed, not rejected as a whole name.
        Assert.Equal("Alpha base", SaveGameMenuSystem.SaveName);

        // Ctrl+Left moves the caret from the end (10) to the start of "base" (6). The two
        // Shift+Right steps then select "ba", indices 6 to 8.
        Combo(Keys.LeftControl, Keys.Left);
        Combo(Keys.LeftShift, Keys.Right);
        Combo(Keys.LeftShift, Keys.Right);
        Assert.Equal((6, 8), (SaveGameMenuSystem.SelectionStart, SaveGameMenuSystem.SelectionEnd));
        // Shift+Left back onto the anchor empties the selection; Shift+Right selects again.
        Combo(Keys.LeftShift, Keys.Left);
        Combo(Keys.LeftShift, Keys.Left);
        Assert.Equal(SaveGameMenuSystem.SelectionStart, SaveGameMenuSystem.SelectionEnd);
        Combo(Keys.LeftShift, Keys.Right);
        Combo(Keys.LeftShift, Keys.Right);
        game.Press(Keys.Delete);
        // Delete removes "ba" from "Alpha base", leaving "Alpha se" with the caret at 6. Backspace
        // then removes the space at index 5.
        Assert.Equal("Alpha se", SaveGameMenuSystem.SaveName);
        game.Press(Keys.Backspace);
        Assert.Equal("Alphase", SaveGameMenuSystem.SaveName);

        // A drag over the first three characters (8 px each, from 12 px into the box at x 165)
        // selects them.
        DragSelect(177, 177 + 24);
        Type("Z");
        Assert.Equal("Zhase", SaveGameMenuSystem.SaveName);

        // Only the first characters up to the maximum length are kept.
        Type(new string('x', 100));
        Assert.Equal(SaveGameMenuSystem.MaximumSaveNameLength, SaveGameMenuSystem.SaveName.Length);

        // Ctrl+A then Backspace empties the box.
        Combo(Keys.LeftControl, Keys.A);
        game.Press(Keys.Backspace);
        Assert.Equal("", SaveGameMenuSystem.SaveName);
        Assert.Equal("Enter a save name", SaveGameMenuSystem.ValidationReason);
        // An empty name opens the Invalid Save Name popup, and Enter closes it.
        ClickRect(PauseMenuSystem.BtnConfirmSave);
        Assert.Equal("Invalid Save Name", PopupTitle());
        game.Press(Keys.Enter);

        // Trailing periods and spaces are cut before the name becomes the file name: here it
        // meets an existing save. The click gives the box its focus back from the Save button.
        File.WriteAllText(SavePath("T7 name"), "{}");
        // (177, 180) lies inside the name box, the same row DragSelect uses.
        game.Click(MouseButton.Left, 177, 180);
        // "T7 name. . " loses its trailing ". . ". The result matches the file written above, so
        // saving asks to overwrite.
        SetName("T7 name. . ");
        ClickRect(PauseMenuSystem.BtnConfirmSave);
        Assert.Equal(PauseMenuState.ConfirmOverwriteSave, PauseMenuSystem.State);
        Assert.Equal("T7 name", PauseMenuSystem.PendingOverwriteSaveName);
    }

    [Fact]
    public void SavingOverAnExistingNameAsksFirst()
    {
        // The file's content "old" shows whether the overwrite happened.
        string path = SavePath("T7 overwrite");
        File.WriteAllText(path, "old");

        OpenSaveScreen();
        SetName("T7 overwrite");
        ClickRect(PauseMenuSystem.BtnConfirmSave);
        Assert.Equal(PauseMenuState.ConfirmOverwriteSave, PauseMenuSystem.State);
        // Focus starts on Cancel, so the Enter below cancels and leaves the file untouched.
        Assert.Equal(PauseMenuSystem.ConfirmationFocus.Cancel, PauseMenuSystem.FocusedConfirmationControl);

        game.Press(Keys.Enter);
        Assert.Equal(PauseMenuState.SaveGame, PauseMenuSystem.State);
        Assert.Equal("old", File.ReadAllText(path));

        ClickRect(PauseMenuSystem.BtnConfirmSave);
        // Confirming writes a real save over "old", and that save carries the typed name as its
        // display name.
        ClickRect(PauseMenuSystem.BtnConfirmOverwriteSave);
        Assert.Equal("Game Saved", PauseMenuSystem.PauseMenuNotification);
        Assert.Equal("T7 overwrite", GameSaveSystem.ReadSave(path).Presentation.DisplayName);
    }

    [Fact]
    public void AFailedWriteShowsSaveGameFailedAndStaysOnTheSaveScreen()
    {
        // A folder of that name: the file cannot be written, and it is not an existing save.
        Directory.CreateDirectory(SavePath("T7 blocked"));

        // The folder at the .json path keeps the write from succeeding. Being a folder, it is not
        // counted as an existing save, so no overwrite prompt comes first.
        OpenSaveScreen();
        SetName("T7 blocked");
        ClickRect(PauseMenuSystem.BtnConfirmSave);

        Assert.Equal("Save Game Failed", PopupTitle());
        Assert.Equal(PauseMenuState.SaveGame, PauseMenuSystem.State);
    }

    [Fact]
    public void UnreadableSavesAreListedAsInvalidAndDoNotLoad()
    {
        // The version-2 file is dated a minute earlier, so the broken file is the newest one and
        // is selected first.
        string oldVersion = SavePath("T7 version 2");
        File.WriteAllText(oldVersion, "{\"FormatVersion\":2}");
        File.SetLastWriteTimeUtc(oldVersion, DateTime.UtcNow.AddMinutes(-1));
        // The JSON ends after "Presentation":, so the file cannot be parsed.
        File.WriteAllText(SavePath("T7 broken"), "{\"FormatVersion\":3,\"Presentation\":");
        // A marker position. The check at the end shows that a failed load left the live world as
        // it was.
        Core.Player1.WorldPosition = new Vector3(123f, 456f, 0f);

        OpenLoadScreen();
        Assert.Equal("T7 broken.json", LoadGameMenuSystem.SelectedFileName);
        Assert.Null(LoadGameMenuSystem.Statistics);
        Assert.NotEmpty(LoadGameMenuSystem.LoadError);
        ClickRect(PauseMenuSystem.BtnConfirmLoad);
        Assert.Equal("Load Game Failed", PopupTitle());
        game.Press(Keys.Enter);

        // Previous moves the selection to the older entry, the version-2 file, whose error names
        // the format version it requires.
        ClickRect(PauseMenuSystem.BtnPreviousLoad);
        game.Step();
        Assert.Equal("T7 version 2.json", LoadGameMenuSystem.SelectedFileName);
        Assert.Contains("requires save format version 3", LoadGameMenuSystem.LoadError);
        ClickRect(PauseMenuSystem.BtnConfirmLoad);
        Assert.Equal("Load Game Failed", PopupTitle());
        Assert.Equal(123f, Core.Player1.WorldPosition.X);
    }

    [Fact]
    public void DeleteAsksAndRemovesTheSaveFromTheListAndTheFolder()
    {
        // "T7 keep" is a minute older, so "T7 delete" is selected when the screen opens.
        File.WriteAllText(SavePath("T7 keep"), "{}");
        File.SetLastWriteTimeUtc(SavePath("T7 keep"), DateTime.UtcNow.AddMinutes(-1));
        string doomed = SavePath("T7 delete");
        File.WriteAllText(doomed, "{}");

        OpenLoadScreen();
        int count = LoadGameMenuSystem.SaveCount;
        Assert.Equal("T7 delete.json", LoadGameMenuSystem.SelectedFileName);

        ClickRect(PauseMenuSystem.BtnDeleteLoad);
        Assert.Equal(PauseMenuState.ConfirmDeleteSave, PauseMenuSystem.State);
        // As with the overwrite prompt, Enter here cancels: the state returns to LoadGame and the
        // file remains.
        game.Press(Keys.Enter);
        Assert.Equal(PauseMenuState.LoadGame, PauseMenuSystem.State);
        Assert.True(File.Exists(doomed));

        ClickRect(PauseMenuSystem.BtnDeleteLoad);
        // Lays out the confirmation buttons for the current viewport, so the Confirm button's rect
        // is ready to click.
        PauseMenuSystem.UpdateDeleteSaveConfirmationLayout(Core.ViewportWidth, Core.ViewportHeight);
        ClickRect(PauseMenuSystem.BtnConfirmDeleteSave);
        game.Step();

        Assert.False(File.Exists(doomed));
        // After the delete, the list is one entry shorter and the selection moves to the remaining
        // older save.
        Assert.Equal(count - 1, LoadGameMenuSystem.SaveCount);
        Assert.Equal("T7 keep.json", LoadGameMenuSystem.SelectedFileName);
    }

    /// <summary>
    /// Also creates the Saves folder, so tests can write files before the game has made it.
    /// </summary>
    private static string SavePath(string name)
    {
        Directory.CreateDirectory(SaveFolder);
        return Path.Combine(SaveFolder, name + ".json");
    }

    /// <summary>
    /// The saved world sections of the live match, without the save time and the presentation.
    /// </summary>
    private static string WorldJson()
    {
        // Clearing the save time and presentation leaves only the world sections. Two captures of
        // the same world then serialize to the same string.
        GameSaveData data = GameSaveSnapshotSystem.Capture();
        data.SavedAtUtc = default;
        data.Presentation = null!;
        return JsonSerializer.Serialize(data);
    }

    /// <summary>
    /// The step after moving the mouse lets the game see the cursor at (x, y) before the placing
    /// click.
    /// </summary>
    private void Place(IntRect hudButton, int x, int y)
    {
        ClickRect(hudButton);
        game.MoveMouse(x, y);
        game.Step();
        game.Click(MouseButton.Left, x, y);
    }

    /// <summary>
    /// Opens the pause menu only when it is hidden. It then waits up to 10 steps for the preview,
    /// which shows the screen is ready.
    /// </summary>
    private void OpenSaveScreen()
    {
        if (PauseMenuSystem.State == PauseMenuState.Hidden)
            game.Press(Keys.Escape);
        ClickRect(PauseMenuSystem.BtnSaveGame);
        game.StepUntil(() => SaveGameMenuSystem.PreviewSprite != null, 10);
    }

    /// <summary>
    /// Waits up to 10 steps for the menu to reach the LoadGame state.
    /// </summary>
    private void OpenLoadScreen()
    {
        if (PauseMenuSystem.State == PauseMenuState.Hidden)
            game.Press(Keys.Escape);
        ClickRect(PauseMenuSystem.BtnLoadGame);
        game.StepUntil(() => PauseMenuSystem.State == PauseMenuState.LoadGame, 10);
    }

    /// <summary>
    /// Ctrl+A selects the whole box first, so the typed name replaces the old one.
    /// </summary>
    private void SetName(string name)
    {
        Combo(Keys.LeftControl, Keys.A);
        Type(name);
    }

    /// <summary>
    /// Each character is raised as its own TextInput event, the way the window delivers typing. One
    /// step follows the whole string.
    /// </summary>
    private void Type(string text)
    {
        foreach (char character in text)
            Raise("TextInput", new TextInputEventArgs(character));
        game.Step();
    }

    /// <summary>
    /// Raises one of the window's own events, as GameHarness does for keys and clicks.
    /// </summary>
    private void Raise(string eventName, object args) =>
        ((Delegate?)typeof(GameWindow).GetField(eventName, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(game.Host))?.DynamicInvoke(args);

    /// <summary>
    /// Both keys are down during one step and released in the next, so the game sees the
    /// combination held and then let go.
    /// </summary>
    private void Combo(Keys modifier, Keys key)
    {
        game.KeyDown(modifier);
        game.KeyDown(key);
        game.Step();
        game.KeyUp(key);
        game.KeyUp(modifier);
        game.Step();
    }

    /// <summary>
    /// MouseDown and MouseUp are raised directly at y 180, the name box's row, with a step between
    /// them. This lets the game see a drag from fromX to toX.
    /// </summary>
    private void DragSelect(int fromX, int toX)
    {
        game.MoveMouse(fromX, 180);
        Raise("MouseDown", new MouseButtonEventArgs(MouseButton.Left, true, 0));
        game.Step();
        game.MoveMouse(toX, 180);
        game.Step();
        Raise("MouseUp", new MouseButtonEventArgs(MouseButton.Left, false, 0));
        game.Step();
    }

    /// <summary>
    /// Clicks the rect's center: for X 100 and Width 50, x is 100 + 25 = 125.
    /// </summary>
    private void ClickRect(IntRect rect) =>
        game.Click(MouseButton.Left, rect.X + rect.Width / 2, rect.Y + rect.Height / 2);

    /// <summary>
    /// Reads the popup's private static _title. With no popup open it returns "", so an Equal check
    /// fails with a readable value.
    /// </summary>
    private static string PopupTitle() =>
        EngineModalPopup.IsVisible
            ? (string)typeof(EngineModalPopup).GetField("_title", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!
            : "";
}
