/*
 * Draws the pause menu on top of the game as a dark full-screen overlay, then the screen chosen by
 * PauseMenuSystem.State, then any pending notice. Button rectangles, focus and dialog text all
 * come from PauseMenuSystem, so drawing and hit-testing share the same bounds. Each confirmation
 * dialog first asks PauseMenuSystem to recompute its button layout for the current screen size and
 * then draws those buttons. The settings, help, save and load screens are drawn by their own
 * renderers. The main menu and the three confirmation dialogs are drawn here.
 */
using MyFourthGame.Engine.Rendering;

namespace MyFourthGame.Engine.UI
{
    public static class PauseMenuRenderer
    {
        /// <summary>
        /// Plain buttons are filled with the palette's ButtonColor, even though this alias is
        /// called PanelColor.
        /// </summary>
        private static EngineColor PanelColor => MenuThemePalette.ButtonColor;
        private static EngineColor TextColor => MenuThemePalette.TextColor;
        /// <summary>
        /// An alpha of 220 out of 255 dims the game view behind the menu but does not fully hide
        /// it.
        /// </summary>
        private static readonly EngineColor OverlayColor = new EngineColor(0, 0, 0, 220);

        public static void Render(IRenderer renderer, int screenW, int screenH)
        {
            // These checks come before the state check, so neither the overlay nor any menu screen
            // is drawn while the map editor is open or the pause menu is suppressed.
            if (Main.Core.IsMapEditorActive || Main.Core.SuppressPauseMenu)
                return;

            if (PauseMenuSystem.State == PauseMenuState.None)
                return;

            // The overlay is drawn once, before the switch, so every sub-screen sits on the same
            // dimmed background.
            renderer.FillRectangle(
                OverlayColor,
                new IntRect(0, 0, screenW, screenH)
            );

            switch (PauseMenuSystem.State)
            {
                case PauseMenuState.Main:
                    RenderMainMenu(renderer, screenW, screenH);
                    break;

                case PauseMenuState.Settings:
                    SettingsMenuRenderer.Render(renderer, screenW, screenH);
                    break;

                case PauseMenuState.Help:
                    HelpScreen.Render(renderer, screenW, screenH);
                    break;

                case PauseMenuState.SaveGame:
                    SaveGameMenuRenderer.Render(renderer, screenW, screenH);
                    break;

                case PauseMenuState.LoadGame:
                    LoadGameMenuRenderer.Render(renderer, screenW, screenH);
                    break;
                
                case PauseMenuState.ConfirmOverwriteSave:
                    RenderOverwriteSaveConfirm(renderer, screenW, screenH);
                    break;
                
                case PauseMenuState.ConfirmDeleteSave:
                    RenderDeleteSaveConfirm(renderer, screenW, screenH);
                    break;

                case PauseMenuState.ConfirmQuit:
                    RenderQuitConfirm(renderer, screenW, screenH);
                    break;
            }
            
            // The notice is drawn after the switch so that it stays on top of whichever screen is
            // showing.
            if (PauseMenuSystem.HasPauseMenuNotification)
            {
                RenderPauseMenuNotification(
                    renderer,
                    screenW,
                    screenH,
                    PauseMenuSystem.PauseMenuNotification
                );
            }
        }
        
        private static void RenderPauseMenuNotification(
            IRenderer renderer,
            int screenW,
            int screenH,
            string message)
        {
            EngineColor borderColor = MenuThemePalette.PanelBorderColor;
            EngineColor panelColor = MenuThemePalette.PanelColor;
            EngineColor textColor = MenuThemePalette.TextColor;

            int panelMaxWidth = 900;
            int marginX = 40;

            int panelMinWidth = 320;

            // The width is clamped between 320 and 900 after leaving a 40-pixel margin on each
            // side. A 1920-wide screen gives Min(900, 1840) = 900 and panelX = 510. A 300-wide
            // screen gives Max(320, 220) = 320 and panelX = -10, so the panel runs slightly past
            // both edges.
            int panelWidth = System.Math.Min(
                panelMaxWidth,
                System.Math.Max(panelMinWidth, screenW - marginX * 2)
            );

            int panelHeight = 56;

            int panelX = (screenW - panelWidth) / 2;
            int panelY = (screenH - panelHeight) / 2;

            renderer.FillRectangle(
                borderColor,
                new IntRect(
                    panelX,
                    panelY,
                    panelWidth,
                    panelHeight
                )
            );

            // The inner fill is inset by 2 pixels on every side, which leaves a 2-pixel border
            // from the fill above.
            renderer.FillRectangle(
                panelColor,
                new IntRect(
                    panelX + 2,
                    panelY + 2,
                    panelWidth - 4,
                    panelHeight - 4
                )
            );

            renderer.DrawTextCentered(
                message,
                panelX + panelWidth / 2,
                panelY + 22,
                textColor
            );
        }

        /// <summary>
        /// A focused button gets the focus border colour at 3 pixels, and an unfocused one gets the
        /// panel border colour at 1 pixel. The label is left-aligned with a fixed 20/15 pixel
        /// offset, so long labels are not clipped or centred.
        /// </summary>
        private static void DrawButton(
            IRenderer r,
            Engine.Math.IntRect rect,
            string text,
            bool focused)
        {
            EngineColor borderColor = focused
                ? MenuThemePalette.FocusedBorderColor
                : MenuThemePalette.PanelBorderColor;

            int borderThickness = focused ? 3 : 1;

            r.FillRectangle(
                borderColor,
                new IntRect(rect.X, rect.Y, rect.Width, rect.Height)
            );

            r.FillRectangle(
                PanelColor,
                new IntRect(
                    rect.X + borderThickness,
                    rect.Y + borderThickness,
                    rect.Width - borderThickness * 2,
                    rect.Height - borderThickness * 2
                )
            );

            r.DrawText(text, rect.X + 20, rect.Y + 15, TextColor);
        }

        /// <summary>
        /// Exactly one button is drawn as focused, the one whose MainMenuFocus value matches
        /// PauseMenuSystem.FocusedMainMenuControl. Positions come from the Btn rectangles, so
        /// moving a button is done in PauseMenuSystem, not here.
        /// </summary>
        private static void RenderMainMenu(IRenderer r, int screenW, int screenH)
        {
            DrawButton(
                r,
                PauseMenuSystem.BtnResume,
                "Resume",
                PauseMenuSystem.FocusedMainMenuControl == PauseMenuSystem.MainMenuFocus.Resume);

            DrawButton(
                r,
                PauseMenuSystem.BtnNewGame,
                "New Game",
                PauseMenuSystem.FocusedMainMenuControl == PauseMenuSystem.MainMenuFocus.NewGame);

            DrawButton(
                r,
                PauseMenuSystem.BtnSaveGame,
                "Save Game",
                PauseMenuSystem.FocusedMainMenuControl == PauseMenuSystem.MainMenuFocus.SaveGame);

            DrawButton(
                r,
                PauseMenuSystem.BtnLoadGame,
                "Load Game",
                PauseMenuSystem.FocusedMainMenuControl == PauseMenuSystem.MainMenuFocus.LoadGame);

            DrawButton(
                r,
                PauseMenuSystem.BtnSettings,
                "Settings",
                PauseMenuSystem.FocusedMainMenuControl == PauseMenuSystem.MainMenuFocus.Settings);

            DrawButton(
                r,
                PauseMenuSystem.BtnHelp,
                "Help",
                PauseMenuSystem.FocusedMainMenuControl == PauseMenuSystem.MainMenuFocus.Help);

            DrawButton(
                r,
                PauseMenuSystem.BtnQuit,
                "Quit",
                PauseMenuSystem.FocusedMainMenuControl == PauseMenuSystem.MainMenuFocus.Quit);

            string indicator =
                "v0.000.004.098  Build 2356";

            // Keep Version/Build away from the right edge and lower edge,
            // but not so close that it overlaps the bottom buttons.
            int indicatorWidth = indicator.Length * 8;

            int versionBuildRightMargin = 60;
            int versionBuildBottomMargin = 30;

            int indicatorX = screenW - indicatorWidth - versionBuildRightMargin;
            int indicatorY = screenH - versionBuildBottomMargin;

            r.DrawText(indicator, indicatorX, indicatorY, TextColor);
        }

        /// <summary>
        /// Uses the same fixed layout as the other two confirmation dialogs: a 210-high panel with
        /// the title at +28, a divider at +70, a 44-high message band at +88 and the message text
        /// at +104. The buttons sit wherever PauseMenuSystem places them.
        /// </summary>
        private static void RenderQuitConfirm(IRenderer renderer, int screenW, int screenH)
        {
            EngineColor borderColor = MenuThemePalette.PanelBorderColor;
            EngineColor panelColor = MenuThemePalette.PanelColor;
            EngineColor innerPanelColor = MenuThemePalette.ContentColor;
            EngineColor titleColor = MenuThemePalette.AccentColor;
            EngineColor textColor = MenuThemePalette.TextColor;
            EngineColor noColor = MenuThemePalette.ButtonColor;

            int panelMaxWidth = 650;
            // The width is clamped to 320..650 after an 80-pixel total margin. At 1280x720 the
            // panel is 650 by 210 at (315, 255).
            int panelWidth = System.Math.Min(panelMaxWidth, System.Math.Max(320, screenW - 80));
            int panelHeight = 210;

            int panelX = (screenW - panelWidth) / 2;
            int panelY = (screenH - panelHeight) / 2;
            
            // The layout is refreshed on every frame before the buttons are read, so
            // BtnConfirmQuitYes and BtnConfirmQuitNo match the current screen size both here and
            // for click handling.
            PauseMenuSystem.UpdateQuitConfirmationLayout(screenW, screenH);

            renderer.FillRectangle(
                borderColor,
                new IntRect(panelX, panelY, panelWidth, panelHeight)
            );

            renderer.FillRectangle(
                panelColor,
                new IntRect(panelX + 2, panelY + 2, panelWidth - 4, panelHeight - 4)
            );

            renderer.DrawTextCentered(
                "ARE YOU SURE YOU WANT TO QUIT?",
                panelX + panelWidth / 2,
                panelY + 28,
                titleColor
            );

            // The first fill draws a 2-pixel divider under the title, and the second draws the
            // darker band that holds the message, both inset 24 pixels from the panel sides.
            renderer.FillRectangle(
                borderColor,
                new IntRect(panelX + 24, panelY + 70, panelWidth - 48, 2)
            );

            renderer.FillRectangle(
                innerPanelColor,
                new IntRect(panelX + 24, panelY + 88, panelWidth - 48, 44)
            );

            renderer.DrawTextCentered(
                "Any unsaved progress will be lost",
                panelX + panelWidth / 2,
                panelY + 104,
                textColor
            );

            // Both buttons are filled with the same ButtonColor. Only the Primary or Cancel focus
            // value picks which one gets the thick focus border.
            DrawQuitConfirmationButton(
                renderer,
                PauseMenuSystem.BtnConfirmQuitYes,
                "QUIT",
                borderColor,
                noColor,
                textColor,
                PauseMenuSystem.FocusedConfirmationControl == PauseMenuSystem.ConfirmationFocus.Primary);
            
            DrawQuitConfirmationButton(
                renderer,
                PauseMenuSystem.BtnConfirmQuitNo,
                "CANCEL",
                borderColor,
                noColor,
                textColor,
                PauseMenuSystem.FocusedConfirmationControl == PauseMenuSystem.ConfirmationFocus.Cancel);
        }

        private static void RenderOverwriteSaveConfirm(
            IRenderer renderer,
            int screenW,
            int screenH)
        {
            EngineColor borderColor = MenuThemePalette.PanelBorderColor;
            EngineColor panelColor = MenuThemePalette.PanelColor;
            EngineColor innerPanelColor = MenuThemePalette.ContentColor;
            EngineColor titleColor = MenuThemePalette.AccentColor;
            EngineColor textColor = MenuThemePalette.TextColor;

            // Warning-like accent for overwrite action.
            EngineColor overwriteColor = new EngineColor(255, 170, 70, 255);
            EngineColor noColor = MenuThemePalette.ButtonColor;

            int panelMaxWidth = 650;
            int panelWidth = System.Math.Min(panelMaxWidth, System.Math.Max(320, screenW - 80));
            int panelHeight = 210;

            int panelX = (screenW - panelWidth) / 2;
            int panelY = (screenH - panelHeight) / 2;

            PauseMenuSystem.UpdateOverwriteSaveConfirmationLayout(screenW, screenH);

            renderer.FillRectangle(
                borderColor,
                new IntRect(panelX, panelY, panelWidth, panelHeight)
            );

            renderer.FillRectangle(
                panelColor,
                new IntRect(panelX + 2, panelY + 2, panelWidth - 4, panelHeight - 4)
            );

            renderer.DrawTextCentered(
                "OVERWRITE SAVED GAME?",
                panelX + panelWidth / 2,
                panelY + 28,
                titleColor
            );

            renderer.FillRectangle(
                borderColor,
                new IntRect(panelX + 24, panelY + 70, panelWidth - 48, 2)
            );

            renderer.FillRectangle(
                innerPanelColor,
                new IntRect(panelX + 24, panelY + 88, panelWidth - 48, 44)
            );

            // The pending save name is put inside quotes without escaping or trimming, so a long
            // name widens the centred line and can run past the panel.
            renderer.DrawTextCentered(
                $"\"{PauseMenuSystem.PendingOverwriteSaveName}\" already exists. Overwrite it?",
                panelX + panelWidth / 2,
                panelY + 104,
                textColor
            );

            // Only the label colour marks this as the risky choice; the fill matches the cancel
            // button.
            DrawQuitConfirmationButton(
                renderer,
                PauseMenuSystem.BtnConfirmOverwriteSave,
                "OVERWRITE",
                borderColor,
                noColor,
                overwriteColor,
                PauseMenuSystem.FocusedConfirmationControl == PauseMenuSystem.ConfirmationFocus.Primary);

            DrawQuitConfirmationButton(
                renderer,
                PauseMenuSystem.BtnCancelOverwriteSave,
                "CANCEL",
                borderColor,
                noColor,
                textColor,
                PauseMenuSystem.FocusedConfirmationControl == PauseMenuSystem.ConfirmationFocus.Cancel);
        }

        private static void RenderDeleteSaveConfirm(
            IRenderer renderer,
            int screenW,
            int screenH)
        {
            EngineColor borderColor = MenuThemePalette.PanelBorderColor;
            EngineColor panelColor = MenuThemePalette.PanelColor;
            EngineColor innerPanelColor = MenuThemePalette.ContentColor;
            EngineColor titleColor = MenuThemePalette.AccentColor;
            EngineColor textColor = MenuThemePalette.TextColor;
            EngineColor dangerColor = new EngineColor(255, 70, 70, 255);
            EngineColor noColor = MenuThemePalette.ButtonColor;

            int panelMaxWidth = 650;
            int panelWidth = System.Math.Min(panelMaxWidth, System.Math.Max(320, screenW - 80));
            int panelHeight = 210;

            int panelX = (screenW - panelWidth) / 2;
            int panelY = (screenH - panelHeight) / 2;

            // The delete dialog reads its own button rectangles, BtnConfirmDeleteSave and
            // BtnCancelDeleteSave, so their layout has to be refreshed here before they are drawn.
            PauseMenuSystem.UpdateDeleteSaveConfirmationLayout(screenW, screenH);

            renderer.FillRectangle(
                borderColor,
                new IntRect(panelX, panelY, panelWidth, panelHeight)
            );

            renderer.FillRectangle(
                panelColor,
                new IntRect(panelX + 2, panelY + 2, panelWidth - 4, panelHeight - 4)
            );

            renderer.DrawTextCentered(
                "DELETE SAVED GAME?",
                panelX + panelWidth / 2,
                panelY + 28,
                titleColor
            );

            renderer.FillRectangle(
                borderColor,
                new IntRect(panelX + 24, panelY + 70, panelWidth - 48, 2)
            );

            renderer.FillRectangle(
                innerPanelColor,
                new IntRect(panelX + 24, panelY + 88, panelWidth - 48, 44)
            );

            renderer.DrawTextCentered(
                "This action cannot be undone. Are you really sure?",
                panelX + panelWidth / 2,
                panelY + 104,
                textColor
            );

            // The DELETE label uses the red danger colour, and focus still decides the border in
            // the same way as the other dialogs.
            DrawQuitConfirmationButton(
                renderer,
                PauseMenuSystem.BtnConfirmDeleteSave,
                "DELETE",
                borderColor,
                noColor,
                dangerColor,
                PauseMenuSystem.FocusedConfirmationControl == PauseMenuSystem.ConfirmationFocus.Primary);

            DrawQuitConfirmationButton(
                renderer,
                PauseMenuSystem.BtnCancelDeleteSave,
                "CANCEL",
                borderColor,
                noColor,
                textColor,
                PauseMenuSystem.FocusedConfirmationControl == PauseMenuSystem.ConfirmationFocus.Cancel);
        }
        
        /// <summary>
        /// Shared by all three confirmation dialogs. Focus swaps the given border colour for the
        /// focus border colour and thickens it from 2 to 3 pixels. The label is centred
        /// horizontally and placed 16 pixels below the top edge, so its vertical position does not
        /// depend on the button height.
        /// </summary>
        private static void DrawQuitConfirmationButton(
            IRenderer renderer,
            Engine.Math.IntRect bounds,
            string text,
            EngineColor borderColor,
            EngineColor buttonColor,
            EngineColor textColor,
            bool focused)
        {
            EngineColor actualBorderColor = focused
                ? MenuThemePalette.FocusedBorderColor
                : borderColor;

            int borderThickness = focused ? 3 : 2;

            renderer.FillRectangle(
                actualBorderColor,
                new IntRect(
                    bounds.X,
                    bounds.Y,
                    bounds.Width,
                    bounds.Height
                )
            );

            renderer.FillRectangle(
                buttonColor,
                new IntRect(
                    bounds.X + borderThickness,
                    bounds.Y + borderThickness,
                    bounds.Width - borderThickness * 2,
                    bounds.Height - borderThickness * 2
                )
            );

            renderer.DrawTextCentered(
                text,
                bounds.X + bounds.Width / 2,
                bounds.Y + 16,
                textColor
            );
        }

        /// <summary>
        /// Right-aligns text 20 pixels from the right edge and 30 pixels above the bottom, using
        /// the same 8-pixels-per-character width estimate as the version label.
        /// </summary>
        private static void DrawBottomRight(IRenderer r, string text, int screenW, int screenH)
        {
            int textWidth = text.Length * 8;

            int x = screenW - textWidth - 20;
            int y = screenH - 30;

            r.DrawText(text, x, y, TextColor);
        }
    }
}
