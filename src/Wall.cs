/*
 * A 40 by 40 concrete wall that can be placed, dragged, snapped to a grid, damaged and destroyed,
 * with its position and size stored on a WallEntity. Lowering health to 0 through the Health
 * setter, by damage or by Destroy, removes the wall from ChunkSystem once, marks it dirty for the
 * GPU and refreshes collector passability. Dragging moves the wall and marks it dirty, and ending
 * the drag with LeftShift held snaps its centre to a 16-unit grid and moves it in ChunkSystem. On
 * screen it is drawn here only while it is the placement ghost.
 */
using MyFourthGame.Engine.Input;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Engine.Simulation;
using MyFourthGame.Game.GameSystems;
using MyFourthGame.Game.GameObjects;
using static MyFourthGame.Engine.Rendering.SpriteLoader;

public class Wall : IDraggable, IPlaceable, IRenderable
{
    // ── IPlacement ──────────────────────────────────────────────────────
    public int StructureId { get; set; }
    public WallEntity NewWallEntity { get; private set; }
    public string WallID { get; private set; }
    private bool isMovable;
    public Sprite WallImage => NewWallEntity.Sprite;
    public Sprite Sprite => WallImage;
    public int Width { get { return NewWallEntity.Width; } set { NewWallEntity.Width = value; } }
    public int Height { get { return NewWallEntity.Height; } set { NewWallEntity.Height = value; } }
    public Vector3 WorldPosition { get { return NewWallEntity.WorldPosition; } set { NewWallEntity.WorldPosition = value; } }
    public float Rotation { get { return NewWallEntity.Rotation; } set { NewWallEntity.Rotation = value; } }
    /// <summary>
    /// WorldPosition is the top-left corner here, which OnDragEnd also relies on when it adds half
    /// the size to find the centre.
    /// </summary>
    public FloatRect Bounds => new FloatRect(WorldPosition.X, WorldPosition.Y, Width, Height);
    public FloatRect CollisionBounds => Bounds;
    public bool IsDestroyed { get; private set; }

    public Wall(string uniqueId, bool movable)
    {
        WallID = uniqueId;
        isMovable = movable;
        // The wall starts at the origin with the sprite from the registry, and EnsureTexture is
        // run on that sprite before first use.
        NewWallEntity = new WallEntity(WallID, SpriteRegistry.Get("Buildings/concretewall_01.png"), new Vector3(0, 0, 0f));
        EnsureTexture(NewWallEntity.Sprite);
        NewWallEntity.Width = 40;
        NewWallEntity.Height = 40;
        // Goes through the setter; since 100 is not 0, this does not trigger OnDestroyed.
        Health = 100;
    }

    private int hitpoints;
    public int Health
    {
        get { return hitpoints; }
        set
        {
            // Negative values clamp to 0, and every set that ends at 0 calls OnDestroyed, whose
            // guard makes the removal run only once.
            hitpoints = System.Math.Max(value, 0);
            if (hitpoints == 0)
            {
                OnDestroyed();
            }
        }
    }

    public void RestorePersistentState(
        int structureId,
        Vector3 worldPosition,
        float rotation,
        int width,
        int height,
        int health,
        bool destroyed)
    {
        StructureId = structureId;
        WorldPosition = worldPosition;
        Rotation = rotation;
        Width = width;
        Height = height;
        // Writes the field directly, skipping the setter, so restoring a health of 0 doesn't
        // trigger removal again; IsDestroyed comes from the saved flag instead.
        hitpoints = System.Math.Max(health, 0);
        IsDestroyed = destroyed;
    }

    public void TakeDamage(int damage)
    {
        // Damage beyond the remaining health clamps to 0 and destroys the wall; negative damage
        // raises health.
        Health -= damage;
    }
    
    public void Destroy()
    {
        if (IsDestroyed)
        {
            return;
        }

        Health = 0;
    }

    // ── Called when health reaches 0: removes itself from all systems ────────
    private void OnDestroyed()
    {
        if (IsDestroyed)
        {
            return;
        }

        // Set before the removal calls so any re-entry returns at the guard above.
        IsDestroyed = true;
        ChunkSystem.RemoveWall(StructureId, WorldPosition.X, WorldPosition.Y);
        StructureGpuChangeTracker.MarkWallDirty(StructureId);

        // Runs after the chunk removal so the passability refresh no longer finds the wall in its
        // chunk.
        CollectorGpsSystem.RefreshWorldPassability();
    }

    // ── Drag lifecycle ───────────────────────────────────────────────────────
    public void OnDrag(Vector3 delta)
    {
        // Moves by the drag delta and sets Z to 0; this only marks the wall dirty for the GPU and
        // does not tell ChunkSystem.
        WorldPosition = new Vector3(WorldPosition.X + delta.X, WorldPosition.Y + delta.Y, 0f);
        StructureGpuChangeTracker.MarkWallDirty(StructureId);
    }

    public void OnDragEnd()
    {
        // Without LeftShift held the wall keeps its dragged position unsnapped.
        if (!InputManager.IsKeyDown(KeyCode.LeftShift))
        {
            return;
        }

        const int tileSize = 16;
        Vector3 oldPosition = WorldPosition;
        float centerX = WorldPosition.X + (Width * 0.5f);
        float centerY = WorldPosition.Y + (Height * 0.5f);
        // Example: top-left (35, 10) with size 40 gives centre (55, 30); 55/16 rounds to 3, giving
        // 48, and 30/16 rounds to 2, giving 32, so the new top-left is (28, 12). Math.Round sends
        // exact halves to the even integer.
        centerX = (float)System.Math.Round(centerX / tileSize) * tileSize;
        centerY = (float)System.Math.Round(centerY / tileSize) * tileSize;
        WorldPosition = new Vector3(centerX - (Width * 0.5f), centerY - (Height * 0.5f), 0f);

        // ChunkSystem is moved from the pre-snap position to the snapped one.
        ChunkSystem.MoveWall(StructureId, oldPosition.X, oldPosition.Y, WorldPosition.X, WorldPosition.Y);
        StructureGpuChangeTracker.MarkWallDirty(StructureId);
    }

    // ── IRenderable ──────────────────────────────────────────────────────────
    public void Render(IRenderer renderer)
    {
        // Ghost: semi-transparent
        if (PlacementSystem.Ghost == (IPlaceable)this)
        {
            // Drawn only when this wall is the placement ghost, with alpha 128 of 255.
            renderer.DrawSpriteTinted(Sprite, WorldPosition, Width, Height,
                new EngineColor(255, 255, 255, 128));
        }
    }
}
