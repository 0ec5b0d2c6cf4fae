/*
 * Defines a 150 by 150 barracks with a 400-unit vision radius and a power use of 20. Its collision
 * box covers only part of its height, and it draws itself only as a half-transparent placement
 * ghost.
 */
using OpenTK.Mathematics;
using MyFourthGame.Engine;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Game.GameSystems;

namespace MyFourthGame.Game.GameObjects;

public class Barracks : Building, IRenderable
{
    public override float VisionRadius => 400f;
    public override BuildingPurpose Purpose => BuildingPurpose.Barracks;
    public override bool ParticipatesInBaseInfrastructure => true;
    public override int PowerConsumption => 20;

    public Barracks(string uniqueId, bool movable) : base(uniqueId, movable, "Buildings/barracks_01.png")
    {
        Entity.Width  = 150;
        Entity.Height = 150;
    }

    /// <summary>
    /// Collision uses 65% of the height starting at WorldPosition.Y, so a 150-high barracks
    /// collides over 97.5 units.
    /// </summary>
    public override FloatRect CollisionBounds => new FloatRect(
        WorldPosition.X,
        WorldPosition.Y,
        Width,
        Height * 0.65f
    );

    public void Render(IRenderer renderer)
    {
        if(PlacementSystem.Ghost == this)
        {
            renderer.DrawSpriteTinted(Sprite, WorldPosition, Width, Height,
                new MyFourthGame.Engine.Rendering.EngineColor(255, 255, 255, 128));
        }
    }
}
