using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;

namespace MyFourthGame.Game.GameObjects
{
	/// <summary>
	/// Lightweight handle into <see cref="StarPool"/>.
	/// Existing code can keep treating Star as an object reference;
	/// internally it just points at a pool slot.
	/// </summary>
	public class Star
	{
		private readonly int _index;

		/// <summary>
		/// Unique integer id assigned by <see cref="StarPool.Spawn"/>.
		/// Remains the same for the lifetime of this Star handle.
		/// </summary>
		public int PoolId => _index;

		internal Star(int poolIndex)
		{
			_index = poolIndex;
		}

		// --- Construction ---

		/// <summary>
		/// Creates a new Star by spawning a slot in <see cref="StarPool"/>.
		/// </summary>
		public static Star? Create(
			Vector3 worldPos,
			int width,
			int height,
			Sprite sprite,
			string name,
			StarType type,
			int value)
		{
			// Spawn returns -1 when the pool is full, and then no Star is created.
			int idx = StarPool.Spawn(worldPos, width, height, sprite, name, type, value);
			if (idx == -1)
				return null;

			return new Star(idx);
		}

		// --- Field-style properties backed by StarPool SoA arrays ---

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

		public Sprite StarImage
		{
			get => StarPool.GetSprite(_index);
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

		// --- Pool helpers ---

		/// <summary>
		/// Returns true if this slot is currently part of the active list
		/// (i.e. has not been deactivated).
		/// </summary>
		public bool IsActive => StarPool.GetActive(_index);

		/// <summary>
		/// Marks this slot as inactive so it will no longer appear in
		/// iterations over active slots. The underlying data remains
		/// until the slot is reused by a future Spawn call.
		/// </summary>
		public void Deactivate()
		{
			StarPool.Deactivate(_index);
		}
	}
}
