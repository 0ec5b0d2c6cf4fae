/*
 * Runs interactive placement of structures. BeginPlacement creates a ghost for a named type.
 * Update moves the ghost to the mouse each frame, optionally snapping it to the grid, and
 * recomputes validity. HandleClick then cancels the placement, anchors a wall line or commits the
 * structure. All state is static and shared: the ghost, the wall-line anchor and the list of pylon
 * previews. Walls take two left clicks: the first fixes the anchor, and the second commits every
 * pylon along the line from the anchor toward the cursor that is still valid. Committing registers
 * the structure in the world lists, the chunk index and GPU dirty tracking, and flags bots inside
 * its footprint to be pushed out.
 */
using System.Collections.Generic;
using System;
using MyFourthGame.Engine.Input;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Engine.Audio;
using MyFourthGame.Engine.Main;
using MyFourthGame.Game.GameObjects;

namespace MyFourthGame.Game.GameSystems;

public static class PlacementSystem
{
    /// <summary>
    /// Margin added on every side of a building's footprint when it is tested against other
    /// buildings and the player; it is also reused as the gap between wall pylons.
    /// </summary>
    private const float CLEARANCE = 20f;
    private const float WALL_PYLON_GAP = CLEARANCE;
    /// <summary>
    /// Caps the pylons in one wall line, so a very long drag cannot grow the preview list without
    /// bound.
    /// </summary>
    private const int MAX_WALL_LINE_PYLONS = 512;
    /// <summary>
    /// The anchor below only has meaning while this flag is true; the first left click with a wall
    /// ghost sets it.
    /// </summary>
    private static bool _wallLineAnchorSet = false;
    private static Vector3 _wallLineAnchor;
    public static bool IsPlacing { get; private set; } = false;
    public static IPlaceable Ghost { get; private set; }
    public static bool IsPlacementValid { get; private set; } = false;
    public static bool HasBotOverlap { get; private set; } = false;
    public static bool HasStarOverlap { get; private set; } = false;
    /// <summary>
    /// Rebuilt on every Update while a wall line is active; the capacity of 128 is only
    /// preallocated, and the real cap is MAX_WALL_LINE_PYLONS.
    /// </summary>
    private static readonly List<WallLinePreview> _wallLinePreviews = new(128);
    public static IReadOnlyList<WallLinePreview> WallLinePreviews => _wallLinePreviews;
    public static bool IsWallLineActive => IsPlacing && Ghost is Wall && _wallLineAnchorSet;
    /// <summary>
    /// HandleClick sets this on every click while placing, and ResetClickConsumed clears it, so
    /// other code can see that placement took the click.
    /// </summary>
    public static bool ClickConsumedThisFrame { get; set; } = false;

    /// <summary>
    /// One candidate pylon in a wall line, holding its validity and bot overlap as computed when
    /// the preview was built.
    /// </summary>
    public readonly struct WallLinePreview
    {
        public Vector3 Position { get; }
        public bool IsValid { get; }
        public bool HasBotOverlap { get; }

        public WallLinePreview(Vector3 position, bool isValid, bool hasBotOverlap)
        {
            Position = position;
            IsValid = isValid;
            HasBotOverlap = hasBotOverlap;
        }
    }

    public static void ResetClickConsumed()
    {
        ClickConsumedThisFrame = false;
    }

    public static void UpdateClickConsumption()
    {
    }

    /// <summary>
    /// Does nothing while the HUD is hidden; otherwise it drops any previous ghost and wall-line
    /// state without the cancel sound. An unrecognised type leaves Ghost null, so IsPlacing ends up
    /// false.
    /// </summary>
    public static void BeginPlacement(string type)
    {
        if (!Core.HUDVisible)
            return;

        Ghost = null;
        _wallLineAnchorSet = false;
        _wallLineAnchor = Vector3.Zero;
        _wallLinePreviews.Clear();
        IsPlacementValid = false;
        // At most one branch matches, and each ghost gets a fresh GUID string as its id.
        if (type == "ArcherTower") Ghost = new ArcherTower(Guid.NewGuid().ToString());
        if (type == "Wall") Ghost = new Wall(Guid.NewGuid().ToString());
        if (type == "Barracks") Ghost = new Barracks(Guid.NewGuid().ToString());
        if (type == "ConstructionYard") Ghost = new ConstructionYard(Guid.NewGuid().ToString());
        if (type == "PowerPlant") Ghost = new PowerPlant(Guid.NewGuid().ToString());
        if (type == "RadarOutpost") Ghost = new RadarOutpost(Guid.NewGuid().ToString());
        if (type == "Refinery") Ghost = new Refinery(Guid.NewGuid().ToString());
        if (type == "WarFactory") Ghost = new WarFactory(Guid.NewGuid().ToString());

        IsPlacing = (Ghost != null);
    }

    public static void Update()
    {
        if (!IsPlacing || Ghost == null)
            return;

        Vector3 worldMouse = Core.Camera.ScreenToWorld(new FloatPoint(InputManager.MousePosition.X, InputManager.MousePosition.Y)); 
        // WorldPosition is the footprint's top-left corner, so subtracting half the size centers
        // the ghost on the cursor.
        Vector3 centeredPosition = new Vector3(worldMouse.X - Ghost.Width / 2f, worldMouse.Y - Ghost.Height / 2f, 0);
        // Holding Shift snaps the ghost to the 16-pixel grid. Footprints
        // with an odd cell count on both axes snap their center to the grid
        // instead of their corner.
        if (InputManager.IsKeyDown(KeyCode.LeftShift))
        {
            // Integer division gives the footprint size in 16-unit cells; for example, a 48-wide
            // ghost is 3 cells.
            int snapW = Ghost.Width / 16;
            int snapH = Ghost.Height / 16;
            // Example: a 48x48 ghost with the cursor at (105,70) has its corner at (81,46). Its
            // center (105,70) rounds to (112,64), so the corner becomes (88,40). Even-sized
            // footprints round their corner instead, and midpoints such as 0.5 round to even under
            // the default Math.Round.
            if (snapW % 2 == 1 && snapH % 2 == 1)
            {
                float targetCenterX = (float)System.Math.Round((centeredPosition.X + Ghost.Width / 2f) / 16f) * 16f;
                float targetCenterY = (float)System.Math.Round((centeredPosition.Y + Ghost.Height / 2f) / 16f) * 16f;
                centeredPosition.X = targetCenterX - Ghost.Width / 2f;
                centeredPosition.Y = targetCenterY - Ghost.Height / 2f;
            }
            else
            {
                centeredPosition.X = (float)System.Math.Round(centeredPosition.X / 16f) * 16f;
                centeredPosition.Y = (float)System.Math.Round(centeredPosition.Y / 16f) * 16f;
            }
        }

        Ghost.WorldPosition = centeredPosition;

        // While a wall line is active, validity means that at least one pylon is valid.
        // HasBotOverlap and HasStarOverlap are not updated on this path and keep their last
        // values.
        if (Ghost is Wall && _wallLineAnchorSet)
        {
            BuildWallLinePreview(centeredPosition);
            IsPlacementValid = HasAnyValidWallLinePreview();
            return;
        }

        IsPlacementValid = CheckPlacementValidity();
    }

    /// <summary>
    /// Lays pylons from the anchor toward the cursor. The direction is snapped to multiples of π/16
    /// (32 directions), so the last pylon need not sit under the cursor. Spacing is the larger side
    /// plus the gap. For a 16x16 wall the spacing is 36, and a cursor 100 units away gives
    /// floor(2.77)+1 = 3 pylons at 0, 36 and 72; at distance 0 only the anchor pylon is made.
    /// </summary>
    private static void BuildWallLinePreview(Vector3 cursorPosition)
    {
        _wallLinePreviews.Clear();

        float deltaX = cursorPosition.X - _wallLineAnchor.X;
        float deltaY = cursorPosition.Y - _wallLineAnchor.Y;
        float distance = MathF.Sqrt(deltaX * deltaX + deltaY * deltaY);
        float spacing = MathF.Max(Ghost.Width, Ghost.Height) + WALL_PYLON_GAP;
        float angle = MathF.Atan2(deltaY, deltaX);
        const float snapStep = MathF.PI / 16f;
        float snapped = MathF.Round(angle / snapStep) * snapStep;

        float dirX = MathF.Cos(snapped);
        float dirY = MathF.Sin(snapped);
        int maxCount = System.Math.Min(MAX_WALL_LINE_PYLONS, (int)MathF.Floor(distance / spacing) + 1);
        for (int i = 0; i < maxCount; i++)
        {
            float travel = i * spacing;
            Vector3 position = new Vector3(_wallLineAnchor.X + dirX * travel, _wallLineAnchor.Y + dirY * travel, 0);
            // Each pylon is tested without the building clearance and only against structures
            // already in the world, not against the other previews; star overlap is discarded
            // here.
            bool isValid = CheckPlacementValidityAt(position, Ghost.Width, Ghost.Height, false, out bool hasBotOverlap, out _);
            _wallLinePreviews.Add(new WallLinePreview(position, isValid, hasBotOverlap));
        }
    }

    private static bool HasAnyValidWallLinePreview()
    {
        for (int i = 0; i < _wallLinePreviews.Count; i++)
        {
            if (_wallLinePreviews[i].IsValid)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Right click cancels and left click advances the placement; any other button only marks the
    /// click as consumed.
    /// </summary>
    public static void HandleClick(MouseButton button)
    {
        if (!IsPlacing)
            return;

        // Set synchronously on every click while a placement is active
        // (left or right).
        ClickConsumedThisFrame = true;

        if (button == MouseButton.Right)
        {
            Cancel();
            return;
        }

        if (button != MouseButton.Left)
            return;

        // The anchor is the ghost's current position, including any Shift snapping, and the first
        // preview holds only the anchor pylon.
        if (Ghost is Wall && !_wallLineAnchorSet)
        {
            _wallLineAnchorSet = true;
            _wallLineAnchor = Ghost.WorldPosition;
            BuildWallLinePreview(Ghost.WorldPosition);
            return;
        }

        if (Ghost is Wall)
        {
            PlaceWallLine();
            return;
        }

        // Place does nothing when the last Update judged the position invalid, so placement stays
        // active.
        Place();
    }

    // Registers a freshly constructed placeable in the world (building or wall
    // list, structure id, chunk index, dirty marking, and the refinery
    // harvester spawn) and flags any overlapping bots to be pushed out of its
    // footprint. Shared by single placement and wall-line placement.
    private static void CommitPlaceable(IPlaceable placeable, bool hasBotOverlap)
    {
        // The footprint is captured before registration, because the bot push below uses it.
        FloatRect footprintRect = new(placeable.WorldPosition.X, placeable.WorldPosition.Y, placeable.Width, placeable.Height);

        if (placeable is Building b)
        {
            // The StructureId is the list count taken before Add, so it equals the building's
            // index in BuildingsList.
            b.StructureId = Core.BuildingsList.Count;
            Core.BuildingsList.Add(b);
            BuildingPurposeIndex.Register(b);

            // Spatial index for broad-phase lookups.
            ChunkSystem.RegisterBuilding(b.StructureId, b.WorldPosition.X, b.WorldPosition.Y);

            StructureGpuChangeTracker.MarkBuildingDirty(b.StructureId);

            // Placing a Refinery spawns Core.botCount friendly bots in a row
            // around the refinery's return point.
            if (b is Refinery refinery)
            {
                Sprite harvesterSprite = SpriteRegistry.Get("friendlyharvester32/00_friendlyharvester.png");
                // This throws after the refinery has already been added to the building list and
                // the chunk index.
                if (harvesterSprite == null || !harvesterSprite.UsesAtlas)
                    throw new InvalidOperationException("Friendly harvester spawn sprite is not atlas-ready.");
                Vector3 returnPoint = refinery.ReturnPoint;
                // The harvester size is scaled by 1.2 so that the row is centered on the return
                // point at the scaled sprite size.
                float spriteUpscaleFactor = 1.2f;
                float spriteWidth = harvesterSprite.Width * spriteUpscaleFactor;
                float spriteHeight = harvesterSprite.Height * spriteUpscaleFactor;
                float startX = returnPoint.X - spriteWidth / 2f;
                float baseY = returnPoint.Y - spriteHeight / 2f;
                // Centers a row of botCount bots spaced 20 units apart; with 5 bots the offset is
                // -40, giving x offsets of -40, -20, 0, 20 and 40.
                float lineCenterOffsetX = -((Core.botCount - 1) * 20f * 0.5f);
                for (int i = 0; i < Core.botCount; i++)
                {
                    // V formation: slot 2 keeps the base line, slots 1 and 3
                    // are offset by -4 px, slots 0 and 4 by -8 px.
                    float vFormationYOffset = i switch
                    {
                        0 or 4 => -8f,
                        1 or 3 => -4f,
                        2 => 0f,
                        _ => 0f,
                    };
                    Core.SpawnFriendlyBot(startX + lineCenterOffsetX + i * 20f, baseY + vFormationYOffset);
                }
            }
        }

        if (placeable is Wall w)
        {
            w.StructureId = Core.WallsList.Count;
            Core.WallsList.Add(w);

            ChunkSystem.RegisterWall(w.StructureId, w.WorldPosition.X, w.WorldPosition.Y);

            StructureGpuChangeTracker.MarkWallDirty(w.StructureId);
        }

        // Flag bots inside the footprint so they get pushed out of it.
        if (hasBotOverlap)
            FlagOverlappingBotsForPush(footprintRect);
    }

    /// <summary>
    /// Marks each pooled bot whose rectangle intersects the footprint; the pool later acts on
    /// PushFromPlacement.
    /// </summary>
    private static void FlagOverlappingBotsForPush(FloatRect footprintRect)
    {
        // Only the chunks this footprint touches are scanned.
        foreach (ChunkSystem.Chunk chunk in ChunkSystem.GetChunksOverlappingRect(footprintRect))
        {
            List<int> chunkBots = chunk.BotIndices;
            for (int i = 0; i < chunkBots.Count; i++)
            {
                int index = chunkBots[i];
                // Chunk entries outside the current pool range are skipped rather than indexed.
                if (index < 0 || index >= BotCollectorPool.Count)
                    continue;
                FloatRect botRect = new(BotCollectorPool.X[index], BotCollectorPool.Y[index], BotCollectorPool.Width[index], BotCollectorPool.Height[index]);
                if (footprintRect.Intersects(botRect))
                    BotCollectorPool.PushFromPlacement[index] = true;
            }
        }
    }

    /// <summary>
    /// Each valid preview is checked again against the current world, which by then includes walls
    /// committed earlier in this loop. If no pylon could be placed, placement stays active with the
    /// anchor kept, so the player can move and click again.
    /// </summary>
    private static void PlaceWallLine()
    {
        if (!IsWallLineActive || Ghost is not Wall)
            return;

        int placedCount = 0;
        for (int i = 0; i < _wallLinePreviews.Count; i++)
        {
            WallLinePreview preview = _wallLinePreviews[i];
            if (!preview.IsValid || !CheckPlacementValidityAt(preview.Position, Ghost.Width, Ghost.Height, false, out bool hasBotOverlap, out _))
                continue;

            // A new Wall is created for each pylon; the ghost itself is never committed in a wall
            // line.
            Wall wallClone = new Wall(Guid.NewGuid().ToString())
            {
                WorldPosition = preview.Position,
            };

            CommitPlaceable(wallClone, hasBotOverlap);
            placedCount++;
        }

        if (placedCount == 0)
            return;

        SoundManager.PlayPlacementSound();

        IsPlacing = false;
        Ghost = null;
        _wallLineAnchorSet = false;
        _wallLinePreviews.Clear();
    }

    /// <summary>
    /// This relies on IsPlacementValid and HasBotOverlap from the last Update and does not check
    /// again. A click before the first Update does nothing, because BeginPlacement clears
    /// IsPlacementValid.
    /// </summary>
    public static void Place()
    {
        if (!IsPlacing || Ghost == null || !IsPlacementValid)
            return;

        CommitPlaceable(Ghost, HasBotOverlap);

        SoundManager.PlayPlacementSound();

        IsPlacing = false;
        Ghost = null;
        _wallLineAnchorSet = false;
        _wallLinePreviews.Clear();
    }

    public static void Cancel()
    {
        // The cancel sound plays even if no placement was active when this was called.
        IsPlacing = false;
        Ghost = null;
        _wallLineAnchorSet = false;
        _wallLineAnchor = Vector3.Zero;
        _wallLinePreviews.Clear();

        SoundManager.PlayPlacementCancelSound();

    }

    private static bool CheckPlacementValidity()
    {
        if (Ghost == null)
        {
            HasBotOverlap = false;
            HasStarOverlap = false;
            return false;
        }

        // Only buildings get the clearance-expanded rectangle; walls are tested with their bare
        // footprint.
        bool isValid = CheckPlacementValidityAt(Ghost.WorldPosition, Ghost.Width, Ghost.Height, Ghost is Building, out bool hasBotOverlap, out bool hasStarOverlap);
        HasBotOverlap = hasBotOverlap;
        HasStarOverlap = hasStarOverlap;
        return isValid;
    }

    /// <summary>
    /// The checks run in order: the world bounds, impassable terrain, buildings, walls and the
    /// player all reject the footprint. Bot overlap is recorded but never rejects it. An exposed
    /// active star rejects it, and that check runs after the bot scan, so hasBotOverlap is complete
    /// even then.
    /// </summary>
    private static bool CheckPlacementValidityAt(Vector3 position, int width, int height, bool isBuilding, out bool hasBotOverlap, out bool hasStarOverlap)
    {
        hasBotOverlap = false;
        hasStarOverlap = false;

        // A NaN position or a non-positive size is rejected before any rectangle is built.
        if (float.IsNaN(position.X) || float.IsNaN(position.Y) || width <= 0 || height <= 0)
            return false;

        FloatRect footprintRect = new(position.X, position.Y, width, height);
        // Example: a 48x48 building at (100,100) is tested as (80,80) with size 88x88.
        FloatRect structureFootprintRect = isBuilding
            ? new FloatRect(position.X - CLEARANCE, position.Y - CLEARANCE, width + CLEARANCE * 2f, height + CLEARANCE * 2f)
            : footprintRect;

        if (!PlacementValidation.IsInsideWorld(footprintRect))
            return false;

        // Impassable terrain blocks placement.
        if (TerrainCollision.IntersectsImpassable(footprintRect))
            return false;

        // Buildings keep a clearance margin to other buildings.
        if (PlacementValidation.IntersectsAnyBuilding(isBuilding ? structureFootprintRect : footprintRect))
            return false;

        // Walls are always tested against the unexpanded footprint, even for buildings.
        if (PlacementValidation.IntersectsAnyWall(footprintRect))
            return false;

        // For buildings the player must also lie outside the clearance margin.
        if (Core.Player1 != null && structureFootprintRect.Intersects(Core.Player1.WorldBounds))
            return false;

        foreach (ChunkSystem.Chunk chunk in ChunkSystem.GetChunksOverlappingRect(footprintRect))
        {
            List<int> chunkBots = chunk.BotIndices;
            for (int i = 0; i < chunkBots.Count; i++)
            {
                int index = chunkBots[i];
                if (index < 0 || index >= BotCollectorPool.Count)
                    continue;
                FloatRect botRect = new(BotCollectorPool.X[index], BotCollectorPool.Y[index], BotCollectorPool.Width[index], BotCollectorPool.Height[index]);
                if (footprintRect.Intersects(botRect))
                    hasBotOverlap = true;
            }
        }

        foreach (ChunkSystem.Chunk chunk in ChunkSystem.GetChunksOverlappingRect(footprintRect))
        {
            List<int> starIndices = chunk.StarIndices;
            for (int i = 0; i < starIndices.Count; i++)
            {
                int starIndex = starIndices[i];
                // Stars that are inactive or not exposed never block placement.
                if (!StarPool.GetActive(starIndex) || !StarPool.IsExposed(starIndex))
                    continue;
                Vector3 starPos = StarPool.GetPosition(starIndex);
                FloatRect starRect = new FloatRect(starPos.X, starPos.Y, StarPool.GetWidth(starIndex), StarPool.GetHeight(starIndex));
                if (footprintRect.Intersects(starRect))
                {
                    hasStarOverlap = true;
                    return false;
                }
            }
        }

        return true;
    }
}
