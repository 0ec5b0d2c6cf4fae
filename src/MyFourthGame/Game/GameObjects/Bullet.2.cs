/*
 * Exposes one BulletPool slot as an object whose only field is the slot index. Every property
 * reads or writes the pool's storage for that index, so two wrappers with the same index see the
 * same bullet. Liveness checks and release also go through the pool.
 */
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Engine.Configuration;
using MyFourthGame.Game;
using MyFourthGame.Game.GameSystems;

namespace MyFourthGame.Game.GameObjects
{
    /// <summary>
    /// Lightweight wrapper around a pool slot.
    /// </summary>
    public class Bullet
    {
        private readonly int _index;

        /// <summary>
        /// Internal, so only code in this assembly can bind a wrapper to a slot.
        /// </summary>
        internal Bullet(int poolIndex)
        {
            _index = poolIndex;
        }

        /// <summary>
        /// Asks the pool whether the stored index is a live slot.
        /// </summary>
        public bool IsAlive => BulletPool.TryGetIndex(_index);
        public Vector3 Position
        {
            get => BulletPool.GetPosition(_index);
            set => BulletPool.SetPosition(_index, value);
        }
        public Vector3 Target
        {
            get => BulletPool.GetTarget(_index);
            set => BulletPool.SetTarget(_index, value);
        }
        public float Speed
        {
            get => BulletPool.GetSpeed(_index);
            set => BulletPool.SetSpeed(_index, value);
        }
        public float Damage
        {
            get => BulletPool.GetDamage(_index);
            set => BulletPool.SetDamage(_index, value);
        }
        public int Width
        {
            get => BulletPool.GetWidth(_index);
            set => BulletPool.SetWidth(_index, value);
        }
        public int Height
        {
            get => BulletPool.GetHeight(_index);
            set => BulletPool.SetHeight(_index, value);
        }
        public float MaxLifetime
        {
            get => BulletPool.GetMaxLifetime(_index);
            set => BulletPool.SetMaxLifetime(_index, value);
        }
        public Sprite Sprite
        {
            get => BulletPool.GetSprite(_index);
            set => BulletPool.SetSprite(_index, value);
        }

        /// <summary>
        /// Returns the slot to the pool; the wrapper keeps its index afterwards.
        /// </summary>
        public void Kill()
        {
            BulletPool.FreeFromWrapper(_index);
        }
    }
}
