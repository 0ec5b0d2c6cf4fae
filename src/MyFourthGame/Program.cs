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
            // Start the window + game
            OpenTKWindowHost.RunWindow();
        }
    }
}
