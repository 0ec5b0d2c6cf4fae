/*
 * Runs the pause menu as a static state machine that Update advances once per frame from keyboard
 * and mouse input. Escape opens the menu, collapses any sub-panel back to the main panel, or
 * closes it. Left clicks are hit-tested against the main buttons or, on the quit confirmation,
 * request an exit. The menu shares Core.IsPaused with the rest of the game and sets
 * PlacementSystem.ClickConsumedThisFrame on each handled click so that placement does not also act
 * on the same click.
 */
using System;
using MyFourthGame.Engine.Input;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Math;

namespace MyFourthGame.Engine.UI
{
    public static class PauseMenuSystem
    {
        public static PauseMenuState State = PauseMenuState.Hidden;

        /// <summary>
        /// Buttons stack at x 200, each 300 wide and 50 tall and 60 pixels below the previous one,
        /// which leaves a 10-pixel gap between neighbours.
        /// </summary>
        public static readonly IntRect BtnResume   = new IntRect(200, 150, 300, 50);
        public static readonly IntRect BtnNewGame  = new IntRect(200, 210, 300, 50);
        public static readonly IntRect BtnSaveGame = new IntRect(200, 270, 300, 50);
        public static readonly IntRect BtnLoadGame = new IntRect(200, 330, 300, 50);
        public static readonly IntRect BtnSettings = new IntRect(200, 390, 300, 50);
        public static readonly IntRect BtnHelp     = new IntRect(200, 450, 300, 50);
        public static readonly IntRect BtnQuit     = new IntRect(200, 510, 300, 50);

        public static void Show()
        {
            // While the map editor is active or the menu is suppressed, Show changes nothing.
            if (Core.SuppressPauseMenu || Core.IsMapEditorActive) return;
            Core.IsPaused = true;
            State = PauseMenuState.Main;
        }

        public static void Hide()
        {
            // In these modes only State is reset, and IsPaused is left unchanged.
            if (Core.SuppressPauseMenu || Core.IsMapEditorActive)
            {
                State = PauseMenuState.Hidden;
                return;
            }

            Core.IsPaused = false;
            State = PauseMenuState.Hidden;
        }

        public static void Update()
        {
            if (Core.Phase == Core.GamePhase.Title || Core.Phase == Core.GamePhase.FadeOut)
                return; // Title and fade-out own their own screens

            if (Core.IsMapEditorActive || Core.SuppressPauseMenu)
                return;

            // Escape is handled first and returns, so a click in the same frame is ignored.
            if (InputManager.WasKeyJustPressed(KeyCode.Escape))
            {
                if (State == PauseMenuState.Hidden)
                {
                    Show();
                }
                else if (State != PauseMenuState.Main)
                {
                    // Collapse any sub-panel or confirmation back to the root menu
                    State = PauseMenuState.Main;
                }
                else
                {
                    Hide();
                }
                return;
            }

            // Clicks are hit-tested only while the game is paused; in the SaveGame, LoadGame,
            // Settings and Help states, Update ignores clicks.
            if (!Core.IsPaused)
                return;

            if (!InputManager.WasMouseJustPressed(MouseButton.Left))
                return;

            int mx = (int)InputManager.MousePosition.X;
            int my = (int)InputManager.MousePosition.Y;

            if (State == PauseMenuState.Main)
            {
                HandleMainMenuClick(mx, my);
            }
            else if (State == PauseMenuState.ConfirmQuit)
            {
                // Any click while the confirmation panel is open acts as "Yes, quit"
                if (InputManager.WasMouseJustPressed(MouseButton.Left))
                {
                    // Only the flag is set here, and the click is marked consumed so that
                    // placement does not also act on it.
                    Core.RequestExit = true;
                    MyFourthGame.Game.GameSystems.PlacementSystem.ClickConsumedThisFrame = true;
                }
            }
        }

        private static void HandleMainMenuClick(int mx, int my)
        {
            // Buttons are tested in order and the first match wins; a click that hits none of them
            // is left unconsumed.
            if (BtnResume.Contains(mx, my))
            {
                Hide();
                MyFourthGame.Game.GameSystems.PlacementSystem.ClickConsumedThisFrame = true;
            }
            else if (BtnNewGame.Contains(mx, my))
            {
                // Clearing IsPaused before calling Hide means this closes the menu and unpauses
                // even when Hide takes its suppressed path.
                Core.IsPaused = false; State = PauseMenuState.Hidden; Hide();
                MyFourthGame.Game.GameSystems.PlacementSystem.ClickConsumedThisFrame = true;
            }
            else if (BtnSaveGame.Contains(mx, my))
            {
                State = PauseMenuState.SaveGame;
                MyFourthGame.Game.GameSystems.PlacementSystem.ClickConsumedThisFrame = true;
            }
            else if (BtnLoadGame.Contains(mx, my))
            {
                State = PauseMenuState.LoadGame;
                MyFourthGame.Game.GameSystems.PlacementSystem.ClickConsumedThisFrame = true;
            }
            else if (BtnSettings.Contains(mx, my))
            {
                State = PauseMenuState.Settings;
                MyFourthGame.Game.GameSystems.PlacementSystem.ClickConsumedThisFrame = true;
            }
            else if (BtnHelp.Contains(mx, my))
            {
                State = PauseMenuState.Help;
                MyFourthGame.Game.GameSystems.PlacementSystem.ClickConsumedThisFrame = true;
            }
            else if (BtnQuit.Contains(mx, my))
            {
                State = PauseMenuState.ConfirmQuit;
                MyFourthGame.Game.GameSystems.PlacementSystem.ClickConsumedThisFrame = true;
            }
        }
    }
}
