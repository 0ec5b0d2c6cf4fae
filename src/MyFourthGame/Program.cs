using MyFourthGame.Engine.Main;
using MyFourthGame.Platform; // OpenTKWindowHost lives here

namespace MyFourthGame
{
    static class Program
    {
        /// <summary>
        /// Hands control to the window host, which runs the game loop until the window closes.
        /// </summary>
        static void Main()
        {
            // The window is built from the display settings, so they are loaded first.
            Core.LoadSettings();

            // Start the window + game
            OpenTKWindowHost.RunWindow();
        }
    }
}
