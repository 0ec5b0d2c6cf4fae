/*
 * Drives a tabbed settings panel entirely through static state. UpdateLayout computes every
 * rectangle into ControlBounds, and both mouse clicks (HandleClick) and keyboard navigation
 * (UpdateKeyboardNavigation) end up in the same per-tab handlers, which step, toggle or cycle a
 * value in Settings.Current. Each handler writes the new value in memory first, persists it with
 * Settings.PersistValue, and restores the old value and shows a popup if that throws. Per-frame
 * callers must also run UpdateNumericMouseRepeat, UpdateAudioSliderDrag and
 * UpdateKeyBindingCapture, which continue gestures a click started: held arrows, slider drags and
 * key capture. Layout must run before any hit test or focus lookup, because whether a control is
 * available depends on ControlBounds.
 */
using MyFourthGame.Engine.Audio;
using MyFourthGame.Engine.Cameras;
using MyFourthGame.Engine.Configuration;
using MyFourthGame.Engine.Input;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Game.GameObjects;
using MyFourthGame.Game.GameSystems;
using IntRect = MyFourthGame.Engine.Math.IntRect;

namespace MyFourthGame.Engine.UI;

public static class SettingsMenuSystem
{
    /// <summary>
    /// Identifies every focusable element across all four tabs. Member order matters:
    /// HandleControlsClick treats every member from MoveUp onward as a key binding. The binding
    /// members' names also serve as the persisted keys under the KeyBindings section and as the
    /// strings IsCapturingKeyBindingSetting compares, so renaming one changes what is read and
    /// written.
    /// </summary>
    public enum SettingControlId
    {
        GameSpeedMultiplier,
        MaxBots,
        PlayerStartingStarCredits,
        AiStartingStarCredits,
        MaxStars,
        BotSpawnInterval,
        RefineryBotSpawnCount,
        StarSpawnInterval,
        StarSpawnDeadZone,
        MinClusterStars,
        MaxClusterStarsExclusive,
        ClusterInnerRadius,
        ClusterOuterRadius,
        HarvesterFieldMemory,
        BaseMovementSpeed,
        PlayerSpeedBoost,
        PlayerVisionRadius,
        ArcherTowerRange,
        FriendlyFire,
        WorldWidth,
        WorldHeight,
        TerrainHealInterval,
        AboveGroundSlowdown,
        BelowGroundSlowdown,
        CraterBiomeSize,
        CraterBiomeIntensity,
        FogMode,
        FogSelfHealSeconds,
        DebugDrawChunks,
        DebugDrawLOS,
        ShowCollisionBounds,
        StartFullscreen,
        MenuTheme,
        FullscreenMode,
        LogicalWidth,
        LogicalHeight,
        PostFxBrightness,
        MinimapBrightnessBoost,
        MinimapUpdateRate,
        MinHealthBarZoom,
        CameraMode,
        CameraPriority,
        CameraFollow,
        PreventCameraReturnWhileMinimapHeld,
        EdgeScrollSpeed,
        CameraSnapThreshold,
        MasterVolume,
        MusicVolume,
        SfxVolume,
        UnitVoiceVolume,
        /// <summary>
        /// Key-binding members start here. RestoreDefaults and Ok come after them in the enum but
        /// never get an entry in ControlBounds, which is what keeps HandleControlsClick from
        /// treating them as bindings.
        /// </summary>
        MoveUp,
        MoveDown,
        MoveLeft,
        MoveRight,
        SpeedBoost,
        FreezeBots,
        MeleeKill,
        DestroyTerrain,
        DropBomb,
        ToggleHUD,
        ToggleMapEditor,
        ToggleFPS,
        PauseGame,
        CameraModeCentered,
        CameraModeFreeRoam,
        FogCycle,
        FogToggle,
        /// <summary>
        /// Footer buttons. Their rectangles live in RestoreDefaultsButtonBounds and OkButtonBounds
        /// rather than ControlBounds, and they count as available on every tab.
        /// </summary>
        RestoreDefaults,
        Ok,
    }

    /// <summary>
    /// Layout metrics in pixels. OuterMargin and ControlGap are also passed as step and limit
    /// arguments in HandleGeneralControlClick: BaseMovementSpeed steps by 10 with a floor of 20,
    /// and world sizes step by 20. Changing these constants therefore also changes those setting
    /// ranges.
    /// </summary>
    private const int OuterMargin = 20;
    private const int PanelMaximumWidth = 1100;
    private const int PanelMaximumHeight = 760;
    private const int PanelPadding = 24;
    private const int TitleHeight = 58;
    private const int TabHeight = 48;
    private const int FooterHeight = 78;
    private const int ControlGap = 10;
    /// <summary>
    /// Slider currently held by the mouse. It is set when a slider is pressed and cleared by
    /// UpdateAudioSliderDrag once the button is released, which is also when the value is
    /// persisted.
    /// </summary>
    private static SettingControlId? DraggingAudioSlider;
    /// <summary>
    /// Keyboard repeat state for Left/Right on a focused audio slider: which arrow is held, when
    /// the hold started and when the last step fired. KeyCode.None means no repeat is in progress.
    /// </summary>
    private static KeyCode repeatingAudioArrowKey = KeyCode.None;
    private static long repeatingAudioArrowStartedMilliseconds;
    private static long repeatingAudioArrowLastMilliseconds;
    /// <summary>
    /// The first step fires on the press, the second after 400 ms, then one every 40 ms. At 0.01
    /// per step, a held key sweeps the full 0 to 1 range in roughly 4.3 seconds when frames arrive
    /// often enough.
    /// </summary>
    private const long AudioArrowRepeatInitialDelayMilliseconds = 400L;
    private const long AudioArrowRepeatIntervalMilliseconds = 40L;
    /// <summary>
    /// Mouse press-and-hold repeat on a numeric arrow. The tab is recorded so that switching tabs
    /// ends the repeat. The direction is recorded so that sliding the pointer onto the opposite
    /// arrow or the middle third stops the repeat instead of reversing it.
    /// </summary>
    private static SettingControlId? RepeatingNumericControl;
    private static SettingsMenuTab RepeatingNumericTab;
    private static int RepeatingNumericDirection;
    private static long RepeatingNumericStartedMilliseconds;
    private static long RepeatingNumericLastMilliseconds;
    /// <summary>
    /// Repeat starts 450 ms after the press. It then fires every 240 ms until the button has been
    /// held 1.5 s, every 140 ms until 3 s, and every 70 ms after that.
    /// </summary>
    private const long NumericRepeatInitialDelayMilliseconds = 450L;
    private const long NumericRepeatSlowIntervalMilliseconds = 240L;
    private const long NumericRepeatMediumIntervalMilliseconds = 140L;
    private const long NumericRepeatFastIntervalMilliseconds = 70L;
    /// <summary>
    /// Hit rectangles for every non-footer control on all tabs, keyed by id. Controls of different
    /// tabs share the same screen area, so having a rectangle never means a control is on screen;
    /// callers must also check the selected tab.
    /// </summary>
    private static readonly Dictionary<SettingControlId, IntRect> ControlBounds = new();
    /// <summary>
    /// Tab and arrow-key navigation order for the General tab: left column top to bottom, then
    /// right column top to bottom, then the footer buttons. The order also breaks ties in
    /// MoveSpatialFocus, because the first equally scored candidate wins.
    /// </summary>
    private static readonly SettingControlId[] GeneralFocusOrder =
    {
        SettingControlId.GameSpeedMultiplier, SettingControlId.MaxBots, SettingControlId.PlayerStartingStarCredits,
        SettingControlId.AiStartingStarCredits, SettingControlId.MaxStars, SettingControlId.BotSpawnInterval,
        SettingControlId.RefineryBotSpawnCount, SettingControlId.StarSpawnInterval, SettingControlId.StarSpawnDeadZone,
        SettingControlId.MinClusterStars, SettingControlId.MaxClusterStarsExclusive, SettingControlId.ClusterInnerRadius,
        SettingControlId.ClusterOuterRadius, SettingControlId.HarvesterFieldMemory, SettingControlId.BaseMovementSpeed,
        SettingControlId.PlayerSpeedBoost, SettingControlId.PlayerVisionRadius, SettingControlId.WorldWidth,
        SettingControlId.WorldHeight, SettingControlId.TerrainHealInterval, SettingControlId.AboveGroundSlowdown,
        SettingControlId.BelowGroundSlowdown, SettingControlId.CraterBiomeSize, SettingControlId.CraterBiomeIntensity,
        SettingControlId.FogMode, SettingControlId.FogSelfHealSeconds, SettingControlId.ArcherTowerRange,
        SettingControlId.FriendlyFire, SettingControlId.DebugDrawChunks, SettingControlId.DebugDrawLOS,
        SettingControlId.ShowCollisionBounds, SettingControlId.RestoreDefaults, SettingControlId.Ok
    };
    /// <summary>
    /// Graphics order. FullscreenMode and LogicalWidth/LogicalHeight are filtered out of navigation
    /// depending on StartFullscreen, so only one of those groups is reachable at a time.
    /// </summary>
    private static readonly SettingControlId[] GraphicsFocusOrder =
    {
        SettingControlId.MenuTheme, SettingControlId.StartFullscreen, SettingControlId.FullscreenMode, SettingControlId.LogicalWidth,
        SettingControlId.LogicalHeight, SettingControlId.PostFxBrightness,
        SettingControlId.MinimapBrightnessBoost, SettingControlId.MinimapUpdateRate, SettingControlId.MinHealthBarZoom,
        SettingControlId.CameraMode, SettingControlId.EdgeScrollSpeed, SettingControlId.CameraSnapThreshold,
        SettingControlId.CameraPriority, SettingControlId.CameraFollow, SettingControlId.PreventCameraReturnWhileMinimapHeld,
        SettingControlId.RestoreDefaults, SettingControlId.Ok
    };
    private static readonly SettingControlId[] AudioFocusOrder =
    {
        SettingControlId.MasterVolume, SettingControlId.MusicVolume, SettingControlId.SfxVolume, SettingControlId.UnitVoiceVolume,
        SettingControlId.RestoreDefaults, SettingControlId.Ok
    };
    private static readonly SettingControlId[] ControlsFocusOrder =
    {
        SettingControlId.MoveUp, SettingControlId.MoveDown, SettingControlId.MoveLeft, SettingControlId.MoveRight,
        SettingControlId.SpeedBoost, SettingControlId.FreezeBots, SettingControlId.MeleeKill, SettingControlId.DestroyTerrain,
        SettingControlId.DropBomb, SettingControlId.ToggleHUD, SettingControlId.ToggleMapEditor, SettingControlId.ToggleFPS,
        SettingControlId.PauseGame, SettingControlId.CameraModeCentered, SettingControlId.CameraModeFreeRoam,
        SettingControlId.FogCycle, SettingControlId.FogToggle, SettingControlId.RestoreDefaults, SettingControlId.Ok
    };
    /// <summary>
    /// Last focused control per tab, seeded with each tab's first control. SetFocus updates it on
    /// every focus change, so returning to a tab restores where the player left off.
    /// </summary>
    private static readonly Dictionary<SettingsMenuTab, SettingControlId> RememberedFocusByTab = new()
    {
        [SettingsMenuTab.General] = SettingControlId.GameSpeedMultiplier,
        [SettingsMenuTab.Graphics] = SettingControlId.MenuTheme,
        [SettingsMenuTab.Audio] = SettingControlId.MasterVolume,
        [SettingsMenuTab.Controls] = SettingControlId.MoveUp
    };
    /// <summary>
    /// Binding whose new key is being waited for. While it is non-null the menu is in capture mode,
    /// until UpdateKeyBindingCapture sees Escape, a mouse button or a key.
    /// </summary>
    private static SettingControlId? CapturingKeyBinding;

    /// <summary>
    /// Changed only through SelectTab, so that focus, editor, drag and repeat state are reset
    /// together with it.
    /// </summary>
    public static SettingsMenuTab SelectedTab { get; private set; } = SettingsMenuTab.General;
    public static SettingControlId FocusedControl { get; private set; } = SettingControlId.GameSpeedMultiplier;

    /// <summary>
    /// Recomputed by UpdateLayout and public for callers outside this class. The five
    /// single-control properties below copy entries of ControlBounds as of the last layout.
    /// </summary>
    public static IntRect PanelBounds { get; private set; }
    public static IntRect GeneralTabBounds { get; private set; }
    public static IntRect GraphicsTabBounds { get; private set; }
    public static IntRect AudioTabBounds { get; private set; }
    public static IntRect ControlsTabBounds { get; private set; }
    public static IntRect ContentBounds { get; private set; }
    public static IntRect RestoreDefaultsButtonBounds { get; private set; }
    public static IntRect OkButtonBounds { get; private set; }
    public static IntRect FriendlyFireControlBounds { get; private set; }
    public static IntRect FogModeControlBounds { get; private set; }
    public static IntRect CameraFollowControlBounds { get; private set; }
    public static IntRect MenuThemeControlBounds { get; private set; }
    public static IntRect FullscreenModeControlBounds { get; private set; }
    public static bool IsCapturingKeyBinding => CapturingKeyBinding.HasValue;
    /// <summary>
    /// Compares against the enum member's name exactly and case-sensitively, so key must be spelled
    /// like a binding member, for example "MoveUp".
    /// </summary>
    public static bool IsCapturingKeyBindingSetting(string key) =>
        CapturingKeyBinding.HasValue && string.Equals(CapturingKeyBinding.Value.ToString(), key, StringComparison.Ordinal);

    public static void Open()
    {
        // Layout must come first. Before ControlBounds is filled, only RestoreDefaults and Ok
        // count as available, so restoring focus would fall back to the footer.
        UpdateLayout(Core.ViewportWidth, Core.ViewportHeight);
        RestoreRememberedFocus();
    }

    /// <summary>
    /// Handles one frame of keyboard input and returns true when a key was consumed, so the caller
    /// can skip its own handling. Checks run in priority order: Ctrl+Tab cycles tabs, an Enter that
    /// finished a numeric edit is swallowed, any open edit is committed before navigation, Tab
    /// cycles focus, Up/Down move focus spatially, Left/Right adjust a slider or move spatially,
    /// and Enter or Space activate the focused control.
    /// </summary>
    public static bool UpdateKeyboardNavigation(bool wasEditingNumericValue)
    {
        bool ctrlDown =
            InputManager.IsKeyDown(KeyCode.LeftCtrl)
            || InputManager.IsKeyDown(KeyCode.RightCtrl);
        bool shiftDown =
            InputManager.IsKeyDown(KeyCode.LeftShift)
            || InputManager.IsKeyDown(KeyCode.RightShift);
        bool tabPressed = InputManager.WasKeyJustPressed(KeyCode.Tab);

        if (ctrlDown && tabPressed)
        {
            // A pending numeric edit must be committed before leaving the tab. If the commit
            // fails, the tab stays put and the key is still reported as consumed.
            if (SettingsNumericEditor.IsEditing && !SettingsNumericEditor.Commit())
                return true;

            CycleTab(shiftDown);
            return true;
        }

        // When the caller reports that this frame's Enter finished a numeric edit, the Enter is
        // swallowed here. Otherwise it would fall through to ActivateFocusedControl and reopen the
        // editor on the same control.
        if (wasEditingNumericValue
            && (InputManager.WasKeyJustPressed(KeyCode.Enter)
                || InputManager.WasKeyJustPressed(KeyCode.KeypadEnter)))
        {
            return true;
        }

        bool plainTab = !ctrlDown && tabPressed;
        bool directionPressed =
            InputManager.WasKeyJustPressed(KeyCode.Up)
            || InputManager.WasKeyJustPressed(KeyCode.Down)
            || InputManager.WasKeyJustPressed(KeyCode.Left)
            || InputManager.WasKeyJustPressed(KeyCode.Right);
        // Navigation keys first try to commit the open edit. A failed commit keeps focus where it
        // is, so the rejected text can be corrected.
        if ((plainTab || directionPressed)
            && SettingsNumericEditor.IsEditing
            && !SettingsNumericEditor.Commit())
        {
            return true;
        }

        if (plainTab)
        {
            MoveSequentialFocus(shiftDown);
            return true;
        }

        if (InputManager.WasKeyJustPressed(KeyCode.Up))
        {
            MoveSpatialFocus(0, -1);
            return true;
        }

        if (InputManager.WasKeyJustPressed(KeyCode.Down))
        {
            MoveSpatialFocus(0, 1);
            return true;
        }

        // On a focused audio slider, Left/Right use press-and-hold repeat and step the volume.
        // Left is tested first, so while both arrows are held only Left takes effect.
        if (SelectedTab == SettingsMenuTab.Audio && IsAudioSliderControl(FocusedControl))
        {
            if (ShouldRepeatAudioArrow(KeyCode.Left))
            {
                HandleAudioHorizontalNavigation(-1);
                return true;
            }

            if (ShouldRepeatAudioArrow(KeyCode.Right))
            {
                HandleAudioHorizontalNavigation(1);
                return true;
            }
        }
        else
        {
            // Any other focus drops the slider repeat state, so a later return to a slider starts
            // with a fresh initial delay.
            ResetAudioArrowRepeat();

            if (InputManager.WasKeyJustPressed(KeyCode.Left))
            {
                // On the Audio tab the only other focusable controls are the footer buttons, so
                // Left/Right switch between RestoreDefaults and Ok instead of running a spatial
                // search.
                if (SelectedTab == SettingsMenuTab.Audio)
                    HandleAudioHorizontalNavigation(-1);
                else
                    MoveSpatialFocus(-1, 0);

                return true;
            }

            if (InputManager.WasKeyJustPressed(KeyCode.Right))
            {
                if (SelectedTab == SettingsMenuTab.Audio)
                    HandleAudioHorizontalNavigation(1);
                else
                    MoveSpatialFocus(1, 0);

                return true;
            }
        }

        // Enter, keypad Enter and Space all act like clicking the focused control.
        if (InputManager.WasKeyJustPressed(KeyCode.Enter)
            || InputManager.WasKeyJustPressed(KeyCode.KeypadEnter)
            || InputManager.WasKeyJustPressed(KeyCode.Space))
        {
            ActivateFocusedControl();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Steps to the neighbouring tab and wraps around. It relies on the tab enum values running
    /// from 0 to count-1: with four tabs, going backwards from index 0 gives (0 - 1 + 4) % 4 = 3.
    /// </summary>
    private static void CycleTab(bool backwards)
    {
        int tabCount = Enum.GetValues<SettingsMenuTab>().Length;
        int delta = backwards ? -1 : 1;
        int nextTabIndex = ((int)SelectedTab + delta + tabCount) % tabCount;
        SelectTab((SettingsMenuTab)nextTabIndex);
    }

    /// <summary>
    /// Saves the current focus for the old tab before SelectedTab changes. It then discards any
    /// open numeric edit and clears key capture, slider drag and mouse repeat, since each belongs
    /// to a control on the tab being left.
    /// </summary>
    private static void SelectTab(SettingsMenuTab tab)
    {
        RememberFocusedControl();
        SelectedTab = tab;
        SettingsNumericEditor.Cancel();
        CapturingKeyBinding = null;
        if (DraggingAudioSlider.HasValue)
            PersistAudioSlider(DraggingAudioSlider.Value);
        DraggingAudioSlider = null;
        StopNumericMouseRepeat();
        RestoreRememberedFocus();
    }

    /// <summary>
    /// Only a control that is actually available on the current tab is remembered. A stale focus,
    /// such as a control hidden by a StartFullscreen change, therefore does not overwrite the saved
    /// one.
    /// </summary>
    private static void RememberFocusedControl()
    {
        if (IsControlAvailableOnTab(FocusedControl, SelectedTab))
            RememberedFocusByTab[SelectedTab] = FocusedControl;
    }

    /// <summary>
    /// Restores the saved focus for the selected tab and falls back to the first available control.
    /// Example: FullscreenMode was remembered on Graphics but StartFullscreen is now off, so focus
    /// goes to MenuTheme. The list always contains RestoreDefaults and Ok, so index 0 exists.
    /// </summary>
    private static void RestoreRememberedFocus()
    {
        SettingControlId restored = RememberedFocusByTab[SelectedTab];
        if (!IsControlAvailableOnTab(restored, SelectedTab))
            restored = GetAvailableFocusOrder()[0];

        SetFocus(restored);
    }

    /// <summary>
    /// The only place focus changes; it also records the control as the tab's remembered focus.
    /// </summary>
    private static void SetFocus(SettingControlId control)
    {
        FocusedControl = control;
        RememberedFocusByTab[SelectedTab] = control;
    }

    /// <summary>
    /// Tab/Shift+Tab movement through the filtered order, with wraparound. If the focused control
    /// is no longer in the list it is treated as index 0, so the next step lands on the second
    /// entry, or on the last entry when going backwards.
    /// </summary>
    private static void MoveSequentialFocus(bool backwards)
    {
        List<SettingControlId> focusOrder = GetAvailableFocusOrder();
        int currentIndex = focusOrder.IndexOf(FocusedControl);
        if (currentIndex < 0)
            currentIndex = 0;

        int delta = backwards ? -1 : 1;
        int nextIndex = (currentIndex + delta + focusOrder.Count) % focusOrder.Count;
        SetFocus(focusOrder[nextIndex]);
    }

    /// <summary>
    /// Returns true when a keyboard step should fire this frame for the given arrow. A fresh press,
    /// or switching from the other arrow, fires at once and restarts the timer. After that, the key
    /// must have been held for the initial delay and the interval since the last step must have
    /// passed. Example: a press at t=0 fires, then steps follow at 400, 440, 480 ms and so on.
    /// </summary>
    private static bool ShouldRepeatAudioArrow(KeyCode key)
    {
        bool keyDown = InputManager.IsKeyDown(key);
        bool justPressed = InputManager.WasKeyJustPressed(key);
        long now = Environment.TickCount64;

        // Releasing the tracked key resets the state. Releasing the other key leaves the state
        // alone, so the held one keeps repeating.
        if (!keyDown)
        {
            if (repeatingAudioArrowKey == key)
                ResetAudioArrowRepeat();

            return false;
        }

        if (key == KeyCode.Right && InputManager.IsKeyDown(KeyCode.Left))
            return false;

        if (justPressed || repeatingAudioArrowKey != key)
        {
            repeatingAudioArrowKey = key;
            repeatingAudioArrowStartedMilliseconds = now;
            repeatingAudioArrowLastMilliseconds = now;
            return true;
        }

        if (now - repeatingAudioArrowStartedMilliseconds < AudioArrowRepeatInitialDelayMilliseconds)
            return false;

        if (now - repeatingAudioArrowLastMilliseconds < AudioArrowRepeatIntervalMilliseconds)
            return false;

        repeatingAudioArrowLastMilliseconds = now;
        return true;
    }

    private static void ResetAudioArrowRepeat()
    {
        repeatingAudioArrowKey = KeyCode.None;
        repeatingAudioArrowStartedMilliseconds = 0;
        repeatingAudioArrowLastMilliseconds = 0;
    }

    /// <summary>
    /// Left/Right on the Audio tab. Between the footer buttons, Right moves from RestoreDefaults to
    /// Ok and Left moves back; the opposite direction at either end does nothing. On a slider it
    /// steps the value instead of moving focus.
    /// </summary>
    private static void HandleAudioHorizontalNavigation(int direction)
    {
        if (FocusedControl == SettingControlId.RestoreDefaults)
        {
            if (direction > 0)
                SetFocus(SettingControlId.Ok);

            return;
        }

        if (FocusedControl == SettingControlId.Ok)
        {
            if (direction < 0)
                SetFocus(SettingControlId.RestoreDefaults);

            return;
        }

        if (IsAudioSliderControl(FocusedControl))
            ChangeFocusedAudioSlider(direction);
    }

    /// <summary>
    /// The four volume controls; only these step with the keyboard and can be dragged.
    /// </summary>
    private static bool IsAudioSliderControl(SettingControlId control) =>
        control is SettingControlId.MasterVolume
            or SettingControlId.MusicVolume
            or SettingControlId.SfxVolume
            or SettingControlId.UnitVoiceVolume;

    /// <summary>
    /// Steps the focused slider by 0.01 within 0 to 1 and rounds to two decimals, so repeated steps
    /// do not drift: 0.5 becomes 0.51. At either end the clamped value equals the old one, and
    /// nothing is written or persisted.
    /// </summary>
    private static void ChangeFocusedAudioSlider(int direction)
    {
        float previousValue = GetAudioSliderValue(FocusedControl);
        float updatedValue = MathF.Round(
            System.Math.Clamp(previousValue + direction * 0.01f, 0.0f, 1.0f),
            2);
        if (updatedValue == previousValue)
            return;

        SetAudioSliderValue(FocusedControl, updatedValue);
        PersistAudioSlider(FocusedControl);
    }

    /// <summary>
    /// Reads the stored volume for a slider id; any other id yields 0.
    /// </summary>
    private static float GetAudioSliderValue(SettingControlId slider)
    {
        switch (slider)
        {
            case SettingControlId.MasterVolume:
                return Settings.Current.Audio.MasterVolume;
            case SettingControlId.MusicVolume:
                return Settings.Current.Audio.MusicVolume;
            case SettingControlId.SfxVolume:
                return Settings.Current.Audio.SfxVolume;
            case SettingControlId.UnitVoiceVolume:
                return Settings.Current.Audio.UnitVoiceVolume;
            default:
                return 0.0f;
        }
    }

    /// <summary>
    /// Only the master volume is pushed to SoundManager immediately; the other three are just
    /// stored in Settings.Current.
    /// </summary>
    private static void SetAudioSliderValue(SettingControlId slider, float value)
    {
        switch (slider)
        {
            case SettingControlId.MasterVolume:
                Settings.Current.Audio.MasterVolume = value;
                SoundManager.SetMasterVolume(value);
                break;
            case SettingControlId.MusicVolume:
                Settings.Current.Audio.MusicVolume = value;
                break;
            case SettingControlId.SfxVolume:
                Settings.Current.Audio.SfxVolume = value;
                break;
            case SettingControlId.UnitVoiceVolume:
                Settings.Current.Audio.UnitVoiceVolume = value;
                break;
        }
    }

    /// <summary>
    /// Arrow-key focus search. It measures from the focused control's center to each available
    /// candidate's center and keeps only candidates strictly on the requested side. Each is scored
    /// as distance along the direction plus three times the sideways offset, so a control in the
    /// same column beats a nearer one off to the side. If nothing lies in that direction, focus
    /// stays put.
    /// </summary>
    private static void MoveSpatialFocus(int directionX, int directionY)
    {
        // Without bounds, for example before the first layout, there is no center to measure from,
        // so the key does nothing.
        if (!TryGetControlBounds(FocusedControl, out IntRect focusedBounds))
            return;

        float currentX = focusedBounds.X + focusedBounds.Width * 0.5f;
        float currentY = focusedBounds.Y + focusedBounds.Height * 0.5f;
        SettingControlId nextControl = FocusedControl;
        float bestScore = float.MaxValue;

        foreach (SettingControlId candidate in GetAvailableFocusOrder())
        {
            if (candidate == FocusedControl || !TryGetControlBounds(candidate, out IntRect bounds))
                continue;

            float centerX = bounds.X + bounds.Width * 0.5f;
            float centerY = bounds.Y + bounds.Height * 0.5f;
            float deltaX = centerX - currentX;
            float deltaY = centerY - currentY;

            // These are strict half-plane tests: a candidate level with the focused control (a
            // delta of exactly 0) is never picked for that direction.
            if (directionX < 0 && deltaX >= 0.0f)
                continue;

            if (directionX > 0 && deltaX <= 0.0f)
                continue;

            if (directionY < 0 && deltaY >= 0.0f)
                continue;

            if (directionY > 0 && deltaY <= 0.0f)
                continue;

            // Example moving down from a center at (800, 300): a control at (800, 327) scores 27,
            // while one at (1100, 310) scores 10 + 300 * 3 = 910, so the one directly below is
            // chosen.
            float primaryDistance = directionX != 0 ? MathF.Abs(deltaX) : MathF.Abs(deltaY);
            float alignmentDistance = directionX != 0 ? MathF.Abs(deltaY) : MathF.Abs(deltaX);
            float score = primaryDistance + alignmentDistance * 3.0f;

            // Using >= keeps the earliest candidate in focus order on a tie.
            if (score >= bestScore)
                continue;

            bestScore = score;
            nextControl = candidate;
        }

        if (nextControl != FocusedControl)
            SetFocus(nextControl);
    }

    /// <summary>
    /// Footer buttons run their actions directly. Any other control except an audio slider is
    /// activated by feeding its center point to the selected tab's click handler. For numeric controls the center falls in
    /// the middle third, which opens the text editor rather than stepping the value; toggles toggle
    /// and key bindings start capture.
    /// </summary>
    private static void ActivateFocusedControl()
    {
        if (FocusedControl == SettingControlId.RestoreDefaults)
        {
            RestoreSelectedTabDefaults();
            return;
        }

        if (FocusedControl == SettingControlId.Ok)
        {
            ConfirmAndClose();
            return;
        }

        if (!TryGetControlBounds(FocusedControl, out IntRect bounds))
            return;

        int clickX = bounds.X + bounds.Width / 2;
        int clickY = bounds.Y + bounds.Height / 2;

        switch (SelectedTab)
        {
            case SettingsMenuTab.General:
                HandleGeneralControlClick(clickX, clickY);
                break;
            case SettingsMenuTab.Graphics:
                HandleGraphicsControlClick(clickX, clickY);
                break;
            case SettingsMenuTab.Audio:
                if (!IsAudioSliderControl(FocusedControl))
                    HandleAudioControlClick(clickX, clickY);
                break;
            case SettingsMenuTab.Controls:
                HandleControlsClick(clickX, clickY);
                break;
        }
    }

    /// <summary>
    /// Builds a fresh list of the selected tab's focus order minus the controls that are currently
    /// unavailable. RestoreDefaults and Ok are always kept, so the list is never empty.
    /// </summary>
    private static List<SettingControlId> GetAvailableFocusOrder()
    {
        SettingControlId[] controls = SelectedTab switch
        {
            SettingsMenuTab.General => GeneralFocusOrder,
            SettingsMenuTab.Graphics => GraphicsFocusOrder,
            SettingsMenuTab.Audio => AudioFocusOrder,
            SettingsMenuTab.Controls => ControlsFocusOrder,
            _ => GeneralFocusOrder
        };

        List<SettingControlId> availableControls = new(controls.Length);
        for (int index = 0; index < controls.Length; index++)
        {
            if (IsControlAvailableOnTab(controls[index], SelectedTab))
                availableControls.Add(controls[index]);
        }

        return availableControls;
    }

    /// <summary>
    /// A control is available when it belongs to the tab's order and, for the display-size group,
    /// matches StartFullscreen: FullscreenMode only while StartFullscreen is on,
    /// LogicalWidth/LogicalHeight only while it is off. Every other control also needs a
    /// ControlBounds entry, so only the footer is available until UpdateLayout has run.
    /// </summary>
    private static bool IsControlAvailableOnTab(SettingControlId control, SettingsMenuTab tab)
    {
        if (control == SettingControlId.RestoreDefaults || control == SettingControlId.Ok)
            return true;

        SettingControlId[] tabControls = tab switch
        {
            SettingsMenuTab.General => GeneralFocusOrder,
            SettingsMenuTab.Graphics => GraphicsFocusOrder,
            SettingsMenuTab.Audio => AudioFocusOrder,
            SettingsMenuTab.Controls => ControlsFocusOrder,
            _ => GeneralFocusOrder
        };

        if (Array.IndexOf(tabControls, control) < 0)
            return false;

        if (control == SettingControlId.FullscreenMode)
            return Settings.Current.Display.StartFullscreen;

        if (control == SettingControlId.LogicalWidth || control == SettingControlId.LogicalHeight)
            return !Settings.Current.Display.StartFullscreen;

        return ControlBounds.ContainsKey(control);
    }

    /// <summary>
    /// Footer buttons are answered from their own properties and always succeed. Everything else
    /// succeeds only once layout has added it to ControlBounds.
    /// </summary>
    public static bool TryGetControlBounds(SettingControlId control, out IntRect bounds)
    {
        if (control == SettingControlId.RestoreDefaults)
        {
            bounds = RestoreDefaultsButtonBounds;
            return true;
        }

        if (control == SettingControlId.Ok)
        {
            bounds = OkButtonBounds;
            return true;
        }

        return ControlBounds.TryGetValue(control, out bounds);
    }

    public static bool TryGetFocusedControlBounds(out IntRect bounds) =>
        TryGetControlBounds(FocusedControl, out bounds);

    /// <summary>
    /// Centers the panel in the viewport, derives the tab strip, content area and footer from it,
    /// then rebuilds every control rectangle. Example at 1920x1080: the panel is 1100x760 at (410,
    /// 160), the content area starts at x 434, y 276 with width 1052, and the footer buttons sit at
    /// y 856.
    /// </summary>
    public static void UpdateLayout(int screenWidth, int screenHeight)
    {
        // Floors of 320x240 keep the arithmetic positive on tiny or zero-sized viewports. At 320
        // wide the panel becomes 320 - 40 = 280 wide.
        int safeW = System.Math.Max(320, screenWidth);
        int safeH = System.Math.Max(240, screenHeight);
        int panelW = System.Math.Min(PanelMaximumWidth, safeW - OuterMargin * 2);
        int panelH = System.Math.Min(PanelMaximumHeight, safeH - OuterMargin * 2);
        int panelX = (safeW - panelW) / 2;
        int panelY = (safeH - panelH) / 2;
        PanelBounds = new IntRect(panelX, panelY, panelW, panelH);

        int tabX = panelX + PanelPadding;
        int tabW = panelW - PanelPadding * 2;
        int tabY = panelY + TitleHeight;
        // Four tab buttons separated by three gaps. With tabW 1052 each is (1052 - 30) / 4 = 255
        // wide. The Controls tab takes whatever width remains (257 here), so the strip ends
        // exactly at the right edge despite integer division.
        int tabButtonWidth = (tabW - ControlGap * 3) / 4;
        GeneralTabBounds = new IntRect(tabX, tabY, tabButtonWidth, TabHeight);
        GraphicsTabBounds = new IntRect(GeneralTabBounds.X + tabButtonWidth + ControlGap, tabY, tabButtonWidth, TabHeight);
        AudioTabBounds = new IntRect(GraphicsTabBounds.X + tabButtonWidth + ControlGap, tabY, tabButtonWidth, TabHeight);
        ControlsTabBounds = new IntRect(AudioTabBounds.X + tabButtonWidth + ControlGap, tabY,
            tabX + tabW - (AudioTabBounds.X + tabButtonWidth + ControlGap), TabHeight);

        int contentY = tabY + TabHeight + ControlGap;
        int contentH = panelY + panelH - FooterHeight - contentY;
        // The content height keeps at least 40 pixels, so very short panels still produce a usable
        // rectangle.
        ContentBounds = new IntRect(tabX, contentY, tabW, System.Math.Max(40, contentH - ControlGap));

        int footerY = panelY + panelH - FooterHeight + 14;
        int buttonH = 36;
        // Restore Defaults is a third of the content width clamped to 150-230 and left-aligned. Ok
        // is a fifth clamped to 120-170 and right-aligned. At tabW 1052 they are 230 and 170 wide.
        int restoreW = System.Math.Min(230, System.Math.Max(150, tabW / 3));
        int okW = System.Math.Min(170, System.Math.Max(120, tabW / 5));
        RestoreDefaultsButtonBounds = new IntRect(tabX, footerY, restoreW, buttonH);
        OkButtonBounds = new IntRect(tabX + tabW - okW, footerY, okW, buttonH);

        // RebuildControlBounds reads ContentBounds, so it must run after that is set. The lookups
        // after it use the indexer, which throws for a missing id; they rely on
        // RebuildControlBounds always adding these five.
        RebuildControlBounds();
        FriendlyFireControlBounds = ControlBounds[SettingControlId.FriendlyFire];
        FogModeControlBounds = ControlBounds[SettingControlId.FogMode];
        CameraFollowControlBounds = ControlBounds[SettingControlId.CameraFollow];
        MenuThemeControlBounds = ControlBounds[SettingControlId.MenuTheme];
        FullscreenModeControlBounds = ControlBounds[SettingControlId.FullscreenMode];
    }

    /// <summary>
    /// Lays out every tab's controls into the shared ControlBounds in two columns. Clearing first
    /// removes rectangles from a previous viewport size. Each column keeps its own running y and
    /// each tab restarts from the top of the content area, so controls on different tabs occupy the
    /// same space.
    /// </summary>
    private static void RebuildControlBounds()
    {
        ControlBounds.Clear();

        // Example with content at x 434 and width 1052: the left column starts at 458 and the
        // right at 972. Columns are 484 wide, and each control is min(220, max(170, 242)) = 220
        // wide.
        int leftX = ContentBounds.X + PanelPadding;
        int rightX = ContentBounds.X + ContentBounds.Width / 2 + 12;
        int columnW = ContentBounds.Width / 2 - 42;
        int controlW = System.Math.Min(220, System.Math.Max(170, columnW / 2));
        int leftY = ContentBounds.Y + 22;
        int rightY = ContentBounds.Y + 22;

        AddSectionSpacing(ref leftY);
        AddControl(SettingControlId.GameSpeedMultiplier, leftX, ref leftY, columnW, controlW);
        AddControl(SettingControlId.MaxBots, leftX, ref leftY, columnW, controlW);
        AddControl(SettingControlId.PlayerStartingStarCredits, leftX, ref leftY, columnW, controlW);
        AddControl(SettingControlId.AiStartingStarCredits, leftX, ref leftY, columnW, controlW);
        AddControl(SettingControlId.MaxStars, leftX, ref leftY, columnW, controlW);
        AddControl(SettingControlId.BotSpawnInterval, leftX, ref leftY, columnW, controlW);
        AddControl(SettingControlId.RefineryBotSpawnCount, leftX, ref leftY, columnW, controlW);
        AddControl(SettingControlId.StarSpawnInterval, leftX, ref leftY, columnW, controlW);
        AddControl(SettingControlId.StarSpawnDeadZone, leftX, ref leftY, columnW, controlW);
        AddControl(SettingControlId.MinClusterStars, leftX, ref leftY, columnW, controlW);
        AddControl(SettingControlId.MaxClusterStarsExclusive, leftX, ref leftY, columnW, controlW);
        AddControl(SettingControlId.ClusterInnerRadius, leftX, ref leftY, columnW, controlW);
        AddControl(SettingControlId.ClusterOuterRadius, leftX, ref leftY, columnW, controlW);
        AddControl(SettingControlId.HarvesterFieldMemory, leftX, ref leftY, columnW, controlW);

        AddSectionSpacing(ref leftY);
        AddControl(SettingControlId.BaseMovementSpeed, leftX, ref leftY, columnW, controlW);
        AddControl(SettingControlId.PlayerSpeedBoost, leftX, ref leftY, columnW, controlW);
        AddControl(SettingControlId.PlayerVisionRadius, leftX, ref leftY, columnW, controlW);

        AddSectionSpacing(ref rightY);
        AddControl(SettingControlId.WorldWidth, rightX, ref rightY, columnW, controlW);
        AddControl(SettingControlId.WorldHeight, rightX, ref rightY, columnW, controlW);
        AddControl(SettingControlId.TerrainHealInterval, rightX, ref rightY, columnW, controlW);
        AddControl(SettingControlId.AboveGroundSlowdown, rightX, ref rightY, columnW, controlW);
        AddControl(SettingControlId.BelowGroundSlowdown, rightX, ref rightY, columnW, controlW);
        AddControl(SettingControlId.CraterBiomeSize, rightX, ref rightY, columnW, controlW);
        AddControl(SettingControlId.CraterBiomeIntensity, rightX, ref rightY, columnW, controlW);

        AddSectionSpacing(ref rightY);
        AddControl(SettingControlId.FogMode, rightX, ref rightY, columnW, controlW);
        AddControl(SettingControlId.FogSelfHealSeconds, rightX, ref rightY, columnW, controlW);

        AddSectionSpacing(ref rightY);
        AddControl(SettingControlId.ArcherTowerRange, rightX, ref rightY, columnW, controlW);
        AddControl(SettingControlId.FriendlyFire, rightX, ref rightY, columnW, controlW);

        AddSectionSpacing(ref rightY);
        AddControl(SettingControlId.DebugDrawChunks, rightX, ref rightY, columnW, controlW);
        AddControl(SettingControlId.DebugDrawLOS, rightX, ref rightY, columnW, controlW);
        AddControl(SettingControlId.ShowCollisionBounds, rightX, ref rightY, columnW, controlW);

        int graphicsLeftY = ContentBounds.Y + 22;
        int graphicsRightY = ContentBounds.Y + 22;
        AddSectionSpacing(ref graphicsLeftY);
        AddControl(SettingControlId.MenuTheme, leftX, ref graphicsLeftY, columnW, controlW);
        AddControl(SettingControlId.StartFullscreen, leftX, ref graphicsLeftY, columnW, controlW);
        AddControl(SettingControlId.FullscreenMode, leftX, ref graphicsLeftY, columnW, controlW);
        AddControl(SettingControlId.LogicalWidth, leftX, ref graphicsLeftY, columnW, controlW);
        AddControl(SettingControlId.LogicalHeight, leftX, ref graphicsLeftY, columnW, controlW);
        AddSectionSpacing(ref graphicsLeftY);
        AddControl(SettingControlId.PostFxBrightness, leftX, ref graphicsLeftY, columnW, controlW);
        AddControl(SettingControlId.MinimapBrightnessBoost, leftX, ref graphicsLeftY, columnW, controlW);
        AddControl(SettingControlId.MinimapUpdateRate, leftX, ref graphicsLeftY, columnW, controlW);
        AddControl(SettingControlId.MinHealthBarZoom, leftX, ref graphicsLeftY, columnW, controlW);

        AddSectionSpacing(ref graphicsRightY);
        AddControl(SettingControlId.CameraMode, rightX, ref graphicsRightY, columnW, controlW);
        AddControl(SettingControlId.EdgeScrollSpeed, rightX, ref graphicsRightY, columnW, controlW);
        AddControl(SettingControlId.CameraSnapThreshold, rightX, ref graphicsRightY, columnW, controlW);
        AddControl(SettingControlId.CameraPriority, rightX, ref graphicsRightY, columnW, controlW);
        AddControl(SettingControlId.CameraFollow, rightX, ref graphicsRightY, columnW, controlW);
        AddControl(SettingControlId.PreventCameraReturnWhileMinimapHeld, rightX, ref graphicsRightY, columnW, controlW);

        // Audio sliders use their own single-column layout below a heading offset. At content
        // width 1052 the row label starts at x 494, the first row sits at y 362, and sliderW is
        // min(560, 932) = 560.
        int audioLabelX = ContentBounds.X + 60;
        int audioY = ContentBounds.Y + 38 + TabHeight;
        int sliderW = System.Math.Min(560, ContentBounds.Width - 120);
        AddAudioSliderControl(SettingControlId.MasterVolume, audioLabelX, ref audioY, sliderW);
        AddAudioSliderControl(SettingControlId.MusicVolume, audioLabelX, ref audioY, sliderW);
        AddAudioSliderControl(SettingControlId.SfxVolume, audioLabelX, ref audioY, sliderW);
        AddAudioSliderControl(SettingControlId.UnitVoiceVolume, audioLabelX, ref audioY, sliderW);

        int controlsLeftY = ContentBounds.Y + 22;
        int controlsRightY = ContentBounds.Y + 22;
        AddSectionSpacing(ref controlsLeftY);
        AddControl(SettingControlId.MoveUp, leftX, ref controlsLeftY, columnW, controlW);
        AddControl(SettingControlId.MoveDown, leftX, ref controlsLeftY, columnW, controlW);
        AddControl(SettingControlId.MoveLeft, leftX, ref controlsLeftY, columnW, controlW);
        AddControl(SettingControlId.MoveRight, leftX, ref controlsLeftY, columnW, controlW);
        AddControl(SettingControlId.SpeedBoost, leftX, ref controlsLeftY, columnW, controlW);
        AddControl(SettingControlId.FreezeBots, leftX, ref controlsLeftY, columnW, controlW);
        AddControl(SettingControlId.MeleeKill, leftX, ref controlsLeftY, columnW, controlW);
        AddSectionSpacing(ref controlsLeftY);
        AddControl(SettingControlId.DestroyTerrain, leftX, ref controlsLeftY, columnW, controlW);
        AddControl(SettingControlId.DropBomb, leftX, ref controlsLeftY, columnW, controlW);

        AddSectionSpacing(ref controlsRightY);
        AddControl(SettingControlId.ToggleHUD, rightX, ref controlsRightY, columnW, controlW);
        AddControl(SettingControlId.ToggleMapEditor, rightX, ref controlsRightY, columnW, controlW);
        AddControl(SettingControlId.ToggleFPS, rightX, ref controlsRightY, columnW, controlW);
        AddControl(SettingControlId.PauseGame, rightX, ref controlsRightY, columnW, controlW);
        AddSectionSpacing(ref controlsRightY);
        AddControl(SettingControlId.CameraModeCentered, rightX, ref controlsRightY, columnW, controlW);
        AddControl(SettingControlId.CameraModeFreeRoam, rightX, ref controlsRightY, columnW, controlW);
        AddControl(SettingControlId.FogCycle, rightX, ref controlsRightY, columnW, controlW);
        AddControl(SettingControlId.FogToggle, rightX, ref controlsRightY, columnW, controlW);
    }

    /// <summary>
    /// Places the track 190 pixels right of the label and widens the hit box by 5 pixels on each
    /// side; UpdateAudioSlider subtracts the same 5-pixel margin when mapping the mouse to a value.
    /// With width 560 the track is 300 wide and the hit box 310. Rows are 64 pixels apart.
    /// </summary>
    private static void AddAudioSliderControl(SettingControlId id, int x, ref int y, int width)
    {
        int sliderX = x + 190;
        int sliderW = System.Math.Max(120, width - 260);
        ControlBounds[id] = new IntRect(sliderX - 5, y - 2, sliderW + 10, 24);
        y += 64;
    }

    /// <summary>
    /// Blank space before each group in a column.
    /// </summary>
    private static void AddSectionSpacing(ref int y)
    {
        y += 38;
    }

    /// <summary>
    /// Right-aligns the control inside its column, raises it 4 pixels to center it on the text row,
    /// and advances 27 pixels per row. Example: x 458, column 484 and control 220 give a rectangle
    /// starting at x 722.
    /// </summary>
    private static void AddControl(SettingControlId id, int x, ref int y, int columnWidth, int controlWidth)
    {
        ControlBounds[id] = new IntRect(x + columnWidth - controlWidth, y - 4, controlWidth, 23);
        y += 27;
    }

    /// <summary>
    /// Mouse-down entry point. It recomputes layout so hits use the current viewport and commits
    /// any open numeric edit first. It then checks the tabs, Ok and Restore Defaults, focuses the
    /// control under the pointer, arms press-and-hold repeat and dispatches to the selected tab's
    /// handler. Clicks that hit nothing leave ClickConsumedThisFrame untouched.
    /// </summary>
    public static void HandleClick(int mouseX, int mouseY)
    {
        UpdateLayout(Core.ViewportWidth, Core.ViewportHeight);
        // A failed commit swallows the whole click, so the editor stays open with the rejected
        // text.
        if (SettingsNumericEditor.IsEditing && !SettingsNumericEditor.Commit())
        {
            ConsumeClick();
            return;
        }

        if (GeneralTabBounds.Contains(mouseX, mouseY))
        {
            SelectTab(SettingsMenuTab.General);
            ConsumeClick();
            return;
        }

        if (GraphicsTabBounds.Contains(mouseX, mouseY))
        {
            SelectTab(SettingsMenuTab.Graphics);
            ConsumeClick();
            return;
        }

        if (AudioTabBounds.Contains(mouseX, mouseY))
        {
            SelectTab(SettingsMenuTab.Audio);
            ConsumeClick();
            return;
        }

        if (ControlsTabBounds.Contains(mouseX, mouseY))
        {
            SelectTab(SettingsMenuTab.Controls);
            ConsumeClick();
            return;
        }

        if (OkButtonBounds.Contains(mouseX, mouseY))
        {
            SetFocus(SettingControlId.Ok);
            ConfirmAndClose();
            ConsumeClick();
            return;
        }

        if (RestoreDefaultsButtonBounds.Contains(mouseX, mouseY))
        {
            SetFocus(SettingControlId.RestoreDefaults);
            RestoreSelectedTabDefaults();
            ConsumeClick();
            return;
        }

        // Only available controls of the current tab take focus. This stops a click from focusing
        // a control on another tab whose rectangle shares the spot.
        List<SettingControlId> focusOrder = GetAvailableFocusOrder();
        for (int index = 0; index < focusOrder.Count; index++)
        {
            SettingControlId candidate = focusOrder[index];
            if (candidate == SettingControlId.RestoreDefaults
                || candidate == SettingControlId.Ok
                || !TryGetControlBounds(candidate, out IntRect bounds)
                || !bounds.Contains(mouseX, mouseY))
            {
                continue;
            }

            SetFocus(candidate);
            break;
        }

        // Arming happens before the handler applies the first step, so the repeat timer starts
        // from this press.
        BeginNumericMouseRepeat(mouseX, mouseY);

        if (SelectedTab == SettingsMenuTab.General && HandleGeneralControlClick(mouseX, mouseY))
        {
            ConsumeClick();
            return;
        }

        if (SelectedTab == SettingsMenuTab.Graphics && HandleGraphicsControlClick(mouseX, mouseY))
        {
            ConsumeClick();
            return;
        }

        if (SelectedTab == SettingsMenuTab.Audio && HandleAudioControlClick(mouseX, mouseY))
        {
            ConsumeClick();
            return;
        }

        if (SelectedTab == SettingsMenuTab.Controls && HandleControlsClick(mouseX, mouseY))
        {
            ConsumeClick();
            return;
        }

    }

    /// <summary>
    /// Resets only the selected tab's settings to a freshly created default GameSettings. Any
    /// exception from the per-tab restore, persistence included, is caught here and shown in a
    /// popup; assignments made before the throw are not undone.
    /// </summary>
    private static void RestoreSelectedTabDefaults()
    {
        GameSettings defaults = GameSettingsFactory.CreateDefaults();

        try
        {
            switch (SelectedTab)
            {
                case SettingsMenuTab.General:
                    RestoreGeneralDefaults(defaults);
                    break;
                case SettingsMenuTab.Graphics:
                    RestoreGraphicsDefaults(defaults);
                    break;
                case SettingsMenuTab.Audio:
                    RestoreAudioDefaults(defaults);
                    break;
                case SettingsMenuTab.Controls:
                    RestoreControlsDefaults(defaults);
                    break;
            }
        }
        catch (Exception exception)
        {
            ShowPersistenceFailure(exception);
        }
    }

    /// <summary>
    /// Copies every General-tab default into Settings.Current, then persists each value, then
    /// applies the fog side effects. The fog mode in force before the reset is captured first, so a
    /// switch from Disabled to an enabled default can trigger a full fog reset.
    /// </summary>
    private static void RestoreGeneralDefaults(GameSettings defaults)
    {
        Settings.Current.Gameplay.GameSpeedMultiplier = defaults.Gameplay.GameSpeedMultiplier;
        Settings.Current.Gameplay.MaxBots = defaults.Gameplay.MaxBots;
        Settings.Current.Gameplay.PlayerStartingStarCredits = defaults.Gameplay.PlayerStartingStarCredits;
        Settings.Current.Gameplay.AiStartingStarCredits = defaults.Gameplay.AiStartingStarCredits;
        Settings.Current.Gameplay.MaxStars = defaults.Gameplay.MaxStars;
        Settings.Current.Gameplay.BotSpawnIntervalSeconds = defaults.Gameplay.BotSpawnIntervalSeconds;
        Settings.Current.Gameplay.RefineryBotSpawnCount = defaults.Gameplay.RefineryBotSpawnCount;
        Settings.Current.Gameplay.StarSpawnIntervalSeconds = defaults.Gameplay.StarSpawnIntervalSeconds;
        Settings.Current.Gameplay.StarSpawnerDeadZoneTiles = defaults.Gameplay.StarSpawnerDeadZoneTiles;
        Settings.Current.Gameplay.MinClusterStars = defaults.Gameplay.MinClusterStars;
        Settings.Current.Gameplay.MaxClusterStarsExclusive = defaults.Gameplay.MaxClusterStarsExclusive;
        Settings.Current.Gameplay.ClusterInnerRadius = defaults.Gameplay.ClusterInnerRadius;
        Settings.Current.Gameplay.ClusterOuterRadius = defaults.Gameplay.ClusterOuterRadius;
        Settings.Current.Gameplay.HarvestersReturnToPreviousField = defaults.Gameplay.HarvestersReturnToPreviousField;
        Settings.Current.Units.BaseMovementSpeed = defaults.Units.BaseMovementSpeed;
        Settings.Current.Player.PlayerSpeedBoostMultiplier = defaults.Player.PlayerSpeedBoostMultiplier;
        Settings.Current.Player.PlayerVisionRadius = defaults.Player.PlayerVisionRadius;
        Settings.Current.Combat.ArcherTowerRange = defaults.Combat.ArcherTowerRange;
        Settings.Current.Combat.FriendlyFireEnabled = defaults.Combat.FriendlyFireEnabled;
        Settings.Current.Terrain.WorldWidthInTiles = defaults.Terrain.WorldWidthInTiles;
        Settings.Current.Terrain.WorldHeightInTiles = defaults.Terrain.WorldHeightInTiles;
        Settings.Current.Terrain.HealSecondsPerLayer = defaults.Terrain.HealSecondsPerLayer;
        Settings.Current.Terrain.AboveGroundMovementSlowdownMultiplier = defaults.Terrain.AboveGroundMovementSlowdownMultiplier;
        Settings.Current.Terrain.BelowGroundMovementSlowdownMultiplier = defaults.Terrain.BelowGroundMovementSlowdownMultiplier;
        Settings.Current.Terrain.CraterBiomeSize = defaults.Terrain.CraterBiomeSize;
        Settings.Current.Terrain.CraterBiomeIntensity = defaults.Terrain.CraterBiomeIntensity;
        FogOfWarMode previousFogMode = Settings.Current.FogOfWar.FogMode;
        Settings.Current.FogOfWar.FogMode = defaults.FogOfWar.FogMode;
        Settings.Current.FogOfWar.FogSelfHealSeconds = defaults.FogOfWar.FogSelfHealSeconds;
        Settings.Current.Debug.DebugDrawChunks = defaults.Debug.DebugDrawChunks;
        Settings.Current.Debug.DebugDrawLOS = defaults.Debug.DebugDrawLOS;
        Settings.Current.Debug.ShowCollisionBounds = defaults.Debug.ShowCollisionBounds;

        Settings.PersistValue("Gameplay", "GameSpeedMultiplier", defaults.Gameplay.GameSpeedMultiplier);
        Settings.PersistValue("Gameplay", "MaxBots", defaults.Gameplay.MaxBots);
        Settings.PersistValue("Gameplay", "PlayerStartingStarCredits", defaults.Gameplay.PlayerStartingStarCredits);
        Settings.PersistValue("Gameplay", "AiStartingStarCredits", defaults.Gameplay.AiStartingStarCredits);
        Settings.PersistValue("Gameplay", "MaxStars", defaults.Gameplay.MaxStars);
        Settings.PersistValue("Gameplay", "BotSpawnIntervalSeconds", defaults.Gameplay.BotSpawnIntervalSeconds);
        Settings.PersistValue("Gameplay", "RefineryBotSpawnCount", defaults.Gameplay.RefineryBotSpawnCount);
        Settings.PersistValue("Gameplay", "StarSpawnIntervalSeconds", defaults.Gameplay.StarSpawnIntervalSeconds);
        Settings.PersistValue("Gameplay", "StarSpawnerDeadZoneTiles", defaults.Gameplay.StarSpawnerDeadZoneTiles);
        Settings.PersistValue("Gameplay", "MinClusterStars", defaults.Gameplay.MinClusterStars);
        Settings.PersistValue("Gameplay", "MaxClusterStarsExclusive", defaults.Gameplay.MaxClusterStarsExclusive);
        Settings.PersistValue("Gameplay", "ClusterInnerRadius", defaults.Gameplay.ClusterInnerRadius);
        Settings.PersistValue("Gameplay", "ClusterOuterRadius", defaults.Gameplay.ClusterOuterRadius);
        Settings.PersistValue("Gameplay", "HarvestersReturnToPreviousField", defaults.Gameplay.HarvestersReturnToPreviousField);
        Settings.PersistValue("Units", "BaseMovementSpeed", defaults.Units.BaseMovementSpeed);
        Settings.PersistValue("Player", "PlayerSpeedBoostMultiplier", defaults.Player.PlayerSpeedBoostMultiplier);
        Settings.PersistValue("Player", "PlayerVisionRadius", defaults.Player.PlayerVisionRadius);
        Settings.PersistValue("Combat", "ArcherTowerRange", defaults.Combat.ArcherTowerRange);
        Settings.PersistValue("Combat", "FriendlyFireEnabled", defaults.Combat.FriendlyFireEnabled);
        Settings.PersistValue("Terrain", "WorldWidthInTiles", defaults.Terrain.WorldWidthInTiles);
        Settings.PersistValue("Terrain", "WorldHeightInTiles", defaults.Terrain.WorldHeightInTiles);
        Settings.PersistValue("Terrain", "HealSecondsPerLayer", defaults.Terrain.HealSecondsPerLayer);
        Settings.PersistValue(
            "Terrain",
            "AboveGroundMovementSlowdownMultiplier",
            defaults.Terrain.AboveGroundMovementSlowdownMultiplier);
        Settings.PersistValue(
            "Terrain",
            "BelowGroundMovementSlowdownMultiplier",
            defaults.Terrain.BelowGroundMovementSlowdownMultiplier);
        Settings.PersistValue("Terrain", "CraterBiomeSize", defaults.Terrain.CraterBiomeSize);
        Settings.PersistValue("Terrain", "CraterBiomeIntensity", defaults.Terrain.CraterBiomeIntensity);
        Settings.PersistValue("FogOfWar", "FogMode", defaults.FogOfWar.FogMode);
        Settings.PersistValue("FogOfWar", "FogSelfHealSeconds", defaults.FogOfWar.FogSelfHealSeconds);
        Settings.PersistValue("Debug", "DebugDrawChunks", defaults.Debug.DebugDrawChunks);
        Settings.PersistValue("Debug", "DebugDrawLOS", defaults.Debug.DebugDrawLOS);
        Settings.PersistValue("Debug", "ShowCollisionBounds", defaults.Debug.ShowCollisionBounds);

        // LastEnabledFogMode is only updated with an enabled mode, so it keeps the last real mode
        // while fog is disabled.
        if (defaults.FogOfWar.FogMode != FogOfWarMode.Disabled)
            Core.FogOfWar.LastEnabledFogMode = defaults.FogOfWar.FogMode;

        if (previousFogMode == FogOfWarMode.Disabled && defaults.FogOfWar.FogMode != FogOfWarMode.Disabled)
            Core.FogOfWar.FullResetAfterFogReenabled();

        // The fog mode may have changed, so the minimap fog and active stars are marked for
        // redraw.
        MiniMapRenderer.MarkAllFogDirty();
        StarPool.MarkAllActiveStarsDirty();
    }

    /// <summary>
    /// Only the master volume goes to SoundManager immediately; the other three defaults are stored
    /// and persisted.
    /// </summary>
    private static void RestoreAudioDefaults(GameSettings defaults)
    {
        Settings.Current.Audio.MasterVolume = defaults.Audio.MasterVolume;
        Settings.Current.Audio.MusicVolume = defaults.Audio.MusicVolume;
        Settings.Current.Audio.SfxVolume = defaults.Audio.SfxVolume;
        Settings.Current.Audio.UnitVoiceVolume = defaults.Audio.UnitVoiceVolume;
        SoundManager.SetMasterVolume(defaults.Audio.MasterVolume);
        Settings.PersistValue("Audio", "MasterVolume", defaults.Audio.MasterVolume);
        Settings.PersistValue("Audio", "MusicVolume", defaults.Audio.MusicVolume);
        Settings.PersistValue("Audio", "SfxVolume", defaults.Audio.SfxVolume);
        Settings.PersistValue("Audio", "UnitVoiceVolume", defaults.Audio.UnitVoiceVolume);
    }

    /// <summary>
    /// Restores display, graphics and camera defaults. It then pushes priority and follow style
    /// into the live camera state and clears RtsMinimapLock, as ToggleCameraFollow does, so the
    /// camera acts on the new values at once.
    /// </summary>
    private static void RestoreGraphicsDefaults(GameSettings defaults)
    {
        Settings.Current.Display.FullscreenMode = defaults.Display.FullscreenMode;
        Settings.Current.Display.StartFullscreen = defaults.Display.StartFullscreen;
        Settings.Current.Display.LogicalWidth = defaults.Display.LogicalWidth;
        Settings.Current.Display.LogicalHeight = defaults.Display.LogicalHeight;
        Settings.Current.Graphics.PostFxBrightness = defaults.Graphics.PostFxBrightness;
        Settings.Current.Graphics.MinimapBrightnessBoost = defaults.Graphics.MinimapBrightnessBoost;
        Settings.Current.Graphics.MinimapUpdateRate = defaults.Graphics.MinimapUpdateRate;
        Settings.Current.Graphics.MinHealthBarZoom = defaults.Graphics.MinHealthBarZoom;
        Settings.Current.Camera.CameraMode = defaults.Camera.CameraMode;
        Settings.Current.Camera.CameraPriority = defaults.Camera.CameraPriority;
        Settings.Current.Camera.CameraFollow = defaults.Camera.CameraFollow;
        Settings.Current.Camera.PreventCameraReturnWhileMinimapHeld = defaults.Camera.PreventCameraReturnWhileMinimapHeld;
        Settings.Current.Camera.EdgeScrollSpeed = defaults.Camera.EdgeScrollSpeed;
        Settings.Current.Camera.CameraSnapThreshold = defaults.Camera.CameraSnapThreshold;

        Settings.PersistValue("Display", "FullscreenMode", defaults.Display.FullscreenMode);
        Settings.PersistValue("Display", "StartFullscreen", defaults.Display.StartFullscreen);
        Settings.PersistValue("Display", "LogicalWidth", defaults.Display.LogicalWidth);
        Settings.PersistValue("Display", "LogicalHeight", defaults.Display.LogicalHeight);
        Settings.PersistValue("Graphics", "PostFxBrightness", defaults.Graphics.PostFxBrightness);
        Settings.PersistValue("Graphics", "MinimapBrightnessBoost", defaults.Graphics.MinimapBrightnessBoost);
        Settings.PersistValue("Graphics", "MinimapUpdateRate", defaults.Graphics.MinimapUpdateRate);
        Settings.PersistValue("Graphics", "MinHealthBarZoom", defaults.Graphics.MinHealthBarZoom);
        Settings.PersistValue("Camera", "CameraMode", defaults.Camera.CameraMode);
        Settings.PersistValue("Camera", "CameraPriority", defaults.Camera.CameraPriority);
        Settings.PersistValue("Camera", "CameraFollow", defaults.Camera.CameraFollow);
        Settings.PersistValue(
            "Camera",
            "PreventCameraReturnWhileMinimapHeld",
            defaults.Camera.PreventCameraReturnWhileMinimapHeld);
        Settings.PersistValue("Camera", "EdgeScrollSpeed", defaults.Camera.EdgeScrollSpeed);
        Settings.PersistValue("Camera", "CameraSnapThreshold", defaults.Camera.CameraSnapThreshold);
        CameraSystem.Instance.State.Priority = defaults.Camera.CameraPriority;
        CameraSystem.Instance.State.FollowStyle = defaults.Camera.CameraFollow;
        CameraSystem.Instance.State.RtsMinimapLock = false;
    }

    /// <summary>
    /// Each persisted key name matches the binding's property name and its SettingControlId member,
    /// the same names ApplyKeyBinding writes.
    /// </summary>
    private static void RestoreControlsDefaults(GameSettings defaults)
    {
        KeyBindingSettings current = Settings.Current.KeyBindings;
        KeyBindingSettings factory = defaults.KeyBindings;

        current.MoveUp = factory.MoveUp;
        current.MoveDown = factory.MoveDown;
        current.MoveLeft = factory.MoveLeft;
        current.MoveRight = factory.MoveRight;
        current.SpeedBoost = factory.SpeedBoost;
        current.FreezeBots = factory.FreezeBots;
        current.MeleeKill = factory.MeleeKill;
        current.DestroyTerrain = factory.DestroyTerrain;
        current.DropBomb = factory.DropBomb;
        current.ToggleHUD = factory.ToggleHUD;
        current.ToggleMapEditor = factory.ToggleMapEditor;
        current.ToggleFPS = factory.ToggleFPS;
        current.PauseGame = factory.PauseGame;
        current.CameraModeCentered = factory.CameraModeCentered;
        current.CameraModeFreeRoam = factory.CameraModeFreeRoam;
        current.FogCycle = factory.FogCycle;
        current.FogToggle = factory.FogToggle;

        Settings.PersistValue("KeyBindings", "MoveUp", factory.MoveUp);
        Settings.PersistValue("KeyBindings", "MoveDown", factory.MoveDown);
        Settings.PersistValue("KeyBindings", "MoveLeft", factory.MoveLeft);
        Settings.PersistValue("KeyBindings", "MoveRight", factory.MoveRight);
        Settings.PersistValue("KeyBindings", "SpeedBoost", factory.SpeedBoost);
        Settings.PersistValue("KeyBindings", "FreezeBots", factory.FreezeBots);
        Settings.PersistValue("KeyBindings", "MeleeKill", factory.MeleeKill);
        Settings.PersistValue("KeyBindings", "DestroyTerrain", factory.DestroyTerrain);
        Settings.PersistValue("KeyBindings", "DropBomb", factory.DropBomb);
        Settings.PersistValue("KeyBindings", "ToggleHUD", factory.ToggleHUD);
        Settings.PersistValue("KeyBindings", "ToggleMapEditor", factory.ToggleMapEditor);
        Settings.PersistValue("KeyBindings", "ToggleFPS", factory.ToggleFPS);
        Settings.PersistValue("KeyBindings", "PauseGame", factory.PauseGame);
        Settings.PersistValue("KeyBindings", "CameraModeCentered", factory.CameraModeCentered);
        Settings.PersistValue("KeyBindings", "CameraModeFreeRoam", factory.CameraModeFreeRoam);
        Settings.PersistValue("KeyBindings", "FogCycle", factory.FogCycle);
        Settings.PersistValue("KeyBindings", "FogToggle", factory.FogToggle);
    }

    /// <summary>
    /// Leaves the settings screen by setting the pause menu back to Main. A failed commit of an
    /// open numeric edit cancels the close, so the player can fix the value first.
    /// </summary>
    public static void ConfirmAndClose()
    {
        if (SettingsNumericEditor.IsEditing && !SettingsNumericEditor.Commit())
            return;

        PauseMenuSystem.State = PauseMenuState.Main;
    }

    /// <summary>
    /// Hit-tests the General tab's controls in a fixed order, applies the first match and returns
    /// true when a control was hit. Numeric controls step by -1 or +1 from their arrow thirds or
    /// open the text editor from the middle. Boolean and cycling controls act on any point inside
    /// them.
    /// </summary>
    private static bool HandleGeneralControlClick(int mouseX, int mouseY)
    {
        if (TryNumericClick(SettingControlId.GameSpeedMultiplier, mouseX, mouseY, out int direction))
            return ChangeGameSpeedMultiplier(direction);

        // Each integer entry passes section, persisted key, current value, direction, step,
        // minimum, maximum and a setter for Settings.Current.
        if (TryNumericClick(SettingControlId.MaxBots, mouseX, mouseY, out direction))
        {
            return ChangeInt("Gameplay", "MaxBots", Settings.Current.Gameplay.MaxBots, direction,
                1, 0, 10000, value => Settings.Current.Gameplay.MaxBots = value);
        }

        if (TryNumericClick(SettingControlId.PlayerStartingStarCredits, mouseX, mouseY, out direction))
        {
            return ChangeInt(
                "Gameplay",
                "PlayerStartingStarCredits",
                Settings.Current.Gameplay.PlayerStartingStarCredits,
                direction,
                1,
                0,
                100000,
                value => Settings.Current.Gameplay.PlayerStartingStarCredits = value);
        }

        if (TryNumericClick(SettingControlId.AiStartingStarCredits, mouseX, mouseY, out direction))
        {
            return ChangeInt("Gameplay", "AiStartingStarCredits", Settings.Current.Gameplay.AiStartingStarCredits, direction,
                1, 0, 100000, value => Settings.Current.Gameplay.AiStartingStarCredits = value);
        }

        // At least one star is required; bots and credits may go down to 0.
        if (TryNumericClick(SettingControlId.MaxStars, mouseX, mouseY, out direction))
        {
            return ChangeInt("Gameplay", "MaxStars", Settings.Current.Gameplay.MaxStars, direction,
                1, 1, 10000, value => Settings.Current.Gameplay.MaxStars = value);
        }

        if (TryNumericClick(SettingControlId.BotSpawnInterval, mouseX, mouseY, out direction))
        {
            // Bot spawn interval uses the sub-second/whole-second stepping with a 60-second
            // ceiling; star spawning uses a 10-second ceiling.
            return ChangeSpawnInterval("BotSpawnIntervalSeconds", Settings.Current.Gameplay.BotSpawnIntervalSeconds,
                direction, 60.0f, value => Settings.Current.Gameplay.BotSpawnIntervalSeconds = value);
        }

        if (TryNumericClick(SettingControlId.RefineryBotSpawnCount, mouseX, mouseY, out direction))
        {
            return ChangeInt("Gameplay", "RefineryBotSpawnCount", Settings.Current.Gameplay.RefineryBotSpawnCount, direction,
                1, 0, 100, value => Settings.Current.Gameplay.RefineryBotSpawnCount = value);
        }

        if (TryNumericClick(SettingControlId.StarSpawnInterval, mouseX, mouseY, out direction))
        {
            return ChangeSpawnInterval("StarSpawnIntervalSeconds", Settings.Current.Gameplay.StarSpawnIntervalSeconds,
                direction, 10.0f, value => Settings.Current.Gameplay.StarSpawnIntervalSeconds = value);
        }

        // The dead zone cannot exceed half the smaller world side, capped at 50: a 100x60 world
        // allows up to 30 and a 200x200 world allows 50. The inner Max(1, ...) keeps the maximum
        // at or above the minimum of 1, since Math.Clamp throws when minimum exceeds maximum.
        if (TryNumericClick(SettingControlId.StarSpawnDeadZone, mouseX, mouseY, out direction))
        {
            int maximum = System.Math.Min(50, System.Math.Max(1, System.Math.Min(
                Settings.Current.Terrain.WorldWidthInTiles,
                Settings.Current.Terrain.WorldHeightInTiles) / 2));
            return ChangeInt("Gameplay", "StarSpawnerDeadZoneTiles", Settings.Current.Gameplay.StarSpawnerDeadZoneTiles,
                direction, 1, 1, maximum, value => Settings.Current.Gameplay.StarSpawnerDeadZoneTiles = value);
        }

        // MinClusterStars and MaxClusterStarsExclusive limit each other, keeping Min strictly
        // below MaxExclusive. With MaxExclusive 8, Min can reach at most 7; with Min 3,
        // MaxExclusive cannot drop below 4.
        if (TryNumericClick(SettingControlId.MinClusterStars, mouseX, mouseY, out direction))
        {
            return ChangeInt("Gameplay", "MinClusterStars", Settings.Current.Gameplay.MinClusterStars,
                direction, 1, 0, Settings.Current.Gameplay.MaxClusterStarsExclusive - 1,
                value => Settings.Current.Gameplay.MinClusterStars = value);
        }

        if (TryNumericClick(SettingControlId.MaxClusterStarsExclusive, mouseX, mouseY, out direction))
        {
            return ChangeInt(
                "Gameplay",
                "MaxClusterStarsExclusive",
                Settings.Current.Gameplay.MaxClusterStarsExclusive,
                direction,
                1,
                Settings.Current.Gameplay.MinClusterStars + 1,
                100,
                value => Settings.Current.Gameplay.MaxClusterStarsExclusive = value);
        }

        // Inner and outer radius bound each other the same way, so the arrows never move the inner
        // radius past the outer one. The setter rounds to a whole number.
        if (TryNumericClick(SettingControlId.ClusterInnerRadius, mouseX, mouseY, out direction))
        {
            return ChangeFloat("Gameplay", "ClusterInnerRadius", Settings.Current.Gameplay.ClusterInnerRadius,
                direction, 1.0f, 0.0f, Settings.Current.Gameplay.ClusterOuterRadius,
                value => Settings.Current.Gameplay.ClusterInnerRadius = MathF.Round(value, 0, MidpointRounding.AwayFromZero));
        }

        if (TryNumericClick(SettingControlId.ClusterOuterRadius, mouseX, mouseY, out direction))
        {
            return ChangeFloat("Gameplay", "ClusterOuterRadius", Settings.Current.Gameplay.ClusterOuterRadius,
                direction, 1.0f, Settings.Current.Gameplay.ClusterInnerRadius, 4000.0f,
                value => Settings.Current.Gameplay.ClusterOuterRadius = MathF.Round(value, 0, MidpointRounding.AwayFromZero));
        }

        // Boolean settings flip on a click anywhere inside their rectangle; they have no arrow
        // thirds.
        if (ControlClicked(SettingControlId.HarvesterFieldMemory, mouseX, mouseY))
        {
            return ToggleBool("Gameplay", "HarvestersReturnToPreviousField",
                Settings.Current.Gameplay.HarvestersReturnToPreviousField,
                value => Settings.Current.Gameplay.HarvestersReturnToPreviousField = value);
        }

        if (TryNumericClick(SettingControlId.BaseMovementSpeed, mouseX, mouseY, out direction))
        {
            // ControlGap and OuterMargin resolve to 10 and 20 here: steps of 10 between 20 and
            // 5000.
            return ChangeWholeFloat("Units", "BaseMovementSpeed", Settings.Current.Units.BaseMovementSpeed,
                direction, ControlGap, OuterMargin, 5000, value => Settings.Current.Units.BaseMovementSpeed = value);
        }

        if (TryNumericClick(SettingControlId.PlayerSpeedBoost, mouseX, mouseY, out direction))
        {
            // Whole-number multiplier from 1 to ControlGap (10) in steps of 1.
            return ChangeWholeFloat("Player", "PlayerSpeedBoostMultiplier",
                Settings.Current.Player.PlayerSpeedBoostMultiplier, direction, 1, 1, ControlGap,
                value => Settings.Current.Player.PlayerSpeedBoostMultiplier = value);
        }

        if (TryNumericClick(SettingControlId.PlayerVisionRadius, mouseX, mouseY, out direction))
        {
            // Vision radius steps by ControlGap (10) between 50 and 1000.
            return ChangeWholeFloat("Player", "PlayerVisionRadius", Settings.Current.Player.PlayerVisionRadius,
                direction, ControlGap, 50, 1000, value => Settings.Current.Player.PlayerVisionRadius = value);
        }

        if (TryNumericClick(SettingControlId.ArcherTowerRange, mouseX, mouseY, out direction))
        {
            return ChangeWholeFloat("Combat", "ArcherTowerRange", Settings.Current.Combat.ArcherTowerRange,
                direction, 50, 50, 2000, value => Settings.Current.Combat.ArcherTowerRange = value);
        }

        if (ControlClicked(SettingControlId.FriendlyFire, mouseX, mouseY))
        {
            return ToggleBool("Combat", "FriendlyFireEnabled", Settings.Current.Combat.FriendlyFireEnabled,
                value => Settings.Current.Combat.FriendlyFireEnabled = value);
        }

        if (TryNumericClick(SettingControlId.WorldWidth, mouseX, mouseY, out direction))
        {
            // World dimensions step by OuterMargin (20) tiles between 20 and 4000, so 200 becomes
            // 220. They also set the dead-zone ceiling above.
            return ChangeInt("Terrain", "WorldWidthInTiles", Settings.Current.Terrain.WorldWidthInTiles, direction,
                OuterMargin, OuterMargin, 4000, value => Settings.Current.Terrain.WorldWidthInTiles = value);
        }

        if (TryNumericClick(SettingControlId.WorldHeight, mouseX, mouseY, out direction))
        {
            return ChangeInt("Terrain", "WorldHeightInTiles", Settings.Current.Terrain.WorldHeightInTiles, direction,
                OuterMargin, OuterMargin, 4000, value => Settings.Current.Terrain.WorldHeightInTiles = value);
        }

        if (TryNumericClick(SettingControlId.TerrainHealInterval, mouseX, mouseY, out direction))
        {
            // The heal interval is a double: it steps by 0.1 between 0.01 and 600, and the setter
            // rounds the stored value to two decimals.
            return ChangeDouble("Terrain", "HealSecondsPerLayer", Settings.Current.Terrain.HealSecondsPerLayer,
                direction, 0.1, 0.01, 600.0,
                value => Settings.Current.Terrain.HealSecondsPerLayer = System.Math.Round(value, 2, MidpointRounding.AwayFromZero));
        }

        if (TryNumericClick(SettingControlId.AboveGroundSlowdown, mouseX, mouseY, out direction))
        {
            // Slowdown multipliers are fractions from 0 to 1 in steps of 0.1. At 1.0 another step
            // clamps back to 1.0 and nothing is saved.
            return ChangeFloat("Terrain", "AboveGroundMovementSlowdownMultiplier",
                Settings.Current.Terrain.AboveGroundMovementSlowdownMultiplier, direction, 0.1f, 0.0f, 1.0f,
                value => Settings.Current.Terrain.AboveGroundMovementSlowdownMultiplier = value);
        }

        if (TryNumericClick(SettingControlId.BelowGroundSlowdown, mouseX, mouseY, out direction))
        {
            return ChangeFloat("Terrain", "BelowGroundMovementSlowdownMultiplier",
                Settings.Current.Terrain.BelowGroundMovementSlowdownMultiplier, direction, 0.1f, 0.0f, 1.0f,
                value => Settings.Current.Terrain.BelowGroundMovementSlowdownMultiplier = value);
        }

        if (TryNumericClick(SettingControlId.CraterBiomeSize, mouseX, mouseY, out direction))
        {
            // Crater size moves in multiples of 16 from 16 to 2000; intensity is an integer from 1
            // to 7.
            return ChangeWholeFloat("Terrain", "CraterBiomeSize", Settings.Current.Terrain.CraterBiomeSize, direction,
                16, 16, 2000, value => Settings.Current.Terrain.CraterBiomeSize = value);
        }

        if (TryNumericClick(SettingControlId.CraterBiomeIntensity, mouseX, mouseY, out direction))
        {
            return ChangeInt("Terrain", "CraterBiomeIntensity", Settings.Current.Terrain.CraterBiomeIntensity, direction,
                1, 1, 7, value => Settings.Current.Terrain.CraterBiomeIntensity = value);
        }

        // Fog mode advances on any click inside it rather than using arrow thirds.
        if (ControlClicked(SettingControlId.FogMode, mouseX, mouseY))
            return CycleFogMode();

        if (TryNumericClick(SettingControlId.FogSelfHealSeconds, mouseX, mouseY, out direction))
        {
            return ChangeFloat("FogOfWar", "FogSelfHealSeconds", Settings.Current.FogOfWar.FogSelfHealSeconds,
                direction, 0.1f, 0.1f, 600.0f,
                value => Settings.Current.FogOfWar.FogSelfHealSeconds = MathF.Round(value, 1, MidpointRounding.AwayFromZero));
        }

        if (ControlClicked(SettingControlId.DebugDrawChunks, mouseX, mouseY))
        {
            return ToggleBool("Debug", "DebugDrawChunks", Settings.Current.Debug.DebugDrawChunks,
                value => Settings.Current.Debug.DebugDrawChunks = value);
        }

        if (ControlClicked(SettingControlId.DebugDrawLOS, mouseX, mouseY))
        {
            return ToggleBool("Debug", "DebugDrawLOS", Settings.Current.Debug.DebugDrawLOS,
                value => Settings.Current.Debug.DebugDrawLOS = value);
        }

        if (ControlClicked(SettingControlId.ShowCollisionBounds, mouseX, mouseY))
        {
            return ToggleBool("Debug", "ShowCollisionBounds", Settings.Current.Debug.ShowCollisionBounds,
                value => Settings.Current.Debug.ShowCollisionBounds = value);
        }

        return false;
    }

    /// <summary>
    /// Starts mouse press-and-hold only when the press landed on an arrow third of an available
    /// numeric control on the current tab. A press in the middle third (direction 0) or on a
    /// non-numeric control leaves repeat off. Any earlier repeat is stopped first.
    /// </summary>
    private static void BeginNumericMouseRepeat(int mouseX, int mouseY)
    {
        StopNumericMouseRepeat();

        List<SettingControlId> focusOrder = GetAvailableFocusOrder();
        for (int index = 0; index < focusOrder.Count; index++)
        {
            SettingControlId candidate = focusOrder[index];
            if (!IsNumericControl(candidate)
                || !TryNumericClick(candidate, mouseX, mouseY, out int direction)
                || direction == 0)
            {
                continue;
            }

            long now = Environment.TickCount64;
            RepeatingNumericControl = candidate;
            RepeatingNumericTab = SelectedTab;
            RepeatingNumericDirection = direction;
            RepeatingNumericStartedMilliseconds = now;
            RepeatingNumericLastMilliseconds = now;
            break;
        }
    }

    /// <summary>
    /// Per-frame continuation of a held arrow. The repeat ends as soon as the button is released,
    /// the tab changes, the control becomes unavailable or the pointer leaves that arrow third.
    /// Otherwise steps come faster the longer the button is held: after 2 s it steps every 140 ms.
    /// </summary>
    public static void UpdateNumericMouseRepeat()
    {
        if (!RepeatingNumericControl.HasValue)
            return;

        if (!InputManager.IsMouseDown(MouseButton.Left)
            || SelectedTab != RepeatingNumericTab)
        {
            StopNumericMouseRepeat();
            return;
        }

        SettingControlId control = RepeatingNumericControl.Value;
        if (!IsControlAvailableOnTab(control, SelectedTab)
            || !TryGetControlBounds(control, out IntRect bounds))
        {
            StopNumericMouseRepeat();
            return;
        }

        int mouseX = (int)InputManager.MousePosition.X;
        int mouseY = (int)InputManager.MousePosition.Y;
        if (!TryNumericClick(control, mouseX, mouseY, out int currentDirection)
            || currentDirection != RepeatingNumericDirection)
        {
            StopNumericMouseRepeat();
            return;
        }

        long now = Environment.TickCount64;
        long held = now - RepeatingNumericStartedMilliseconds;
        if (held < NumericRepeatInitialDelayMilliseconds)
            return;

        // The first repeat fires at 450 ms, because the last-step time is still the press time and
        // 450 ms already exceeds the 240 ms interval.
        long interval = held < 1500L
            ? NumericRepeatSlowIntervalMilliseconds
            : held < 3000L
                ? NumericRepeatMediumIntervalMilliseconds
                : NumericRepeatFastIntervalMilliseconds;
        if (now - RepeatingNumericLastMilliseconds < interval)
            return;

        RepeatingNumericLastMilliseconds = now;
        // Synthesizes a click one pixel inside the control's left or right edge, so
        // TryNumericClick reports the same direction as the original press.
        int clickX = RepeatingNumericDirection < 0
            ? bounds.X + 1
            : bounds.X + bounds.Width - 1;
        int clickY = bounds.Y + bounds.Height / 2;

        // Only General and Graphics are dispatched; those are the tabs whose controls
        // IsNumericControl lists.
        if (SelectedTab == SettingsMenuTab.General)
            HandleGeneralControlClick(clickX, clickY);
        else if (SelectedTab == SettingsMenuTab.Graphics)
            HandleGraphicsControlClick(clickX, clickY);
    }

    /// <summary>
    /// Clearing the control id alone is enough to stop UpdateNumericMouseRepeat; the other fields
    /// are zeroed so no old timing carries over.
    /// </summary>
    private static void StopNumericMouseRepeat()
    {
        RepeatingNumericControl = null;
        RepeatingNumericDirection = 0;
        RepeatingNumericStartedMilliseconds = 0;
        RepeatingNumericLastMilliseconds = 0;
    }

    /// <summary>
    /// Controls with arrow thirds that support press-and-hold repeat.
    /// </summary>
    private static bool IsNumericControl(SettingControlId control) => control is
        SettingControlId.GameSpeedMultiplier or SettingControlId.MaxBots or
        SettingControlId.PlayerStartingStarCredits or SettingControlId.AiStartingStarCredits or SettingControlId.MaxStars or
        SettingControlId.BotSpawnInterval or SettingControlId.RefineryBotSpawnCount or
        SettingControlId.StarSpawnInterval or SettingControlId.StarSpawnDeadZone or
        SettingControlId.MinClusterStars or SettingControlId.MaxClusterStarsExclusive or
        SettingControlId.ClusterInnerRadius or SettingControlId.ClusterOuterRadius or
        SettingControlId.BaseMovementSpeed or SettingControlId.PlayerSpeedBoost or
        SettingControlId.PlayerVisionRadius or SettingControlId.ArcherTowerRange or
        SettingControlId.WorldWidth or SettingControlId.WorldHeight or
        SettingControlId.TerrainHealInterval or SettingControlId.AboveGroundSlowdown or
        SettingControlId.BelowGroundSlowdown or SettingControlId.CraterBiomeSize or
        SettingControlId.CraterBiomeIntensity or SettingControlId.FogSelfHealSeconds or
        SettingControlId.LogicalWidth or SettingControlId.LogicalHeight or
        SettingControlId.PostFxBrightness or SettingControlId.MinimapBrightnessBoost or
        SettingControlId.MinimapUpdateRate or SettingControlId.MinHealthBarZoom or
        SettingControlId.EdgeScrollSpeed or SettingControlId.CameraSnapThreshold;

    /// <summary>
    /// A press anywhere on a slider jumps its value to the pointer position and starts a drag. The
    /// value is persisted later, by UpdateAudioSliderDrag when the button is released.
    /// </summary>
    private static bool HandleAudioControlClick(int mouseX, int mouseY)
    {
        SettingControlId[] sliders =
        {
            SettingControlId.MasterVolume,
            SettingControlId.MusicVolume,
            SettingControlId.SfxVolume,
            SettingControlId.UnitVoiceVolume
        };

        foreach (SettingControlId slider in sliders)
        {
            if (!ControlClicked(slider, mouseX, mouseY))
                continue;

            DraggingAudioSlider = slider;
            UpdateAudioSlider(slider, mouseX, dragging: false);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Per-frame drag update: while the button stays down on the Audio tab, the slider follows the
    /// pointer's x. The value is saved once, on release or tab change, not on every frame of
    /// movement.
    /// </summary>
    public static void UpdateAudioSliderDrag()
    {
        if (!DraggingAudioSlider.HasValue)
            return;

        if (SelectedTab != SettingsMenuTab.Audio
            || !InputManager.IsMouseDown(MouseButton.Left))
        {
            PersistAudioSlider(DraggingAudioSlider.Value);
            DraggingAudioSlider = null;
            return;
        }

        UpdateAudioSlider(DraggingAudioSlider.Value, (int)InputManager.MousePosition.X, dragging: true);
    }

    /// <summary>
    /// Maps the pointer to 0 to 1 across the track, excluding the 5-pixel margins, then rounds to
    /// two decimals. Example: a hit box at x 679 with width 310 gives a track starting at 684 and
    /// 300 pixels wide, so a pointer at 834 yields 0.5; anything left of 684 clamps to 0. The width
    /// is floored at 1 to avoid dividing by zero.
    /// </summary>
    private static void UpdateAudioSlider(SettingControlId slider, int mouseX, bool dragging)
    {
        if (!ControlBounds.TryGetValue(slider, out IntRect bounds))
            return;

        float normalized = System.Math.Clamp((mouseX - (bounds.X + 5.0f)) / System.Math.Max(1.0f, bounds.Width - 10.0f), 0.0f, 1.0f);
        normalized = MathF.Round(normalized, 2);

        switch (slider)
        {
            case SettingControlId.MasterVolume:
                Settings.Current.Audio.MasterVolume = normalized;
                SoundManager.SetMasterVolume(normalized);
                break;
            case SettingControlId.MusicVolume:
                Settings.Current.Audio.MusicVolume = normalized;
                break;
            case SettingControlId.SfxVolume:
                Settings.Current.Audio.SfxVolume = normalized;
                break;
            case SettingControlId.UnitVoiceVolume:
                Settings.Current.Audio.UnitVoiceVolume = normalized;
                break;
            default:
                return;
        }
    }

    /// <summary>
    /// Writes one slider's current in-memory value to storage; a failure is reported through
    /// ShowPersistenceFailure.
    /// </summary>
    private static void PersistAudioSlider(SettingControlId slider)
    {
        try
        {
            switch (slider)
            {
                case SettingControlId.MasterVolume:
                    Settings.PersistValue("Audio", "MasterVolume", Settings.Current.Audio.MasterVolume);
                    break;
                case SettingControlId.MusicVolume:
                    Settings.PersistValue("Audio", "MusicVolume", Settings.Current.Audio.MusicVolume);
                    break;
                case SettingControlId.SfxVolume:
                    Settings.PersistValue("Audio", "SfxVolume", Settings.Current.Audio.SfxVolume);
                    break;
                case SettingControlId.UnitVoiceVolume:
                    Settings.PersistValue("Audio", "UnitVoiceVolume", Settings.Current.Audio.UnitVoiceVolume);
                    break;
            }
        }
        catch (Exception exception)
        {
            ShowPersistenceFailure(exception);
        }
    }

    /// <summary>
    /// Graphics tab hit-testing in a fixed order, returning true when a control was hit. The
    /// StartFullscreen checks mirror IsControlAvailableOnTab, so the rectangle of a hidden control
    /// cannot be clicked.
    /// </summary>
    private static bool HandleGraphicsControlClick(int mouseX, int mouseY)
    {
        if (ControlClicked(SettingControlId.StartFullscreen, mouseX, mouseY))
        {
            return ToggleBool("Display", "StartFullscreen", Settings.Current.Display.StartFullscreen,
                value => Settings.Current.Display.StartFullscreen = value);
        }

        if (ControlClicked(SettingControlId.MenuTheme, mouseX, mouseY))
            return CycleMenuTheme();

        if (Settings.Current.Display.StartFullscreen
            && ControlClicked(SettingControlId.FullscreenMode, mouseX, mouseY))
        {
            return CycleFullscreenMode();
        }

        if (!Settings.Current.Display.StartFullscreen
            && TryNumericClick(SettingControlId.LogicalWidth, mouseX, mouseY, out int direction))
        {
            // Logical resolution moves in 160x90 steps, a 16:9 ratio. Width stays within 640-7680
            // and height within 480-4320; 1280 becomes 1440.
            return ChangeInt("Display", "LogicalWidth", Settings.Current.Display.LogicalWidth,
                direction, 160, 640, 7680, value => Settings.Current.Display.LogicalWidth = value);
        }

        if (!Settings.Current.Display.StartFullscreen
            && TryNumericClick(SettingControlId.LogicalHeight, mouseX, mouseY, out direction))
        {
            return ChangeInt("Display", "LogicalHeight", Settings.Current.Display.LogicalHeight,
                direction, 90, 480, 4320, value => Settings.Current.Display.LogicalHeight = value);
        }

        if (TryNumericClick(SettingControlId.PostFxBrightness, mouseX, mouseY, out direction))
        {
            return ChangeFloat("Graphics", "PostFxBrightness", Settings.Current.Graphics.PostFxBrightness,
                direction, 0.1f, 0.1f, 3.0f,
                value => Settings.Current.Graphics.PostFxBrightness = MathF.Round(value, 1, MidpointRounding.AwayFromZero));
        }

        if (TryNumericClick(SettingControlId.MinimapBrightnessBoost, mouseX, mouseY, out direction))
        {
            return ChangeFloat("Graphics", "MinimapBrightnessBoost", Settings.Current.Graphics.MinimapBrightnessBoost,
                direction, 0.1f, 0.1f, 3.0f,
                value => Settings.Current.Graphics.MinimapBrightnessBoost = MathF.Round(value, 1, MidpointRounding.AwayFromZero));
        }

        if (TryNumericClick(SettingControlId.MinimapUpdateRate, mouseX, mouseY, out direction))
        {
            // Minimap update rate is a whole number from 1 to 60.
            return ChangeInt("Graphics", "MinimapUpdateRate", Settings.Current.Graphics.MinimapUpdateRate,
                direction, 1, 1, 60, value => Settings.Current.Graphics.MinimapUpdateRate = value);
        }

        if (TryNumericClick(SettingControlId.MinHealthBarZoom, mouseX, mouseY, out direction))
        {
            // Health-bar zoom threshold runs from 0.3 to 4.0 in steps of 0.1.
            return ChangeFloat("Graphics", "MinHealthBarZoom", Settings.Current.Graphics.MinHealthBarZoom,
                direction, 0.1f, 0.3f, 4.0f, value => Settings.Current.Graphics.MinHealthBarZoom = value);
        }

        if (ControlClicked(SettingControlId.CameraMode, mouseX, mouseY))
            return CycleCameraMode();

        if (TryNumericClick(SettingControlId.EdgeScrollSpeed, mouseX, mouseY, out direction))
        {
            // Edge scroll speed moves by whole units between 1 and 100, and the setter rounds to a
            // whole number.
            return ChangeFloat("Camera", "EdgeScrollSpeed", Settings.Current.Camera.EdgeScrollSpeed,
                direction, 1, 1, 100,
                value => Settings.Current.Camera.EdgeScrollSpeed = MathF.Round(value, 0, MidpointRounding.AwayFromZero));
        }

        if (ControlClicked(SettingControlId.CameraPriority, mouseX, mouseY))
            return CycleCameraPriority();

        if (ControlClicked(SettingControlId.CameraFollow, mouseX, mouseY))
            return ToggleCameraFollow();

        if (ControlClicked(SettingControlId.PreventCameraReturnWhileMinimapHeld, mouseX, mouseY))
        {
            return ToggleBool("Camera", "PreventCameraReturnWhileMinimapHeld",
                Settings.Current.Camera.PreventCameraReturnWhileMinimapHeld,
                value => Settings.Current.Camera.PreventCameraReturnWhileMinimapHeld = value);
        }

        if (TryNumericClick(SettingControlId.CameraSnapThreshold, mouseX, mouseY, out direction))
        {
            // Snap threshold uses the hybrid stepping: tenths below 1, whole numbers from 1 up to
            // 20, never below 0.5.
            return ChangeHybridFloat("Camera", "CameraSnapThreshold", Settings.Current.Camera.CameraSnapThreshold,
                direction, 0.5f, 20.0f, value => Settings.Current.Camera.CameraSnapThreshold = value);
        }

        return false;
    }

    /// <summary>
    /// Borderless becomes Exclusive, and any other mode becomes Borderless. The new mode is written
    /// first and reverted if persistence throws.
    /// </summary>
    private static bool CycleFullscreenMode()
    {
        FullscreenMode previous = Settings.Current.Display.FullscreenMode;
        FullscreenMode next = previous == FullscreenMode.Borderless
            ? FullscreenMode.Exclusive
            : FullscreenMode.Borderless;
        Settings.Current.Display.FullscreenMode = next;

        try
        {
            Settings.PersistValue("Display", "FullscreenMode", next);
        }
        catch (Exception exception)
        {
            Settings.Current.Display.FullscreenMode = previous;
            ShowPersistenceFailure(exception);
        }

        return true;
    }

    /// <summary>
    /// Cycles GreenGold, SilverNeonBlue, GunmetalCrimson and back to GreenGold; any unrecognized
    /// value becomes GreenGold.
    /// </summary>
    private static bool CycleMenuTheme()
    {
        MenuTheme previous = Settings.Current.Display.MenuTheme;
        MenuTheme next = previous switch
        {
            MenuTheme.GreenGold => MenuTheme.SilverNeonBlue,
            MenuTheme.SilverNeonBlue => MenuTheme.GunmetalCrimson,
            _ => MenuTheme.GreenGold
        };
        Settings.Current.Display.MenuTheme = next;

        try
        {
            Settings.PersistValue("Display", "MenuTheme", next);
        }
        catch (Exception exception)
        {
            Settings.Current.Display.MenuTheme = previous;
            ShowPersistenceFailure(exception);
        }

        return true;
    }

    /// <summary>
    /// Starts key capture for the binding under the pointer. It scans enum members from MoveUp
    /// onward; the footer ids in that range have no ControlBounds entry and so never match.
    /// </summary>
    private static bool HandleControlsClick(int mouseX, int mouseY)
    {
        foreach (SettingControlId binding in Enum.GetValues<SettingControlId>())
        {
            if ((int)binding < (int)SettingControlId.MoveUp)
                continue;

            if (!ControlClicked(binding, mouseX, mouseY))
                continue;

            CapturingKeyBinding = binding;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Text stored as the binding value for a mouse button.
    /// </summary>
    private static string FormatMouseBindingName(MouseButton button) => button switch
    {
        MouseButton.Left => "MouseLeft",
        MouseButton.Right => "MouseRight",
        MouseButton.Middle => "MouseMiddle",
        MouseButton.XButton1 => "MouseX1",
        MouseButton.XButton2 => "MouseX2",
        MouseButton.Button6 => "MouseButton6",
        MouseButton.Button7 => "MouseButton7",
        MouseButton.Button8 => "MouseButton8",
        _ => string.Empty
    };

    /// <summary>
    /// Per-frame key capture. It returns true whenever capture is active, so the caller treats all
    /// input as consumed while waiting. Escape cancels without change. Otherwise the first
    /// just-pressed mouse button, or failing that the first key, becomes the new binding, unless
    /// another binding already holds it; then a popup explains and capture ends unchanged.
    /// </summary>
    public static bool UpdateKeyBindingCapture()
    {
        if (!CapturingKeyBinding.HasValue)
            return false;

        if (InputManager.WasKeyJustPressed(KeyCode.Escape))
        {
            CapturingKeyBinding = null;
            return true;
        }

        string capturedKey;
        if (InputManager.TryGetJustPressedMouseButton(out MouseButton mouseButton)
            && mouseButton != MouseButton.None)
        {
            // A mouse button pressed in the same frame as a key takes precedence over the key.
            capturedKey = FormatMouseBindingName(mouseButton);
        }
        else if (InputManager.TryGetJustPressedKey(out KeyCode keyCode)
            && keyCode != KeyCode.None)
        {
            capturedKey = keyCode.ToString();
        }
        else
        {
            return true;
        }

        SettingControlId capturedBinding = CapturingKeyBinding.Value;
        string bindingName = capturedKey;
        if (IsKeyBindingAlreadyUsed(bindingName, capturedBinding))
        {
            EngineModalPopup.Show(
                "Key Already Assigned",
                $"{bindingName} is already assigned to another control.");
            CapturingKeyBinding = null;
            return true;
        }

        ApplyKeyBinding(capturedBinding, bindingName);
        CapturingKeyBinding = null;
        return true;
    }

    /// <summary>
    /// True when keyName matches another binding's value, ignoring case. A match equal to this
    /// binding's own current value is not counted, so pressing the key already bound here is
    /// accepted and saved again.
    /// </summary>
    private static bool IsKeyBindingAlreadyUsed(string keyName, SettingControlId binding)
    {
        KeyBindingSettings current = Settings.Current.KeyBindings;
        string[] values =
        {
            current.MoveUp,
            current.MoveDown,
            current.MoveLeft,
            current.MoveRight,
            current.SpeedBoost,
            current.FreezeBots,
            current.MeleeKill,
            current.DestroyTerrain,
            current.DropBomb,
            current.ToggleHUD,
            current.ToggleMapEditor,
            current.ToggleFPS,
            current.PauseGame,
            current.CameraModeCentered,
            current.CameraModeFreeRoam,
            current.FogCycle,
            current.FogToggle
        };

        string currentValue = GetKeyBindingValue(binding);
        for (int index = 0; index < values.Length; index++)
        {
            if (string.Equals(values[index], keyName, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(values[index], currentValue, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Maps a binding id to its current key text in Settings.Current.
    /// </summary>
    private static string GetKeyBindingValue(SettingControlId binding)
    {
        KeyBindingSettings k = Settings.Current.KeyBindings;
        return binding switch
        {
            SettingControlId.MoveUp => k.MoveUp,
            SettingControlId.MoveDown => k.MoveDown,
            SettingControlId.MoveLeft => k.MoveLeft,
            SettingControlId.MoveRight => k.MoveRight,
            SettingControlId.SpeedBoost => k.SpeedBoost,
            SettingControlId.FreezeBots => k.FreezeBots,
            SettingControlId.MeleeKill => k.MeleeKill,
            SettingControlId.DestroyTerrain => k.DestroyTerrain,
            SettingControlId.DropBomb => k.DropBomb,
            SettingControlId.ToggleHUD => k.ToggleHUD,
            SettingControlId.ToggleMapEditor => k.ToggleMapEditor,
            SettingControlId.ToggleFPS => k.ToggleFPS,
            SettingControlId.PauseGame => k.PauseGame,
            SettingControlId.CameraModeCentered => k.CameraModeCentered,
            SettingControlId.CameraModeFreeRoam => k.CameraModeFreeRoam,
            SettingControlId.FogCycle => k.FogCycle,
            SettingControlId.FogToggle => k.FogToggle,
            _ => ""
        };
    }

    /// <summary>
    /// Sets the binding, then persists it under KeyBindings, using the enum member name as the key.
    /// On failure, the earlier key, read before the change, is put back in memory only and the
    /// popup is shown.
    /// </summary>
    private static void ApplyKeyBinding(SettingControlId binding, string keyName)
    {
        KeyBindingSettings k = Settings.Current.KeyBindings;
        string section = binding.ToString();
        string previousValue = GetKeyBindingValue(binding);

        switch (binding)
        {
            case SettingControlId.MoveUp: k.MoveUp = keyName; break;
            case SettingControlId.MoveDown: k.MoveDown = keyName; break;
            case SettingControlId.MoveLeft: k.MoveLeft = keyName; break;
            case SettingControlId.MoveRight: k.MoveRight = keyName; break;
            case SettingControlId.SpeedBoost: k.SpeedBoost = keyName; break;
            case SettingControlId.FreezeBots: k.FreezeBots = keyName; break;
            case SettingControlId.MeleeKill: k.MeleeKill = keyName; break;
            case SettingControlId.DestroyTerrain: k.DestroyTerrain = keyName; break;
            case SettingControlId.DropBomb: k.DropBomb = keyName; break;
            case SettingControlId.ToggleHUD: k.ToggleHUD = keyName; break;
            case SettingControlId.ToggleMapEditor: k.ToggleMapEditor = keyName; break;
            case SettingControlId.ToggleFPS: k.ToggleFPS = keyName; break;
            case SettingControlId.PauseGame: k.PauseGame = keyName; break;
            case SettingControlId.CameraModeCentered: k.CameraModeCentered = keyName; break;
            case SettingControlId.CameraModeFreeRoam: k.CameraModeFreeRoam = keyName; break;
            case SettingControlId.FogCycle: k.FogCycle = keyName; break;
            case SettingControlId.FogToggle: k.FogToggle = keyName; break;
            default: return;
        }

        try
        {
            Settings.PersistValue("KeyBindings", section, keyName);
        }
        catch (Exception exception)
        {
            ApplyKeyBindingRuntimeOnly(binding, previousValue);
            ShowPersistenceFailure(exception);
        }
    }

    /// <summary>
    /// Assigns a key to a binding in memory without persisting; used to roll back a failed save.
    /// </summary>
    private static void ApplyKeyBindingRuntimeOnly(SettingControlId binding, string keyName)
    {
        KeyBindingSettings k = Settings.Current.KeyBindings;

        switch (binding)
        {
            case SettingControlId.MoveUp: k.MoveUp = keyName; break;
            case SettingControlId.MoveDown: k.MoveDown = keyName; break;
            case SettingControlId.MoveLeft: k.MoveLeft = keyName; break;
            case SettingControlId.MoveRight: k.MoveRight = keyName; break;
            case SettingControlId.SpeedBoost: k.SpeedBoost = keyName; break;
            case SettingControlId.FreezeBots: k.FreezeBots = keyName; break;
            case SettingControlId.MeleeKill: k.MeleeKill = keyName; break;
            case SettingControlId.DestroyTerrain: k.DestroyTerrain = keyName; break;
            case SettingControlId.DropBomb: k.DropBomb = keyName; break;
            case SettingControlId.ToggleHUD: k.ToggleHUD = keyName; break;
            case SettingControlId.ToggleMapEditor: k.ToggleMapEditor = keyName; break;
            case SettingControlId.ToggleFPS: k.ToggleFPS = keyName; break;
            case SettingControlId.PauseGame: k.PauseGame = keyName; break;
            case SettingControlId.CameraModeCentered: k.CameraModeCentered = keyName; break;
            case SettingControlId.CameraModeFreeRoam: k.CameraModeFreeRoam = keyName; break;
            case SettingControlId.FogCycle: k.FogCycle = keyName; break;
            case SettingControlId.FogToggle: k.FogToggle = keyName; break;
        }
    }

    /// <summary>
    /// Plain hit test; ids without a rectangle never match.
    /// </summary>
    private static bool ControlClicked(SettingControlId id, int mouseX, int mouseY)
    {
        return ControlBounds.TryGetValue(id, out IntRect bounds)
            && bounds.Contains(mouseX, mouseY);
    }

    /// <summary>
    /// Splits a control into thirds: the left third steps down, the right third steps up, and the
    /// middle yields direction 0, which callers treat as a request to type a value. It returns true
    /// for any point inside. Example: a 220-wide control has 73-pixel arrows, so x offsets 0-72
    /// give -1, 147-219 give +1 and 73-146 give 0.
    /// </summary>
    private static bool TryNumericClick(SettingControlId id, int mouseX, int mouseY, out int direction)
    {
        direction = 0;
        if (!ControlBounds.TryGetValue(id, out IntRect bounds) || !bounds.Contains(mouseX, mouseY))
            return false;

        int arrowWidth = bounds.Width / 3;
        if (mouseX < bounds.X + arrowWidth)
            direction = -1;
        else if (mouseX >= bounds.X + bounds.Width - arrowWidth)
            direction = 1;

        return true;
    }

    /// <summary>
    /// Shared integer stepper. Direction 0 opens the text editor with the value formatted in the
    /// invariant culture. Otherwise the value moves by step, is clamped to the range, applied and
    /// persisted, and the old value is restored if saving throws. It returns true in every case,
    /// even when nothing changed, so the click counts as handled.
    /// </summary>
    private static bool ChangeInt(
        string section,
        string key,
        int previousValue,
        int direction,
        int step,
        int minimum,
        int maximum,
        Action<int> apply)
    {
        if (direction == 0)
        {
            // The edited value is cast to int, which drops any fraction.
            SettingsNumericEditor.Begin(
                section,
                key,
                previousValue.ToString(System.Globalization.CultureInfo.InvariantCulture),
                value => apply((int)value));
            return true;
        }

        int updatedValue = System.Math.Clamp(previousValue + direction * step, minimum, maximum);
        // At a limit the clamped value equals the old one, so nothing is applied or saved.
        if (updatedValue == previousValue)
            return true;

        apply(updatedValue);

        try
        {
            Settings.PersistValue(section, key, updatedValue);
        }
        catch (Exception exception)
        {
            apply(previousValue);
            ShowPersistenceFailure(exception);
        }

        return true;
    }

    /// <summary>
    /// Spawn-interval stepping uses hundredths below 1 second and whole seconds from 1 up to
    /// maximum. Going up: 0.99 to 1, 1 to 2, 2.5 to 3. Going down: 3 to 2, 2.5 to 2, 1 to 0.99;
    /// 0.01 stays at 0.01.
    /// </summary>
    private static bool ChangeSpawnInterval(
        string key,
        float previousValue,
        int direction,
        float maximum,
        Action<float> apply)
    {
        if (direction == 0)
        {
            SettingsNumericEditor.Begin(
                "Gameplay",
                key,
                previousValue.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
                apply);
            return true;
        }

        float updatedValue;
        if (direction > 0)
        {
            // Above 1 the value snaps to the next whole number, so a fractional value typed in the
            // editor rejoins the whole-second grid after one step.
            updatedValue = previousValue < 1.0f
                ? MathF.Min(1.0f, MathF.Round(previousValue + 0.01f, 2, MidpointRounding.AwayFromZero))
                : MathF.Min(maximum, MathF.Floor(previousValue) + 1.0f);
        }
        else
        {
            updatedValue = previousValue <= 1.0f
                ? MathF.Max(0.01f, MathF.Round(previousValue - 0.01f, 2, MidpointRounding.AwayFromZero))
                : MathF.Max(1.0f, MathF.Ceiling(previousValue) - 1.0f);
        }

        if (updatedValue == previousValue)
            return true;

        apply(updatedValue);

        try
        {
            Settings.PersistValue("Gameplay", key, updatedValue);
        }
        catch (Exception exception)
        {
            apply(previousValue);
            ShowPersistenceFailure(exception);
        }

        return true;
    }

    /// <summary>
    /// Like ChangeSpawnInterval, but in tenths below 1. Going up, 0.9 becomes 1.0 and 4.7 becomes
    /// 5; going down, 2.3 becomes 2 and 1.0 becomes 0.9. The minimum applies only on the fractional
    /// side, and whole-number steps never go below 1.
    /// </summary>
    private static bool ChangeHybridFloat(
        string section,
        string key,
        float previousValue,
        int direction,
        float minimum,
        float maximum,
        Action<float> apply)
    {
        if (direction == 0)
        {
            SettingsNumericEditor.Begin(
                section,
                key,
                previousValue.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture),
                apply);
            return true;
        }

        float updatedValue;
        if (direction > 0)
        {
            updatedValue = previousValue < 1.0f
                ? MathF.Min(1.0f, MathF.Round(previousValue + 0.1f, 1, MidpointRounding.AwayFromZero))
                : MathF.Min(maximum, MathF.Floor(previousValue) + 1.0f);
        }
        else
        {
            updatedValue = previousValue <= 1.0f
                ? MathF.Max(minimum, MathF.Round(previousValue - 0.1f, 1, MidpointRounding.AwayFromZero))
                : MathF.Max(1.0f, MathF.Ceiling(previousValue) - 1.0f);
        }
        if (updatedValue == previousValue)
            return true;

        apply(updatedValue);

        try
        {
            Settings.PersistValue(section, key, updatedValue);
        }
        catch (Exception exception)
        {
            apply(previousValue);
            ShowPersistenceFailure(exception);
        }

        return true;
    }

    /// <summary>
    /// Game speed uses the hybrid stepping with a range of 0.1 to 20.
    /// </summary>
    private static bool ChangeGameSpeedMultiplier(int direction)
    {
        return ChangeHybridFloat(
            section: "Gameplay",
            key: "GameSpeedMultiplier",
            previousValue: Settings.Current.Gameplay.GameSpeedMultiplier,
            direction: direction,
            minimum: 0.1f,
            maximum: 20.0f,
            apply: value => Settings.Current.Gameplay.GameSpeedMultiplier = value);
    }

    /// <summary>
    /// Stepper for settings stored as float but shown as whole numbers. The stored value is first
    /// rounded with ties going down: 12.5 becomes 12 and 12.6 becomes 13. Stepping and clamping
    /// then work on integers, and a failed save restores the original unrounded float.
    /// </summary>
    private static bool ChangeWholeFloat(
        string section,
        string key,
        float previousValue,
        int direction,
        int step,
        int minimum,
        int maximum,
        Action<float> apply)
    {
        int currentValue = (int)MathF.Ceiling(previousValue - 0.5f);
        if (direction == 0)
        {
            SettingsNumericEditor.Begin(
                section,
                key,
                currentValue.ToString(System.Globalization.CultureInfo.InvariantCulture),
                value => apply((int)value));
            return true;
        }

        int updatedValue = System.Math.Clamp(currentValue + direction * step, minimum, maximum);
        if (updatedValue == currentValue)
            return true;

        apply(updatedValue);

        try
        {
            Settings.PersistValue(section, key, updatedValue);
        }
        catch (Exception exception)
        {
            apply(previousValue);
            ShowPersistenceFailure(exception);
        }

        return true;
    }

    /// <summary>
    /// Float stepper. It clamps to the range, then rounds to four decimals to strip the binary
    /// error that repeated 0.1 steps leave behind, so that the equality check at a limit works.
    /// </summary>
    private static bool ChangeFloat(
        string section,
        string key,
        float previousValue,
        int direction,
        float step,
        float minimum,
        float maximum,
        Action<float> apply)
    {
        if (direction == 0)
        {
            SettingsNumericEditor.Begin(section, key,
                previousValue.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture),
                apply);
            return true;
        }

        float updatedValue = System.Math.Clamp(previousValue + direction * step, minimum, maximum);
        updatedValue = MathF.Round(updatedValue, 4);
        if (updatedValue == previousValue)
            return true;

        apply(updatedValue);

        try
        {
            Settings.PersistValue(section, key, updatedValue);
        }
        catch (Exception exception)
        {
            apply(previousValue);
            ShowPersistenceFailure(exception);
        }

        return true;
    }

    /// <summary>
    /// Double-precision counterpart of ChangeFloat, with the same clamping, four-decimal rounding
    /// and rollback on a failed save.
    /// </summary>
    private static bool ChangeDouble(
        string section,
        string key,
        double previousValue,
        int direction,
        double step,
        double minimum,
        double maximum,
        Action<double> apply)
    {
        if (direction == 0)
        {
            SettingsNumericEditor.Begin(
                section,
                key,
                previousValue.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture),
                value => apply(value));
            return true;
        }

        double updatedValue = System.Math.Clamp(previousValue + direction * step, minimum, maximum);
        updatedValue = System.Math.Round(updatedValue, 4);
        if (updatedValue == previousValue)
            return true;

        apply(updatedValue);

        try
        {
            Settings.PersistValue(section, key, updatedValue);
        }
        catch (Exception exception)
        {
            apply(previousValue);
            ShowPersistenceFailure(exception);
        }

        return true;
    }

    /// <summary>
    /// Flips a boolean, persists it, and flips it back if saving throws. Always reports the click
    /// as handled.
    /// </summary>
    private static bool ToggleBool(string section, string key, bool previousValue, Action<bool> apply)
    {
        bool updatedValue = !previousValue;
        apply(updatedValue);

        try
        {
            Settings.PersistValue(section, key, updatedValue);
        }
        catch (Exception exception)
        {
            apply(previousValue);
            ShowPersistenceFailure(exception);
        }

        return true;
    }

    /// <summary>
    /// Cycles Shroud, Enabled, EnabledSelfHealing, Disabled, then back to Shroud. Runtime fog
    /// effects run only after the save succeeds: an enabled mode is recorded as LastEnabledFogMode,
    /// leaving Disabled triggers a full fog reset, and the minimap fog and stars are marked for
    /// redraw. A failed save restores the previous mode and returns before any of that.
    /// </summary>
    private static bool CycleFogMode()
    {
        FogOfWarMode previousMode = Settings.Current.FogOfWar.FogMode;
        FogOfWarMode previousEnabledMode = Core.FogOfWar.LastEnabledFogMode;
        FogOfWarMode updatedMode = previousMode switch
        {
            FogOfWarMode.Shroud => FogOfWarMode.Enabled,
            FogOfWarMode.Enabled => FogOfWarMode.EnabledSelfHealing,
            FogOfWarMode.EnabledSelfHealing => FogOfWarMode.Disabled,
            _ => FogOfWarMode.Shroud
        };

        Settings.Current.FogOfWar.FogMode = updatedMode;

        try
        {
            Settings.PersistValue("FogOfWar", "FogMode", updatedMode);
        }
        catch (Exception exception)
        {
            Settings.Current.FogOfWar.FogMode = previousMode;
            Core.FogOfWar.LastEnabledFogMode = previousEnabledMode;
            ShowPersistenceFailure(exception);
            return true;
        }

        if (updatedMode != FogOfWarMode.Disabled)
            Core.FogOfWar.LastEnabledFogMode = updatedMode;

        if (previousMode == FogOfWarMode.Disabled && updatedMode != FogOfWarMode.Disabled)
            Core.FogOfWar.FullResetAfterFogReenabled();

        MiniMapRenderer.MarkAllFogDirty();
        StarPool.MarkAllActiveStarsDirty();

        return true;
    }

    /// <summary>
    /// Toggles between SlowReturn and FreeRoam; any other value becomes SlowReturn.
    /// </summary>
    private static bool CycleCameraMode()
    {
        CameraMode previous = Settings.Current.Camera.CameraMode;
        CameraMode next = previous == CameraMode.SlowReturn
            ? CameraMode.FreeRoam
            : CameraMode.SlowReturn;
        Settings.Current.Camera.CameraMode = next;

        try
        {
            Settings.PersistValue("Camera", "CameraMode", next);
        }
        catch (Exception exception)
        {
            Settings.Current.Camera.CameraMode = previous;
            ShowPersistenceFailure(exception);
        }

        return true;
    }

    /// <summary>
    /// The live camera state is updated together with the setting before saving, and both are
    /// reverted if the save throws.
    /// </summary>
    private static bool CycleCameraPriority()
    {
        CameraControlPriority previous = Settings.Current.Camera.CameraPriority;
        CameraControlPriority next = previous == CameraControlPriority.CpuSelection
            ? CameraControlPriority.MouseClicks
            : CameraControlPriority.CpuSelection;
        Settings.Current.Camera.CameraPriority = next;
        CameraSystem.Instance.State.Priority = next;

        try
        {
            Settings.PersistValue("Camera", "CameraPriority", next);
        }
        catch (Exception exception)
        {
            Settings.Current.Camera.CameraPriority = previous;
            CameraSystem.Instance.State.Priority = previous;
            ShowPersistenceFailure(exception);
        }

        return true;
    }

    /// <summary>
    /// The live camera state is changed only after a successful save, and RtsMinimapLock is cleared
    /// at the same time, matching RestoreGraphicsDefaults.
    /// </summary>
    private static bool ToggleCameraFollow()
    {
        CameraFollowStyle previous = Settings.Current.Camera.CameraFollow;
        CameraFollowStyle next = previous == CameraFollowStyle.DiabloCentered
            ? CameraFollowStyle.StarCraftOutOfBounds
            : CameraFollowStyle.DiabloCentered;
        Settings.Current.Camera.CameraFollow = next;

        try
        {
            Settings.PersistValue("Camera", "CameraFollow", next);
        }
        catch (Exception exception)
        {
            Settings.Current.Camera.CameraFollow = previous;
            ShowPersistenceFailure(exception);
            return true;
        }

        CameraSystem.Instance.State.FollowStyle = next;
        CameraSystem.Instance.State.RtsMinimapLock = false;

        return true;
    }

    /// <summary>
    /// The full exception goes to the console; the player sees only its message in a modal popup.
    /// </summary>
    private static void ShowPersistenceFailure(Exception exception)
    {
        Console.WriteLine($"[Settings] Setting persistence failed: {exception}");
        EngineModalPopup.Show("Settings Update Failed", exception.Message);
    }

    /// <summary>
    /// Marks the current frame's click as handled through PlacementSystem.ClickConsumedThisFrame.
    /// </summary>
    private static void ConsumeClick() => PlacementSystem.ClickConsumedThisFrame = true;
}
