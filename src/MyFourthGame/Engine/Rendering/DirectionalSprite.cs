/*
 * Loads eight facing sprites for one unit from a single base path by adding a direction suffix and
 * ".png"; a base of "units/tank" gives "units/tank_ne.png" for NE.
 */
using MyFourthGame.Engine.Rendering;

namespace MyFourthGame.Engine.Rendering
{
    public class DirectionalSprite
    {
        public Sprite N;
        public Sprite NE;
        public Sprite E;
        public Sprite SE;
        public Sprite S;
        public Sprite SW;
        public Sprite W;
        public Sprite NW;

        /// <summary>
        /// All eight SpriteRegistry lookups run here, once per instance, and their results are
        /// stored in the public fields.
        /// </summary>
        public DirectionalSprite(string basePath)
        {
            N  = SpriteRegistry.Get(basePath + "_n.png");
            NE = SpriteRegistry.Get(basePath + "_ne.png");
            E  = SpriteRegistry.Get(basePath + "_e.png");
            SE = SpriteRegistry.Get(basePath + "_se.png");
            S  = SpriteRegistry.Get(basePath + "_s.png");
            SW = SpriteRegistry.Get(basePath + "_sw.png");
            W  = SpriteRegistry.Get(basePath + "_w.png");
            NW = SpriteRegistry.Get(basePath + "_nw.png");
        }
    }
}
