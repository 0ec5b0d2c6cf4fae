using System;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Game.GameSystems;

namespace MyFourthGame.Game.GameObjects
{
	// Example of how to add new tree/foliage types by variation.
	// Copy this and change the texture + name to add new trees.
	public class TreeGreenBatch1 : IPlaceable, IRenderable
	{
		public string Name { get; private set; }
		public Vector3 WorldPosition { get; set; }

		/// <summary>
		/// The placement footprint is a 24x14 box near the trunk, not the full 64x64 sprite.
		/// </summary>
		public MyFourthGame.Engine.Math.FloatRect PlacementBounds
			=> new MyFourthGame.Engine.Math.FloatRect(
				WorldPosition.X + 4f,
				WorldPosition.Y + 18f,
				24f,
				14f
			);

		public int Width => 64;
		public int Height => 64;

		public MyFourthGame.Engine.Rendering.Sprite Sprite { get; private set; }

		public TreeGreenBatch1(string name, MyFourthGame.Engine.Rendering.Sprite sprite)
		{
			Name = name;
			Sprite = sprite;
			WorldPosition = Vector3.Zero;
		}

		public void Render(IRenderer renderer)
		{
			if (MapPlacementSystem.Ghost != this)
				return;

			renderer.DrawSpriteTinted(
				Sprite,
				WorldPosition,
				Width,
				Height,
				new EngineColor(255, 255, 255, 128)
			);
		}
	}
}
