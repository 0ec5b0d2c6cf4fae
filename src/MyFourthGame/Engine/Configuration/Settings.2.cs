/*
 * Holds one process-wide settings object; Load replaces it wholesale, so earlier references keep
 * the old instance.
 */
namespace MyFourthGame.Engine.Configuration
{
    public static class Settings
    {
        public static GameSettings Current { get; private set; } = new GameSettings();

        public static void Load(string path)
        {
            Current = SettingsLoader.Load(path);
        }
    }
}
