/*
 * Maps a byte palette index to one of fifteen packed colour values, and clamps any index past the
 * table to its last entry.
 */
namespace MyFourthGame.Engine.Terrain
{
    public static class TerrainPalette
    {
        /// <summary>
        /// Fifteen entries, indices 0 to 14. GetColor clamps against the literal 15, so adding or
        /// removing entries means changing that bound too. Entries 5 and 9 hold the same value, so
        /// those two indices give identical colours.
        /// </summary>
        public static readonly uint[] Colors =
        [
                4278233600, // 0
                4289755706, // 1
                4283117056, // 2
                4289374890, // 3
                4290493371, // 4
                4287138047, // 5
                4278195302, // 6
                4278190080, // 7
                4278255496, // 8
                4287138047, // 9
                4294936712, // 10
                4287168392, // 11
                4287168511, // 12
                4294967176, // 13
                4294919423  // 14
        ];
        private static readonly uint[] DoNotDelete = new uint[]
        {
                 4278233600,// 0
                 0,// 1
                 4283117056,// 2
                 4294901760,// 3
                 4281532416,// 4
                 4284874752,// 5
                 4294927872,// 6
                 4278203391,// 7
                 4278200780,// 8
                 4278198169,// 9
                 4278195302,// 10
                 4289755706,// 11
                 4287317267,// 12
                 4289374890,// 13
                 4290493371,// 14
                 4291611852,// 15
                 4292730333,// 16
                 4293848814,// 17
                 4294967295,// 18
                 4287103231,// 19
                 4278190080,// 20
                 4278255360,// 21
                 4278190335,// 22
                 4294967040,// 23
                 4294902015,// 24
                 4278255615,// 25
                 4294936576,// 26
                 4278255496,// 27
                 4287138047,// 28
                 4294936712,// 29
                 4287168392,// 30
                 4287168511,// 31
                 4294967176,// 32
                 4294919423,// 33
                 4282150440,// 34
                 4281293344,// 35
                 4283072307,// 36
                 4284256060,// 37
                 4281752612,// 38
                 4280961564,// 39
                 4283726392,// 40
                 4285176394// 41
        };
        /// <summary>
        /// A byte cannot be negative, so only the upper end needs clamping. Index 200 becomes 14
        /// and returns Colors[14], the same colour as index 14 itself.
        /// </summary>
        public static uint GetColor(byte index)
        {
            if (index >= 15)
                index = 14; // fallback to last entry

            return Colors[index];
        }
    }
}
