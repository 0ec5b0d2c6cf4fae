/*
 * Compile-time version string and build number; const values are copied into referencing
 * assemblies when they compile.
 */
namespace MyFourthGame.Engine
{
    public static class GameVersion
    {
        public const string Current = "0.000.004.037";

        public const int Build = 2068;
    }
}
