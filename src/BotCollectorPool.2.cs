/*
 * Keeps every collector bot's state in parallel static arrays that all share one slot number, with
 * live bots packed into slots 0 to Count-1. SpawnBot appends a bot at Count, gives each per-bot
 * array its starting value and registers the slot in SpatialGrid. FreeSlot removes a bot by moving
 * the last live bot into the gap, re-registering that bot under its new slot in SpatialGrid and
 * ChunkSystem and updating its BotCollector's PoolId. ClearAllBots empties the pool in one step.
 * Because all members are static, the pool is state shared by the whole program.
 */
using MyFourthGame.Engine.Simulation;
using MyFourthGame.Game.GameObjects;

public static class BotCollectorPool
{
    /// <summary>
    /// Fixed capacity. Every array below is allocated to this length once, and SpawnBot refuses new
    /// bots once Count reaches it.
    /// </summary>
    public const int MaxBots = 50000;

    /// <summary>
    /// Number of live bots. Slots below it are in use and the rest are free. It rises by one per
    /// spawn and falls by one per FreeSlot, so a slot number is only valid while it is below Count.
    /// </summary>
    public static int Count;

    /// <summary>
    /// Each array below holds one value per slot, and index i in every array describes the same
    /// bot. A new per-bot array must therefore also be set in SpawnBot and copied in FreeSlot to
    /// stay in step.
    /// </summary>
    public static float[] X = new float[MaxBots];
    public static float[] Y = new float[MaxBots];
    public static float[] VX = new float[MaxBots];
    public static float[] VY = new float[MaxBots];
    /// <summary>
    /// Spawned as 0. FreeSlot falls back to the entity's size when a width or height below 1 is
    /// copied into a slot.
    /// </summary>
    public static float[] Width = new float[MaxBots];
    public static float[] Height = new float[MaxBots];
    public static float[] Speed = new float[MaxBots];
    public static int[] TargetId = new int[MaxBots];
    public static byte[] State = new byte[MaxBots];
    public static bool[] Visible = new bool[MaxBots];
    /// <summary>
    /// The BotCollector object for a slot, or null. This pool never creates one, but FreeSlot keeps
    /// each object's PoolId equal to the slot it sits in.
    /// </summary>
    public static BotCollector[] Instances = new BotCollector[MaxBots];

    public static float[] Health = new float[MaxBots];
    public static float[] MaxHealth = new float[MaxBots];
    public static float[] AttackCooldown = new float[MaxBots];
    public static float[] ClumpTimer = new float[MaxBots];
    public static int[] TargetStarIndex = new int[MaxBots];
    public static bool[] HasTarget = new bool[MaxBots];
    public static bool[] IsHarvesting = new bool[MaxBots];
    public static int[] HarvestStarIndex = new int[MaxBots];
    public static float[] StarCargo = new float[MaxBots];
    public static float[] StarCargoCapacity = new float[MaxBots];
    public static HarvesterState[] HarvestState = new HarvesterState[MaxBots];
    public static int[] TargetBuildingIndex = new int[MaxBots];
    public static BotBehaviour[] BasicBehaviour = new BotBehaviour[MaxBots];
    public static float[] RetargetTimer = new float[MaxBots];
    public static float[] FallbackTimer = new float[MaxBots];
    public static bool[] GlobalScanUsedThisWindow = new bool[MaxBots];
    public static bool[] IsMoving = new bool[MaxBots];
    public static bool[] IsTurning = new bool[MaxBots];
    public static byte[] DesiredFrameIndex = new byte[MaxBots];
    public static float[] TurnStepAccumulator = new float[MaxBots];
    public static float[] PushDX = new float[MaxBots];
    public static float[] PushDY = new float[MaxBots];
    public static float[] PushTimeRemaining = new float[MaxBots];
    public static bool[] IsBeingPushed = new bool[MaxBots];
    public static bool[] PushFromPlacement = new bool[MaxBots];
    public static float[] VisionRadius = new float[MaxBots];

    public static float[] RetargetDelay = new float[MaxBots];
    public static bool[] WaitingToRetarget = new bool[MaxBots];

    // Renderer-only per-bot direction.
    public static byte[] RenderFrameIndex = new byte[MaxBots];

    /// <summary>
    /// Set to int.MinValue rather than 0 both on spawn and when a slot is freed.
    /// </summary>
    public static int[] LastRenderTerrainLevel = new int[MaxBots];

    public static float[] TerrainBounceTimer = new float[MaxBots];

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

    // Level 1 Unstuck Pathfinding (SoA)
    public static byte[] Level1PathAttempt = new byte[MaxBots];
    public static byte[] Level1PathBaseDirection = new byte[MaxBots];
    public static bool[] IsLevel1Pathfinding = new bool[MaxBots];
    public static float[] Level1PathDistanceRemaining = new float[MaxBots];
    public static float[] Level1PathDirectionX = new float[MaxBots];
    public static float[] Level1PathDirectionY = new float[MaxBots];
    public static byte[] Level1PathCurrentDirection = new byte[MaxBots];
    public static byte[] Level1PathDash = new byte[MaxBots];

    // Refinery Approach (SoA)
    public static bool[] HasReachedRefineryApproach = new bool[MaxBots];

    // Level 2 Left/Right Side Unstuck Pathfinding (SoA)
    public static bool[] IsLevel2Pathfinding = new bool[MaxBots];
    public static sbyte[] Level2BoundarySide = new sbyte[MaxBots];

    // Level 3 Bottom Side Unstuck Pathfinding (SoA)
    public static bool[] IsLevel3Pathfinding = new bool[MaxBots];
    public static float[] Level3TargetX = new float[MaxBots];
    public static float[] Level3TargetY = new float[MaxBots];

    /// <summary>
    /// Claims the next slot and returns its index, or -1 when the pool is full. Slots are handed
    /// out in order: with Count at 3 the new bot gets slot 3 and Count becomes 4. That slot may
    /// have been freed earlier, and its arrays hold the previous bot's values until they are
    /// overwritten here.
    /// </summary>
    public static int SpawnBot(float x, float y)
    {
        if (Count >= MaxBots)
        {
            return -1;
        }

        // The post-increment returns the old Count as the slot number, then advances Count.
        int id = Count++;

        X[id] = x;
        Y[id] = y;
        VX[id] = 0f;
        VY[id] = 0f;

        Width[id] = 0f;
        Height[id] = 0f;

        Speed[id] = 40f;
        State[id] = 0;
        Visible[id] = true;

        Health[id] = 100f;
        MaxHealth[id] = 100f;
        AttackCooldown[id] = 0f;
        TargetId[id] = -1;
        ClumpTimer[id] = 0f;
        VisionRadius[id] = 300f;
        PushDX[id] = 0f;
        PushDY[id] = 0f;
        PushTimeRemaining[id] = 0f;
        IsBeingPushed[id] = false;
        PushFromPlacement[id] = false;
        RetargetTimer[id] = 0f;
        FallbackTimer[id] = 0f;

        TargetStarIndex[id] = -1;
        HasTarget[id] = false;
        IsHarvesting[id] = false;
        HarvestStarIndex[id] = -1;
        StarCargo[id] = 0f;
        // Capacity starts at 10 here, while FreeSlot zeroes it for the vacated slot, so a slot
        // only regains a capacity through this method.
        StarCargoCapacity[id] = 10f;

        HarvestState[id] = HarvesterState.SeekingStars;
        TargetBuildingIndex[id] = -1;
        HasReachedRefineryApproach[id] = false;
        RefinerySearchCooldown[id] = 0f;

        // Level 1 Unstuck Pathfinding Init
        IsLevel1Pathfinding[id] = false;
        Level1PathDistanceRemaining[id] = 0f;
        Level1PathDirectionX[id] = 0f;
        Level1PathDirectionY[id] = 0f;
        Level1PathAttempt[id] = 0;
        Level1PathBaseDirection[id] = 0;
        Level1PathCurrentDirection[id] = 0;
        Level1PathDash[id] = 0;

        // Level 2 Unstuck Pathfinding Init
        IsLevel2Pathfinding[id] = false;
        Level2BoundarySide[id] = 0;

        // Level 3 Unstuck Pathfinding Init
        IsLevel3Pathfinding[id] = false;
        Level3TargetX[id] = 0f;
        Level3TargetY[id] = 0f;
        RefineryQueueRecheckTimer[id] = 0f;
        RefineryQueueTicket[id] = 0L;
        RefineryExitDirectionX[id] = 0f;
        RefineryExitDirectionY[id] = 0f;
        RefineryExitDistanceRemaining[id] = 0f;
        HarvestReturnX[id] = 0f;
        HarvestReturnY[id] = 0f;
        HasHarvestReturnLocation[id] = false;
        // A new bot counts as already at its return field, even though no return location is
        // stored yet.
        HasReachedReturnField[id] = true;

        BasicBehaviour[id] = BotBehaviour.Normal;
        IsMoving[id] = false;
        IsTurning[id] = false;
        DesiredFrameIndex[id] = 0;
        TurnStepAccumulator[id] = 0f;
        GlobalScanUsedThisWindow[id] = false;
        RetargetDelay[id] = 0f;
        WaitingToRetarget[id] = false;

        // Only SpatialGrid receives the new slot here; ChunkSystem is not called in this method.
        SpatialGrid.AddBot(id, x, y);
        // Renderer-only direction state must be reset on slot reuse.
        RenderFrameIndex[id] = 0;
        LastRenderTerrainLevel[id] = int.MinValue;
        TerrainBounceTimer[id] = 0f;
        return id;
    }

    /// <summary>
    /// Removes a bot by swap-with-last: the last live bot's values are copied into the freed slot
    /// and Count drops by one, so slots stay packed. With Count 5 and id 1, bot 4 moves to slot 1
    /// and Count becomes 4. The BotCollector's PoolId is updated, but any other holder of the moved
    /// bot's slot number still has slot 4 afterwards.
    /// </summary>
    public static void FreeSlot(int id)
    {
        // Negative ids and ids at or above Count are ignored. This includes a slot that was
        // already freed and now lies past the end.
        if (id < 0 || id >= Count)
        {
            return;
        }

        int lastIndex = Count - 1;
        float removedX = X[id];
        float removedY = Y[id];

        // The grids are told about the removal using the position stored in X and Y, so those
        // values must still match where the bot was last registered.
        SpatialGrid.RemoveBot(id, removedX, removedY);
        ChunkSystem.RemoveBot(id, removedX, removedY);

        if (id != lastIndex)
        {
            float movedX = X[lastIndex];
            float movedY = Y[lastIndex];

            // The grids are keyed by slot, so the moved bot is taken out under its old slot and
            // added back under id once its position has been copied.
            SpatialGrid.RemoveBot(lastIndex, movedX, movedY);
            ChunkSystem.RemoveBot(lastIndex, movedX, movedY);

            // The object reference moves with its data, and PoolId is rewritten so the object
            // looks itself up at its new slot.
            Instances[id] = Instances[lastIndex];
            Instances[lastIndex] = null;
            if (Instances[id] != null)
            {
                Instances[id].PoolId = id;
            }

            X[id] = X[lastIndex];
            Y[id] = Y[lastIndex];
            VX[id] = VX[lastIndex];
            VY[id] = VY[lastIndex];
            Width[id] = Width[lastIndex];
            Height[id] = Height[lastIndex];
            // A width or height below 1, such as the 0 that SpawnBot writes, is replaced by the
            // entity's size when an object is attached.
            if (Width[id] < 1f && Instances[id] != null)
            {
                Width[id] = Instances[id].Entity.Width;
            }
            if (Height[id] < 1f && Instances[id] != null)
            {
                Height[id] = Instances[id].Entity.Height;
            }

            Speed[id] = Speed[lastIndex];
            TargetId[id] = TargetId[lastIndex];
            State[id] = State[lastIndex];
            Visible[id] = Visible[lastIndex];

            Health[id] = Health[lastIndex];
            MaxHealth[id] = MaxHealth[lastIndex];
            AttackCooldown[id] = AttackCooldown[lastIndex];
            ClumpTimer[id] = ClumpTimer[lastIndex];
            TargetStarIndex[id] = TargetStarIndex[lastIndex];
            HasTarget[id] = HasTarget[lastIndex];
            BasicBehaviour[id] = BasicBehaviour[lastIndex];
            RetargetTimer[id] = RetargetTimer[lastIndex];
            FallbackTimer[id] = FallbackTimer[lastIndex];
            IsMoving[id] = IsMoving[lastIndex];
            IsTurning[id] = IsTurning[lastIndex];
            DesiredFrameIndex[id] = DesiredFrameIndex[lastIndex];
            TurnStepAccumulator[id] = TurnStepAccumulator[lastIndex];
            GlobalScanUsedThisWindow[id] = GlobalScanUsedThisWindow[lastIndex];
            RetargetDelay[id] = RetargetDelay[lastIndex];
            WaitingToRetarget[id] = WaitingToRetarget[lastIndex];

            IsHarvesting[id] = IsHarvesting[lastIndex];
            HarvestStarIndex[id] = HarvestStarIndex[lastIndex];
            StarCargo[id] = StarCargo[lastIndex];
            StarCargoCapacity[id] = StarCargoCapacity[lastIndex];

            HarvestState[id] = HarvestState[lastIndex];
            TargetBuildingIndex[id] = TargetBuildingIndex[lastIndex];
            HasReachedRefineryApproach[id] = HasReachedRefineryApproach[lastIndex];
            RefinerySearchCooldown[id] = RefinerySearchCooldown[lastIndex];
            RefineryQueueRecheckTimer[id] = RefineryQueueRecheckTimer[lastIndex];
            RefineryQueueTicket[id] = RefineryQueueTicket[lastIndex];
            RefineryExitDirectionX[id] = RefineryExitDirectionX[lastIndex];
            RefineryExitDirectionY[id] = RefineryExitDirectionY[lastIndex];
            RefineryExitDistanceRemaining[id] = RefineryExitDistanceRemaining[lastIndex];
            HarvestReturnX[id] = HarvestReturnX[lastIndex];
            HarvestReturnY[id] = HarvestReturnY[lastIndex];
            HasHarvestReturnLocation[id] = HasHarvestReturnLocation[lastIndex];
            HasReachedReturnField[id] = HasReachedReturnField[lastIndex];

            // Level 1 Unstuck Pathfinding Copy
            IsLevel1Pathfinding[id] = IsLevel1Pathfinding[lastIndex];
            Level1PathDistanceRemaining[id] = Level1PathDistanceRemaining[lastIndex];
            Level1PathDirectionX[id] = Level1PathDirectionX[lastIndex];
            Level1PathDirectionY[id] = Level1PathDirectionY[lastIndex];
            Level1PathAttempt[id] = Level1PathAttempt[lastIndex];
            Level1PathBaseDirection[id] = Level1PathBaseDirection[lastIndex];
            Level1PathCurrentDirection[id] = Level1PathCurrentDirection[lastIndex];
            Level1PathDash[id] = Level1PathDash[lastIndex];

            // Level 2 Unstuck Pathfinding Copy
            IsLevel2Pathfinding[id] = IsLevel2Pathfinding[lastIndex];
            Level2BoundarySide[id] = Level2BoundarySide[lastIndex];

            PushDX[id] = PushDX[lastIndex];
            PushDY[id] = PushDY[lastIndex];
            PushTimeRemaining[id] = PushTimeRemaining[lastIndex];
            IsBeingPushed[id] = IsBeingPushed[lastIndex];
            PushFromPlacement[id] = PushFromPlacement[lastIndex];

            // Level 3 Unstuck Pathfinding Copy
            IsLevel3Pathfinding[id] = IsLevel3Pathfinding[lastIndex];
            Level3TargetX[id] = Level3TargetX[lastIndex];
            Level3TargetY[id] = Level3TargetY[lastIndex];

            VisionRadius[id] = VisionRadius[lastIndex];

            // Renderer-only direction + terrain visual state.
            RenderFrameIndex[id] = RenderFrameIndex[lastIndex];
            LastRenderTerrainLevel[id] = LastRenderTerrainLevel[lastIndex];
            TerrainBounceTimer[id] = TerrainBounceTimer[lastIndex];

            // Re-registers the moved bot at its copied position. ChunkSystem uses RegisterBot
            // while SpatialGrid uses AddBot, matching the removal calls above.
            SpatialGrid.AddBot(id, X[id], Y[id]);
            ChunkSystem.RegisterBot(id, X[id], Y[id]);
        }
        else
        {
            // Freeing the last slot needs no copy; only its object reference is dropped.
            Instances[id] = null;
        }

        // After the decrement below, lastIndex equals Count and lies outside the live range. These
        // writes reset part of its state, while fields such as X, Y and Speed keep their old
        // values until SpawnBot reuses the slot.
        RenderFrameIndex[lastIndex] = 0;
        LastRenderTerrainLevel[lastIndex] = int.MinValue;
        TerrainBounceTimer[lastIndex] = 0f;
        IsTurning[lastIndex] = false;
        DesiredFrameIndex[lastIndex] = 0;
        TurnStepAccumulator[lastIndex] = 0f;
        // Defensive: ensure that if a slot remains for any reason, it is fully reset.
        HarvestState[lastIndex] = HarvesterState.SeekingStars;
        TargetBuildingIndex[lastIndex] = -1;
        HasReachedRefineryApproach[lastIndex] = false;
        StarCargo[lastIndex] = 0f;
        // Zeroed here, not restored to the 10 that SpawnBot uses.
        StarCargoCapacity[lastIndex] = 0f;
        RefinerySearchCooldown[lastIndex] = 0f;
        RefineryQueueRecheckTimer[lastIndex] = 0f;
        RefineryQueueTicket[lastIndex] = 0L;
        RefineryExitDirectionX[lastIndex] = 0f;
        RefineryExitDirectionY[lastIndex] = 0f;
        RefineryExitDistanceRemaining[lastIndex] = 0f;
        HarvestReturnX[lastIndex] = 0f;
        HarvestReturnY[lastIndex] = 0f;
        HasHarvestReturnLocation[lastIndex] = false;
        HasReachedReturnField[lastIndex] = true;

        IsLevel1Pathfinding[lastIndex] = false;
        Level1PathDistanceRemaining[lastIndex] = 0f;
        Level1PathDirectionX[lastIndex] = 0f;
        Level1PathDirectionY[lastIndex] = 0f;
        Level1PathAttempt[lastIndex] = 0;
        Level1PathBaseDirection[lastIndex] = 0;
        Level1PathCurrentDirection[lastIndex] = 0;
        Level1PathDash[lastIndex] = 0;

        IsLevel2Pathfinding[lastIndex] = false;
        Level2BoundarySide[lastIndex] = 0;

        IsLevel3Pathfinding[lastIndex] = false;
        Level3TargetX[lastIndex] = 0f;
        Level3TargetY[lastIndex] = 0f;

        Health[lastIndex] = 0f;
        MaxHealth[lastIndex] = 0f;
        // Decremented last, so every index used above is still within the old live range.
        Count--;
    }

    /// <summary>
    /// Empties the pool by dropping the live BotCollector references and setting Count to 0. The
    /// value arrays and the SpatialGrid and ChunkSystem entries are left untouched here. SpawnBot
    /// writes fresh values into each slot as it hands that slot out again.
    /// </summary>
    public static void ClearAllBots()
    {
        for (int i = 0; i < Count; i++)
        {
            Instances[i] = null;
        }
        Count = 0;
    }
}
