/*
 * Thin handle to one bullet slot in BulletPool. It stores only the slot index, and every property
 * reads or writes the pool at that index, so two handles with the same index see the same bullet
 * data. Liveness is asked of the pool on each read, and Kill hands the slot back through the pool.
 */
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Game.GameSystems;

namespace MyFourthGame.Game.GameObjects
{
    public class Bullet
    {
        /// <summary>
        /// Fixed for the handle's lifetime; reads always go to whatever the pool holds at this
        /// index.
        /// </summary>
        private readonly int _index;
        
        /// <summary>
        /// Internal, so only code in this assembly can create a handle.
        /// </summary>
        internal Bullet(int poolIndex)
        {
            _index = poolIndex;
        }
        
        public bool IsAlive
        {
            // Not cached here, so the answer follows the pool's state at the moment of the read.
            get => BulletPool.TryGetIndex(_index);
        }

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

        public void Kill()
        {
            // Frees the slot through the pool; the handle keeps its index afterwards.
            BulletPool.FreeFromWrapper(_index);
        }
    }
}
