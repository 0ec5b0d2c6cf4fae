/*
 * Draws the load-game panel each frame purely from the state that LoadGameMenuSystem publishes. It
 * shows a header with the selected save's display name, a preview picture, a details column, a
 * position counter with the file name, and five buttons. It changes no state: selection, caching
 * and load errors all come from LoadGameMenuSystem. Button rectangles come from PauseMenuSystem,
 * so the drawn buttons line up with wherever those rectangles are defined. Long names are
 * shortened in the middle by CullDisplayText so that their endings stay readable.
 */
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Engine.UI;
using System;

namespace MyFourthGame.Engine.UI
{
    public static class LoadGameMenuRenderer
    {
        /// <summary>
        /// Display limits in characters, passed to CullDisplayText; the header field allows more
        /// characters than the file name line.
        /// </summary>
        private const int MaximumHeaderDisplayCharacters = 100;
        private const int MaximumFilenameDisplayCharacters = 56;

        private static EngineColor PanelColor => MenuThemePalette.PanelColor;
        private static EngineColor BorderColor => MenuThemePalette.PanelBorderColor;
        private static EngineColor TextColor => MenuThemePalette.TextColor;
        private static EngineColor HeadingColor => MenuThemePalette.AccentColor;
        private static EngineColor FieldColor => MenuThemePalette.FieldColor;
        private static EngineColor SelectionColor => MenuThemePalette.SelectedTabColor;
        /// <summary>
        /// A fixed red used for preview and save errors, not taken from the theme palette.
        /// </summary>
        private static readonly EngineColor ErrorColor = new(255, 100, 100, 255);
        private static EngineColor FocusedBorderColor => MenuThemePalette.FocusedBorderColor;

        public static void Render(IRenderer renderer, int screenW, int screenH)
        {
            // The panel is pinned at (140,70) rather than centred. The width and height limits
            // leave matching 140- and 70-pixel margins on the far sides when the screen is small.
            int panelX = 140;
            int panelY = 70;
            int panelW = System.Math.Min(1000, screenW - 280);
            int panelH = System.Math.Min(650, screenH - 140);
            renderer.FillRectangle(BorderColor, new IntRect(panelX, panelY, panelW, panelH));
            renderer.FillRectangle(PanelColor, new IntRect(panelX + 2, panelY + 2, panelW - 4, panelH - 4));
            renderer.DrawText("LOAD GAME", panelX + 25, panelY + 22, HeadingColor);
            renderer.DrawText($"Saved Games: {LoadGameMenuSystem.SaveCount}", panelX + 25, panelY + 65, TextColor);

            var headerRect = new IntRect(panelX + 25, panelY + 90, panelW - 50, 42);
            renderer.FillRectangle(BorderColor, new IntRect(headerRect.X - 2, headerRect.Y - 2, headerRect.Width + 4, headerRect.Height + 4));
            renderer.FillRectangle(FieldColor, headerRect);
            // HasSelection is false only when no save files exist, because the selection is
            // clamped into range whenever the list is rebuilt.
            string headerText = LoadGameMenuSystem.HasSelection ? CullDisplayText(LoadGameMenuSystem.DisplayName, MaximumHeaderDisplayCharacters) : "No save games found";
            renderer.DrawText(headerText, headerRect.X + 12, headerRect.Y + 11, TextColor);

            int previewX = panelX + 25;
            int previewY = panelY + 155;
            int previewW = 480;
            int previewH = 225;
            renderer.FillRectangle(BorderColor, new IntRect(previewX - 2, previewY - 2, previewW + 4, previewH + 4));
            renderer.FillRectangle(EngineColor.Black, new IntRect(previewX, previewY, previewW, previewH));

            // The black box stays empty when there is no sprite. A valid save whose preview bytes
            // were empty leaves the box blank.
            if (LoadGameMenuSystem.PreviewSprite != null)
                renderer.DrawSpriteScreenSpace(LoadGameMenuSystem.PreviewSprite, new IntRect(previewX, previewY, previewW, previewH));
            else if (!string.IsNullOrEmpty(LoadGameMenuSystem.LoadError))
                renderer.DrawText("Save preview unavailable", previewX + 20, previewY + 20, ErrorColor);
            else if (!LoadGameMenuSystem.HasSelection)
                renderer.DrawText("No save selected", previewX + 20, previewY + 20, TextColor);

            // The details column starts 35 pixels to the right of the 480-pixel preview.
            int detailsX = previewX + previewW + 35;
            int detailsY = previewY;
            renderer.DrawText("SAVE DETAILS", detailsX, detailsY, HeadingColor);
            // Statistics appear only for a save that loaded without error. A failed save shows the
            // error label and its file name instead, and with no selection the column holds only
            // its heading.
            if (LoadGameMenuSystem.HasSelection && string.IsNullOrEmpty(LoadGameMenuSystem.LoadError))
            {
                var statistics = LoadGameMenuSystem.Statistics;
                renderer.DrawText("Saved: " + LoadGameMenuSystem.SavedDateText, detailsX, detailsY + 40, TextColor);
                renderer.DrawText("Game Time: " + LoadGameMenuSystem.GameTimeText, detailsX, detailsY + 70, TextColor);
                renderer.DrawText($"Player Health: {statistics.PlayerHealth}", detailsX, detailsY + 100, TextColor);
                renderer.DrawText($"Friendly Units: {statistics.FriendlyUnits}", detailsX, detailsY + 130, TextColor);
                renderer.DrawText($"Hostile Units: {statistics.HostileUnits}", detailsX, detailsY + 160, TextColor);
                renderer.DrawText($"Buildings: {statistics.LivingBuildings}", detailsX, detailsY + 190, TextColor);
                renderer.DrawText($"Active Stars: {statistics.ActiveStars}", detailsX, detailsY + 220, TextColor);
                // The ':0' format rounds stored resources to a whole number for display.
                renderer.DrawText($"Friendly Resources: {statistics.FriendlyStoredResources:0}", detailsX, detailsY + 250, TextColor);
                renderer.DrawText($"Hostile Resources: {statistics.HostileStoredResources:0}", detailsX, detailsY + 280, TextColor);
                renderer.DrawText("World: " + LoadGameMenuSystem.WorldSizeText, detailsX, detailsY + 310, TextColor);
            }
            else if (!string.IsNullOrEmpty(LoadGameMenuSystem.LoadError))
            {
                renderer.DrawText("INVALID SAVE", detailsX, detailsY + 40, ErrorColor);
                renderer.DrawText(CullDisplayText(LoadGameMenuSystem.SelectedFileName, MaximumFilenameDisplayCharacters), detailsX, detailsY + 70, TextColor);
            }

            // SelectedSaveNumber is 1-based and 0 with no selection, so an empty list reads 'Save
            // 0 of 0'.
            renderer.DrawText($"Save {LoadGameMenuSystem.SelectedSaveNumber} of {LoadGameMenuSystem.SaveCount}", panelX + 25, panelY + 410, TextColor);
            renderer.DrawText(CullDisplayText(LoadGameMenuSystem.SelectedFileName, MaximumFilenameDisplayCharacters), panelX + 25, panelY + 440, TextColor);

            // Each button gets the focused border only when it matches FocusedControl, so exactly
            // one button is highlighted.
            DrawButton(renderer, PauseMenuSystem.BtnPreviousLoad, "Previous", LoadGameMenuSystem.FocusedControl == LoadGameMenuSystem.LoadGameFocus.Previous);
            DrawButton(renderer, PauseMenuSystem.BtnNextLoad, "Next", LoadGameMenuSystem.FocusedControl == LoadGameMenuSystem.LoadGameFocus.Next);
            DrawButton(renderer, PauseMenuSystem.BtnConfirmLoad, "Load Game", LoadGameMenuSystem.FocusedControl == LoadGameMenuSystem.LoadGameFocus.LoadGame);
            DrawButton(renderer, PauseMenuSystem.BtnCancelLoad, "Cancel", LoadGameMenuSystem.FocusedControl == LoadGameMenuSystem.LoadGameFocus.Cancel);
            DrawDeleteButton(renderer, PauseMenuSystem.BtnDeleteLoad, "Delete Saved Game", LoadGameMenuSystem.FocusedControl == LoadGameMenuSystem.LoadGameFocus.Delete);
        }

        /// <summary>
        /// Keeps the start and end of an over-long string and joins them with '...', so the result
        /// is exactly maximumCharacters long. For a limit of 56, the suffix is min(14, 18) = 14 and
        /// the prefix is 56 - 14 - 3 = 39. For a limit of 100, the suffix is 14 and the prefix is
        /// 83. Null becomes an empty string, and limits under 4 return the text uncut because the
        /// prefix length would go negative.
        /// </summary>
        private static string CullDisplayText(string text, int maximumCharacters)
        {
            if (string.IsNullOrEmpty(text) || maximumCharacters < 4 || text.Length <= maximumCharacters)
                return text ?? "";

            int suffixLength = System.Math.Min(14, maximumCharacters / 3);
            int prefixLength = maximumCharacters - suffixLength - 3;
            return text[..prefixLength] + "..." + text[(text.Length - suffixLength)..];
        }

        /// <summary>
        /// Uses the same frame as DrawButton but with red text. The border is 3 pixels when focused
        /// and 2 otherwise, drawn as an outer fill with the panel colour inset by that thickness.
        /// </summary>
        private static void DrawDeleteButton(IRenderer renderer, MyFourthGame.Engine.Math.IntRect rect, string text, bool focused)
        {
            var deleteColor = new EngineColor(255, 70, 70, 255);
            var borderColor = focused ? FocusedBorderColor : BorderColor;
            int borderThickness = focused ? 3 : 2;
            renderer.FillRectangle(borderColor, new IntRect(rect.X, rect.Y, rect.Width, rect.Height));
            renderer.FillRectangle(PanelColor, new IntRect(rect.X + borderThickness, rect.Y + borderThickness, rect.Width - borderThickness * 2, rect.Height - borderThickness * 2));
            renderer.DrawText(text, rect.X + 20, rect.Y + 15, deleteColor);
        }

        /// <summary>
        /// The label sits at a fixed offset of 20 by 15 pixels from the top-left corner and is not
        /// centred.
        /// </summary>
        private static void DrawButton(IRenderer renderer, MyFourthGame.Engine.Math.IntRect rect, string text, bool focused)
        {
            var borderColor = focused ? FocusedBorderColor : BorderColor;
            int borderThickness = focused ? 3 : 2;
            renderer.FillRectangle(borderColor, new IntRect(rect.X, rect.Y, rect.Width, rect.Height));
            renderer.FillRectangle(PanelColor, new IntRect(rect.X + borderThickness, rect.Y + borderThickness, rect.Width - borderThickness * 2, rect.Height - borderThickness * 2));
            renderer.DrawText(text, rect.X + 20, rect.Y + 15, TextColor);
        }
    }
}
