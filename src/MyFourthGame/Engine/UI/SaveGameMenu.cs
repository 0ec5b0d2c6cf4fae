/*
 * Draws and drives a save-game dialog whose state lives entirely in static fields.
 * SaveGameMenuSystem.Open must run first: it builds a timestamped default name from the remembered
 * description, takes a snapshot of match statistics, and resets the preview, caret and focus. Each
 * frame the caller feeds keyboard and mouse input through UpdateTextInput and the mouse-selection
 * methods. SaveGameMenuRenderer.Render then reads the name, caret, selection and validation state,
 * and decodes any newly captured screenshot on the way. On save, TryGetValidatedSaveName produces
 * the final name, and RememberSuccessfulSaveName keeps its description part for the next Open.
 */
using MyFourthGame.Engine.Input;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Game.GameObjects;
using MyFourthGame.Game.SaveSystem;
using System;
using System.IO;

namespace MyFourthGame.Engine.UI
{
    /// <summary>
    /// Stateless drawing side of the dialog; every value it shows is read from SaveGameMenuSystem
    /// at draw time.
    /// </summary>
    public static class SaveGameMenuRenderer
    {
        /// <summary>
        /// The colour properties forward to MenuThemePalette on every read, so a theme change shows
        /// on the next frame without touching this class.
        /// </summary>
        private static EngineColor PanelColor
            => MenuThemePalette.PanelColor;

        private static EngineColor BorderColor
            => MenuThemePalette.PanelBorderColor;

        private static EngineColor TextColor
            => MenuThemePalette.TextColor;

        private static EngineColor HeadingColor
            => MenuThemePalette.AccentColor;

        private static EngineColor FieldColor
            => MenuThemePalette.FieldColor;

        private static EngineColor SelectionColor
            => MenuThemePalette.SelectedTabColor;

        private static EngineColor FocusedBorderColor
            => MenuThemePalette.FocusedBorderColor;

        /// <summary>
        /// Draws the panel with the name box, preview, details column and buttons, in that order,
        /// so later fills overdraw earlier ones.
        /// </summary>
        public static void Render(IRenderer renderer, int screenW, int screenH)
        {
            // Render polls for a new screenshot itself, so the preview appears on the first frame
            // after the capture finishes without any extra call from the caller.
            SaveGameMenuSystem.UpdatePreview();

            int left = 140;
            int top = 70;
            // The panel keeps a 140-pixel margin on each side, up to 1000 wide; for example a
            // 1024-pixel screen gives 1024 - 280 = 744.
            int width = System.Math.Min(1000, screenW - 280);
            int height = System.Math.Min(650, screenH - 140);

            renderer.FillRectangle(BorderColor, new IntRect(left, top, width, height));
            renderer.FillRectangle(PanelColor, new IntRect(left + 2, top + 2, width - 4, height - 4));
            renderer.DrawText("SAVE GAME", left + 25, top + 22, HeadingColor);

            renderer.DrawText("Save Name", left + 25, top + 65, TextColor);
            IntRect nameBox = new IntRect(left + 25, top + 90, width - 50, 42);
            // An invalid name takes priority over focus, so the box stays red while the user is
            // still typing in it.
            EngineColor nameBorder = !SaveGameMenuSystem.IsNameValid ? new EngineColor(220, 70, 70, 255) : SaveGameMenuSystem.IsNameFocused ? FocusedBorderColor : BorderColor;
            renderer.FillRectangle(nameBorder, new IntRect(nameBox.X - 2, nameBox.Y - 2, nameBox.Width + 4, nameBox.Height + 4));
            renderer.FillRectangle(FieldColor, nameBox);

            // Text layout assumes every character is 8 pixels wide; caret and selection positions
            // are character index times this width, not measured glyph widths.
            const int characterWidth = 8;
            const int nameTextX = 12;
            const int nameTextY = 11;

            if (SaveGameMenuSystem.HasSelection)
            {
                // For example, a selection from index 3 to 7 starts 12 + 3 * 8 = 36 pixels into
                // the box and is (7 - 3) * 8 = 32 pixels wide.
                int selectionX = nameBox.X + nameTextX + SaveGameMenuSystem.SelectionStart * characterWidth;
                int selectionWidth = System.Math.Max(1, (SaveGameMenuSystem.SelectionEnd - SaveGameMenuSystem.SelectionStart) * characterWidth);

                renderer.FillRectangle(SelectionColor, new IntRect(selectionX, nameBox.Y + 6, selectionWidth, nameBox.Height - 12));
            }

            // The selection is filled before the text is drawn, so the highlighted characters stay
            // readable on top of it.
            renderer.DrawText(SaveGameMenuSystem.SaveName, nameBox.X + nameTextX, nameBox.Y + nameTextY, TextColor);

            if (SaveGameMenuSystem.IsNameFocused)
            {
                // The caret is drawn at the left edge of the character at CaretIndex; at index
                // SaveName.Length it sits just past the last character.
                int caretX = nameBox.X + nameTextX + SaveGameMenuSystem.CaretIndex * characterWidth;
                renderer.FillRectangle(HeadingColor, new IntRect(caretX, nameBox.Y + 8, 2, nameBox.Height - 16));
            }

            // The reason is drawn just under the box, inside the gap before the preview, which
            // starts 155 pixels below the panel top.
            if (!SaveGameMenuSystem.IsNameValid)
                renderer.DrawText(SaveGameMenuSystem.ValidationReason, nameBox.X, nameBox.Y + nameBox.Height + 6, new EngineColor(255, 100, 100, 255));

            int previewX = left + 25;
            int previewY = top + 155;
            int previewWidth = 480;
            int previewHeight = 225;
            renderer.FillRectangle(BorderColor, new IntRect(previewX - 2, previewY - 2, previewWidth + 4, previewHeight + 4));
            renderer.FillRectangle(EngineColor.Black, new IntRect(previewX, previewY, previewWidth, previewHeight));

            // PreviewSprite stays null from Open until UpdatePreview decodes a screenshot, so the
            // placeholder text covers that gap.
            if (SaveGameMenuSystem.PreviewSprite != null)
                renderer.DrawSpriteScreenSpace(SaveGameMenuSystem.PreviewSprite, new IntRect(previewX, previewY, previewWidth, previewHeight));
            else
                renderer.DrawText("Capturing preview...", previewX + 20, previewY + 20, TextColor);

            // Statistics is the snapshot taken at Open, while GameTimeText and WorldSizeText below
            // are computed again on every frame.
            var stats = SaveGameMenuSystem.Statistics;
            int statsX = previewX + previewWidth + 35;
            int statsY = previewY;
            renderer.DrawText("SAVE DETAILS", statsX, statsY, HeadingColor);
            renderer.DrawText("Game Time: " + SaveGameMenuSystem.GameTimeText, statsX, statsY + 40, TextColor);
            renderer.DrawText($"Player Health: {stats.PlayerHealth}", statsX, statsY + 70, TextColor);
            renderer.DrawText($"Friendly Units: {stats.FriendlyUnits}", statsX, statsY + 100, TextColor);
            renderer.DrawText($"Hostile Units: {stats.HostileUnits}", statsX, statsY + 130, TextColor);
            renderer.DrawText($"Buildings: {stats.LivingBuildings}", statsX, statsY + 160, TextColor);
            renderer.DrawText($"Active Stars: {stats.ActiveStars}", statsX, statsY + 190, TextColor);
            renderer.DrawText($"Friendly Resources: {stats.FriendlyStoredResources:0}", statsX, statsY + 220, TextColor);
            renderer.DrawText($"Hostile Resources: {stats.HostileStoredResources:0}", statsX, statsY + 250, TextColor);
            renderer.DrawText("World: " + SaveGameMenuSystem.WorldSizeText, statsX, statsY + 280, TextColor);

            // Button rectangles come from PauseMenuSystem rather than from left and top here, so
            // they do not follow this panel's layout.
            DrawButton(renderer, PauseMenuSystem.BtnConfirmSave, "Save Game", SaveGameMenuSystem.FocusedControl == SaveGameMenuSystem.SaveGameFocus.SaveGame);
            DrawButton(renderer, PauseMenuSystem.BtnCancelSave, "Cancel", SaveGameMenuSystem.FocusedControl == SaveGameMenuSystem.SaveGameFocus.Cancel);
        }

        /// <summary>
        /// Draws a button as a border-coloured fill with the panel colour inset over it; the
        /// focused button gets a 3-pixel border instead of 2.
        /// </summary>
        private static void DrawButton(IRenderer renderer, Math.IntRect rect, string text, bool focused)
        {
            EngineColor border = focused ? FocusedBorderColor : BorderColor;
            int borderWidth = focused ? 3 : 2;
            renderer.FillRectangle(border, new IntRect(rect.X, rect.Y, rect.Width, rect.Height));
            // For example, a focused 200 x 50 button gets an inner fill of 194 x 44 at an offset
            // of 3 pixels.
            renderer.FillRectangle(PanelColor, new IntRect(rect.X + borderWidth, rect.Y + borderWidth, rect.Width - (borderWidth * 2), rect.Height - (borderWidth * 2)));
            renderer.DrawText(text, rect.X + 20, rect.Y + 15, TextColor);
        }
    }

    /// <summary>
    /// Holds the dialog's editable state and the input handling that changes it; all members are
    /// static, so only one save dialog can exist at a time.
    /// </summary>
    public static class SaveGameMenuSystem
    {
        /// <summary>
        /// The declared order is the Tab order that MoveFocus cycles through.
        /// </summary>
        public enum SaveGameFocus
        {
            SaveName,
            SaveGame,
            Cancel
        }

        public static SaveGameFocus FocusedControl
        {
            get;
            private set;
        } = SaveGameFocus.SaveName;

        /// <summary>
        /// Applies both to typing, which InsertCharacter refuses past this length, and to final
        /// validation.
        /// </summary>
        public const int MaximumSaveNameLength = 80;

        /// <summary>
        /// The decoded preview; null until UpdatePreview succeeds after an Open.
        /// </summary>
        private static Sprite? previewSprite;
        /// <summary>
        /// The last screenshot array that was decoded, compared by reference so the same capture is
        /// not decoded again every frame.
        /// </summary>
        private static byte[] loadedPreviewPng = Array.Empty<byte>();
        private static string saveName = "";
        private static string rememberedSaveDescription = "";
        /// <summary>
        /// The timestamp prefix built by the last Open, used by RememberSuccessfulSaveName to strip
        /// it back off a saved name.
        /// </summary>
        private static string generatedSaveNamePrefix = "";
        private static string generatedSaveDateToken = "";
        private static SaveStatisticsData statistics = new SaveStatisticsData();
        private static string validationReason = "";
        /// <summary>
        /// caretIndex and selectionAnchor are character indices in 0..saveName.Length; the
        /// selection is the range between them, and it is empty when they are equal.
        /// </summary>
        private static int caretIndex;
        private static int selectionAnchor;
        /// <summary>
        /// True only between BeginMouseSelection and EndMouseSelection; drag updates outside that
        /// window are ignored.
        /// </summary>
        private static bool isMouseSelecting;
        /// <summary>
        /// The key currently being auto-repeated; KeyCode.None and zero timestamps mean no key is
        /// being tracked.
        /// </summary>
        private static KeyCode repeatingTextboxKey = KeyCode.None;
        private static long repeatingTextboxKeyStartedMilliseconds;
        private static long repeatingTextboxKeyLastMilliseconds;
        /// <summary>
        /// A held key fires once on press, again after 400 ms, then at most once every 40 ms,
        /// limited also by how often UpdateTextInput runs.
        /// </summary>
        private const long TextboxKeyRepeatInitialDelayMilliseconds = 400;
        private const long TextboxKeyRepeatIntervalMilliseconds = 40;

        public static bool IsNameFocused =>
            FocusedControl == SaveGameFocus.SaveName;

        public static bool IsNameValid =>
            string.IsNullOrEmpty(validationReason);

        public static string ValidationReason => validationReason;
        public static Sprite? PreviewSprite => previewSprite;
        public static string SaveName => saveName;
        public static int CaretIndex => caretIndex;
        /// <summary>
        /// SelectionStart and SelectionEnd order the two ends, because the caret can be on either
        /// side of the anchor.
        /// </summary>
        public static int SelectionStart => System.Math.Min(caretIndex, selectionAnchor);
        public static int SelectionEnd => System.Math.Max(caretIndex, selectionAnchor);
        public static bool HasSelection => caretIndex != selectionAnchor;
        public static SaveStatisticsData Statistics => statistics;

        /// <summary>
        /// Formats the live game clock, so the shown time keeps advancing while the dialog is open.
        /// </summary>
        public static string GameTimeText
            => FormatGameTime(Core.GameTime);

        public static string WorldSizeText
            => $"{TerrainSystem.WidthInTiles} x {TerrainSystem.HeightInTiles} tiles";

        /// <summary>
        /// Resets the dialog for a new save and must be called before it is shown, because the
        /// defaults and the statistics snapshot are only built here.
        /// </summary>
        public static void Open()
        {
            DateTime now = DateTime.Now;

            // The quoted 'Save_' is literal text in the format, so the prefix is 24 characters
            // long, with dashes and periods and no spaces.
            generatedSaveNamePrefix = now.ToString("'Save_'yyyy-MM-dd_HH.mm.ss");
            generatedSaveDateToken = now.ToString("yyyy-MM-dd");
            // The remembered description from the last successful save is appended, so repeated
            // saves keep the user's wording under a fresh timestamp.
            saveName = BuildDefaultSaveName(generatedSaveNamePrefix, rememberedSaveDescription);

            RefreshStatistics();

            // Resetting to an empty array makes UpdatePreview decode the next pending screenshot
            // even if it is the same array seen before this Open.
            loadedPreviewPng = Array.Empty<byte>();
            previewSprite = null;

            // The caret starts at the end of the default name with nothing selected, ready for
            // appending.
            caretIndex = saveName.Length;
            selectionAnchor = caretIndex;
            validationReason = "";
            isMouseSelecting = false;

            SetFocus(SaveGameFocus.SaveName);
            // Clears characters typed before the dialog opened, so the keystroke that opened it
            // does not land in the name.
            InputManager.ClearTextInput();
        }

        /// <summary>
        /// Cycles focus with wrap-around; adding focusCount before the modulo keeps the value
        /// non-negative, so going backwards from SaveName gives (0 - 1 + 3) % 3 = 2, which is
        /// Cancel.
        /// </summary>
        public static void MoveFocus(bool backwards)
        {
            int focusCount = Enum.GetValues<SaveGameFocus>().Length;
            int delta = backwards ? -1 : 1;
            SetFocus((SaveGameFocus)((((int)FocusedControl) + delta + focusCount) % focusCount));
        }

        /// <summary>
        /// Every focus change also stops any key repeat and drops queued text, so a held key or
        /// pending character cannot carry over to the new control.
        /// </summary>
        public static void SetFocus(SaveGameFocus focus)
        {
            FocusedControl = focus;

            if (FocusedControl == SaveGameFocus.SaveName)
            {
                // Clamped because saveName may have been shortened since the caret was last
                // placed; returning focus also collapses any selection.
                caretIndex = System.Math.Clamp(caretIndex, 0, saveName.Length);
                selectionAnchor = caretIndex;
            }

            repeatingTextboxKey = KeyCode.None;
            repeatingTextboxKeyStartedMilliseconds = 0;
            repeatingTextboxKeyLastMilliseconds = 0;
            InputManager.ClearTextInput();
        }

        /// <summary>
        /// Starts a drag selection at the clicked character; the index is worked out by the caller
        /// and clamped here.
        /// </summary>
        public static void BeginMouseSelection(int characterIndex)
        {
            SetFocus(SaveGameFocus.SaveName);
            caretIndex = System.Math.Clamp(characterIndex, 0, saveName.Length);
            selectionAnchor = caretIndex;
            isMouseSelecting = true;
        }

        /// <summary>
        /// Moves only the caret, leaving the anchor at the click point, so dragging either way
        /// selects the range between them.
        /// </summary>
        public static void UpdateMouseSelection(int characterIndex)
        {
            if (!isMouseSelecting)
                return;

            caretIndex = System.Math.Clamp(characterIndex, 0, saveName.Length);
        }

        public static void EndMouseSelection()
        {
            isMouseSelecting = false;
        }

        /// <summary>
        /// Runs once per frame while the name has focus: Ctrl+A, then at most one editing key, then
        /// the typed characters, then live validation.
        /// </summary>
        public static void UpdateTextInput()
        {
            if (!IsNameFocused)
                return;

            bool controlHeld = InputManager.IsKeyDown(KeyCode.LeftCtrl) || InputManager.IsKeyDown(KeyCode.RightCtrl);
            bool shiftHeld = InputManager.IsKeyDown(KeyCode.LeftShift) || InputManager.IsKeyDown(KeyCode.RightShift);

            // Ctrl+A selects everything with the anchor at 0, and the text queue is cleared so the
            // 'a' character is not typed over the new selection.
            if (controlHeld && InputManager.WasKeyJustPressed(KeyCode.A))
            {
                selectionAnchor = 0;
                caretIndex = saveName.Length;
                InputManager.ClearTextInput();
            }

            // The else-if chain lets only one editing key act per frame, and it checks Left first,
            // then Right, Backspace and Delete.
            if (ShouldRepeatTextboxKey(KeyCode.Left))
                MoveCaret(false, controlHeld, shiftHeld);
            else if (ShouldRepeatTextboxKey(KeyCode.Right))
                MoveCaret(true, controlHeld, shiftHeld);
            else if (ShouldRepeatTextboxKey(KeyCode.Backspace))
                DeleteBackward();
            else if (ShouldRepeatTextboxKey(KeyCode.Delete))
                DeleteForward();

            // Typed characters are filtered one by one; characters that are not allowed are
            // dropped silently instead of failing validation.
            while (InputManager.TryDequeueTextInput(out char character))
            {
                if (IsAllowedSaveNameCharacter(character))
                    InsertCharacter(character);
            }

            // This live check covers only emptiness and length; the character check runs in
            // TryGetValidatedSaveName.
            RefreshNameValidation();
        }

        /// <summary>
        /// Decides whether a key should act this frame, and keeps the single tracked-key state up
        /// to date as a side effect.
        /// </summary>
        private static bool ShouldRepeatTextboxKey(KeyCode key)
        {
            bool isDown = InputManager.IsKeyDown(key);
            bool wasJustPressed = InputManager.WasKeyJustPressed(key);
            long now = Environment.TickCount64;

            // Releasing the tracked key clears the tracking; releasing some other key leaves it
            // alone.
            if (!isDown)
            {
                if (repeatingTextboxKey == key)
                {
                    repeatingTextboxKey = KeyCode.None;
                    repeatingTextboxKeyStartedMilliseconds = 0;
                    repeatingTextboxKeyLastMilliseconds = 0;
                }
                return false;
            }

            // A fresh press, or a held key that was not being tracked, acts at once and restarts
            // the timing.
            if (wasJustPressed || repeatingTextboxKey != key)
            {
                repeatingTextboxKey = key;
                repeatingTextboxKeyStartedMilliseconds = now;
                repeatingTextboxKeyLastMilliseconds = now;
                return true;
            }

            // For example, pressed at t = 0, the key acts again at about 400 ms, then at 440 ms,
            // 480 ms and so on while it is held.
            if (now - repeatingTextboxKeyStartedMilliseconds < TextboxKeyRepeatInitialDelayMilliseconds)
                return false;

            if (now - repeatingTextboxKeyLastMilliseconds < TextboxKeyRepeatIntervalMilliseconds)
                return false;

            repeatingTextboxKeyLastMilliseconds = now;
            return true;
        }

        /// <summary>
        /// Moves the caret one character or one word; Shift extends the selection, and without
        /// Shift any selection collapses.
        /// </summary>
        private static void MoveCaret(bool moveRight, bool controlHeld, bool shiftHeld)
        {
            int previousCaret = caretIndex;

            // Without Shift, an arrow key first collapses an existing selection to the side it
            // points to, without also moving the caret: with a selection of 2..6, Right leaves the
            // caret at 6.
            if (!shiftHeld && HasSelection)
            {
                caretIndex = moveRight ? SelectionEnd : SelectionStart;
                selectionAnchor = caretIndex;
                return;
            }

            // Ctrl jumps by words, and plain moves are clamped to 0..saveName.Length, so arrows at
            // either end do nothing.
            if (controlHeld)
                caretIndex = moveRight ? FindNextWordBoundary(caretIndex) : FindPreviousWordBoundary(caretIndex);
            else
                caretIndex = System.Math.Clamp(caretIndex + (moveRight ? 1 : -1), 0, saveName.Length);

            // With Shift, the anchor stays where the selection began, so the caret moves the free
            // end.
            if (shiftHeld)
            {
                if (selectionAnchor == previousCaret)
                    selectionAnchor = previousCaret;
            }
            else
            {
                selectionAnchor = caretIndex;
            }
        }

        /// <summary>
        /// Skips the rest of the current word, then the spaces after it, landing on the start of
        /// the next word. For "ab cd" from 0 it returns 3.
        /// </summary>
        private static int FindNextWordBoundary(int index)
        {
            // Only a space counts as a separator, so underscores, dashes and periods, as in the
            // generated prefix, stay inside one word.
            int result = System.Math.Clamp(index, 0, saveName.Length);
            while (result < saveName.Length && saveName[result] != ' ')
                result++;

            while (result < saveName.Length && saveName[result] == ' ')
                result++;

            return result;
        }

        /// <summary>
        /// Steps back over spaces, then over the word before them, landing on that word's first
        /// character. For "ab cd" from 5 it returns 3.
        /// </summary>
        private static int FindPreviousWordBoundary(int index)
        {
            int result = System.Math.Clamp(index, 0, saveName.Length);
            while (result > 0 && saveName[result - 1] == ' ')
                result--;

            while (result > 0 && saveName[result - 1] != ' ')
                result--;

            return result;
        }

        /// <summary>
        /// Replaces any selection with the character, and does nothing if the result would pass the
        /// length limit.
        /// </summary>
        private static void InsertCharacter(char character)
        {
            int selectedLength = SelectionEnd - SelectionStart;
            // The check counts the length left after the selection is removed. With 80 characters
            // and 5 selected, 75 < 80, so typing is allowed and gives 76.
            if (saveName.Length - selectedLength >= MaximumSaveNameLength)
                return;

            DeleteSelection();
            saveName = saveName.Insert(caretIndex, character.ToString());
            caretIndex++;
            selectionAnchor = caretIndex;
        }

        /// <summary>
        /// Backspace removes the selection if there is one; otherwise it removes the character
        /// before the caret, which then moves back one.
        /// </summary>
        private static void DeleteBackward()
        {
            if (DeleteSelection())
                return;

            if (caretIndex <= 0)
                return;

            saveName = saveName.Remove(caretIndex - 1, 1);
            caretIndex--;
            selectionAnchor = caretIndex;
        }

        /// <summary>
        /// Delete removes the selection if there is one; otherwise it removes the character at the
        /// caret, which stays where it is.
        /// </summary>
        private static void DeleteForward()
        {
            if (DeleteSelection())
                return;

            if (caretIndex >= saveName.Length)
                return;

            saveName = saveName.Remove(caretIndex, 1);
            selectionAnchor = caretIndex;
        }

        /// <summary>
        /// Removes the selected range and puts the caret at its start; it returns false, changing
        /// nothing, when nothing is selected.
        /// </summary>
        private static bool DeleteSelection()
        {
            if (!HasSelection)
                return false;

            int start = SelectionStart;
            int length = SelectionEnd - SelectionStart;
            saveName = saveName.Remove(start, length);
            caretIndex = start;
            selectionAnchor = start;
            return true;
        }

        /// <summary>
        /// Builds "prefix description", with the description trimmed and cut to fit the length
        /// limit, or just the prefix when no description is left.
        /// </summary>
        private static string BuildDefaultSaveName(string generatedPrefix, string rememberedDescription)
        {
            string trimmedDescription = (rememberedDescription ?? "").Trim();
            if (trimmedDescription.Length == 0)
                return generatedPrefix;

            // The 1 is for the joining space; with the 24-character timestamp prefix, up to 80 -
            // 24 - 1 = 55 characters of description fit.
            int maximumDescriptionLength = MaximumSaveNameLength - generatedPrefix.Length - 1;
            if (maximumDescriptionLength <= 0)
                return generatedPrefix;

            // TrimEnd after cutting avoids a trailing space when the cut lands just after a word.
            if (trimmedDescription.Length > maximumDescriptionLength)
                trimmedDescription = trimmedDescription.Substring(0, maximumDescriptionLength).TrimEnd();

            return trimmedDescription.Length == 0
                ? generatedPrefix
                : generatedPrefix + " " + trimmedDescription;
        }

        /// <summary>
        /// Works out the description part of a name that was just saved and stores it for the next
        /// Open; call it before Open runs again, because it relies on the prefix from the current
        /// Open.
        /// </summary>
        public static void RememberSuccessfulSaveName(string successfulSaveName)
        {
            string trimmed = (successfulSaveName ?? "").Trim();

            if (trimmed.Length == 0)
            {
                rememberedSaveDescription = "";
                return;
            }

            // A name that still starts with this session's exact timestamp, compared ignoring
            // case, keeps only the text after it.
            if (!string.IsNullOrEmpty(generatedSaveNamePrefix) &&
                trimmed.StartsWith(generatedSaveNamePrefix, StringComparison.OrdinalIgnoreCase))
            {
                rememberedSaveDescription = trimmed.Substring(generatedSaveNamePrefix.Length).Trim();
                return;
            }

            // Otherwise a name that starts with the current day's date, with or without "Save_",
            // keeps the text after it.
            if (TryRemoveGeneratedDatePrefix(trimmed, out string descriptionAfterDate))
            {
                rememberedSaveDescription = descriptionAfterDate;
                return;
            }

            // Any other name is remembered whole, so Open will put the new timestamp in front of
            // the entire name.
            rememberedSaveDescription = trimmed;
        }

        /// <summary>
        /// Tries the "Save_" plus date form first, then the bare date; the leading separators are
        /// trimmed off what remains.
        /// </summary>
        private static bool TryRemoveGeneratedDatePrefix(string successfulSaveName, out string remainingDescription)
        {
            remainingDescription = successfulSaveName;

            // The date token is only set by Open, so before the first Open nothing matches.
            if (string.IsNullOrEmpty(generatedSaveDateToken))
                return false;

            string newFormatDatePrefix = "Save_" + generatedSaveDateToken;
            if (HasLeadingDateToken(successfulSaveName, newFormatDatePrefix))
            {
                remainingDescription = successfulSaveName
                    .Substring(newFormatDatePrefix.Length)
                    .TrimStart(' ', '_', '-', '.');
                return true;
            }

            if (HasLeadingDateToken(successfulSaveName, generatedSaveDateToken))
            {
                remainingDescription = successfulSaveName
                    .Substring(generatedSaveDateToken.Length)
                    .TrimStart(' ', '_', '-', '.');
                return true;
            }

            return false;
        }

        /// <summary>
        /// The token matches only when it is the whole name or is followed by a space, underscore,
        /// dash or period, so a longer number run after the date does not count.
        /// </summary>
        private static bool HasLeadingDateToken(string saveNameValue, string dateToken)
        {
            if (!saveNameValue.StartsWith(dateToken, StringComparison.OrdinalIgnoreCase))
                return false;

            if (saveNameValue.Length == dateToken.Length)
                return true;

            char nextCharacter = saveNameValue[dateToken.Length];
            return nextCharacter == ' ' ||
                   nextCharacter == '_' ||
                   nextCharacter == '-' ||
                   nextCharacter == '.';
        }

        /// <summary>
        /// Final check before saving: it trims the name, checks it, writes the trimmed form back
        /// into the text box and sets ValidationReason either way.
        /// </summary>
        public static bool TryGetValidatedSaveName(out string validatedSaveName)
        {
            // Trailing periods and spaces are removed after the outer trim, so "My base. . "
            // becomes "My base".
            validatedSaveName = (saveName ?? "").Trim().TrimEnd('.', ' ');

            if (string.IsNullOrWhiteSpace(validatedSaveName))
            {
                validationReason = "Enter a save name";
                return false;
            }

            if (validatedSaveName.Length > MaximumSaveNameLength)
            {
                validationReason = $"Save names are limited to {MaximumSaveNameLength} characters";
                return false;
            }

            // This check also catches characters the typing filter never saw, such as those in a
            // remembered description.
            for (int i = 0; i < validatedSaveName.Length; i++)
            {
                if (!IsAllowedSaveNameCharacter(validatedSaveName[i]))
                {
                    validationReason = "Use letters, numbers, spaces, periods, dashes, underscores or ampersands";
                    return false;
                }
            }

            // The name may now be shorter, so both caret ends are clamped to keep them inside it.
            saveName = validatedSaveName;
            caretIndex = System.Math.Clamp(caretIndex, 0, saveName.Length);
            selectionAnchor = System.Math.Clamp(selectionAnchor, 0, saveName.Length);
            validationReason = "";
            return true;
        }

        /// <summary>
        /// Allows only ASCII letters and digits, plus space, underscore, dash, period and
        /// ampersand; accented letters are refused.
        /// </summary>
        private static bool IsAllowedSaveNameCharacter(char character)
        {
            bool letter = (character >= 'A' && character <= 'Z') || (character >= 'a' && character <= 'z');
            bool digit = character >= '0' && character <= '9';

            return letter || digit ||
                   character == ' ' ||
                   character == '_' ||
                   character == '-' ||
                   character == '.' ||
                   character == '&';
        }

        /// <summary>
        /// Live version of the validation, run each frame while typing, so the red border and
        /// message follow edits at once.
        /// </summary>
        private static void RefreshNameValidation()
        {
            if (string.IsNullOrWhiteSpace(saveName))
            {
                validationReason = "Enter a save name";
                return;
            }

            if (saveName.Length > MaximumSaveNameLength)
            {
                validationReason = $"Save names are limited to {MaximumSaveNameLength} characters";
                return;
            }

            validationReason = "";
        }

        /// <summary>
        /// Decodes a newly captured PNG into the preview sprite, at most once for each screenshot
        /// array.
        /// </summary>
        public static void UpdatePreview()
        {
            byte[] pendingPng = SaveGameScreenshotSystem.PendingScreenshotPng;
            // An empty or missing array means no capture has finished yet, and the same array
            // reference means it is already shown.
            if (pendingPng == null || pendingPng.Length == 0 || pendingPng == loadedPreviewPng)
                return;

            // Recorded before decoding, so the same array is not retried every frame if decoding
            // throws.
            loadedPreviewPng = pendingPng;

            using var stream = new MemoryStream(pendingPng, false);
            using var bitmap = new System.Drawing.Bitmap(stream);
            // The copy has its own pixel data, which a Bitmap read from a stream does not, so the
            // sprite stays usable after the stream is disposed at the end of the method.
            System.Drawing.Bitmap safeCopy = new System.Drawing.Bitmap(bitmap);
            previewSprite = new Sprite(safeCopy, safeCopy.Width, safeCopy.Height, "SaveGamePreview");
            // Pixel data is loaded and the texture created now, so the first draw does not have to
            // set them up.
            SpriteLoader.LoadPixelDataFromBitmap(previewSprite);
            SpriteLoader.EnsureTexture(previewSprite);
        }

        /// <summary>
        /// Builds the detail snapshot once per Open, so unit and building counts do not change
        /// while the dialog is shown.
        /// </summary>
        private static void RefreshStatistics()
        {
            int livingBuildings = 0;
            float friendlyResources = 0f;
            float hostileResources = 0f;

            for (int i = 0; i < Core.BuildingsList.Count; i++)
            {
                var building = Core.BuildingsList[i];
                // Null and destroyed buildings are skipped, so LivingBuildings counts only
                // standing ones.
                if (building == null || building.IsDestroyed)
                    continue;

                livingBuildings++;

                // Stored resources are summed only over Refinery buildings, both friendly and
                // hostile shares.
                if (building is Refinery refinery)
                {
                    friendlyResources += refinery.FriendlyStoredStarResources;
                    hostileResources += refinery.HostileStoredStarResources;
                }
            }

            // Player health reads 0 when there is no Player1.
            statistics = new SaveStatisticsData
            {
                PlayerHealth = Core.Player1?.HP ?? 0,
                FriendlyUnits = FriendlyBotCollectorPool.Count,
                HostileUnits = BotCollectorPool.Count,
                LivingBuildings = livingBuildings,
                ActiveStars = StarPool.ActiveCount,
                FriendlyStoredResources = friendlyResources,
                HostileStoredResources = hostileResources
            };
        }

        /// <summary>
        /// Uses total hours, so the hours part is not capped at 24: 26 h 5 min 3 s shows as
        /// "26:05:03", and 100 hours or more shows three digits.
        /// </summary>
        private static string FormatGameTime(TimeSpan gameTime)
        {
            return $"{(int)gameTime.TotalHours:00}:{gameTime.Minutes:00}:{gameTime.Seconds:00}";
        }
    }
}
