/*
 * A draggable, placeable structure whose size, sprite, position and rotation live on a
 * BuildingEntity, with hitpoints and destruction layered on top. Dragging moves it freely, and
 * dropping it while LeftShift is held snaps it to a 16-unit grid and moves it in ChunkSystem. Once
 * its health reaches 0 it unregisters itself from BuildingPurposeIndex and ChunkSystem. Each
 * position change and the destruction mark the structure dirty in StructureGpuChangeTracker by
 * StructureId.
 */
using System;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Engine.Input;
using MyFourthGame.Engine.Simulation;
using MyFourthGame.Game.GameObjects;
using MyFourthGame.Game.GameSystems;

public class Building : IDraggable, IPlaceable
{
    private bool isMovable;
    private int hitpoints;

    public int StructureId { get; set; }
    public string BuildingID { get; private set; }
    public BuildingEntity Entity { get; private set; }
    public Sprite BuildingImage => Entity.BuildingImage;
    public Sprite Sprite => Entity.BuildingImage;
    public int Width => Entity.Width;
    public int Height => Entity.Height;
    public bool IsDestroyed { get; private set; }
    public virtual float VisionRadius => 600f;
    public virtual BuildingPurpose Purpose => BuildingPurpose.None;
    public int SafetyRating { get; set; }

    public bool IsSafeZone => SafetyRating > 0;

    /// <summary>
    /// Defaults to the centre of the footprint. With the default 100 by 100 size at the origin, it
    /// is (50, 50, 0).
    /// </summary>
    public virtual Vector3 ReturnPoint =>
        new Vector3(WorldPosition.X + Width * 0.5f, WorldPosition.Y + Height * 0.5f, 0f);

    /// <summary>
    /// Clamped at 0. Only the first assignment that yields 0 calls OnDestroyed; later ones do not
    /// repeat the unregistering.
    /// </summary>
    public int Health
    {
        get { return hitpoints; }
        set
        {
            hitpoints = System.Math.Max(value, 0);
            if (hitpoints == 0 && !IsDestroyed)
            {
                OnDestroyed();
            }
        }
    }

    public FloatRect Bounds => new FloatRect(WorldPosition.X, WorldPosition.Y, Width, Height);
    public Vector3 WorldPosition { get => Entity.WorldPosition; set => Entity.WorldPosition = value; }
    public float Rotation { get => Entity.Rotation; set => Entity.Rotation = value; }
    public virtual FloatRect CollisionBounds => new FloatRect(WorldPosition.X, WorldPosition.Y, Width, Height);

    /// <summary>
    /// This public form uses the archer tower sprite and then forces a 100 by 100 size over
    /// whatever size the entity was given.
    /// </summary>
    public Building(string uniqueId, bool movable)
        : this(uniqueId, movable, "Buildings/archertower_01.png")
    {
        Entity.Width = 100;
        Entity.Height = 100;
    }

    protected Building(string uniqueId, bool movable, string spritePath)
    {
        BuildingID = uniqueId;
        isMovable = movable;
        Sprite sprite = SpriteRegistry.Get(spritePath);
        SpriteLoader.EnsureTexture(sprite);
        Entity = new BuildingEntity(uniqueId, sprite, new Vector3(0f, 0f, 0f));
        // Goes through the Health setter. The value is 100, so OnDestroyed does not run.
        Health = 100;
    }

    /// <summary>
    /// Moves by the drag delta without touching ChunkSystem; chunk bookkeeping for a drag happens
    /// only in OnDragEnd.
    /// </summary>
    public void OnDrag(Vector3 delta)
    {
        WorldPosition = new Vector3(WorldPosition.X + delta.X, WorldPosition.Y + delta.Y, 0f);
        StructureGpuChangeTracker.MarkBuildingDirty(StructureId);
    }

    public void OnDragEnd()
    {
        // Without LeftShift the building stays where it was dropped, unsnapped, and ChunkSystem is
        // not updated.
        if (!InputManager.IsKeyDown(KeyCode.LeftShift)) return;

        int CELL_SIZE = 16;
        Vector3 oldPos = WorldPosition;

        // Determine center parity
        int footprintWidthCells = Width / CELL_SIZE;
        int footprintHeightCells = Height / CELL_SIZE;

        bool isOddWidth = footprintWidthCells % 2 == 1;
        bool isOddHeight = footprintHeightCells % 2 == 1;

        Vector3 newPos = WorldPosition;

        if (isOddWidth)
        {
            float centerX = newPos.X + Width * 0.5f;
            // Math.Round rounds halves to even by default, so 0.5 becomes 0 and 1.5 becomes 2.
            centerX = (float)System.Math.Round(centerX / CELL_SIZE) * CELL_SIZE;
            newPos.X = centerX - Width * 0.5f;
        }
        else
        {
            newPos.X = (float)System.Math.Round(newPos.X / CELL_SIZE) * CELL_SIZE;
        }

        if (isOddHeight)
        {
            float centerY = newPos.Y + Height * 0.5f;
            centerY = (float)System.Math.Round(centerY / CELL_SIZE) * CELL_SIZE;
            newPos.Y = centerY - Height * 0.5f;
        }
        else
        {
            newPos.Y = (float)System.Math.Round(newPos.Y / CELL_SIZE) * CELL_SIZE;
        }
        
        WorldPosition = new Vector3(newPos.X, newPos.Y, 0f);
        
        // Update chunk grid based on actual movement
        ChunkSystem.MoveBuilding(StructureId, oldPos.X, oldPos.Y, WorldPosition.X, WorldPosition.Y);
        StructureGpuChangeTracker.MarkBuildingDirty(StructureId);
    }

    public void TakeDamage(int damage)
    {
        // Goes through the setter, so the result is clamped at 0 and a fatal hit triggers
        // OnDestroyed. A negative damage raises health.
        Health -= damage;
    }

    public void Destroy()
    {
        if (IsDestroyed) return;
        Health = 0;
    }

    /// <summary>
    /// IsDestroyed is set first, so any later Health assignment skips this method. Chunk removal
    /// uses the current WorldPosition, which must be where the building was registered.
    /// </summary>
    private void OnDestroyed()
    {
        IsDestroyed = true;
        BuildingPurposeIndex.Unregister(this);
        ChunkSystem.RemoveBuilding(StructureId, WorldPosition.X, WorldPosition.Y);
        StructureGpuChangeTracker.MarkBuildingDirty(StructureId);
    }
}
