/*
 * Holds three parallel eight-entry tables for terrain. At each position i, MiniMapColors[i] is the
 * minimap colour, Types[i] the terrain type and TexturePaths[i] the texture file for that same
 * terrain.
 */
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Engine.Rendering.OpenGL;
using static MyFourthGame.Terrain.TerrainSystem;

namespace MyFourthGame.Engine.Terrain
{
    public static class TerrainVisuals
    {
        /// <summary>
        /// Position, not value, ties each colour to a terrain: it belongs to the entry of Types at
        /// the same index. Reordering, inserting or removing here has to be mirrored in Types and
        /// TexturePaths.
        /// </summary>
        public static readonly uint[] MiniMapColors =
        [
            0xFF00AA00,
                0xFFB07A3A,
                0xFFE2C48A,
                0xFF777777,
                0xFFAAAAAA,

                0xFF446688,
                0xFF0033FF,
                0xFF001133

        ];

        /// <summary>
        /// A terrain's slot in the other two tables is its position in this array, which need not
        /// equal its numeric enum value. Getting from a TerrainType to its colour or texture goes
        /// through its position here.
        /// </summary>
        public static readonly TerrainType[] Types =
        [
            TerrainType.Grass,
            TerrainType.Dirt,
            TerrainType.Sand,
            TerrainType.Rock,
            TerrainType.Stone,
            TerrainType.Rockwater,
            TerrainType.Water,
            TerrainType.DarkWater
        ];

        /// <summary>
        /// Relative asset paths, one for each entry of Types, in the same order.
        /// </summary>
        public static readonly string[] TexturePaths =
        [
                "Assets/Terrain/grass.png",
                "Assets/Terrain/dirt.png",
                "Assets/Terrain/sand.png",
                "Assets/Terrain/rock.png",

                "Assets/Terrain/stone.png",
                "Assets/Terrain/rockwater.png",
                "Assets/Terrain/water.png",
                "Assets/Terrain/darkwater.png"
        ];

        private static readonly uint[] LayerDebugColors = new uint[]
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
        };
    }
}
