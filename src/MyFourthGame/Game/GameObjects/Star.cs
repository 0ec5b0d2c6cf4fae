/*
 * A lightweight handle onto one StarPool slot. It stores only the slot index, and every property
 * reads or writes the pool through it, so all Star objects with the same index see the same data.
 * Create spawns into the pool and returns null when Spawn reports -1.
 */
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using Rendering = MyFourthGame.Engine.Rendering;

namespace MyFourthGame.Game.GameObjects
{

    public class Star
    {
        private readonly int _index;

        // For systems (e.g. StarSpawner) that need to clean up star sprite meshes
        // after a Star has been deactivated.
        public int PoolId => _index;

        /// <summary>
        /// Create wraps the index that Spawn returned; the handle never changes its index
        /// afterward.
        /// </summary>
        internal Star(int poolIndex)
        {
            _index = poolIndex;
        }

        public static Star Create(
            Vector3 worldPos,
            int width,
            int height,
            Rendering.Sprite sprite,
            string name,
            StarType type,
            int value)
        {
            int i = StarPool.Spawn(
                worldPos,
                width,
                height,
                sprite,
                name,
                type,
                value
            );

            if (i == -1) return null; // pool full

            // Return a handle referring to the struct pool slot
            return new Star(i);
        }

        // Property accessors — write to the pool struct
        public Vector3 WorldPosition
        {
            get => StarPool.GetPosition(_index);
            set => StarPool.SetPosition(_index, value);
        }

        public int Width
        {
            get => StarPool.GetWidth(_index);
            set => StarPool.SetWidth(_index, value);
        }

        public int Height
        {
            get => StarPool.GetHeight(_index);
            set => StarPool.SetHeight(_index, value);
        }

        public Rendering.Sprite StarImage
        {
            get => StarPool.GetSprite(_index);   // sprite is per star in struct (shared reference)
            set => StarPool.SetSprite(_index, value);
        }

        public string Name
        {
            get => StarPool.GetName(_index);
            set => StarPool.SetName(_index, value);
        }

        public StarType Type
        {
            get => StarPool.GetType(_index);
            set => StarPool.SetType(_index, value);
        }

        public int Value
        {
            get => StarPool.GetValue(_index);
            set => StarPool.SetValue(_index, value);
        }

        /// <summary>
        /// Deactivate does not clear this handle's index, so a kept handle still reads its slot;
        /// IsActive tells whether that slot is in use.
        /// </summary>
        public bool IsActive => StarPool.GetActive(_index);

        public void Deactivate()
        {
            StarPool.Deactivate(_index);
        }
    }
}
