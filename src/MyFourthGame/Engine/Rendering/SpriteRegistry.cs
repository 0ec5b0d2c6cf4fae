/*
 * Holds one shared, ordered list of sprites. Register ignores null and anything Contains already
 * finds, All and Get search in registration order, and Clear empties the list for everyone.
 */
using System.Collections.Generic;
using System.Linq;

namespace MyFourthGame.Engine.Rendering
{
    public static class SpriteRegistry
    {
        private static readonly List<Sprite> _sprites = new List<Sprite>();

        public static void Register(Sprite sprite)
        {
            if (sprite != null && !_sprites.Contains(sprite))
                _sprites.Add(sprite);
        }

        public static IEnumerable<Sprite> All => _sprites;

        public static int Count => _sprites.Count;

        public static Sprite Get(string fileName)
        {
            return All.FirstOrDefault(s => s.FileName == fileName);
        }

        public static void Clear()
        {
            _sprites.Clear();
        }
    }
}
