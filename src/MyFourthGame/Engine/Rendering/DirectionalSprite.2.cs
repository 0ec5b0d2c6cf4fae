/*
 * Builds an eight-direction sprite set from one base path, fetching each compass facing from
 * SpriteRegistry by appending a suffix from _n through _nw plus .png.
 */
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

        public DirectionalSprite(string basePath)
        {
            // Example: base path "units/tank" gives the lookup key "units/tank_n.png".
            N = SpriteRegistry.Get(basePath + "_n.png");
            NE = SpriteRegistry.Get(basePath + "_ne.png");
            E = SpriteRegistry.Get(basePath + "_e.png");
            SE = SpriteRegistry.Get(basePath + "_se.png");
            S = SpriteRegistry.Get(basePath + "_s.png");
            SW = SpriteRegistry.Get(basePath + "_sw.png");
            W = SpriteRegistry.Get(basePath + "_w.png");
            NW = SpriteRegistry.Get(basePath + "_nw.png");
        }
    }
}
