/*
 * Moves one draggable target by the mouse's world-space movement, keeps the chunk index in step
 * for buildings and walls, and checks whether the structure may stand where it is. BeginDrag
 * records the target and the starting mouse point, UpdateDrag applies each mouse move and rechecks
 * placement, and EndDrag either snaps an invalid structure back or finishes the drag and flags
 * bots under it to be pushed. The placement flags and the rollback position are shared state,
 * rewritten on every recheck. Each time a check passes, the current spot becomes the rollback
 * point, so a snap-back returns to the most recent valid spot rather than the drag's start.
 */
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Simulation;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Engine.Main;
using MyFourthGame.Game.GameSystems;
using MyFourthGame.Game.GameObjects;


/// <summary>
/// Handles dragging of a single IDraggable object (UI, draggable world objects, etc).
/// </summary>
public class DragSystem
{
    /// <summary>
    /// Set by BeginDrag and cleared on every EndDrag path; UpdateDrag does nothing while it is
    /// false.
    /// </summary>
    public bool IsDragging { get; private set; }
    /// <summary>
    /// Screen-space point from the previous call; UpdateDrag maps both this and the new point to
    /// world space, so the delta follows the camera's mapping.
    /// </summary>
    public Vector3 LastMousePos { get; private set; }

    /// <summary>
    /// Result of the latest recheck; each recheck first resets it to false, so any early return
    /// leaves it false.
    /// </summary>
    public bool IsPlacementValid { get; private set; }
    /// <summary>
    /// A bot overlap never fails placement; EndDrag uses this flag to decide whether to flag bots
    /// for pushing.
    /// </summary>
    public bool HasBotOverlap { get; private set; }
    /// <summary>
    /// A star overlap fails placement, unlike a bot overlap.
    /// </summary>
    public bool HasStarOverlap { get; private set; }

    /// <summary>
    /// Null whenever no drag is in progress.
    /// </summary>
    public IDraggable? CurrentTarget { get; private set; }     
    /// <summary>
    /// Set by BeginDrag and cleared by EndDrag or ResetClickConsumed.
    /// </summary>
    public bool ClickConsumedThisFrame { get; private set; } = false;
    /// <summary>
    /// Rollback position: seeded from the structure's position in BeginDrag and replaced whenever a
    /// recheck passes.
    /// </summary>
    private Vector3 _lastValidWorldPos;
    /// <summary>
    /// World-space delta most recently handed to OnDrag.
    /// </summary>
    private Vector3 LastDelta;

    public bool IsDragGhostActive => IsDragging && CurrentTarget is IRenderable;

    public void ConsumeClick() => ClickConsumedThisFrame = true;
    public void ResetClickConsumed() => ClickConsumedThisFrame = false;

    /// <summary>
    /// Refuses to start while the map editor is active, for a null target, or for a destroyed
    /// building or wall.
    /// </summary>
    public void BeginDrag(IDraggable target, Vector3 mousePos)
    {
        if (Core.IsMapEditorActive)
        {
            return;
        }
        if (target == null) return;

        if (target is Building destroyedBuilding && destroyedBuilding.IsDestroyed)
        {
            return;
        }

        if (target is Wall destroyedWall && destroyedWall.IsDestroyed)
        {
            return;
        }

        CurrentTarget = target;
        LastMousePos = mousePos;
        IsDragging = true;

        if (target is Building building)
        {
            _lastValidWorldPos = building.WorldPosition;
        }
        else if (target is Wall wall)
        {
            _lastValidWorldPos = wall.WorldPosition; 
        }

        // Marks the starting click as used by the drag.
        ConsumeClick();
    }

    public void UpdateDrag(Vector3 mousePos)
    {
        if (Core.IsMapEditorActive)
        {
            return;
        }
        if (!IsDragging || CurrentTarget == null) return;

        // If the previous mouse point maps to world (500, 300) and the new one to (520, 310),
        // OnDrag receives (20, 10, 0); Z is always zero.
        Vector3 worldStart = Core.Camera.ScreenToWorld(new FloatPoint(LastMousePos.X, LastMousePos.Y));
        Vector3 worldEnd = Core.Camera.ScreenToWorld(new FloatPoint(mousePos.X, mousePos.Y));

        LastDelta = new Vector3(
            worldEnd.X - worldStart.X,
            worldEnd.Y - worldStart.Y,
            0f);

        // The position is read before OnDrag, so the chunk bookkeeping gets both the old and the
        // new coordinates; targets that are neither building nor wall keep zeros and get no chunk
        // update.
        float oldX = 0f;
        float oldY = 0f;
        if (CurrentTarget is Building buildingBeforeDrag)
        {
            oldX = buildingBeforeDrag.WorldPosition.X;
            oldY = buildingBeforeDrag.WorldPosition.Y;
        }
        else if (CurrentTarget is Wall wallBeforeDrag)
        {
            oldX = wallBeforeDrag.WorldPosition.X;
            oldY = wallBeforeDrag.WorldPosition.Y;
        }

        // OnDrag moves the target itself; this method only reads back the position that results.
        CurrentTarget.OnDrag(LastDelta); 

        float newX = 0f;
        float newY = 0f;

        if (CurrentTarget is Building buildingAfterDrag)
        {
            newX = buildingAfterDrag.WorldPosition.X;
            newY = buildingAfterDrag.WorldPosition.Y;

            ChunkSystem.MoveBuilding(
                buildingAfterDrag.StructureId,
                oldX, oldY,
                newX, newY);
        }
        else if (CurrentTarget is Wall wallAfterDrag)
        {
            newX = wallAfterDrag.WorldPosition.X;
            newY = wallAfterDrag.WorldPosition.Y;

            ChunkSystem.MoveWall(
                wallAfterDrag.StructureId,
                oldX, oldY,
                newX, newY);
        }

        // Rechecking on every move keeps IsPlacementValid current during the drag and moves the
        // rollback point forward whenever the spot passes.
        RecomputeDragPlacementValidity(CurrentTarget);
        // Stored after the move, so the next delta is measured from this point rather than from
        // the drag's start.
        LastMousePos = mousePos;
    }

    /// <summary>
    /// Every path through this method clears IsDragging, CurrentTarget and ClickConsumedThisFrame.
    /// </summary>
    public void EndDrag()
    {
        if (Core.IsMapEditorActive)
        {
            IsDragging = false;
            CurrentTarget = null;
            ClickConsumedThisFrame = false;
            return;
        }
        if (!IsDragging || CurrentTarget == null)
        {
            IsDragging = false;
            CurrentTarget = null;
            ClickConsumedThisFrame = false;
            return;
        }

        // A final check at the release spot; if it passes, this spot also becomes the rollback
        // point.
        RecomputeDragPlacementValidity(CurrentTarget);

        // On an invalid release the structure is moved back, its chunk entry is moved with it, and
        // its GPU data is marked dirty; OnDragEnd is never called on this path.
        if (!IsPlacementValid)
        {
            if (CurrentTarget is Building building)
            {
                float oldX = building.WorldPosition.X;
                float oldY = building.WorldPosition.Y;

                // A drag that passes at (140, 100) and is released at an invalid (160, 100) ends
                // at (140, 100), not at its starting point.
                building.WorldPosition = _lastValidWorldPos;

                ChunkSystem.MoveBuilding(
                    building.StructureId,
                    oldX, oldY,
                    building.WorldPosition.X,
                    building.WorldPosition.Y);

                StructureGpuChangeTracker.MarkBuildingDirty(building.StructureId);
            }
            else if (CurrentTarget is Wall wall)
            {
                float oldX = wall.WorldPosition.X;
                float oldY = wall.WorldPosition.Y;

                wall.WorldPosition = _lastValidWorldPos;

                ChunkSystem.MoveWall(
                    wall.StructureId,
                    oldX, oldY,
                    wall.WorldPosition.X,
                    wall.WorldPosition.Y);

                StructureGpuChangeTracker.MarkWallDirty(wall.StructureId);
            }

            IsDragging = false;
            CurrentTarget = null;
            ClickConsumedThisFrame = false;
            return;
        }

        // OnDragEnd runs only after a valid release; validity is then checked again against
        // whatever position the target has afterwards.
        CurrentTarget.OnDragEnd();

        RecomputeDragPlacementValidity(CurrentTarget);

        // Same rollback as above, applied if the position after OnDragEnd fails.
        if (!IsPlacementValid)
        {
            if (CurrentTarget is Building building)
            {
                float oldX = building.WorldPosition.X;
                float oldY = building.WorldPosition.Y;

                building.WorldPosition = _lastValidWorldPos;

                ChunkSystem.MoveBuilding(
                    building.StructureId,
                    oldX, oldY,
                    building.WorldPosition.X,
                    building.WorldPosition.Y);

                StructureGpuChangeTracker.MarkBuildingDirty(building.StructureId);
            }
            else if (CurrentTarget is Wall wall)
            {
                float oldX = wall.WorldPosition.X;
                float oldY = wall.WorldPosition.Y;

                wall.WorldPosition = _lastValidWorldPos;

                ChunkSystem.MoveWall(
                    wall.StructureId,
                    oldX, oldY,
                    wall.WorldPosition.X,
                    wall.WorldPosition.Y);

                StructureGpuChangeTracker.MarkWallDirty(wall.StructureId);
            }

            IsDragging = false;
            CurrentTarget = null;
            ClickConsumedThisFrame = false;
            return;
        }

        // Bots do not block placement; instead, each bot whose rect intersects the placed rect
        // gets PushFromPlacement set.
        if (HasBotOverlap)
        {
            FloatRect placedRect;

            if (CurrentTarget is Building building)
            {
                placedRect = new FloatRect(
                    building.WorldPosition.X,
                    building.WorldPosition.Y,
                    building.Width,
                    building.Height);
            }
            else if (CurrentTarget is Wall wall)
            {
                placedRect = new FloatRect(
                    wall.WorldPosition.X,
                    wall.WorldPosition.Y,
                    wall.Width,
                    wall.Height);
            }
            else
            {
                // A default rect has zero size, so the size test below skips the bot scan.
                placedRect = default;
            }

            if (placedRect.Width > 0f && placedRect.Height > 0f)
            {
                // A bot listed in more than one chunk only sets the same flag again.
                var candidateChunks = ChunkSystem.GetChunksOverlappingRect(placedRect);

                foreach (var chunk in candidateChunks)
                {
                    var botIndices = chunk.BotIndices;
                    for (int i = 0, n = botIndices.Count; i < n; i++)
                    {
                        int botId = botIndices[i];
                        // Ids outside the pool's range are skipped rather than indexed.
                        if (botId < 0 || botId >= BotCollectorPool.Count) continue;

                        float bx = BotCollectorPool.X[botId];
                        float by = BotCollectorPool.Y[botId];
                        var botRect = new FloatRect(bx, by,
                                                    BotCollectorPool.Width[botId],
                                                    BotCollectorPool.Height[botId]);

                        if (placedRect.Intersects(botRect))
                        {
                            // This only sets a flag; nothing here moves the bot.
                            BotCollectorPool.PushFromPlacement[botId] = true;
                        }
                    }
                }
            }
        }

        IsDragging = false;
        CurrentTarget = null;
        ClickConsumedThisFrame = false;
    }

    /// <summary>
    /// Targets that are neither building nor wall are always valid; for structures IsPlacementValid
    /// is set only when every check passes and any early return leaves it false. Bot
    /// overlap does not fail placement, a star overlap does.
    /// </summary>
    private void RecomputeDragPlacementValidity(IDraggable dragged)
    {
        // All three flags start false, so any early return below means invalid, with no overlaps
        // recorded.
        IsPlacementValid = false;
        HasBotOverlap = false;
        HasStarOverlap = false;

        FloatRect structureRect;
        FloatRect structureRectExpanded;

        if (dragged is Building building)
        {
            structureRect = new FloatRect(
                building.WorldPosition.X,
                building.WorldPosition.Y,
                building.Width,
                building.Height);

            // Buildings get a 20-unit margin on each side: a 64 by 32 building at (100, 50) is
            // tested as 104 by 72 at (80, 30) against other buildings and the player.
            structureRectExpanded = new FloatRect(
                building.WorldPosition.X - 20f,
                building.WorldPosition.Y - 20f,
                building.Width + 40f,
                building.Height + 40f);
        }
        else if (dragged is Wall wall)
        {
            structureRect = new FloatRect(
                wall.WorldPosition.X,
                wall.WorldPosition.Y,
                wall.Width,
                wall.Height);

            // Walls use their exact rect wherever the expanded one is used.
            structureRectExpanded = structureRect;
        }
        else
        {
            // Other targets pass without any checks, and the rollback point is left unchanged.
            IsPlacementValid = true;
            return;
        }

        if (!PlacementValidation.IsInsideWorld(structureRect))
        {
            IsPlacementValid = false;
            return;
        }

        if (TerrainCollision.IntersectsImpassable(structureRect))
            return;

        if (dragged is Building)
        {
            if (PlacementValidation.IntersectsAnyBuilding(structureRectExpanded, dragged as Building))
                return;
        }
        else
        {
            // A wall is tested against buildings with its exact rect, so the 20-unit margin does
            // not apply here.
            if (PlacementValidation.IntersectsAnyBuilding(structureRect, null))
                return;
        }

        if (dragged is Wall)
        {
            if (PlacementValidation.IntersectsAnyWall(structureRect, dragged as Wall))
                return;
        }
        else
        {
            if (PlacementValidation.IntersectsAnyWall(structureRect, null))
                return;
        }

        // The player is tested against the expanded rect, so a building cannot be dropped within
        // 20 units of the player.
        FloatRect playerRect = Core.Player1.WorldBounds;
        if (structureRectExpanded.Intersects(playerRect))
            return;

        // The bot scan never returns early; it only records whether any bot overlaps.
        var candidateChunks = ChunkSystem.GetChunksOverlappingRect(structureRect);

        foreach (var chunk in candidateChunks)
        {
            var botIndices = chunk.BotIndices;
            for (int i = 0, n = botIndices.Count; i < n; i++)
            {
                int botId = botIndices[i];
                if (botId < 0 || botId >= BotCollectorPool.Count) continue;

                float bx = BotCollectorPool.X[botId];
                float by = BotCollectorPool.Y[botId];
                var br = new FloatRect(bx, by,
                                       BotCollectorPool.Width[botId],
                                       BotCollectorPool.Height[botId]);

                if (structureRect.Intersects(br))
                {
                    HasBotOverlap = true;
                }
            }
        }

        // Stars that are inactive or not exposed are ignored; the first exposed star that
        // intersects ends the check as invalid.
        foreach (var chunk in ChunkSystem.GetChunksOverlappingRect(structureRect))
        {
            var starIndices = chunk.StarIndices;
            for (int i = 0, n = starIndices.Count; i < n; i++)
            {
                int starId = starIndices[i];

                if (!StarPool.GetActive(starId))
                    continue;

                if (!StarPool.IsExposed(starId))
                    continue;

                var sPos = StarPool.GetPosition(starId);

                int sw = StarPool.GetWidth(starId);
                int sh = StarPool.GetHeight(starId);

                var starRect = new FloatRect(
                    sPos.X,
                    sPos.Y,
                    sw,
                    sh);

                if (!structureRect.Intersects(starRect))
                    continue;

                HasStarOverlap = true;
                return;
            }
        }

        // Reached only when every check has passed, so this spot becomes the new rollback point.
        IsPlacementValid = true;

        if (dragged is Building)
            _lastValidWorldPos = (dragged as Building)!.WorldPosition;
        else if (dragged is Wall)
            _lastValidWorldPos = (dragged as Wall)!.WorldPosition;
    }
}
