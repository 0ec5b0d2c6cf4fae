using MyFourthGame.Engine.Simulation;
using MyFourthGame.Game.GameObjects;

/// Pool storage for Collectors (SoA layout) following AGENTS.md rules.
/// Bots are entities in SimWorld.Entities.Bots; simulation hot path reads SoA arrays only.
/// Max 50,000 bots. AttackCooldown and related hot fields live here for cache-friendly updates.
public static class FriendlyBotCollectorPool
{
    /// <summary>
    /// Fixed capacity; every parallel array below is sized to it once, and SpawnFriendlyBot refuses
    /// new bots once Count reaches it.
    /// </summary>
    public const int MaxBots = 50000;
    /// <summary>
    /// Live bots always occupy slots 0..Count-1 with no gaps, because FreeSlot moves the tail bot
    /// into any hole; a bot's slot index can therefore change after another bot is removed.
    /// </summary>
    public static int Count = 0;  // Next Bot ID (slots are compacted on removal).
    
    // Hot SoA arrays (parallel)
    public static float[] X = new float[MaxBots]; // World X (Left based on AGENTS.md)
    public static float[] Y = new float[MaxBots]; // World Y (Up, positive)
    public static float[] VX = new float[MaxBots];
    public static float[] VY = new float[MaxBots];
    public static float[] Width = new float[MaxBots];
    public static float[] Height = new float[MaxBots];
    public static float[] Speed = new float[MaxBots];
    
    /// <summary>
    /// Pool slot index of the entity that this bot is tracking
    /// TargetId defaults to -1
    /// </summary>
    public static int[] TargetId = new int[MaxBots];
    public static byte[] State = new byte[MaxBots]; // pool state used by simulation systems (idle, moving, etc.)
    public static bool[] Visible = new bool[MaxBots];
    public static FriendlyBotCollector[] Instances = new FriendlyBotCollector[MaxBots];
    public static float[] Health = new float[MaxBots];
    public static float[] MaxHealth = new float[MaxBots];
    public static float[] AttackCooldown = new float[MaxBots];
    public static float[] ClumpTimer = new float[MaxBots];

    /// <summary>
    /// SoA star-targeting arrays (shared with HarvesterBot for current Collector behavior).
    /// </summary>
    public static float[] VisionRadius = new float[MaxBots];
    public static float[] RetargetTimer = new float[MaxBots];
    public static float[] FallbackTimer = new float[MaxBots];
    public static int[] TargetStarIndex = new int[MaxBots];
    public static bool[] HasTarget = new bool[MaxBots];
    public static bool[] GlobalScanUsedThisWindow = new bool[MaxBots];

    /// <summary>
    /// SoA behavior hot arrays (shared semantics with HarvesterBot):
    /// - IsMoving: “1” when bot has positive desired movement this frame.
    /// - IsTurning: “1” when rotation animation is active this frame.
    /// - DesiredFrameIndex: computed each update from desired heading and current sprite set forward.
    /// - TurnStepAccumulator: fractional sprite steps for shortest-arc turning.
    /// </summary>
    public static bool[] IsMoving = new bool[MaxBots];
    public static bool[] IsTurning = new bool[MaxBots];
    public static byte[] DesiredFrameIndex = new byte[MaxBots];
    public static float[] TurnStepAccumulator = new float[MaxBots];

    /// <summary>
    /// Push parameters for Collectors.
    /// Decay is applied per frame using PushTimeRemaining.
    /// </summary>
    public static float[] PushDX = new float[MaxBots];
    public static float[] PushDY = new float[MaxBots];
    public static float[] PushTimeRemaining = new float[MaxBots];
    public static bool[] IsBeingPushed = new bool[MaxBots];
    public static bool[] PushFromPlacement = new bool[MaxBots];

    /// <summary>
    /// Delayed retarget support (matches Harvester behavior).
    /// RenderFrameIndex is derived from TargetStarIndex during update and stored for cheap render reads.
    /// </summary>
    public static float[] RetargetDelay = new float[MaxBots];
    public static bool[] WaitingToRetarget = new bool[MaxBots];
    public static byte[] RenderFrameIndex = new byte[MaxBots];
    public static int[] LastRenderTerrainLevel = new int[MaxBots];
    public static float[] TerrainBounceTimer = new float[MaxBots];

    /// <summary>
    /// Collector behavior SoA fields.
    /// </summary>
    public static FriendlyBotBehaviour[] FriendlyBasicBehaviour = new FriendlyBotBehaviour[MaxBots];

    // #### Begin Collector harvesting SoA (mirror of HarvesterBot) ####
    
    public static bool[] IsHarvesting = new bool[MaxBots];
    public static int[] HarvestStarIndex = new int[MaxBots];
    public static float[] StarCargo = new float[MaxBots];
    public static float[] StarCargoCapacity = new float[MaxBots];
    public static HarvesterState[] HarvestState = new HarvesterState[MaxBots];
    public static int[] TargetBuildingIndex = new int[MaxBots];

    // #### End Collector harvesting SoA ####

    // #### Begin Collector Level 1 movement SoA like HarvesterBot ####

    public static bool[] HasReachedRefineryApproach = new bool[MaxBots];
    public static float[] RefinerySearchCooldown = new float[MaxBots];
    public static float[] RefineryQueueRecheckTimer = new float[MaxBots];
    public static long[] RefineryQueueTicket = new long[MaxBots];
    public static float[] RefineryExitDirectionX = new float[MaxBots];
    public static float[] RefineryExitDirectionY = new float[MaxBots];
    public static float[] RefineryExitDistanceRemaining = new float[MaxBots];
    public static float[] HarvestReturnX = new float[MaxBots];
    public static float[] HarvestReturnY = new float[MaxBots];
    public static bool[] HasHarvestReturnLocation = new bool[MaxBots];
    public static bool[] HasReachedReturnField = new bool[MaxBots];
    /// <summary>
    /// HarvesterBot-style Level 1 path state for Collectors.
    /// AWAIT-CONFIRMED-REPATH states preserve permission handling while keeping the bot at the current cell.
    /// </summary>
    public static byte[] Level1PathAttempt = new byte[MaxBots];
    public static byte[] Level1PathBaseDirection = new byte[MaxBots];

    public static bool[] IsLevel1Pathfinding = new bool[MaxBots];
    public static float[] Level1PathDistanceRemaining = new float[MaxBots];
    public static float[] Level1PathDirectionX = new float[MaxBots];
    public static float[] Level1PathDirectionY = new float[MaxBots];
    public static byte[] Level1PathCurrentDirection = new byte[MaxBots];
    public static byte[] Level1PathDash = new byte[MaxBots];
    // #### End Collector Level 1 movement SoA ####

    // #### Begin Collector Level 2 movement SoA like HarvesterBot ####

    public static bool[] IsLevel2Pathfinding = new bool[MaxBots];
    public static sbyte[] Level2BoundarySide = new sbyte[MaxBots];

    // #### End Collector Level 2 movement SoA ####

    // #### Begin Collector Level 3 movement SoA like HarvesterBot ####

    public static bool[] IsLevel3Pathfinding = new bool[MaxBots];
    public static byte[] Level3IntentAxis = new byte[MaxBots];
    public static sbyte[] Level3IntentSign = new sbyte[MaxBots];
    public static byte[] Level3CommittedDirection = new byte[MaxBots];
    public static float[] Level3StartForwardCoordinate = new float[MaxBots];
    public static float[] Level3BestForwardCoordinate = new float[MaxBots];
    public static bool[] IsLevel3EdgeEscaping = new bool[MaxBots];
    public static float[] Level3TargetX = new float[MaxBots];
    public static float[] Level3TargetY = new float[MaxBots];
    public static float[] Level3EdgeEscapeDistanceRemaining = new float[MaxBots];
    public static byte[] Level3EdgeEscapeAttempt = new byte[MaxBots];

    // #### End Collector Level 3 movement SoA ####

    /// <summary>
    /// Spawns a Collector into the pool. Returns new pool slot ID.
    /// Note: bot is not added to WorldEntityManager. World layer syncs this pool in Game.CreateWorldScene.
    /// </summary>
    public static int SpawnFriendlyBot(float x, float y)
    {
        if (Count >= MaxBots)
        {
            return -1; // Pool full
        }

        // The slot handed out is always the current Count, which works only because removal keeps
        // the live range dense.
        int poolId = Count;
        Count++;
        
        X[poolId] = x;
        Y[poolId] = y;
        VX[poolId] = 0.0f;
        VY[poolId] = 0.0f;
        // Zero width and height mark a size not yet set; FreeSlot falls back to the entity size
        // when a moved bot still has a value under 1.
        Width[poolId] = 0.0f;  // Placeholder until the real size is known from an sprite
        Height[poolId] = 0.0f;
        Speed[poolId] = 40.0f;
        State[poolId] = 0;
        Visible[poolId] = true;
        Health[poolId] = 100.0f;
        MaxHealth[poolId] = 100.0f;
        AttackCooldown[poolId] = 0.0f;
        TargetId[poolId] = -1;
        ClumpTimer[poolId] = 0.0f;
        VisionRadius[poolId] = 300.0f;
        PushDX[poolId] = 0.0f;
        PushDY[poolId] = 0.0f;
        PushTimeRemaining[poolId] = 0.0f;
        IsBeingPushed[poolId] = false;
        PushFromPlacement[poolId] = false;
        RetargetTimer[poolId] = 0.0f;
        FallbackTimer[poolId] = 0.0f;
        TargetStarIndex[poolId] = -1;
        HasTarget[poolId] = false;

        IsHarvesting[poolId] = false;
        HarvestStarIndex[poolId] = -1;
        StarCargo[poolId] = 0.0f;
        StarCargoCapacity[poolId] = 10.0f;
        HarvestState[poolId] = HarvesterState.SeekingStars;
        TargetBuildingIndex[poolId] = -1;
        HasReachedRefineryApproach[poolId] = false;
        RefinerySearchCooldown[poolId] = 0.0f;
        IsLevel1Pathfinding[poolId] = false;
        Level1PathDistanceRemaining[poolId] = 0.0f;
        Level1PathDirectionX[poolId] = 0.0f;
        Level1PathDirectionY[poolId] = 0.0f;
        Level1PathAttempt[poolId] = 0;
        Level1PathBaseDirection[poolId] = 0;
        Level1PathCurrentDirection[poolId] = 0;
        Level1PathDash[poolId] = 0;
        IsLevel2Pathfinding[poolId] = false;
        Level2BoundarySide[poolId] = 0;
        IsLevel3Pathfinding[poolId] = false;
        Level3IntentAxis[poolId] = 0;
        Level3IntentSign[poolId] = 0;
        Level3CommittedDirection[poolId] = 0;
        Level3StartForwardCoordinate[poolId] = 0.0f;
        Level3BestForwardCoordinate[poolId] = 0.0f;
        IsLevel3EdgeEscaping[poolId] = false;
        Level3TargetX[poolId] = 0.0f;
        Level3TargetY[poolId] = 0.0f;
        Level3EdgeEscapeDistanceRemaining[poolId] = 0.0f;
        Level3EdgeEscapeAttempt[poolId] = 0;
        RefineryQueueRecheckTimer[poolId] = 0.0f;
        RefineryQueueTicket[poolId] = 0;
        RefineryExitDirectionX[poolId] = 0.0f;
        RefineryExitDirectionY[poolId] = 0.0f;
        RefineryExitDistanceRemaining[poolId] = 0.0f;
        HarvestReturnX[poolId] = 0.0f;
        HarvestReturnY[poolId] = 0.0f;
        HasHarvestReturnLocation[poolId] = false;
        // Starts true, matching the value FreeSlot writes into a cleared tail slot, so a fresh bot
        // never counts as still travelling back to a field.
        HasReachedReturnField[poolId] = true;
        FriendlyBasicBehaviour[poolId] = FriendlyBotBehaviour.Normal;
        IsMoving[poolId] = false;
        IsTurning[poolId] = false;
        DesiredFrameIndex[poolId] = 0;
        TurnStepAccumulator[poolId] = 0.0f;
        GlobalScanUsedThisWindow[poolId] = false;
        
        RetargetDelay[poolId] = 0.0f;
        WaitingToRetarget[poolId] = false;

        // Keep simulation participants discoverable immediately after spawn.
        // This avoids waiting for chunk dirty-cell rebuilds before the first targeting scan.
        SpatialGrid.AddFriendlyBot(poolId, x, y);

        // Render index stays neutral until first render update.
        RenderFrameIndex[poolId] = 0;
        // int.MinValue cannot be a real terrain level, so the first render update always sees a
        // change in level.
        LastRenderTerrainLevel[poolId] = int.MinValue;
        TerrainBounceTimer[poolId] = 0.0f;

        return poolId;
    }
    
    /// <summary>
    /// Removes a bot by moving the last live bot into its slot, keeping slots dense in O(1) time.
    /// Any index stored elsewhere that pointed at the old last slot now points past Count and must
    /// be updated by the caller. An id outside 0..Count-1 is ignored.
    /// </summary>
    public static void FreeSlot(int id)
    {
        if (id < 0 || id >= Count)
        {
            return;
        }
        
        // Captured before anything is moved, because the removed bot's position is needed to find
        // its grid cells and Count must stay unchanged until the end.
        int lastId = Count - 1;
        float removedX = X[id];
        float removedY = Y[id];

        // Remove the destroyed bot from the simulation grids before compacting pool data.
        SpatialGrid.RemoveFriendlyBot(id, removedX, removedY);
        // Both the spatial grid and the chunk system index bots by slot id and position, so both
        // must drop the removed entry before its slot is reused.
        ChunkSystem.RemoveFriendlyBot(id, removedX, removedY);

        // SWAP LAST bot into destroyed id slot (O(1))
        if (id != lastId)
        {
            // Remove the last slot from its grid cells first; the swapped-in data will be re-added at id.
            float movedFromX = X[lastId];
            float movedFromY = Y[lastId];
            // The tail bot is registered under lastId; that entry is removed before the data moves
            // so no grid cell keeps an id that will soon be out of range.
            SpatialGrid.RemoveFriendlyBot(lastId, movedFromX, movedFromY);
            ChunkSystem.RemoveFriendlyBot(lastId, movedFromX, movedFromY);

            // The instance's PoolId is rewritten so the object keeps pointing at its new slot. A
            // null instance is moved as-is.
            Instances[id] = Instances[lastId];
            Instances[lastId] = null;
            if (Instances[id] != null)
            {
                Instances[id].PoolId = id;
            }

            X[id] = X[lastId];
            Y[id] = Y[lastId];
            VX[id] = VX[lastId];
            VY[id] = VY[lastId];
            Width[id] = Width[lastId];
            Height[id] = Height[lastId];
            // A tail bot spawned with the zero placeholder size picks up its entity's real size
            // here instead of keeping a size below 1.
            if (Width[id] < 1f && Instances[id] != null)
            {
                Width[id] = Instances[id].Entity.Width;
            }

            if (Height[id] < 1f && Instances[id] != null)
            {
                Height[id] = Instances[id].Entity.Height;
            }
                
            // Every parallel array must be copied here; any field left out keeps the removed bot's
            // value at this slot. New arrays added to the pool need a line both here and in
            // SpawnFriendlyBot.
            Speed[id] = Speed[lastId];
            TargetId[id] = TargetId[lastId];
            State[id] = State[lastId];
            Visible[id] = Visible[lastId];
            Health[id] = Health[lastId];
            MaxHealth[id] = MaxHealth[lastId];
            AttackCooldown[id] = AttackCooldown[lastId];
            ClumpTimer[id] = ClumpTimer[lastId];
            TargetStarIndex[id] = TargetStarIndex[lastId];
            HasTarget[id] = HasTarget[lastId];
            FriendlyBasicBehaviour[id] = FriendlyBasicBehaviour[lastId];
            RetargetTimer[id] = RetargetTimer[lastId];
            FallbackTimer[id] = FallbackTimer[lastId];
            IsMoving[id] = IsMoving[lastId];
            IsTurning[id] = IsTurning[lastId];
            DesiredFrameIndex[id] = DesiredFrameIndex[lastId];
            TurnStepAccumulator[id] = TurnStepAccumulator[lastId];
            GlobalScanUsedThisWindow[id] = GlobalScanUsedThisWindow[lastId];
            RetargetDelay[id] = RetargetDelay[lastId];
            WaitingToRetarget[id] = WaitingToRetarget[lastId];
            IsHarvesting[id] = IsHarvesting[lastId];
            HarvestStarIndex[id] = HarvestStarIndex[lastId];
            StarCargo[id] = StarCargo[lastId];
            StarCargoCapacity[id] = StarCargoCapacity[lastId];
            HarvestState[id] = HarvestState[lastId];
            TargetBuildingIndex[id] = TargetBuildingIndex[lastId];
            HasReachedRefineryApproach[id] = HasReachedRefineryApproach[lastId];
            RefinerySearchCooldown[id] = RefinerySearchCooldown[lastId];
            RefineryQueueRecheckTimer[id] = RefineryQueueRecheckTimer[lastId];
            RefineryQueueTicket[id] = RefineryQueueTicket[lastId];
            RefineryExitDirectionX[id] = RefineryExitDirectionX[lastId];
            RefineryExitDirectionY[id] = RefineryExitDirectionY[lastId];
            RefineryExitDistanceRemaining[id] = RefineryExitDistanceRemaining[lastId];
            HarvestReturnX[id] = HarvestReturnX[lastId];
            HarvestReturnY[id] = HarvestReturnY[lastId];
            HasHarvestReturnLocation[id] = HasHarvestReturnLocation[lastId];
            HasReachedReturnField[id] = HasReachedReturnField[lastId];
            IsLevel1Pathfinding[id] = IsLevel1Pathfinding[lastId];
            Level1PathDistanceRemaining[id] = Level1PathDistanceRemaining[lastId];
            Level1PathDirectionX[id] = Level1PathDirectionX[lastId];
            Level1PathDirectionY[id] = Level1PathDirectionY[lastId];
            Level1PathAttempt[id] = Level1PathAttempt[lastId];
            Level1PathBaseDirection[id] = Level1PathBaseDirection[lastId];
            Level1PathCurrentDirection[id] = Level1PathCurrentDirection[lastId];
            Level1PathDash[id] = Level1PathDash[lastId];
            IsLevel2Pathfinding[id] = IsLevel2Pathfinding[lastId];
            Level2BoundarySide[id] = Level2BoundarySide[lastId];
            PushDX[id] = PushDX[lastId];
            PushDY[id] = PushDY[lastId];
            PushTimeRemaining[id] = PushTimeRemaining[lastId];
            IsBeingPushed[id] = IsBeingPushed[lastId];
            PushFromPlacement[id] = PushFromPlacement[lastId];
            IsLevel3Pathfinding[id] = IsLevel3Pathfinding[lastId];
            Level3IntentAxis[id] = Level3IntentAxis[lastId];
            Level3IntentSign[id] = Level3IntentSign[lastId];
            Level3CommittedDirection[id] = Level3CommittedDirection[lastId];
            Level3StartForwardCoordinate[id] = Level3StartForwardCoordinate[lastId];
            Level3BestForwardCoordinate[id] = Level3BestForwardCoordinate[lastId];
            IsLevel3EdgeEscaping[id] = IsLevel3EdgeEscaping[lastId];
            Level3TargetX[id] = Level3TargetX[lastId];
            Level3TargetY[id] = Level3TargetY[lastId];
            Level3EdgeEscapeDistanceRemaining[id] = Level3EdgeEscapeDistanceRemaining[lastId];
            Level3EdgeEscapeAttempt[id] = Level3EdgeEscapeAttempt[lastId];
            VisionRadius[id] = VisionRadius[lastId];
            RenderFrameIndex[id] = RenderFrameIndex[lastId];
            LastRenderTerrainLevel[id] = LastRenderTerrainLevel[lastId];
            TerrainBounceTimer[id] = TerrainBounceTimer[lastId];

            // Add the moved data only after the destination node/cell fields are final.
            SpatialGrid.AddFriendlyBot(id, X[id], Y[id]);
            ChunkSystem.RegisterFriendlyBot(id, X[id], Y[id]);
        }
        else
        {
            // When the removed bot was already the last one, no data moves; only the instance
            // reference is dropped.
            Instances[id] = null;
        }
            
        // Clear trailing SoA slot values so stale pathfinding, movement, or combat state cannot be reused from the old tail slot.
        RenderFrameIndex[lastId] = 0;
        LastRenderTerrainLevel[lastId] = int.MinValue;
        TerrainBounceTimer[lastId] = 0.0f;
        IsTurning[lastId] = false;
        DesiredFrameIndex[lastId] = 0;
        TurnStepAccumulator[lastId] = 0.0f;
        HarvestState[lastId] = HarvesterState.SeekingStars;
        TargetBuildingIndex[lastId] = -1;
        HasReachedRefineryApproach[lastId] = false;
        StarCargo[lastId] = 0.0f;
        StarCargoCapacity[lastId] = 0.0f;
        RefinerySearchCooldown[lastId] = 0.0f;
        RefineryQueueRecheckTimer[lastId] = 0.0f;
        RefineryQueueTicket[lastId] = 0;
        RefineryExitDirectionX[lastId] = 0.0f;
        RefineryExitDirectionY[lastId] = 0.0f;
        RefineryExitDistanceRemaining[lastId] = 0.0f;
        HarvestReturnX[lastId] = 0.0f;
        HarvestReturnY[lastId] = 0.0f;
        HasHarvestReturnLocation[lastId] = false;
        HasReachedReturnField[lastId] = true;
        IsLevel1Pathfinding[lastId] = false;
        Level1PathDistanceRemaining[lastId] = 0.0f;
        Level1PathDirectionX[lastId] = 0.0f;
        Level1PathDirectionY[lastId] = 0.0f;
        Level1PathAttempt[lastId] = 0;
        Level1PathBaseDirection[lastId] = 0;
        Level1PathCurrentDirection[lastId] = 0;
        Level1PathDash[lastId] = 0;
        IsLevel2Pathfinding[lastId] = false;
        Level2BoundarySide[lastId] = 0;
        IsLevel3Pathfinding[lastId] = false;
        Level3IntentAxis[lastId] = 0;
        Level3IntentSign[lastId] = 0;
        Level3CommittedDirection[lastId] = 0;
        Level3StartForwardCoordinate[lastId] = 0.0f;
        Level3BestForwardCoordinate[lastId] = 0.0f;
        IsLevel3EdgeEscaping[lastId] = false;
        Level3TargetX[lastId] = 0.0f;
        Level3TargetY[lastId] = 0.0f;
        Level3EdgeEscapeDistanceRemaining[lastId] = 0.0f;
        Level3EdgeEscapeAttempt[lastId] = 0;
        Health[lastId] = 0.0f;
        MaxHealth[lastId] = 0.0f;

        // The decrement comes last because lastId and the grid updates above all depend on the old
        // Count.
        Count--;
    }

    /// <summary>
    /// Clears the bot pool without size-zero array access.
    /// </summary>
    public static void ClearAllBots()
    {
        // Only slots below Count can hold instances, so the loop stops there and does nothing when
        // the pool is empty. The other arrays keep their values and are overwritten when a bot is
        // spawned again.
        for (int slot = 0; slot < Count; slot++)
        {
            Instances[slot] = null;
        }

        // Grid and chunk entries are not removed here, so callers must clear those indexes
        // separately.
        Count = 0;
    }
}
