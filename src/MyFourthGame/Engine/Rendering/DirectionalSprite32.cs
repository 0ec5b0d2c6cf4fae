/*
 * Loads 32 facing sprites for one unit from a folder, one frame per 11.25 degrees, named
 * "{folder}/{NN}_{baseName}.png" with NN from 00 to 31; ("harvester32", "harvester") gives
 * "harvester32/05_harvester.png" for frame 5.
 */
namespace MyFourthGame.Engine.Rendering
{
    public class DirectionalSprite32
    {
        /// <summary>
        /// Indexed by facing frame. A file missing from the registry leaves a null entry.
        /// </summary>
        public Sprite[] Frames;

        public DirectionalSprite32(string folder, string baseName)
        {
            Frames = new Sprite[32];
            for (int i = 0; i < Frames.Length; i++)
            {
                Frames[i] = SpriteRegistry.Get($"{folder}/{i:D2}_{baseName}.png");
            }
        }
    }
}
