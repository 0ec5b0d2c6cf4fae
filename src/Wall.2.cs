/*
 * A wall structure whose size and position are stored on its WallEntity, with the properties below
 * passing reads and writes through to it. Health is clamped at zero, and the first time it reaches
 * zero the wall is marked destroyed, removed from ChunkSystem and flagged dirty in
 * StructureGpuChangeTracker. Dragging shifts the entity and flags it dirty. Ending a drag with
 * LeftShift held snaps the wall's center to a 16-unit grid and moves its ChunkSystem entry. Render
 * draws only while this wall is the placement ghost.
 */
using MyFourthGame.Engine;
using MyFourthGame.Engine.Input;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Engine.Simulation;
using MyFourthGame.Game.GameObjects;
using MyFourthGame.Game.GameSystems;

using System;

public class Wall : IDraggable, IPlaceable, IRenderable
{
    /// <summary>
    /// Key passed to every ChunkSystem and StructureGpuChangeTracker call, so it has to match the
    /// id the wall was registered under.
    /// </summary>
    public int StructureId { get; set; }
    private bool isMovable;
    private int hitpoints;
    public WallEntity NewWallEntity { get; private set; }
    public string WallID { get; private set; }
    public Sprite WallImage => NewWallEntity.Sprite;
    public Sprite Sprite => WallImage;

    public int Width
    {
        get => NewWallEntity.Width;
        set => NewWallEntity.Width = value;
    }
    public int Height
    {
        get => NewWallEntity.Height;
        set => NewWallEntity.Height = value;
    }
    public Vector3 WorldPosition
    {
        get => NewWallEntity.WorldPosition;
        set => NewWallEntity.WorldPosition = value;
    }
    public FloatRect Bounds => new FloatRect(WorldPosition.X, WorldPosition.Y, Width, Height);

    public FloatRect CollisionBounds => Bounds;
    public bool IsDestroyed { get; private set; }

    public Wall(string uniqueId,bool movable)
    {
        WallID = uniqueId;
        isMovable = movable;
        
        // Starts at the origin, and the 40x40 size is set after this, whatever size the sprite
        // has.
        NewWallEntity = new WallEntity(WallID, SpriteRegistry.Get("Buildings/concretewall_01.png"), new Vector3(0, 0, 0));
        SpriteLoader.EnsureTexture(NewWallEntity.Sprite);
        NewWallEntity.Width = 40;
        NewWallEntity.Height = 40;

        Health = 100;
    }

    public int Health 
    {
        get => hitpoints;
        set
        {
            // Example: Health 30 with TakeDamage(50) stores 0, not -20. Later damage keeps it at
            // 0, and IsDestroyed stops OnDestroyed from running again.
            hitpoints = Math.Max(value, 0);
            if (hitpoints == 0 && !IsDestroyed)
            {
                // This runs only the first time the value reaches zero, so the chunk removal and
                // the dirty mark are not repeated. Destroy also guards against that with IsDestroyed.
                OnDestroyed();
            }
        }
    }

    public void TakeDamage(int damage)
    {
        Health -= damage;
    }

    public void Destroy()
    {
        if (IsDestroyed)
            return;

        // Goes through the Health setter, so destruction runs the same way as lethal damage.
        Health = 0;
    }

    private void OnDestroyed()
    {
        IsDestroyed = true;
        ChunkSystem.RemoveWall(StructureId, WorldPosition.X, WorldPosition.Y);
        StructureGpuChangeTracker.MarkWallDirty(StructureId);
    }


    public void OnDrag(Vector3 delta)
    {
        WorldPosition = new Vector3(WorldPosition.X + delta.X, WorldPosition.Y + delta.Y, 0);
        StructureGpuChangeTracker.MarkWallDirty(StructureId);

    }

    public void OnDragEnd()
    {
        if (!InputManager.IsKeyDown(KeyCode.LeftShift))
        {
            return;
        }

        int step = 16;
        // Kept so ChunkSystem.MoveWall can find the wall's entry at its old coordinates.
        Vector3 previousPosition = WorldPosition;
        // Center of the wall bounds (world Y up+).
        float centerX = WorldPosition.X + (Width * 0.5f);
        float centerY = WorldPosition.Y + (Height * 0.5f);

        // Snap center to grid intersections.
        centerX = (float)Math.Round(centerX / step) * step;
        // Example: X=10 and Width=40 give centerX 30. 30/16=1.875 rounds to 2, so the center
        // becomes 32 and the new X is 12. Exact halves round to the even step.
        centerY = (float)Math.Round(centerY / step) * step;

        // Convert snapped center back to top-left for renderer/chunk insertion layer.
        WorldPosition = new Vector3(centerX - (Width * 0.5f), centerY - (Height * 0.5f), 0);
        ChunkSystem.MoveWall(StructureId, previousPosition.X, previousPosition.Y, WorldPosition.X, WorldPosition.Y);
        StructureGpuChangeTracker.MarkWallDirty(StructureId);

    }


    public void Render(IRenderer renderer)
    {

        // Reference comparison, so only this exact instance draws, tinted at half alpha.
        if (PlacementSystem.Ghost == (IPlaceable)this)
        {
            // Draw ghost preview outline around the preview bounds.
            renderer.DrawSpriteTinted(
                Sprite,
                WorldPosition,
                Width,
                Height,
                new EngineColor(255, 255, 255, 128) // semi-transparent
            );
        }

    }
}
