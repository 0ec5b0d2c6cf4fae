/*
 * Models a placeable structure whose position, size, rotation and sprite all live on a
 * BuildingEntity created in the constructor. Health clamps at zero, and reaching zero runs a
 * one-time teardown: the building is unregistered and removed from chunks, base caches are
 * refreshed, collectors are told about a lost refinery, and passability is recomputed. Dragging
 * moves the building and marks its GPU data dirty on each step. OnDragEnd optionally snaps it,
 * updates its chunk entry and repeats the cache and refinery updates.
 */
using System;
using MyFourthGame.Engine;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Simulation;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Game.GameObjects;
using MyFourthGame.Game.GameSystems;
using MyFourthGame.Engine.Rendering.OpenGL;

namespace MyFourthGame.Game.GameObjects
{
    public class Building : IDraggable, IPlaceable
    {
        private bool isMovable = false;
        private int hitpoints;
        public int StructureId { get; set; }

        public string BuildingID { get; }
        public BuildingEntity Entity { get; private set; }
        public MyFourthGame.Engine.Rendering.Sprite BuildingImage => Entity.BuildingImage;
        public MyFourthGame.Engine.Rendering.Sprite Sprite => Entity.BuildingImage;
        public int Width => Entity.Width;
        public int Height => Entity.Height;
        public bool IsDestroyed { get; private set; } = false;
        
        public virtual float VisionRadius => 600f;
        public virtual BuildingPurpose Purpose => BuildingPurpose.None;
        public virtual bool ParticipatesInBaseInfrastructure => false;
        public virtual int PowerGeneration => 0;
        public virtual int PowerConsumption => 0;
        public int NetPower => PowerGeneration - PowerConsumption;
        public int SafetyRating { get; set; } = 0;
        public bool IsSafeZone => SafetyRating > 0;

        /// <summary>
        /// This is the centre of the footprint. A building at (200, 300) with size 100 x 100
        /// returns (250, 350, 0).
        /// </summary>
        public virtual Vector3 ReturnPoint => new(
            WorldPosition.X + Width * 0.5f,
            WorldPosition.Y + Height * 0.5f,
            0f);

        public int Health
        {
            get => hitpoints;
            // Any value at or below 0 stores 0 and calls OnDestroyed. A later zero reaches
            // OnDestroyed again, which returns at once because IsDestroyed is already set.
            set
            {
                hitpoints = Math.Max(value, 0);

                if (hitpoints == 0)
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
        /// Uses a fixed sprite, then forces a 100 x 100 footprint on the entity.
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
            Engine.Rendering.Sprite sprite = Engine.Rendering.SpriteRegistry.Get(spritePath);
            Engine.Rendering.SpriteLoader.EnsureTexture(sprite);
            Entity = new BuildingEntity(uniqueId, sprite, new Vector3(0f, 0f, 0f));
            Health = 100;
        }
        

        /// <summary>
        /// Moves the building by the x and y of delta, with z forced to 0. Chunk registration is
        /// left to OnDragEnd.
        /// </summary>
        public void OnDrag(Vector3 delta)
        {
            
            WorldPosition = new Vector3(
                WorldPosition.X + delta.X,
                WorldPosition.Y + delta.Y,
                0f
            );
            StructureGpuChangeTracker.MarkBuildingDirty(StructureId);
        }

        public void OnDragEnd()
{
    // Only a refinery reads its base id, and it does so before snapping and the cache refresh, so
    // NotifyRefineryMoved gets the value from before those steps.
    int oldBaseId = this is Refinery
        ? BaseInfrastructureSystem.GetBuildingBaseId(this)
        : -1;

    Vector3 oldPos = WorldPosition;

    // Optional: manual snap-to-grid when holding LeftShift
    if (Engine.Input.InputManager.IsKeyDown(Engine.Input.KeyCode.LeftShift))
    {
        // With an odd number of 16-unit tiles, the centre goes to a grid line; with an even
        // number, the left or top edge does. Example: Width 48 (3 tiles) at X 10 has centre 34,
        // which rounds to 32, so X becomes 8; Width 64 (4 tiles) at X 10 rounds to 16. Tile counts
        // use integer division, and Math.Round rounds halves to even.
        int gridSize = 16;

        int tilesW = Width / gridSize;
        int tilesH = Height / gridSize;

        bool oddW = (tilesW % 2 == 1);
        bool oddH = (tilesH % 2 == 1);

        Vector3 p = WorldPosition;

        // -------- X AXIS --------
        if (oddW)
        {
            // Push center onto a line
            float centerX = p.X + Width * 0.5f;
            centerX = (float)Math.Round(centerX / gridSize) * gridSize;
            p.X = centerX - Width * 0.5f;
        }
        else
        {
            // Push edge onto a line
            p.X = (float)Math.Round(p.X / gridSize) * gridSize;
        }

        // -------- Y AXIS --------
        if (oddH)
        {
            float centerY = p.Y + Height * 0.5f;
            centerY = (float)Math.Round(centerY / gridSize) * gridSize;
            p.Y = centerY - Height * 0.5f;
        }
        else
        {
            p.Y = (float)Math.Round(p.Y / gridSize) * gridSize;
        }

        WorldPosition = new Vector3(p.X, p.Y, 0f);
    }

    ChunkSystem.MoveBuilding(StructureId, oldPos.X, oldPos.Y, WorldPosition.X, WorldPosition.Y);
    StructureGpuChangeTracker.MarkBuildingDirty(StructureId);

    if (ParticipatesInBaseInfrastructure)
    {
        BaseInfrastructureSystem.InvalidatePowerCache();
        BaseInfrastructureSystem.EnsurePowerCache();

        if (Engine.Main.Core.Renderer is OpenGLRenderer glRenderer)
        {
            glRenderer.InvalidateConstructionArea();
        }
    }

    if (this is Refinery refinery)
        SharedCollectorMovementSystem.NotifyRefineryMoved(refinery, oldBaseId);
}

        /// <summary>
        /// Loads saved values with no side effects: hitpoints is written directly and IsDestroyed
        /// is taken as given, so no teardown runs even for health 0.
        /// </summary>
        public void RestorePersistentState(int structureId, Vector3 worldPosition, float rotation, int health, bool destroyed, int safetyRating)
        {
            StructureId = structureId;
            WorldPosition = worldPosition;
            Rotation = rotation;
            hitpoints = Math.Max(health, 0);
            IsDestroyed = destroyed;
            SafetyRating = safetyRating;
        }

        /// <summary>
        /// Subtracts through the Health setter, so damage that takes health to 0 or below destroys
        /// the building.
        /// </summary>
        public void TakeDamage(int damage)
        {
            Health -= damage;
        }

        public void Destroy()
        {
            if (IsDestroyed)
                return;

            Health = 0;
        }

        /// <summary>
        /// The refinery's base id is read before Unregister and before IsDestroyed is set.
        /// </summary>
        private void OnDestroyed()
        {
            if (IsDestroyed)
                return;

            int oldBaseId = this is Refinery
                ? BaseInfrastructureSystem.GetBuildingBaseId(this)
                : -1;

            IsDestroyed = true;
            BuildingPurposeIndex.Unregister(this);
            ChunkSystem.RemoveBuilding(StructureId, WorldPosition.X, WorldPosition.Y);
            StructureGpuChangeTracker.MarkBuildingDirty(StructureId);

            if (ParticipatesInBaseInfrastructure)
            {
                BaseInfrastructureSystem.InvalidatePowerCache();
                BaseInfrastructureSystem.EnsurePowerCache();

                if (Engine.Main.Core.Renderer is OpenGLRenderer glRenderer)
                {
                    glRenderer.InvalidateConstructionArea();
                }
            }

            if (this is Refinery refinery)
                SharedCollectorMovementSystem.NotifyRefineryDestroyed(refinery, oldBaseId);

            // Passability is recomputed for every destroyed building, not only for base buildings.
            CollectorGpsSystem.RefreshWorldPassability();
        }
    }
}
