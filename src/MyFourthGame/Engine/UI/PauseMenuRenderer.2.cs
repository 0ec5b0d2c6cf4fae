/*
 * Draws the pause menu for the current PauseMenuSystem.State: a full-screen dark overlay, then the
 * page for that state. The main page draws buttons at rectangles read from PauseMenuSystem and a
 * build label near the bottom-right corner. The other pages are fixed text at set screen
 * positions, and Help takes its text from HelpScreen. Nothing is drawn while the map editor is
 * active, while Core.SuppressPauseMenu is set, or while the state is Hidden.
 */
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Engine.Input;
using MyFourthGame.Engine.Main;

namespace MyFourthGame.Engine.UI
{
    /// <summary>
    /// Renders the pause menu using IRenderer and EngineColor.
    /// No OpenTK types are referenced.
    /// </summary>
    public static class PauseMenuRenderer
    {
        // ---------------------------------------------------------
        // Colors (engine-owned)
        // ---------------------------------------------------------
        private static readonly EngineColor PanelColor = new EngineColor(40, 40, 40, 220);
        private static readonly EngineColor OverlayColor = new EngineColor(0, 0, 0, 220);
        private static readonly EngineColor TextColor = new EngineColor(255, 255, 255, 255);

        // ---------------------------------------------------------
        // Public Entry Point
        // ---------------------------------------------------------
        public static void Render(IRenderer renderer, int screenW, int screenH)
        {
            // --- HARD SUPPRESSION ---
            if (Core.IsMapEditorActive || Core.SuppressPauseMenu || PauseMenuSystem.State == PauseMenuState.Hidden)
                return;

            // Fullscreen overlay
            renderer.FillRectangle(
                OverlayColor,
                new IntRect(0, 0, screenW, screenH));

            // A state with no case here leaves only the overlay on screen.
            switch (PauseMenuSystem.State)
            {
                case PauseMenuState.Main:
                    RenderMainMenu(renderer, screenW, screenH);
                    break;

                case PauseMenuState.Settings:
                    RenderSettings(renderer);
                    break;

                case PauseMenuState.Help:
                    RenderHelp(renderer);
                    break;

                case PauseMenuState.SaveGame:
                    RenderSaveGame(renderer);
                    break;

                case PauseMenuState.LoadGame:
                    RenderLoadGame(renderer);
                    break;

                case PauseMenuState.ConfirmQuit:
                    RenderQuitConfirm(renderer);
                    break;
            }
        }
        // ---------------------------------------------------------
        // Helpers
        // ---------------------------------------------------------
        private static void DrawButton(IRenderer r, MyFourthGame.Engine.Math.IntRect rect, string text)
        {
            // Button rectangles use the Engine.Math IntRect type, but IRenderer takes the
            // Engine.Rendering one, so the fields are copied across. The label is drawn at a fixed
            // (20, 15) offset from the top-left, not centered.
            var bounds = new MyFourthGame.Engine.Rendering.IntRect(rect.X, rect.Y, rect.Width, rect.Height);
            r.FillRectangle(PanelColor, bounds);
            r.DrawText(text, rect.X + 20, rect.Y + 15, TextColor);
        }


        // ---------------------------------------------------------
        // State Renderers
        // ---------------------------------------------------------
        private static void RenderMainMenu(IRenderer r, int screenW, int screenH)
        {
            // Buttons
            DrawButton(r, PauseMenuSystem.BtnResume, "Resume");
            DrawButton(r, PauseMenuSystem.BtnNewGame, "New Game");
            DrawButton(r, PauseMenuSystem.BtnSaveGame, "Save Game");
            DrawButton(r, PauseMenuSystem.BtnLoadGame, "Load Game");
            DrawButton(r, PauseMenuSystem.BtnSettings, "Settings");
            DrawButton(r, PauseMenuSystem.BtnHelp, "Help");
            DrawButton(r, PauseMenuSystem.BtnQuit, "Quit");

            // Version label, bottom right
            string version = "v0.000.004.037  Build 2068";
            // Width is estimated at 8 pixels per character. The 26-character label comes to 208
            // pixels, so on a 1280-wide screen it starts at x 1280 - 208 - 60 = 1012.
            int versionWidth = version.Length * 8;
            int versionX = screenW - versionWidth - 60;
            int versionY = screenH - 30;
            r.DrawText(version, versionX, versionY, TextColor);
        }



        private static void RenderSettings(IRenderer r)
        {
            r.DrawText("Settings (Coming Soon)", 200, 150, TextColor);
            r.DrawText("Press ESC to return", 200, 200, TextColor);
        }

        private static void RenderHelp(IRenderer r)
        {
            // The help text is rebuilt from the current settings on every frame this page is drawn
            // and is passed to DrawText as one string.
            r.DrawText(HelpScreen.GetPauseText(), 200, 20, TextColor);
        }

        private static void RenderSaveGame(IRenderer r)
        {
            r.DrawText("Save Game (Coming Soon)", 200, 150, TextColor);
            r.DrawText("Press ESC to return", 200, 200, TextColor);
        }

        private static void RenderLoadGame(IRenderer r)
        {
            r.DrawText("Load Game (Coming Soon)", 200, 150, TextColor);
            r.DrawText("Press ESC to return", 200, 200, TextColor);
        }

        private static void RenderQuitConfirm(IRenderer r)
        {
            r.DrawText("Quit to Desktop? Click mouse LMB to exit", 200, 150, TextColor);
            r.DrawText("Press ESC to cancel", 200, 200, TextColor);
        }

        /// <summary>
        /// Right-aligns text with a 20-pixel margin, using the same 8-pixels-per-character
        /// estimate. A 10-character string on a 1280 x 720 screen goes to (1180, 690).
        /// </summary>
        private static void DrawBottomRight(IRenderer r, string text, int screenW, int screenH)
        {
            // Approximate width (since IRenderer has no MeasureText)
            int approxWidth = text.Length * 8;

            int x = screenW - approxWidth - 20;
            int y = screenH - 30;

            r.DrawText(text, x, y, TextColor);
        }
    }
}
