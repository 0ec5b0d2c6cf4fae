/*
 * A placeable 150×150 building with a 400-unit vision radius and a collision box covering the top
 * 65% of its height, about 97.5 units.
 */
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Game.GameSystems;

namespace MyFourthGame.Game.GameObjects
{
	public class PowerPlant : Building, IRenderable
	{
		public PowerPlant(string uniqueId, bool movable)
			: base(uniqueId, movable, "Buildings/powerplant_01.png")
		{
			Entity.Width = 150;
			Entity.Height = 150;
		}

		public override float VisionRadius => 400f;
		public override BuildingPurpose Purpose => BuildingPurpose.PowerPlant;

		public override FloatRect CollisionBounds
			=> new FloatRect(WorldPosition.X, WorldPosition.Y, Width, Height * 0.65f);

		/// <summary>
		/// Draws only while this object is the placement ghost, tinted white at alpha 128 so it
		/// appears half transparent.
		/// </summary>
		public void Render(IRenderer renderer)
		{
			if (PlacementSystem.Ghost != this)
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
