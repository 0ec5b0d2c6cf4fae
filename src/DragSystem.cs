/*
 * Moves a building or wall with the mouse, checks each frame whether its current spot is a legal
 * placement, and on release either commits it or snaps it back. BeginDrag records the start
 * position and claims the click. UpdateDrag turns the screen mouse movement into a world delta,
 * moves the target and keeps its chunk-grid entry in step. It then revalidates the spot and flags
 * bots under the target for pushing. EndDrag revalidates before and after the target's own
 * OnDragEnd, then either snaps back or pushes bots out and consumes stars. All state lives in one
 * instance, serves one drag at a time, and is cleared by ResetForNewGame.
 */
using System;
using System.Collections.Generic;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Simulation;
using MyFourthGame.Engine.Rendering.OpenGL;
using MyFourthGame.Game.GameObjects;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Game.GameSystems;

public class DragSystem
{
    public bool IsDragging { get; private set; }
    public Vector3 LastMousePos { get; private set; }
    /// <summary>
    /// Snap-back destination. RecomputeDragPlacementValidity updates it on every check that passes,
    /// so a rejected drop returns to the last legal spot the drag passed through, which is not
    /// necessarily the start.
    /// </summary>
    private Vector3 _lastValidWorldPos;

    /// <summary>World origin when <see cref="BeginDrag"/> ran — for GPS refresh when the committed position changes.</summary>
    private Vector3 _dragStartWorldPos;

    /// <summary>
    /// These three are set only by RecomputeDragPlacementValidity, which clears them all first. A
    /// bot overlap alone leaves placement valid, while a star overlap makes it invalid.
    /// </summary>
    public bool IsPlacementValid { get; private set; }
    public bool HasBotOverlap { get; private set; }
    public bool HasStarOverlap { get; private set; }

    // Reference to the currently dragged object (for ghosting)
    public IDraggable CurrentTarget { get; private set; }

    // Flag to tell Core.cs if a drag just happened so it shouldn't select anything else
    public bool ClickConsumedThisFrame { get; private set; }

    /// <summary>
    /// True only while dragging a target that is also IRenderable, so draggables that are not
    /// IRenderable get no ghost.
    /// </summary>
    public bool IsDragGhostActive => IsDragging && CurrentTarget is IRenderable;
    /// <summary>
    /// World-space movement applied in the most recent UpdateDrag; its Z is always zero.
    /// </summary>
    private Vector3 LastDelta;

    /// <summary>
    /// BeginDrag sets the flag but never reads it, so it is the caller that decides whether to
    /// ignore further clicks. EndDrag and ResetClickConsumed clear it.
    /// </summary>
    public void ConsumeClick() => ClickConsumedThisFrame = true;
    public void ResetClickConsumed() => ClickConsumedThisFrame = false;

    public void BeginDrag(IDraggable target, Vector3 mousePos)
    {
        // While the map editor is active, no drag starts and no state changes.
        if (Core.IsMapEditorActive)
        {
            return;
        }

        if (target == null) return;

        // Do not allow dragging destroyed buildings. You should not be able to re-place a destroyed building.
        if (target is Building b && b.IsDestroyed)
            return;
        if (target is Wall w && w.IsDestroyed)
            return;

        // Any IDraggable becomes the target here, but only a Building or Wall records start and
        // snap-back positions below.
        CurrentTarget = target;
        LastMousePos = mousePos;
        IsDragging = true;

        // Store initial position so we can snap back if invalid
        if (target is Building building)
        {
            _lastValidWorldPos = building.WorldPosition;
            _dragStartWorldPos = building.WorldPosition;
        }
        else if (target is Wall wall)
        {
            _lastValidWorldPos = wall.WorldPosition;
            _dragStartWorldPos = wall.WorldPosition;
        }

        // Mark this click as consumed so it can't also trigger a different selection
        ConsumeClick();
    }

    /// <summary>
    /// ClickConsumedThisFrame is the traffic cop that ensures one-click-per-object-per-frame.
    /// 
    ///When you click:
    ///Frame N: 
    ///- BeginDrag() called → ClickConsumedThisFrame = true
    ///- Core.cs checks the flag → won't select anything else
    ///- Click is "used up" for this object
    ///
    ///Frame N+1:
    ///- ResetClickConsumed() called → flag reset to false
    ///- Normal clicking available again
    ///
    ///Frame N+2:
    ///Player clicks bot
    ///BeginDrag() on bot → flag = true
    ///Core.cs sees flag → won't select building
    ///Flag still true until next frame
    ///
    ///Frame N+3:
    ///Player clicks yet other bot
    ///BeginDrag() on other bot → flag = true
    ///Core.cs sees flag → won't select building, or ather bot
    ///Flag still true until next frame
    ///
    ///
    ///    So only ONE object can be claimed per frame. If two objects overlap the mouse, the first one to call BeginDrag wins and thr second one gets rejected.
    /// 
    /// </summary>
    
    public void UpdateDrag(Vector3 mousePos)
    {
        // While the map editor is active the target is not moved, but EndDrag still runs its
        // editor branch.
        if (Core.IsMapEditorActive)
        {
            return;
        }

        if (!IsDragging || CurrentTarget == null) return;

        // 1. Calculate Screen Movement
        // We do NOT apply Camera Zoom/Rotation to the object, because 
        // the object's "World Size" is constant. Only its Screen Position 
        // needs transformation.

        // Convert last mouse position to world space.
        Vector3 oldMouseWorldPos = Core.Camera.ScreenToWorld(new FloatPoint(LastMousePos.X, LastMousePos.Y));

        // Convert current mouse position to world space.
        Vector3 mouseWorldPos = Core.Camera.ScreenToWorld(new FloatPoint(mousePos.X, mousePos.Y));

        // Delta Calculation (world)
        LastDelta = new Vector3(
            mouseWorldPos.X - oldMouseWorldPos.X,
            mouseWorldPos.Y - oldMouseWorldPos.Y,
            0
        );

        // 2. Update Object World Position (and local if applicable)
        // We capture old world position BEFORE moving, to update chunk grid correctly
        float oldWorldX = 0f;
        float oldWorldY = 0f;

        // Only Building and Wall are tracked in the chunk grid here. For any other target the old
        // and new coordinates stay zero and no chunk move happens.
        if (CurrentTarget is Building b)
        {
            oldWorldX = b.WorldPosition.X;
            oldWorldY = b.WorldPosition.Y;
        }
        else if (CurrentTarget is Wall w)
        {
            oldWorldX = w.WorldPosition.X;
            oldWorldY = w.WorldPosition.Y;
        }

        // Move the object we are dragging
        CurrentTarget.OnDrag(LastDelta);

        // Update chunk grid assignment for the dragged object (critical for Push to see live neighbor positions)
        float newWorldX = 0f;
        float newWorldY = 0f;

        if (CurrentTarget is Building b2)
        {
            newWorldX = b2.WorldPosition.X;
            newWorldY = b2.WorldPosition.Y;
            // Chunk membership must follow the move before the checks below, because they find
            // neighbours and bots through ChunkSystem.
            ChunkSystem.MoveBuilding(b2.StructureId, oldWorldX, oldWorldY, newWorldX, newWorldY);
        }
        else if (CurrentTarget is Wall w2)
        {
            newWorldX = w2.WorldPosition.X;
            newWorldY = w2.WorldPosition.Y;
            ChunkSystem.MoveWall(w2.StructureId, oldWorldX, oldWorldY, newWorldX, newWorldY);
        }

        // True rect overlap vs bots in current chunks (O(1) in world term; same rules as end-drag).
        RecomputeDragPlacementValidity(CurrentTarget);

        // This runs even when the spot is invalid, so bots under the target are flagged on every
        // drag frame.
        FlagDraggedStructureOverlapsForPush(CurrentTarget);

        // Save for next frame
        LastMousePos = mousePos;
    }

    /// <summary>
    /// Call once per frame during drag; <c>BotCollectorSystem.Update</c> resolves overlaps.
    /// </summary>
    private static void FlagDraggedStructureOverlapsForPush(IDraggable dragged)
    {
        if (dragged == null) return;

        // A building uses its CollisionBounds, which can differ from the
        // position-plus-Width-and-Height rect that the validity check uses. Other draggables use
        // position plus Width and Height.
        FloatRect draggedRect = dragged is Building db
            ? db.CollisionBounds
            : new FloatRect(dragged.WorldPosition.X, dragged.WorldPosition.Y, dragged.Width, dragged.Height);

        // An empty or negative-size rect flags nothing and skips the chunk lookup.
        if (draggedRect.Width <= 0f || draggedRect.Height <= 0f) return;

        List<ChunkSystem.Chunk> chunks = ChunkSystem.GetChunksOverlappingRect(draggedRect).ToList();
        for (int c = 0; c < chunks.Count; c++)
        {
            List<int> indices = chunks[c].BotIndices;
            for (int i = 0; i < indices.Count; i++)
            {
                int idx = indices[i];
                // Indices held by a chunk that lie outside the current pool count are skipped
                // rather than read.
                if (idx < 0 || idx >= BotCollectorPool.Count) continue;

                FloatRect botRect = new FloatRect(
                    BotCollectorPool.X[idx], BotCollectorPool.Y[idx],
                    BotCollectorPool.Width[idx], BotCollectorPool.Height[idx]);

                // This only sets the flag. The push itself happens later in
                // BotCollectorSystem.Update, and this method never clears the flag.
                if (draggedRect.Intersects(botRect))
                    BotCollectorPool.PushFromPlacement[idx] = true;
            }

            // Friendly bots have their own per-chunk list and their own pool, and they are checked
            // the same way.
            List<int> friendlyIndices = chunks[c].FriendlyBotIndices;
            for (int i = 0; i < friendlyIndices.Count; i++)
            {
                int idx = friendlyIndices[i];
                if (idx < 0 || idx >= FriendlyBotCollectorPool.Count) continue;

                FloatRect botRect = new FloatRect(
                    FriendlyBotCollectorPool.X[idx], FriendlyBotCollectorPool.Y[idx],
                    FriendlyBotCollectorPool.Width[idx], FriendlyBotCollectorPool.Height[idx]);

                if (draggedRect.Intersects(botRect))
                    FriendlyBotCollectorPool.PushFromPlacement[idx] = true;
            }
        }
    }

    /// <summary>
    /// Refreshes GPS passability when the committed position differs from the drag start, so the
    /// new footprint is reflected for bots.
    /// </summary>
    private void RefreshGpsIfCommittedPositionChanged()
    {
        if (CurrentTarget == null) return;

        Vector3 end;
        if (CurrentTarget is Building b) end = b.WorldPosition;
        else if (CurrentTarget is Wall w) end = w.WorldPosition;
        else return;

        // A tolerance of 0.001 on each axis treats a drop back at the start as unchanged. A
        // snap-back to the start, or a click with no movement, therefore causes no passability
        // refresh.
        if (MathF.Abs(end.X - _dragStartWorldPos.X) <= 0.001f && MathF.Abs(end.Y - _dragStartWorldPos.Y) <= 0.001f)
            return;

        CollectorGpsSystem.RefreshWorldPassability();
        // A building in the base infrastructure also affects power and the drawn construction
        // area, so those caches are cleared too. Walls refresh only passability.
        if (CurrentTarget is Building building && building.ParticipatesInBaseInfrastructure)
        {
            BaseInfrastructureSystem.InvalidatePowerCache();
            if (Core.Renderer is OpenGLRenderer renderer)
                renderer.InvalidateConstructionArea();
        }
    }

    /// <summary>
    /// Clears every field so that a drag left open when a game ends cannot carry its target or
    /// snap-back point into the next game.
    /// </summary>
    public void ResetForNewGame()
    {
        IsDragging = false;
        CurrentTarget = null;
        LastMousePos = Vector3.Zero;
        LastDelta = Vector3.Zero;
        _lastValidWorldPos = Vector3.Zero;
        _dragStartWorldPos = Vector3.Zero;
        IsPlacementValid = false;
        HasBotOverlap = false;
        HasStarOverlap = false;
        ClickConsumedThisFrame = false;
    }

    public void EndDrag()
    {
        // Editor mode skips validation and snap-back entirely. The target keeps whatever position
        // it has, and passability is refreshed only if it moved.
        if (Core.IsMapEditorActive)
        {
            RefreshGpsIfCommittedPositionChanged();
            IsDragging = false;
            CurrentTarget = null;
            ClickConsumedThisFrame = false;
            return;
        }

        // Clears the flags even when no drag was active, so a stray release cannot leave the click
        // consumed.
        if (!IsDragging || CurrentTarget == null)
        {
            IsDragging = false;
            CurrentTarget = null;
            ClickConsumedThisFrame = false;
            return;
        }

        // The first pass checks the position the last UpdateDrag left, before the target is told
        // the drag ended.
        RecomputeDragPlacementValidity(CurrentTarget);
        if (!IsPlacementValid)
        {
            // Snap back to original position
            if (CurrentTarget is Building b)
            {
                float oldWorldX = b.WorldPosition.X;
                float oldWorldY = b.WorldPosition.Y;
                // Restoring the position is not enough on its own. The chunk grid and the GPU
                // change tracker are told too, so chunk lookups and GPU data follow the restored
                // spot.
                b.WorldPosition = _lastValidWorldPos;
                ChunkSystem.MoveBuilding(b.StructureId, oldWorldX, oldWorldY, b.WorldPosition.X, b.WorldPosition.Y);
                StructureGpuChangeTracker.MarkBuildingDirty(b.StructureId);
            }
            else if (CurrentTarget is Wall w)
            {
                float oldWorldX = w.WorldPosition.X;
                float oldWorldY = w.WorldPosition.Y;
                w.WorldPosition = _lastValidWorldPos;
                ChunkSystem.MoveWall(w.StructureId, oldWorldX, oldWorldY, w.WorldPosition.X, w.WorldPosition.Y);
                StructureGpuChangeTracker.MarkWallDirty(w.StructureId);
            }

            // This runs after the snap-back, so it compares the restored position with the drag
            // start. If they match, nothing is refreshed.
            RefreshGpsIfCommittedPositionChanged();
            IsDragging = false;
            CurrentTarget = null;
            ClickConsumedThisFrame = false;
            return;
        }

        // Let the target finish its drag
        CurrentTarget.OnDragEnd();

        // IDraggable.OnDragEnd may move simulation-only hitboxes; re-run the same checks as mid-drag before committing.
        RecomputeDragPlacementValidity(CurrentTarget);
        // The second pass repeats the snap-back above if the state after OnDragEnd is no longer
        // valid.
        if (!IsPlacementValid)
        {
            // Snap back to original position
            if (CurrentTarget is Building b)
            {
                float oldWorldX = b.WorldPosition.X;
                float oldWorldY = b.WorldPosition.Y;
                b.WorldPosition = _lastValidWorldPos;
                ChunkSystem.MoveBuilding(b.StructureId, oldWorldX, oldWorldY, b.WorldPosition.X, b.WorldPosition.Y);
                StructureGpuChangeTracker.MarkBuildingDirty(b.StructureId);
            }
            else if (CurrentTarget is Wall w)
            {
                float oldWorldX = w.WorldPosition.X;
                float oldWorldY = w.WorldPosition.Y;
                w.WorldPosition = _lastValidWorldPos;
                ChunkSystem.MoveWall(w.StructureId, oldWorldX, oldWorldY, w.WorldPosition.X, w.WorldPosition.Y);
                StructureGpuChangeTracker.MarkWallDirty(w.StructureId);
            }

            RefreshGpsIfCommittedPositionChanged();
            IsDragging = false;
            CurrentTarget = null;
            ClickConsumedThisFrame = false;
            return;
        }

        // Valid placement: eject any bots embedded in the destination footprint (cross-chunk) on release.
        if (HasBotOverlap)
        {
            // The drop rect is position plus Width and Height. A target that is neither a Building
            // nor a Wall gets an empty rect and is skipped below.
            FloatRect dropRect;
            if (CurrentTarget is Building db)
                dropRect = new FloatRect(db.WorldPosition.X, db.WorldPosition.Y, db.Width, db.Height);
            else if (CurrentTarget is Wall wd)
                dropRect = new FloatRect(wd.WorldPosition.X, wd.WorldPosition.Y, wd.Width, wd.Height);
            else
                dropRect = default;

            if (dropRect.Width > 0f && dropRect.Height > 0f)
            {
                List<ChunkSystem.Chunk> chunks = ChunkSystem.GetChunksOverlappingRect(dropRect).ToList();
                for (int c = 0; c < chunks.Count; c++)
                {
                    List<int> indices = chunks[c].BotIndices;
                    for (int i = 0, n = indices.Count; i < n; i++)
                    {
                        int idx = indices[i];
                        if (idx < 0 || idx >= BotCollectorPool.Count) continue;

                        float bx = BotCollectorPool.X[idx];
                        float by = BotCollectorPool.Y[idx];
                        FloatRect botRect = new FloatRect(
                            bx, by,
                            BotCollectorPool.Width[idx], BotCollectorPool.Height[idx]);

                        // A bot listed in several overlapping chunks may be flagged more than
                        // once, which leaves the same result.
                        if (dropRect.Intersects(botRect))
                            BotCollectorPool.PushFromPlacement[idx] = true;
                    }
                }
            }
        }

        // Consume stars under the newly placed building on release.
        if (CurrentTarget is Building building)
        {
            // Only buildings consume stars on release; walls do not.
            FloatRect placedBuildingRect = new FloatRect(
                building.WorldPosition.X,
                building.WorldPosition.Y,
                building.Width,
                building.Height);

            StarSystem.ConsumeStarsUnderBuilding(placedBuildingRect);
        }

        // This runs last on success, so passability and power caches see the final committed
        // position.
        RefreshGpsIfCommittedPositionChanged();
        IsDragging = false;
        CurrentTarget = null;
        ClickConsumedThisFrame = false;
    }

    /// <summary>
    /// Recomputes <see cref="IsPlacementValid"/> / <see cref="HasBotOverlap"/> / <see cref="HasStarOverlap"/> for the current
    /// world position. Cheap; safe before committing a drop in case simulation hitbox shifted after the last drag frame.
    /// </summary>
    private void RecomputeDragPlacementValidity(IDraggable dragged)
    {
        // All three flags start false, so every early return below leaves placement invalid.
        HasBotOverlap = false;
        HasStarOverlap = false;
        IsPlacementValid = false;

        FloatRect draggedRect;
        FloatRect spacedRect;

        if (dragged is Building building)
        {
            // A building also gets a spaced rect that is 20 units larger on every side. For
            // example, a 64x64 building at (100,100) checks neighbours and the player with
            // (80,80,104,104).
            draggedRect = new FloatRect(
                building.WorldPosition.X, building.WorldPosition.Y,
                building.Width, building.Height);

            // Spaced rect for neighbor checks
            spacedRect = new FloatRect(
                building.WorldPosition.X - 20f,
                building.WorldPosition.Y - 20f,
                building.Width + 40f,
                building.Height + 40f);
        }
        else if (dragged is Wall wall)
        {
            draggedRect = new FloatRect(
                wall.WorldPosition.X, wall.WorldPosition.Y,
                wall.Width, wall.Height);
            // A wall uses no spacing, so it may sit flush against buildings, other walls and the
            // player's bounds.
            spacedRect = draggedRect;
        }
        else
        {
            return;
        }

        // Checks run in a fixed order, and each returns on failure: world bounds, terrain,
        // buildings, walls, player, base connection, then stars. Bots are only flagged.
        if (!PlacementValidation.IsInsideWorld(draggedRect))
        {
            IsPlacementValid = false;
            return;
        }

        if (TerrainCollision.IntersectsImpassable(draggedRect))
            return;

        if (dragged is Building b1)
        {
            if (PlacementValidation.IntersectsAnyBuilding(spacedRect, b1))
                return;
        }
        else
        {
            if (PlacementValidation.IntersectsAnyBuilding(draggedRect, null))
                return;
        }

        if (dragged is Wall w1)
        {
            if (PlacementValidation.IntersectsAnyWall(draggedRect, w1))
                return;
        }
        else
        {
            if (PlacementValidation.IntersectsAnyWall(draggedRect, null))
                return;
        }

        // Player clearance uses the spaced rect, so a building must keep 20 units from the player,
        // while a wall only must not overlap.
        FloatRect playerWorldBounds = Core.Player1.WorldBounds;
        if (spacedRect.Intersects(playerWorldBounds))
            return;

        // Buildings must stay in the player's connected base infrastructure after a move.
        if (dragged is Building building2 &&
            building2.ParticipatesInBaseInfrastructure &&
            !BaseInfrastructureSystem.IsConstructionConnected(building2, building2.WorldPosition, building2))
            return;

        // Check bot overlap
        List<ChunkSystem.Chunk> chunks = ChunkSystem.GetChunksOverlappingRect(draggedRect).ToList();

        // The chunks found for the footprint are reused for both the bot scan and the star scan.
        for (int c = 0; c < chunks.Count; c++)
        {
            var indices = chunks[c].BotIndices;
            for (int i = 0; i < indices.Count; i++)
            {
                int idx = indices[i];
                if (idx < 0 || idx >= BotCollectorPool.Count) continue;

                float bx = BotCollectorPool.X[idx];
                float by = BotCollectorPool.Y[idx];

                FloatRect botRect = new FloatRect(
                    bx, by,
                    BotCollectorPool.Width[idx],
                    BotCollectorPool.Height[idx]);

                if (draggedRect.Intersects(botRect))
                {
                    // A bot overlap does not return: placement stays valid, and EndDrag pushes
                    // those bots out on release.
                    HasBotOverlap = true;
                    // We don't break; we might want to know if multiple obstacles,
                    // but for boolean flag, once true it stays true.
                }
            }
        }

        // Check star overlap: an exposed star under the footprint blocks placement
        for (int c = 0; c < chunks.Count; c++)
        {
            var indices = chunks[c].StarIndices;
            for (int i = 0, n = indices.Count; i < n; i++)
            {
                int idx = indices[i];
                // Inactive or unexposed stars never block placement.
                if (!StarPool.GetActive(idx) || !StarPool.IsExposed(idx))
                    continue;

                Vector3 pos = StarPool.GetPosition(idx);
                int w = StarPool.GetWidth(idx);
                int h = StarPool.GetHeight(idx);
                var starRect = new FloatRect(pos.X, pos.Y, w, h);

                if (draggedRect.Intersects(starRect))
                {
                    HasStarOverlap = true;
                    // Returning here leaves IsPlacementValid false and the snap-back point
                    // unchanged.
                    return;
                }
            }
        }

        // Reaching this line means every check passed, so the current position becomes the new
        // snap-back point.
        IsPlacementValid = true;

        if (dragged is Building buildingValid)
        {
            _lastValidWorldPos = buildingValid.WorldPosition;
        }
        else if (dragged is Wall wallValid)
        {
            _lastValidWorldPos = wallValid.WorldPosition;
        }
    }
}
