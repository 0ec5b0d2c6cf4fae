/*
 * A placeable 150×150 building whose 1000-unit vision radius is larger than the power plant's 400;
 * its collision box spans the full width and the top 65% of the height.
 */
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Game.GameSystems;

namespace MyFourthGame.Game.GameObjects
{
	public class RadarOutpost : Building, IRenderable
	{
		public RadarOutpost(string uniqueId, bool movable)
			: base(uniqueId, movable, "Buildings/radaroutpost_01.png")
		{
			Entity.Width = 150;
			Entity.Height = 150;
		}

		public override float VisionRadius => 1000f; // bigger for radar
		public override BuildingPurpose Purpose => BuildingPurpose.RadarOutpost;

		public override FloatRect CollisionBounds
			=> new FloatRect(WorldPosition.X, WorldPosition.Y, Width, Height * 0.65f);

		/// <summary>
		/// Draws only while this object is the placement ghost, with a half-transparent white tint
		/// at alpha 128.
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
