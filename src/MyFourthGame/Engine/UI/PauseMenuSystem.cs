/*
 * Runs the pause menu as a state machine held in State. Each Update call first finishes any
 * save-list caching queued on an earlier frame, then routes keys for the current screen, then
 * Escape, then the confirmation-dialog keys, and last a left click to the handler for the current
 * screen. Main-menu, save and load actions switch State, hand off to SaveGameMenuSystem,
 * LoadGameMenuSystem or SettingsMenuSystem, or raise flags on Core. Overwrite, delete and quit
 * each pass through a two-button confirmation state that shares one focus value. Slow filesystem
 * caching is queued with a flag and a notice, so the work runs on the next Update, which then
 * clears the notice.
 */
using MyFourthGame.Engine.Input;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Math;
using MyFourthGame.Game.GameSystems;
using MyFourthGame.Game.SaveSystem;
using OpenTK.Mathematics;
using System;

namespace MyFourthGame.Engine.UI;

public static class PauseMenuSystem
{
    /// <summary>
    /// Member order sets the keyboard cycle order, because MoveMainMenuFocus steps through the
    /// underlying int values and wraps at the ends.
    /// </summary>
    public enum MainMenuFocus
    {
        Resume,
        NewGame,
        SaveGame,
        LoadGame,
        Settings,
        Help,
        Quit
    }

    /// <summary>
    /// Shared by all three confirmation dialogs. With only two members, any move in either
    /// direction flips between them.
    /// </summary>
    public enum ConfirmationFocus
    {
        Primary,
        Cancel
    }

    /// <summary>
    /// Public and writable, so other code can switch screens directly. Update reads it many times
    /// per call, and several branches change it partway through.
    /// </summary>
    public static PauseMenuState State = PauseMenuState.Hidden;
    /// <summary>
    /// Starts on NewGame and is set back to NewGame by every Show, not to Resume.
    /// </summary>
    public static MainMenuFocus FocusedMainMenuControl { get; private set; } = MainMenuFocus.NewGame;
    /// <summary>
    /// The main-menu buttons form one column at x 200, each 300 by 50, with tops 60 apart. That
    /// leaves a 10 pixel gap between them where a click matches nothing.
    /// </summary>
    public static readonly IntRect BtnResume = new IntRect(200, 150, 300, 50);
    public static readonly IntRect BtnNewGame = new IntRect(200, 210, 300, 50);
    public static readonly IntRect BtnSaveGame = new IntRect(200, 270, 300, 50);
    public static readonly IntRect BtnLoadGame = new IntRect(200, 330, 300, 50);
    public static readonly IntRect BtnSettings = new IntRect(200, 390, 300, 50);
    public static readonly IntRect BtnHelp = new IntRect(200, 450, 300, 50);
    public static readonly IntRect BtnQuit = new IntRect(200, 510, 300, 50);

    /// <summary>
    /// Holds an already validated name while the overwrite dialog is open. Every path out of that
    /// dialog sets it back to empty.
    /// </summary>
    private static string pendingOverwriteSaveName = "";

    public static ConfirmationFocus FocusedConfirmationControl { get; private set; } = ConfirmationFocus.Cancel;
    /// <summary>
    /// The confirmation button rectangles have no fixed position. They stay at their default value
    /// until the matching Update...ConfirmationLayout method runs, and Update calls that method
    /// before each hit test.
    /// </summary>
    public static IntRect BtnConfirmQuitYes { get; private set; }
    public static IntRect BtnConfirmQuitNo  { get; private set; }
    public static IntRect BtnConfirmOverwriteSave { get; private set; }
    public static IntRect BtnCancelOverwriteSave  { get; private set; }

    public static string PendingOverwriteSaveName => pendingOverwriteSaveName;
    public static IntRect BtnConfirmDeleteSave { get; private set; }
    public static IntRect BtnCancelDeleteSave  { get; private set; }

    /// <summary>
    /// The text box width follows the viewport and is capped at 1000. For example, a 1280 wide
    /// viewport gives panelW 1000 and a box of (165, 160, 950, 42). An 800 wide viewport gives
    /// panelW 520 and a box width of 470.
    /// </summary>
    private static IntRect GetSaveNameTextboxBounds()
    {
        int panelX = 140, panelY = 70;
        int panelW = System.Math.Min(1000, Core.ViewportWidth - 280);
        return new IntRect(panelX + 25, panelY + 90, panelW - 50, 42);
    }

    /// <summary>
    /// BtnConfirmSave and BtnCancelSave share their rectangles with BtnPreviousLoad and
    /// BtnNextLoad. Only the handler for the current State tests them, so the overlap never mixes
    /// up the two screens.
    /// </summary>
    public static readonly IntRect BtnConfirmSave =
        new IntRect(165, 575, 220, 50);

    public static readonly IntRect BtnCancelSave  =
        new IntRect(400, 575, 220, 50);

    /// <summary>
    /// Turns a mouse x into a caret position by assuming a fixed 8 pixel glyph width, starting 12
    /// pixels inside the box. Adding half a glyph rounds to the nearest gap between characters. For
    /// example, with a box at x 165, text starts at 177, and mouseX 200 gives floor((200 - 177 + 4)
    /// / 8) = 3. The result is clamped to 0 through the name length, so clicks past either end land
    /// at the ends.
    /// </summary>
    private static int GetSaveNameCharacterIndex(int mouseX)
    {
        IntRect box = GetSaveNameTextboxBounds();
        int textStartX = box.X + 12;
        int charWidth = 8;
        return System.Math.Clamp((int)MathF.Floor((mouseX - textStartX + charWidth / 2f) / charWidth), 0, SaveGameMenuSystem.SaveName.Length);
    }


    public static readonly IntRect BtnPreviousLoad =
        new IntRect(165, 575, 220, 50);

    public static readonly IntRect BtnNextLoad =
        new IntRect(400, 575, 220, 50);

    public static readonly IntRect BtnConfirmLoad =
        new IntRect(635, 575, 220, 50);

    public static readonly IntRect BtnCancelLoad =
        new IntRect(870, 575, 220, 50);

    public static readonly IntRect BtnDeleteLoad =
        new IntRect(165, 640, 220, 50);

    /// <summary>
    /// The list index returned by the last delete, kept for RefreshAfterDelete on the next Update.
    /// The value -1 means no refresh is waiting.
    /// </summary>
    private static int deletedSaveCacheIndex = -1;


    public static bool IsLoadGameCachePending => loadGameCachePending;
    /// <summary>
    /// Set when Load Game is chosen. The next Update opens the load screen and clears the flag.
    /// </summary>
    private static bool loadGameCachePending;
    /// <summary>
    /// Set only after a delete succeeds. It makes the next Update refresh the list around
    /// deletedSaveCacheIndex.
    /// </summary>
    private static bool deleteSaveCachePending;
    /// <summary>
    /// Zero means nothing is queued. ActivatePreviousLoad stores 1 and ActivateNextLoad stores -1,
    /// and Update turns a positive value into CachePreviousWindowAndSelect and a negative one into
    /// CacheNextWindowAndSelect.
    /// </summary>
    private static int pendingLoadGameCacheDirection;
    private static string pauseMenuNotification = "";
    /// <summary>
    /// Compared against DateTime.UtcNow, so the notice lasts a set number of real seconds, whatever
    /// the frame rate.
    /// </summary>
    private static DateTime pauseMenuNotificationExpiresUtc = DateTime.MinValue;
    public static string PauseMenuNotification => pauseMenuNotification;
    public static bool HasPauseMenuNotification => !string.IsNullOrEmpty(pauseMenuNotification);

    private static void ResetConfirmationFocus()
    {
        FocusedConfirmationControl = ConfirmationFocus.Cancel;
    }

    /// <summary>
    /// Adding count before the modulo keeps the value from going negative when stepping back from
    /// the first member. For example, with 2 members, stepping back from Primary (0) gives (0 - 1 +
    /// 2) % 2 = 1, which is Cancel.
    /// </summary>
    private static void MoveConfirmationFocus(bool backwards)
    {
        int count = Enum.GetValues<ConfirmationFocus>().Length;
        int delta = backwards ? -1 : 1;
        FocusedConfirmationControl = (ConfirmationFocus)(((int)FocusedConfirmationControl + delta + count) % count);
    }

    private static void SetConfirmationFocus(ConfirmationFocus focus)
    {
        FocusedConfirmationControl = focus;
    }


    /// <summary>
    /// A null message is stored as empty, so HasPauseMenuNotification treats it as no notice. A new
    /// call replaces both the text and the expiry of any notice already showing.
    /// </summary>
    private static void ShowPauseMenuNotification(string message, double seconds = 2.0)
    {
        pauseMenuNotification = message ?? "";
        pauseMenuNotificationExpiresUtc = DateTime.UtcNow.AddSeconds(seconds);
    }

    /// <summary>
    /// Called at the start of every Update, so an expired notice is gone by the time anything else
    /// reads it.
    /// </summary>
    private static void UpdatePauseMenuNotification()
    {
        if (!string.IsNullOrEmpty(pauseMenuNotification) && DateTime.UtcNow >= pauseMenuNotificationExpiresUtc)
            pauseMenuNotification = "";
    }
    private static void ResetMainMenuFocus()
    {
        FocusedMainMenuControl = MainMenuFocus.NewGame;
    }

    /// <summary>
    /// Wraps at both ends. For example, stepping back from Resume (0) with 7 members gives (0 - 1 +
    /// 7) % 7 = 6, which is Quit. Stepping forward from Quit gives back Resume.
    /// </summary>
    private static void MoveMainMenuFocus(bool backwards)
    {
        int count = Enum.GetValues<MainMenuFocus>().Length;
        int delta = backwards ? -1 : 1;
        FocusedMainMenuControl = (MainMenuFocus)(((int)FocusedMainMenuControl + delta + count) % count);
    }

    private static void SetMainMenuFocus(MainMenuFocus focus)
    {
        FocusedMainMenuControl = focus;
    }

    /// <summary>
    /// Does nothing while Core.SuppressPauseMenu or the map editor is active, so in those modes it
    /// neither changes Core.IsPaused nor opens the menu.
    /// </summary>
    public static void Show()
    {
        if (Core.SuppressPauseMenu || Core.IsMapEditorActive)
            return;

        Core.IsPaused = true;
        ResetMainMenuFocus();
        State = PauseMenuState.Main;
    }

    /// <summary>
    /// In suppressed or map-editor mode this only hides the menu and leaves Core.IsPaused as it is.
    /// Otherwise it also unpauses.
    /// </summary>
    public static void Hide()
    {
        if (Core.SuppressPauseMenu || Core.IsMapEditorActive)
        {
            State = PauseMenuState.Hidden;
            return;
        }

        Core.IsPaused = false;
        State = PauseMenuState.Hidden;
    }

    /// <summary>
    /// Handles at most one action per call. Each branch that acts returns at once, so one key press
    /// cannot, for example, both move focus and activate a control in the same frame.
    /// </summary>
    public static void Update()
    {
        UpdatePauseMenuNotification();

        // Deferred load-screen open. The notice and the flag were set on an earlier call, so the
        // caching in LoadGameMenuSystem.Open runs one Update later. The notice is cleared directly
        // instead of waiting out its 10 seconds.
        if (loadGameCachePending)
        {
            loadGameCachePending = false;
            LoadGameMenuSystem.Open();
            State = PauseMenuState.LoadGame;
            pauseMenuNotification = "";
            return;
        }

        // Second half of a delete. DeleteSelectedSave has already removed the file, and the list
        // refresh runs here using the stored index, which is then set back to -1.
        if (deleteSaveCachePending)
        {
            deleteSaveCachePending = false;
            LoadGameMenuSystem.RefreshAfterDelete(deletedSaveCacheIndex);
            deletedSaveCacheIndex = -1;
            State = PauseMenuState.LoadGame;
            pauseMenuNotification = "";
            return;
        }

        // The direction is copied and reset before caching, so the queued move runs only once,
        // even if the caching call throws.
        if (pendingLoadGameCacheDirection != 0)
        {
            int direction = pendingLoadGameCacheDirection;
            pendingLoadGameCacheDirection = 0;
            if (direction > 0)
                LoadGameMenuSystem.CachePreviousWindowAndSelect();
            else
                LoadGameMenuSystem.CacheNextWindowAndSelect();
            State = PauseMenuState.LoadGame;
            pauseMenuNotification = "";
            return;
        }

        // These deferred steps run above this check, so they finish even while a modal popup is
        // showing. All other input waits until the popup closes.
        if (EngineModalPopup.IsVisible)
            return;

        if (State == PauseMenuState.Main)
        {
            // Shift with Tab moves up and plain Tab moves down, matching the Up and Down arrows.
            bool sHeld = InputManager.IsKeyDown(KeyCode.LeftShift) || InputManager.IsKeyDown(KeyCode.RightShift);
            bool navigateUp   = InputManager.WasKeyJustPressed(KeyCode.Up)   || (sHeld && InputManager.WasKeyJustPressed(KeyCode.Tab));
            bool navigateDown = InputManager.WasKeyJustPressed(KeyCode.Down) || (!sHeld && InputManager.WasKeyJustPressed(KeyCode.Tab));

            if (navigateUp)   { MoveMainMenuFocus(backwards: true);  return; }
            if (navigateDown) { MoveMainMenuFocus(backwards: false); return; }

            if (InputManager.WasKeyJustPressed(KeyCode.Enter) ||
                InputManager.WasKeyJustPressed(KeyCode.KeypadEnter) ||
                InputManager.WasKeyJustPressed(KeyCode.Space))
            {
                ActivateFocusedMainMenuControl();
                return;
            }
        }

        if (State == PauseMenuState.Settings)
        {
            // While a key binding is being captured, every key belongs to the capture, so nothing
            // else on the Settings screen sees it.
            if (SettingsMenuSystem.UpdateKeyBindingCapture())
                return;

            SettingsMenuSystem.UpdateAudioSliderDrag();
            SettingsMenuSystem.UpdateNumericMouseRepeat();

            // Records whether the numeric editor was active before its Update call, because that
            // call may end editing within the same frame.
            bool wasEditingNumericBox = SettingsNumericEditor.IsEditing;
            SettingsNumericEditor.Update();

            // If the numeric editor consumed this keyboard frame,
            // do not also process the same arrow key as Settings focus navigation.
            if (SettingsMenuSystem.UpdateKeyboardNavigation(wasEditingNumericBox))
                return;
        }

        if (State == PauseMenuState.SaveGame)
        {
            // Holding the left button drags a text selection to the character under the mouse. The
            // click that starts the drag is handled further down, in HandleSaveGameClick.
            if (InputManager.IsMouseDown(MouseButton.Left))
                SaveGameMenuSystem.UpdateMouseSelection(GetSaveNameCharacterIndex((int)InputManager.MousePosition.X));
            else
                SaveGameMenuSystem.EndMouseSelection();

            // Text input runs before the navigation checks, so typed characters reach the name on
            // the same frame even when that frame also moves focus.
            SaveGameMenuSystem.UpdateTextInput();

            bool sHeld = InputManager.IsKeyDown(KeyCode.LeftShift) || InputManager.IsKeyDown(KeyCode.RightShift);
            // While the name box has focus, Left, Right and Space are left to text editing, and
            // only Tab moves focus out of the box.
            bool controlFocused = SaveGameMenuSystem.FocusedControl != SaveGameMenuSystem.SaveGameFocus.SaveName;
            bool navigateLeft  = (controlFocused && InputManager.WasKeyJustPressed(KeyCode.Left))  || (sHeld && InputManager.WasKeyJustPressed(KeyCode.Tab));
            bool navigateRight = (controlFocused && InputManager.WasKeyJustPressed(KeyCode.Right)) || (!sHeld && InputManager.WasKeyJustPressed(KeyCode.Tab));

            if (navigateLeft)  { SaveGameMenuSystem.MoveFocus(backwards: true);  return; }
            if (navigateRight) { SaveGameMenuSystem.MoveFocus(backwards: false); return; }

            bool activate  = InputManager.WasKeyJustPressed(KeyCode.Enter) ||
                             InputManager.WasKeyJustPressed(KeyCode.KeypadEnter);
            bool activateButton = controlFocused && InputManager.WasKeyJustPressed(KeyCode.Space);
            // A key press that activates nothing here falls through to the Escape and mouse
            // handling below.
            if (activate || activateButton)
            {
                switch (SaveGameMenuSystem.FocusedControl)
                {
                    case SaveGameMenuSystem.SaveGameFocus.SaveName:
                        SaveGameMenuSystem.MoveFocus(backwards: false); // move to Save button; does not save
                        break;
                    case SaveGameMenuSystem.SaveGameFocus.SaveGame:
                        HandleSaveGameConfirmation();
                        break;
                    case SaveGameMenuSystem.SaveGameFocus.Cancel:
                        State = PauseMenuState.Main;
                        break;
                }
                return;
            }
        }

        if (State == PauseMenuState.LoadGame)
        {
            bool keyboardShiftHeld = InputManager.IsKeyDown(KeyCode.LeftShift) || InputManager.IsKeyDown(KeyCode.RightShift);
            bool navigateLeft  = InputManager.WasKeyJustPressed(KeyCode.Left)  || (keyboardShiftHeld && InputManager.WasKeyJustPressed(KeyCode.Tab));
            bool navigateRight = InputManager.WasKeyJustPressed(KeyCode.Right) || (!keyboardShiftHeld && InputManager.WasKeyJustPressed(KeyCode.Tab));

            if (navigateLeft)  { LoadGameMenuSystem.MoveFocus(backwards: true);  return; }
            if (navigateRight) { LoadGameMenuSystem.MoveFocus(backwards: false); return; }

            bool activate  = InputManager.WasKeyJustPressed(KeyCode.Enter) ||
                             InputManager.WasKeyJustPressed(KeyCode.KeypadEnter) ||
                             InputManager.WasKeyJustPressed(KeyCode.Space);
            if (activate)
            {
                switch (LoadGameMenuSystem.FocusedControl)
                {
                    case LoadGameMenuSystem.LoadGameFocus.Previous:
                        ActivatePreviousLoad();
                        break;
                    case LoadGameMenuSystem.LoadGameFocus.Next:
                        ActivateNextLoad();
                        break;
                    case LoadGameMenuSystem.LoadGameFocus.LoadGame:
                        HandleLoadGameConfirmation();
                        break;
                    case LoadGameMenuSystem.LoadGameFocus.Cancel:
                        State = PauseMenuState.Main;
                        break;
                    // Opens the delete confirmation only when a save is selected. Otherwise the
                    // key is used up and does nothing.
                    case LoadGameMenuSystem.LoadGameFocus.Delete:
                        if (LoadGameMenuSystem.HasSelection)
                        {
                            ResetConfirmationFocus();
                            State = PauseMenuState.ConfirmDeleteSave;
                        }
                        break;
                }
                return;
            }
        }

        // During the Play and FadeOut phases the checks below are skipped, so Escape, the
        // confirmation keys and mouse clicks are ignored in those phases.
        if (Core.Phase == Core.GamePhase.Play || Core.Phase == Core.GamePhase.FadeOut)
            return;

        if (Core.IsMapEditorActive || Core.SuppressPauseMenu)
            return;

        // If the numeric editor uses Escape to cancel an edit, that same Escape does not also
        // leave Settings.
        if (State == PauseMenuState.Settings && SettingsNumericEditor.HandleEscape())
            return;




        // Escape goes back one level. The overwrite and delete dialogs return to the screen that
        // opened them, and the overwrite dialog also drops its pending name. Hidden opens the
        // menu, any other non-main screen (including the quit dialog) returns to Main, and Main
        // closes the menu.
        if (InputManager.WasKeyJustPressed(KeyCode.Escape))
        {
            if (State == PauseMenuState.ConfirmOverwriteSave)
            {
                pendingOverwriteSaveName = "";
                State = PauseMenuState.SaveGame;
            }
            else if (State == PauseMenuState.ConfirmDeleteSave)
            {
                State = PauseMenuState.LoadGame;
            }
            else if (State == PauseMenuState.Hidden)
            {
                Show();
            }
            else if (State != PauseMenuState.Main)
            {
                State = PauseMenuState.Main;
            }
            else
            {
                Hide();
            }
            return;
        }

        // Confirmation keys and mouse clicks are handled only while the game is paused.
        if (!Core.IsPaused)
            return;

        // ── Keyboard for confirmation dialogs ──────────────────────────
        bool inConfirmState =
            State == PauseMenuState.ConfirmQuit ||
            State == PauseMenuState.ConfirmOverwriteSave ||
            State == PauseMenuState.ConfirmDeleteSave;

        if (inConfirmState)
        {
            bool sHeld = InputManager.IsKeyDown(KeyCode.LeftShift) || InputManager.IsKeyDown(KeyCode.RightShift);
            bool navigateLeft  = InputManager.WasKeyJustPressed(KeyCode.Left)  || (sHeld  && InputManager.WasKeyJustPressed(KeyCode.Tab));
            bool navigateRight = InputManager.WasKeyJustPressed(KeyCode.Right) || (!sHeld && InputManager.WasKeyJustPressed(KeyCode.Tab));

            if (navigateLeft)  { MoveConfirmationFocus(backwards: true);  return; }
            if (navigateRight) { MoveConfirmationFocus(backwards: false); return; }
        }

        // Computed in every state, but used only when a confirmation dialog is open.
        bool activateconfirm =
            InputManager.WasKeyJustPressed(KeyCode.Enter) ||
            InputManager.WasKeyJustPressed(KeyCode.KeypadEnter) ||
            InputManager.WasKeyJustPressed(KeyCode.Space);

        if (inConfirmState && activateconfirm)
        {
            // Cancel sends each dialog back to the screen that opened it: overwrite to SaveGame,
            // delete to LoadGame, and quit to Main.
            if (FocusedConfirmationControl == ConfirmationFocus.Cancel)
            {
                if (State == PauseMenuState.ConfirmOverwriteSave)
                {
                    pendingOverwriteSaveName = "";
                    State = PauseMenuState.SaveGame;
                }
                else if (State == PauseMenuState.ConfirmDeleteSave)
                {
                    State = PauseMenuState.LoadGame;
                }
                else
                {
                    State = PauseMenuState.Main;
                }
                return;
            }

            if (State == PauseMenuState.ConfirmQuit)
            {
                Core.RequestExit = true;
                return;
            }

            if (State == PauseMenuState.ConfirmOverwriteSave)
            {
                // The name is copied and cleared before writing, so it is already empty whether or
                // not the write succeeds.
                string nameToSave = pendingOverwriteSaveName;
                pendingOverwriteSaveName = "";
                PlacementSystem.ClickConsumedThisFrame = true;
                WriteSaveGame(nameToSave);
                return;
            }

            if (State == PauseMenuState.ConfirmDeleteSave)
            {
                PlacementSystem.ClickConsumedThisFrame = true;
                DeleteSelectedSave();
                return;
            }
        }

        if (!InputManager.WasMouseJustPressed(MouseButton.Left))
            return;

        int mx = (int)InputManager.MousePosition.X;
        int my = (int)InputManager.MousePosition.Y;

        if (State == PauseMenuState.Main)
        {
            HandleMainMenuClick(mx, my);
            return;
        }

        if (State == PauseMenuState.SaveGame)
        {
            HandleSaveGameClick(mx, my);
            return;
        }

        if (State == PauseMenuState.LoadGame)
        {
            HandleLoadGameClick(mx, my);
            return;
        }

        if (State == PauseMenuState.Settings)
        {
            SettingsMenuSystem.HandleClick(mx, my);
            return;
        }

        if (State == PauseMenuState.ConfirmOverwriteSave)
        {
            // The buttons are laid out again from the current viewport before the hit test, so a
            // window resize since the last call is taken into account.
            UpdateOverwriteSaveConfirmationLayout(Core.ViewportWidth, Core.ViewportHeight);
            // A click outside both buttons sets nothing and leaves the dialog open.
            if (BtnCancelOverwriteSave.Contains(mx, my))
            {
                SetConfirmationFocus(ConfirmationFocus.Cancel);
                pendingOverwriteSaveName = "";
                State = PauseMenuState.SaveGame;
                PlacementSystem.ClickConsumedThisFrame = true;
            }
            else if (BtnConfirmOverwriteSave.Contains(mx, my))
            {
                SetConfirmationFocus(ConfirmationFocus.Primary);
                PlacementSystem.ClickConsumedThisFrame = true;
                string nameToSave = pendingOverwriteSaveName;
                pendingOverwriteSaveName = "";
                WriteSaveGame(nameToSave);
            }
            return;
        }

        if (State == PauseMenuState.ConfirmDeleteSave)
        {
            UpdateDeleteSaveConfirmationLayout(Core.ViewportWidth, Core.ViewportHeight);
            if (BtnCancelDeleteSave.Contains(mx, my))
            {
                SetConfirmationFocus(ConfirmationFocus.Cancel);
                State = PauseMenuState.LoadGame;
                PlacementSystem.ClickConsumedThisFrame = true;
            }
            else if (BtnConfirmDeleteSave.Contains(mx, my))
            {
                SetConfirmationFocus(ConfirmationFocus.Primary);
                PlacementSystem.ClickConsumedThisFrame = true;
                DeleteSelectedSave();
            }
            return;
        }

        if (State == PauseMenuState.ConfirmQuit)
        {
            UpdateQuitConfirmationLayout(Core.ViewportWidth, Core.ViewportHeight);
            if (BtnConfirmQuitYes.Contains(mx, my))
            {
                SetConfirmationFocus(ConfirmationFocus.Primary);
                Core.RequestExit = true;
                PlacementSystem.ClickConsumedThisFrame = true;
            }
            else if (BtnConfirmQuitNo.Contains(mx, my))
            {
                SetConfirmationFocus(ConfirmationFocus.Cancel);
                State = PauseMenuState.Main;
                PlacementSystem.ClickConsumedThisFrame = true;
            }

            return;
        }
    }

    /// <summary>
    /// On success the screen stays on LoadGame with a 10 second notice, and the list refresh is
    /// queued for the next Update. On failure no refresh is queued, and the exception message is
    /// shown in a modal popup.
    /// </summary>
    private static void DeleteSelectedSave()
    {
        try
        {
            // The file name is read before the delete call, while it still refers to the selection
            // being removed, so the log line names the deleted file.
            string deletedFile = LoadGameMenuSystem.SelectedFileName;
            deletedSaveCacheIndex = LoadGameMenuSystem.DeleteSelectedSaveFile();

            Console.WriteLine("DELETE SAVED GAME SUCCESS: " + deletedFile);


            State = PauseMenuState.LoadGame;
            ShowPauseMenuNotification("Save file deleted. Updating and caching saved games from the filesystem. Please stand by...", 10.0);
            deleteSaveCachePending = true;
        }
        catch (Exception ex)
        {
            Console.WriteLine("DELETE SAVED GAME FAILED: " + ex);
            State = PauseMenuState.LoadGame;
            EngineModalPopup.Show("Delete Saved Game Failed", ex.Message);
        }
    }

    /// <summary>
    /// Testing the text box first means a press inside it only starts a selection. The buttons
    /// below it are checked only when the press is outside the box.
    /// </summary>
    private static void HandleSaveGameClick(int mx, int my)
    {
        if (GetSaveNameTextboxBounds().Contains(mx, my))
        {
            SaveGameMenuSystem.BeginMouseSelection(GetSaveNameCharacterIndex(mx));
            return;
        }

        if (BtnCancelSave.Contains(mx, my))
        {
            SaveGameMenuSystem.SetFocus(SaveGameMenuSystem.SaveGameFocus.Cancel);
            State = PauseMenuState.Main;
        }
        else if (BtnConfirmSave.Contains(mx, my))
        {
            SaveGameMenuSystem.SetFocus(SaveGameMenuSystem.SaveGameFocus.SaveGame);
            HandleSaveGameConfirmation();
        }
    }

    /// <summary>
    /// Invalid names stop here with the validation reason in a popup. A name that matches an
    /// existing file opens the overwrite dialog with Cancel focused. Any other name is written at
    /// once. The catch covers failures from the existence check, because WriteSaveGame handles its
    /// own.
    /// </summary>
    private static void HandleSaveGameConfirmation()
    {
        if (!SaveGameMenuSystem.TryGetValidatedSaveName(out string typedName))
        {
            EngineModalPopup.Show("Invalid Save Name", SaveGameMenuSystem.ValidationReason);
            return;
        }

        try
        {
            if (GameSaveSystem.SaveFileExists(typedName))
            {
                pendingOverwriteSaveName = typedName;
                ResetConfirmationFocus();
                State = PauseMenuState.ConfirmOverwriteSave;
                return;
            }

            WriteSaveGame(typedName);
        }
        catch (Exception ex)
        {
            Console.WriteLine("SAVE GAME FAILED: " + ex);
            EngineModalPopup.Show("Save Game Failed", ex.Message);
        }
    }

    /// <summary>
    /// A successful save returns to Main with a 2 second "Game Saved" notice and remembers the name
    /// for later. A failed save stays on the SaveGame screen, so the name can be changed and tried
    /// again.
    /// </summary>
    private static void WriteSaveGame(string saveName)
    {
        try
        {
            GameSaveSystem.SaveCurrentGame(saveName);
            SaveGameMenuSystem.RememberSuccessfulSaveName(saveName);
            Console.WriteLine("SAVE GAME SUCCESS: " + GameSaveSystem.SaveFilePath);
            State = PauseMenuState.Main;
            ShowPauseMenuNotification("Game Saved", 2.0);
        }
        catch (Exception ex)
        {
            Console.WriteLine("SAVE GAME FAILED: " + ex);
            State = PauseMenuState.SaveGame;
            EngineModalPopup.Show("Save Game Failed", ex.Message);
        }
    }

    /// <summary>
    /// When the previous entry is already cached it is selected at once. Otherwise only the notice
    /// and a direction of 1 are set, and Update does the caching on the next call.
    /// </summary>
    private static void ActivatePreviousLoad()
    {
        if (LoadGameMenuSystem.PreviousSelectionRequiresCaching)
        {
            ShowPauseMenuNotification("Loading and caching saved games from the filesystem. Please stand by...", 10.0);
            pendingLoadGameCacheDirection = 1;
        }
        else
        {
            LoadGameMenuSystem.SelectPrevious();
        }

        PlacementSystem.ClickConsumedThisFrame = true;
    }

    /// <summary>
    /// Mirrors ActivatePreviousLoad, but queues -1 so that Update caches the next window.
    /// </summary>
    private static void ActivateNextLoad()
    {
        if (LoadGameMenuSystem.NextSelectionRequiresCaching)
        {
            ShowPauseMenuNotification("Loading and caching saved games from the filesystem. Please stand by...", 10.0);
            pendingLoadGameCacheDirection = -1;
        }
        else
        {
            LoadGameMenuSystem.SelectNext();
        }

        PlacementSystem.ClickConsumedThisFrame = true;
    }

    /// <summary>
    /// Clicking a button first moves keyboard focus to it and then runs the same action that the
    /// key press would.
    /// </summary>
    private static void HandleLoadGameClick(int mx, int my)
    {
        if (BtnDeleteLoad.Contains(mx, my))
        {
            LoadGameMenuSystem.SetFocus(LoadGameMenuSystem.LoadGameFocus.Delete);

            // With no selection the Delete button only takes focus. The click is not marked as
            // consumed and no dialog opens.
            if (!LoadGameMenuSystem.HasSelection)
                return;

            ResetConfirmationFocus();
            State = PauseMenuState.ConfirmDeleteSave;
            PlacementSystem.ClickConsumedThisFrame = true;
            return;
        }

        if (BtnCancelLoad.Contains(mx, my))
        {
            LoadGameMenuSystem.SetFocus(LoadGameMenuSystem.LoadGameFocus.Cancel);
            State = PauseMenuState.Main;
        }
        else if (BtnPreviousLoad.Contains(mx, my))
        {
            LoadGameMenuSystem.SetFocus(LoadGameMenuSystem.LoadGameFocus.Previous);
            ActivatePreviousLoad();
        }
        else if (BtnNextLoad.Contains(mx, my))
        {
            LoadGameMenuSystem.SetFocus(LoadGameMenuSystem.LoadGameFocus.Next);
            ActivateNextLoad();
        }
        else if (BtnConfirmLoad.Contains(mx, my))
        {
            LoadGameMenuSystem.SetFocus(LoadGameMenuSystem.LoadGameFocus.LoadGame);
            HandleLoadGameConfirmation();
        }
    }

    /// <summary>
    /// The click is marked consumed before any check, so even a rejected load uses up the input.
    /// Checks run in order: no selection, then a stored LoadError, and only then the load itself.
    /// </summary>
    private static void HandleLoadGameConfirmation()
    {
        PlacementSystem.ClickConsumedThisFrame = true;

        if (!LoadGameMenuSystem.HasSelection)
        {
            EngineModalPopup.Show("Load Game", "No Ai Command save files were found.");
            return;
        }

        if (!string.IsNullOrEmpty(LoadGameMenuSystem.LoadError))
        {
            EngineModalPopup.Show("Load Game Failed", LoadGameMenuSystem.LoadError);
            return;
        }

        try
        {
            // CollectorGpsSystem is initialised only after LoadGame returns. If the load throws,
            // the catch below skips it.
            Game.SaveSystem.GameLoadSystem.LoadGame(LoadGameMenuSystem.SelectedSavePath);
            Game.GameSystems.CollectorGpsSystem.Initialize();

            Console.WriteLine("");
            Console.WriteLine("LOAD GAME SUCCESS: " + LoadGameMenuSystem.SelectedSavePath);
            State = PauseMenuState.Main;
            FogModePopup.Show(
                $"Game Loaded - Level {(byte)Core.PlayerPathfindingLevel} Pathfinding Unlocked");
        }
        catch (Exception ex)
        {
            Console.WriteLine("LOAD GAME FAILED: " + ex);
            EngineModalPopup.Show("Load Game Failed", ex.Message);
        }


    }



    /// <summary>
    /// Centres a dialog 210 tall with a width between 320 and 650. For example, a 1280 by 720
    /// viewport gives boxW 650, boxX 315, boxY 255 and btnW (650 - 48 - 16) / 2 = 293. That puts
    /// Yes at x 339 and No at x 648, both at y 395. Below 400 wide the box stays 320 wide, so boxX
    /// goes negative.
    /// </summary>
    public static void UpdateQuitConfirmationLayout(int screenW, int screenH)
    {
        int boxW = System.Math.Min(650, System.Math.Max(320, screenW - 80));


        int boxH = 210;


        int boxX = (screenW - boxW) / 2;
        int boxY = (screenH - boxH) / 2;
        int outerPad = 24;
        int gap = 16;
        int btnW = (boxW - outerPad * 2 - gap) / 2;
        int btnY = boxY + boxH - 70;

        BtnConfirmQuitYes = new IntRect(boxX + outerPad, btnY, btnW, 42);
        BtnConfirmQuitNo = new IntRect(boxX + outerPad + btnW + gap, btnY, btnW, 42);
    }

    /// <summary>
    /// Uses the same geometry as the quit dialog. The confirm button is on the left and cancel on
    /// the right.
    /// </summary>
    public static void UpdateOverwriteSaveConfirmationLayout(int screenW, int screenH)
    {
        int boxW = System.Math.Min(650, System.Math.Max(320, screenW - 80));


        int boxH = 210;


        int boxX = (screenW - boxW) / 2;
        int boxY = (screenH - boxH) / 2;
        int outerPad = 24;
        int gap = 16;
        int btnW = (boxW - outerPad * 2 - gap) / 2;
        int btnY = boxY + boxH - 70;

        BtnConfirmOverwriteSave = new IntRect(boxX + outerPad, btnY, btnW, 42);
        BtnCancelOverwriteSave  = new IntRect(boxX + outerPad + btnW + gap, btnY, btnW, 42);
    }

    /// <summary>
    /// Uses the same geometry as the other two dialogs, with delete on the left and cancel on the
    /// right.
    /// </summary>
    public static void UpdateDeleteSaveConfirmationLayout(int screenW, int screenH)
    {
        int boxW = System.Math.Min(650, System.Math.Max(320, screenW - 80));


        int boxH = 210;


        int boxX = (screenW - boxW) / 2;
        int boxY = (screenH - boxH) / 2;
        int outerPad = 24;
        int gap = 16;
        int btnW = (boxW - outerPad * 2 - gap) / 2;
        int btnY = boxY + boxH - 70;

        BtnConfirmDeleteSave = new IntRect(boxX + outerPad, btnY, btnW, 42);
        BtnCancelDeleteSave = new IntRect(boxX + outerPad + btnW + gap, btnY, btnW, 42);
    }

    /// <summary>
    /// Shared by keyboard activation and mouse clicks, so both always lead to the same result.
    /// </summary>
    private static void ActivateFocusedMainMenuControl()
    {
        switch (FocusedMainMenuControl)
        {
            case MainMenuFocus.Resume:
                Hide();
                PlacementSystem.ClickConsumedThisFrame = true;
                break;

            case MainMenuFocus.NewGame:
                // Only raises the request flag on Core. Neither the menu state nor the pause state
                // is changed here.
                Core.NewGameRequested = true;
                PlacementSystem.ClickConsumedThisFrame = true;
                break;

            case MainMenuFocus.SaveGame:
                SaveGameMenuSystem.Open();
                // A screenshot capture is requested together with opening the save screen.
                Game.SaveSystem.SaveGameScreenshotSystem.RequestCapture();
                State = PauseMenuState.SaveGame;
                PlacementSystem.ClickConsumedThisFrame = true;
                break;

            case MainMenuFocus.LoadGame:
                // Does not switch State yet. The load screen opens on the next Update, after the
                // list has been cached.
                ShowPauseMenuNotification("Loading and caching saved games from the filesystem. Please stand by...", 10.0);
                loadGameCachePending = true;
                PlacementSystem.ClickConsumedThisFrame = true;
                break;

            case MainMenuFocus.Settings:
                SettingsMenuSystem.Open();
                State = PauseMenuState.Settings;
                PlacementSystem.ClickConsumedThisFrame = true;
                break;

            case MainMenuFocus.Help:
                State = PauseMenuState.Help;
                PlacementSystem.ClickConsumedThisFrame = true;
                break;

            case MainMenuFocus.Quit:
                // The quit dialog always opens with Cancel focused, so a quick Enter or Space does
                // not exit.
                ResetConfirmationFocus();
                State = PauseMenuState.ConfirmQuit;
                PlacementSystem.ClickConsumedThisFrame = true;
                break;
        }
    }

    /// <summary>
    /// Moves focus to the clicked button before activating it, so keyboard navigation afterwards
    /// starts from that button. A click in the gaps between buttons does nothing.
    /// </summary>
    private static void HandleMainMenuClick(int mx, int my)
    {
        if (BtnResume.Contains(mx, my))
        {
            SetMainMenuFocus(MainMenuFocus.Resume);
            ActivateFocusedMainMenuControl();
            return;
        }

        if (BtnNewGame.Contains(mx, my))
        {
            SetMainMenuFocus(MainMenuFocus.NewGame);
            ActivateFocusedMainMenuControl();
            return;
        }

        if (BtnSaveGame.Contains(mx, my))
        {
            SetMainMenuFocus(MainMenuFocus.SaveGame);
            ActivateFocusedMainMenuControl();
            return;
        }

        if (BtnLoadGame.Contains(mx, my))
        {
            SetMainMenuFocus(MainMenuFocus.LoadGame);
            ActivateFocusedMainMenuControl();
            return;
        }

        if (BtnSettings.Contains(mx, my))
        {
            SetMainMenuFocus(MainMenuFocus.Settings);
            ActivateFocusedMainMenuControl();
            return;
        }

        if (BtnHelp.Contains(mx, my))
        {
            SetMainMenuFocus(MainMenuFocus.Help);
            ActivateFocusedMainMenuControl();
            return;
        }

        if (BtnQuit.Contains(mx, my))
        {
            SetMainMenuFocus(MainMenuFocus.Quit);
            ActivateFocusedMainMenuControl();
            return;
        }
    }
}
