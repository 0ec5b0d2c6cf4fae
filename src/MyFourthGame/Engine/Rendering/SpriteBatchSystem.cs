/*
 * Collects each frame's sprite draw requests into per-layer lists and makes no GL calls. Each
 * request becomes a SpriteInstance holding a 2D position, a size, a normalized color and the
 * sprite's atlas rectangle, and minimap requests go into a separate list. The lists are public so
 * that renderers elsewhere can read them directly. They keep growing until ClearAll empties all
 * six.
 */
using System.Collections.Generic;
using MyFourthGame.Engine.Math;

namespace MyFourthGame.Engine.Rendering
{
    public class SpriteBatchSystem
    {
        /// <summary>
        /// Instances built here always carry full 0–1 UVs in U0..V1. The Atlas fields are copied
        /// from the sprite, and UsesAtlas records whether they apply.
        /// </summary>
        public struct SpriteInstance
        {
            public Vector2 WorldPos;
            public Vector2 Size;
            public Color4 Color;

            public float U0, V0, U1, V1;

            public float AtlasU0;
            public float AtlasV0;
            public float AtlasU1;
            public float AtlasV1;
            public bool UsesAtlas;
        }

        public enum SpriteLayer
        {
            World,
            UI,
            Effects,
            Particles,
            Debug
        }

        /// <summary>
        /// Receives World-layer instances, including every call made through the overload without a
        /// layer.
        /// </summary>
        public readonly List<SpriteInstance> _spriteInstances = new();
        public readonly List<SpriteInstance> _minimapInstances = new();

        public readonly List<SpriteInstance> _uiSpriteInstances = new();
        public readonly List<SpriteInstance> _effectsSpriteInstances = new();
        public readonly List<SpriteInstance> _particleSpriteInstances = new();
        public readonly List<SpriteInstance> _debugSpriteInstances = new();

        public void ClearAll()
        {
            _spriteInstances.Clear();
            _minimapInstances.Clear();
            _uiSpriteInstances.Clear();
            _effectsSpriteInstances.Clear();
            _particleSpriteInstances.Clear();
            _debugSpriteInstances.Clear();
        }

        public void QueueSpriteInstance(Sprite sprite, Vector3 worldPos, int width, int height, EngineColor tint)
        {
            QueueSpriteInstance(SpriteLayer.World, sprite, worldPos, width, height, tint);
        }

        public void QueueSpriteInstance(SpriteLayer layer, Sprite sprite, Vector3 worldPos,
            int width, int height, EngineColor tint)
        {
            if (sprite == null)
                return;

            // The Z of worldPos is dropped. Tint channels go from 0–255 to 0–1, so an alpha of 128
            // becomes about 0.502.
            var inst = new SpriteInstance
            {
                WorldPos = new Vector2(worldPos.X, worldPos.Y),
                Size     = new Vector2(width, height),
                Color    = new Color4(tint.R / 255f, tint.G / 255f, tint.B / 255f, tint.A / 255f),
                U0 = 0, V0 = 0, U1 = 1, V1 = 1,
                AtlasU0 = sprite.AtlasU0,
                AtlasV0 = sprite.AtlasV0,
                AtlasU1 = sprite.AtlasU1,
                AtlasV1 = sprite.AtlasV1,
                UsesAtlas = sprite.UsesAtlas
            };

            // A layer value outside the five named ones matches no case, and the instance is
            // dropped.
            switch (layer)
            {
                case SpriteLayer.World:
                    _spriteInstances.Add(inst);
                    break;

                case SpriteLayer.UI:
                    _uiSpriteInstances.Add(inst);
                    break;

                case SpriteLayer.Effects:
                    _effectsSpriteInstances.Add(inst);
                    break;

                case SpriteLayer.Particles:
                    _particleSpriteInstances.Add(inst);
                    break;

                case SpriteLayer.Debug:
                    _debugSpriteInstances.Add(inst);
                    break;
            }
        }
        
        /// <summary>
        /// Minimap requests take pixel x and y stored directly in WorldPos and have no layer
        /// choice.
        /// </summary>
        public void QueueMinimapInstance(Sprite sprite, int x, int y, int w, int h, EngineColor tint)
        {
            if (sprite == null) return;

            var inst = new SpriteInstance
            {
                WorldPos = new Vector2(x, y),
                Size = new Vector2(w, h),
                Color = new Color4(tint.R / 255f, tint.G / 255f, tint.B / 255f, tint.A / 255f),
                U0 = 0, V0 = 0, U1 = 1, V1 = 1,
                AtlasU0 = sprite.AtlasU0,
                AtlasV0 = sprite.AtlasV0,
                AtlasU1 = sprite.AtlasU1,
                AtlasV1 = sprite.AtlasV1,
                UsesAtlas = sprite.UsesAtlas
            };

            _minimapInstances.Add(inst);
        }
    }
}
