/*
 * Keeps up to 50,000 collector bots as parallel arrays indexed by a packed slot number, so slots 0
 * to Count-1 always hold the live bots with no gaps. SpawnFriendlyBot appends a bot at Count,
 * writes a starting value into each array and registers the slot in SpatialGrid. FreeSlot removes
 * a bot by copying the last live slot into the freed one, re-keying that moved bot in SpatialGrid
 * and ChunkSystem, and updating its instance's PoolId. Because removal moves bots, any slot number
 * held elsewhere can name a different bot after a FreeSlot call. ClearAllBots drops every bot at
 * once by resetting Count.
 */
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Simulation;
using MyFourthGame.Game.GameObjects;

/// <summary>
/// Every array is allocated at MaxBots entries up front and never resized; only entries below Count
/// carry live data, and entries at or above Count keep leftover values until a spawn writes over
/// them.
/// </summary>
public static class FriendlyBotCollectorPool
{
    // Parallel arrays - capacity 50,000
    public const int MaxBots = 50000;
    /// <summary>
    /// Number of live bots, and also the slot the next spawn takes; FreeSlot lowers it by one only
    /// after repacking.
    /// </summary>
    public static int Count = 0;
    
    // Position arrays
    public static float[] X = new float[MaxBots];
    public static float[] Y = new float[MaxBots];
    public static float[] VX = new float[MaxBots];
    public static float[] VY = new float[MaxBots];
    
    // Size arrays
    public static float[] Width = new float[MaxBots];
    /// <summary>
    /// SpawnFriendlyBot sets both sizes to 0; when FreeSlot moves a bot whose width or height is
    /// below 1, it takes the value from the instance's entity instead.
    /// </summary>
    public static float[] Height = new float[MaxBots];
    
    // Movement arrays
    public static float[] Speed = new float[MaxBots];
    
    // AI arrays
    public static int[] TargetId = new int[MaxBots];
    public static byte[] State = new byte[MaxBots];
    public static bool[] Visible = new bool[MaxBots];
    
    // Instance reference
    public static FriendlyBotCollector[] Instances = new FriendlyBotCollector[MaxBots];
    
    // Health arrays
    public static float[] Health = new float[MaxBots];
    public static float[] MaxHealth = new float[MaxBots];
    public static float[] AttackCooldown = new float[MaxBots];
    
    // Star targeting arrays
    public static int[] TargetStarIndex = new int[MaxBots];
    public static bool[] HasTarget = new bool[MaxBots];
    
    // Harvesting arrays
    public static bool[] IsHarvesting = new bool[MaxBots];
    public static int[] HarvestStarIndex = new int[MaxBots];
    public static float[] StarCargo = new float[MaxBots];
    public static float[] StarCargoCapacity = new float[MaxBots];
    /// <summary>
    /// New bots and vacated slots both start in SeekingStars.
    /// </summary>
    public static HarvesterState[] HarvestState = new HarvesterState[MaxBots];
    /// <summary>
    /// Index into Core.BuildingsList, or -1 for none; FreeSlot checks it against the list's bounds
    /// before using it.
    /// </summary>
    public static int[] TargetBuildingIndex = new int[MaxBots];
    public static FriendlyBotBehaviour[] FriendlyBasicBehaviour = new FriendlyBotBehaviour[MaxBots];

    // Retargeting state
    public static float[] RetargetTimer = new float[MaxBots];
    public static float[] FallbackTimer = new float[MaxBots];
    public static bool[] GlobalScanUsedThisWindow = new bool[MaxBots];

    // Smooth render/turn state
    public static bool[] IsMoving = new bool[MaxBots];
    public static bool[] IsTurning = new bool[MaxBots];
    public static byte[] DesiredFrameIndex = new byte[MaxBots];
    public static float[] TurnStepAccumulator = new float[MaxBots];

    // Push/movement state
    public static float[] PushDX = new float[MaxBots];
    public static float[] PushDY = new float[MaxBots];
    public static float[] PushTimeRemaining = new float[MaxBots];
    public static bool[] IsBeingPushed = new bool[MaxBots];
    public static bool[] PushFromPlacement = new bool[MaxBots];

    // Vision
    public static float[] VisionRadius = new float[MaxBots];

    // Retarget delay for smooth target switching
    public static float[] RetargetDelay = new float[MaxBots];
    public static bool[] WaitingToRetarget = new bool[MaxBots];
    public static byte[] RenderFrameIndex = new byte[MaxBots];
    public static int[] LastRenderTerrainLevel = new int[MaxBots];
    public static float[] TerrainBounceTimer = new float[MaxBots];

    // Refinery approach / orbit state
    public static float[] RefinerySearchCooldown = new float[MaxBots];
    public static float[] RefineryQueueRecheckTimer = new float[MaxBots];
    /// <summary>
    /// FreeSlot treats a positive ticket as a held place at the refinery found at
    /// TargetBuildingIndex, and releases that place when the bot is removed.
    /// </summary>
    public static long[] RefineryQueueTicket = new long[MaxBots];
    public static float[] RefineryExitDirectionX = new float[MaxBots];
    public static float[] RefineryExitDirectionY = new float[MaxBots];
    public static float[] RefineryExitDistanceRemaining = new float[MaxBots];
    public static float[] HarvestReturnX = new float[MaxBots];
    public static float[] HarvestReturnY = new float[MaxBots];
    public static bool[] HasHarvestReturnLocation = new bool[MaxBots];
    /// <summary>
    /// Unlike the other flags, this one starts true both in new bots and in cleared slots.
    /// </summary>
    public static bool[] HasReachedReturnField = new bool[MaxBots];

    // Level1 path-finding
    public static byte[] Level1PathAttempt = new byte[MaxBots];          // 0-9
    public static byte[] Level1PathBaseDirection = new byte[MaxBots];    // 0=clockwise, 1=counter-clockwise
    public static bool[] IsLevel1Pathfinding = new bool[MaxBots];        // Whether currently path-finding around an obstacle
    public static float[] Level1PathDistanceRemaining = new float[MaxBots]; // Remaining distance on current path segment
    public static float[] Level1PathDirectionX = new float[MaxBots];     // Current path direction X
    public static float[] Level1PathDirectionY = new float[MaxBots];     // Current path direction Y
    public static byte[] Level1PathCurrentDirection = new byte[MaxBots]; // Which direction we are currently on
    public static byte[] Level1PathDash = new byte[MaxBots];             // 0=first dash, 1=second dash
    public static bool[] HasReachedRefineryApproach = new bool[MaxBots]; // Set when bot has reached approach point on first pass

    // Level2 path-finding
    public static bool[] IsLevel2Pathfinding = new bool[MaxBots];        // Whether currently path-following along a boundary
    public static sbyte[] Level2BoundarySide = new sbyte[MaxBots];       // -1 = left boundary (tiles 9,9 / 9,10), 1 = right boundary (tile 10,19)

    // Level3 path-finding
    public static bool[] IsLevel3Pathfinding = new bool[MaxBots];        // Whether currently forced through escape corridor
    public static float[] Level3TargetX = new float[MaxBots];            // Escape corridor destination
    public static float[] Level3TargetY = new float[MaxBots];            // Escape corridor destination

    /// <summary>
    /// Appends a bot at slot Count and returns that slot, or -1 when all 50,000 slots are used, in
    /// which case nothing is written or registered. Example: with Count at 3 the bot lands in slot
    /// 3 and Count becomes 4.
    /// </summary>
    public static int SpawnFriendlyBot(float x, float y)
    {
        if (Count >= MaxBots)
        {
            return -1;
        }

        // Post-increment gives idx the old Count, so the slot is claimed before any field is
        // written.
        int idx = Count++;
        
        // Position & Size
        X[idx] = x;
        Y[idx] = y;
        VX[idx] = 0f;
        VY[idx] = 0f;
        // Size starts at 0 and is later taken from the instance entity when FreeSlot moves this
        // bot, since any value under 1 is replaced there.
        Width[idx] = 0f;
        Height[idx] = 0f;
        // Starting stats: speed 40, health 100 of 100, vision radius 300; cargo starts at 0 of a
        // capacity of 10.
        Speed[idx] = 40f;
        State[idx] = 0;
        Visible[idx] = true;
        Health[idx] = 100f;
        MaxHealth[idx] = 100f;
        AttackCooldown[idx] = 0f;
        // -1 means no target or index for these int fields (TargetId, TargetStarIndex,
        // HarvestStarIndex, TargetBuildingIndex).
        TargetId[idx] = -1;
        VisionRadius[idx] = 300f;

        // Movement/Render State
        PushDX[idx] = 0f;
        PushDY[idx] = 0f;
        PushTimeRemaining[idx] = 0f;
        IsBeingPushed[idx] = false;
        PushFromPlacement[idx] = false;
        RetargetTimer[idx] = 0f;
        FallbackTimer[idx] = 0f;
        TargetStarIndex[idx] = -1;
        HasTarget[idx] = false;
        IsHarvesting[idx] = false;
        HarvestStarIndex[idx] = -1;
        StarCargo[idx] = 0f;
        StarCargoCapacity[idx] = 10f;
        HarvestState[idx] = HarvesterState.SeekingStars;
        TargetBuildingIndex[idx] = -1;
        HasReachedRefineryApproach[idx] = false;
        RefinerySearchCooldown[idx] = 0f;
        IsLevel1Pathfinding[idx] = false;
        Level1PathDistanceRemaining[idx] = 0f;
        Level1PathDirectionX[idx] = 0f;
        Level1PathDirectionY[idx] = 0f;
        Level1PathAttempt[idx] = 0;
        Level1PathBaseDirection[idx] = 0;
        Level1PathCurrentDirection[idx] = 0;
        Level1PathDash[idx] = 0;
        IsLevel2Pathfinding[idx] = false;
        Level2BoundarySide[idx] = 0;
        IsLevel3Pathfinding[idx] = false;
        Level3TargetX[idx] = 0f;
        Level3TargetY[idx] = 0f;
        RefineryQueueRecheckTimer[idx] = 0f;
        RefineryQueueTicket[idx] = 0;
        RefineryExitDirectionX[idx] = 0f;
        RefineryExitDirectionY[idx] = 0f;
        RefineryExitDistanceRemaining[idx] = 0f;
        HarvestReturnX[idx] = 0f;
        HarvestReturnY[idx] = 0f;
        HasHarvestReturnLocation[idx] = false;
        HasReachedReturnField[idx] = true;
        FriendlyBasicBehaviour[idx] = FriendlyBotBehaviour.Normal;
        IsMoving[idx] = false;
        IsTurning[idx] = false;
        DesiredFrameIndex[idx] = 0;
        TurnStepAccumulator[idx] = 0f;
        GlobalScanUsedThisWindow[idx] = false;
        RetargetDelay[idx] = 0f;
        WaitingToRetarget[idx] = false;
        // Registers the bot under its new slot at its spawn position; FreeSlot removes it later by
        // the same slot and position.
        SpatialGrid.AddFriendlyBot(idx, x, y);
        RenderFrameIndex[idx] = 0;
        // Starts at int.MinValue, the same value FreeSlot leaves in vacated slots.
        LastRenderTerrainLevel[idx] = int.MinValue;
        TerrainBounceTimer[idx] = 0f;
        
        
        return idx;
    }

    // O(1) swap-and-pop removal
    public static void FreeSlot(int id)
    {
        // Any id outside 0 to Count-1 returns without changing anything.
        if (id < 0 || id >= Count)
        {
            return;
        }


        // Example: with Count 5, FreeSlot(1) copies slot 4 into slot 1 and ends with Count 4,
        // while FreeSlot(4) copies nothing and only clears slot 4.
        int lastIdx = Count - 1;
        float oldX = X[id];
        float oldY = Y[id];
        // The refinery is looked up before the copy below, because copying the last bot over id
        // replaces TargetBuildingIndex[id] and RefineryQueueTicket[id]; the release itself waits
        // until the pool is repacked.
        Refinery? releasedRefinery = null;

        int oldRefineryQueueIndex = TargetBuildingIndex[id];
        if (RefineryQueueTicket[id] > 0 && oldRefineryQueueIndex >= 0 && oldRefineryQueueIndex < Core.BuildingsList.Count)
        {
            releasedRefinery = Core.BuildingsList[oldRefineryQueueIndex] as Refinery;
        }

        // Removes the freed bot from both spatial structures under its own slot and position
        // before the slot is reused.
        SpatialGrid.RemoveFriendlyBot(id, oldX, oldY);
        ChunkSystem.RemoveFriendlyBot(id, oldX, oldY);
        
        if (id != lastIdx)
        {
            float movedOldX = X[lastIdx];
            float movedOldY = Y[lastIdx];
            // The moved bot's entries are keyed by lastIdx, so they are removed here and added
            // again under id after its data has been copied.
            SpatialGrid.RemoveFriendlyBot(lastIdx, movedOldX, movedOldY);
            ChunkSystem.RemoveFriendlyBot(lastIdx, movedOldX, movedOldY);
            Instances[id] = Instances[lastIdx];
            Instances[lastIdx] = null;
            if (Instances[id] != null)
            {
                // Keeps the instance's PoolId equal to its new slot, so code that reaches the
                // arrays through the instance reads the right entries.
                Instances[id].PoolId = id;
            }
            
            // Move all data from last to id
            X[id] = X[lastIdx];
            Y[id] = Y[lastIdx];
            VX[id] = VX[lastIdx];
            VY[id] = VY[lastIdx];
            
            Width[id] = Width[lastIdx];
            Height[id] = Height[lastIdx];
            // Example: a bot spawned with width 0 that is moved here gets its entity's width, so a
            // moved bot never keeps a size under 1 while it has an instance.
            if (Width[id] < 1f && Instances[id] != null)
            {
                Width[id] = Instances[id].Entity.Width;
            }

            if (Height[id] < 1f && Instances[id] != null)
            {
                Height[id] = Instances[id].Entity.Height;
            }
            Speed[id] = Speed[lastIdx];
            
            TargetId[id] = TargetId[lastIdx];
            State[id] = State[lastIdx];
            Visible[id] = Visible[lastIdx];
            
            Health[id] = Health[lastIdx];
            MaxHealth[id] = MaxHealth[lastIdx];
            AttackCooldown[id] = AttackCooldown[lastIdx];

            TargetStarIndex[id] = TargetStarIndex[lastIdx];
            HasTarget[id] = HasTarget[lastIdx];
            FriendlyBasicBehaviour[id] = FriendlyBasicBehaviour[lastIdx];

            RetargetTimer[id] = RetargetTimer[lastIdx];
            FallbackTimer[id] = FallbackTimer[lastIdx];
            IsMoving[id] = IsMoving[lastIdx];
            IsTurning[id] = IsTurning[lastIdx];
            DesiredFrameIndex[id] = DesiredFrameIndex[lastIdx];
            TurnStepAccumulator[id] = TurnStepAccumulator[lastIdx];
            GlobalScanUsedThisWindow[id] = GlobalScanUsedThisWindow[lastIdx];
            RetargetDelay[id] = RetargetDelay[lastIdx];
            WaitingToRetarget[id] = WaitingToRetarget[lastIdx];
            IsHarvesting[id] = IsHarvesting[lastIdx];
            HarvestStarIndex[id] = HarvestStarIndex[lastIdx];
            StarCargo[id] = StarCargo[lastIdx];
            StarCargoCapacity[id] = StarCargoCapacity[lastIdx];
            HarvestState[id] = HarvestState[lastIdx];
            TargetBuildingIndex[id] = TargetBuildingIndex[lastIdx];
            HasReachedRefineryApproach[id] = HasReachedRefineryApproach[lastIdx];
            RefinerySearchCooldown[id] = RefinerySearchCooldown[lastIdx];
            RefineryQueueRecheckTimer[id] = RefineryQueueRecheckTimer[lastIdx];
            RefineryQueueTicket[id] = RefineryQueueTicket[lastIdx];
            RefineryExitDirectionX[id] = RefineryExitDirectionX[lastIdx];
            RefineryExitDirectionY[id] = RefineryExitDirectionY[lastIdx];
            RefineryExitDistanceRemaining[id] = RefineryExitDistanceRemaining[lastIdx];
            HarvestReturnX[id] = HarvestReturnX[lastIdx];
            HarvestReturnY[id] = HarvestReturnY[lastIdx];
            HasHarvestReturnLocation[id] = HasHarvestReturnLocation[lastIdx];
            HasReachedReturnField[id] = HasReachedReturnField[lastIdx];
            IsLevel1Pathfinding[id] = IsLevel1Pathfinding[lastIdx];
            Level1PathDistanceRemaining[id] = Level1PathDistanceRemaining[lastIdx];
            Level1PathDirectionX[id] = Level1PathDirectionX[lastIdx];
            Level1PathDirectionY[id] = Level1PathDirectionY[lastIdx];
            Level1PathAttempt[id] = Level1PathAttempt[lastIdx];
            Level1PathBaseDirection[id] = Level1PathBaseDirection[lastIdx];
            Level1PathCurrentDirection[id] = Level1PathCurrentDirection[lastIdx];
            Level1PathDash[id] = Level1PathDash[lastIdx];
            IsLevel2Pathfinding[id] = IsLevel2Pathfinding[lastIdx];
            Level2BoundarySide[id] = Level2BoundarySide[lastIdx];
            PushDX[id] = PushDX[lastIdx];
            PushDY[id] = PushDY[lastIdx];
            PushTimeRemaining[id] = PushTimeRemaining[lastIdx];
            IsBeingPushed[id] = IsBeingPushed[lastIdx];
            PushFromPlacement[id] = PushFromPlacement[lastIdx];
            IsLevel3Pathfinding[id] = IsLevel3Pathfinding[lastIdx];
            Level3TargetX[id] = Level3TargetX[lastIdx];
            Level3TargetY[id] = Level3TargetY[lastIdx];
            VisionRadius[id] = VisionRadius[lastIdx];

            
            RenderFrameIndex[id] = RenderFrameIndex[lastIdx];
            LastRenderTerrainLevel[id] = LastRenderTerrainLevel[lastIdx];
            TerrainBounceTimer[id] = TerrainBounceTimer[lastIdx];
            // Re-adds the moved bot under id at its unchanged position; ChunkSystem takes it
            // through RegisterFriendlyBot.
            SpatialGrid.AddFriendlyBot(id, X[id], Y[id]);
            ChunkSystem.RegisterFriendlyBot(id, X[id], Y[id]);
        }
        else
        {
            // Last element - just clear the instance reference
            Instances[id] = null;
        }

        // Clear last slot values to prevent ghost data
        RenderFrameIndex[lastIdx] = 0;
        // These resets follow the spawn defaults, except that StarCargoCapacity and the health
        // values are set to 0 here; a later spawn writes its own values over all of them.
        LastRenderTerrainLevel[lastIdx] = int.MinValue;
        TerrainBounceTimer[lastIdx] = 0f;

        IsTurning[lastIdx] = false;
        DesiredFrameIndex[lastIdx] = 0;
        TurnStepAccumulator[lastIdx] = 0f;
        HarvestState[lastIdx] = HarvesterState.SeekingStars;
        TargetBuildingIndex[lastIdx] = -1;
        HasReachedRefineryApproach[lastIdx] = false;
        StarCargo[lastIdx] = 0f;
        StarCargoCapacity[lastIdx] = 0f;
        RefinerySearchCooldown[lastIdx] = 0f;
        RefineryQueueRecheckTimer[lastIdx] = 0f;
        RefineryQueueTicket[lastIdx] = 0;
        RefineryExitDirectionX[lastIdx] = 0f;
        RefineryExitDirectionY[lastIdx] = 0f;
        RefineryExitDistanceRemaining[lastIdx] = 0f;
        HarvestReturnX[lastIdx] = 0f;
        HarvestReturnY[lastIdx] = 0f;
        HasHarvestReturnLocation[lastIdx] = false;
        HasReachedReturnField[lastIdx] = true;
        IsLevel1Pathfinding[lastIdx] = false;
        Level1PathDistanceRemaining[lastIdx] = 0f;
        Level1PathDirectionX[lastIdx] = 0f;
        Level1PathDirectionY[lastIdx] = 0f;
        Level1PathAttempt[lastIdx] = 0;
        Level1PathBaseDirection[lastIdx] = 0;
        Level1PathCurrentDirection[lastIdx] = 0;
        Level1PathDash[lastIdx] = 0;
        IsLevel2Pathfinding[lastIdx] = false;
        Level2BoundarySide[lastIdx] = 0;
        IsLevel3Pathfinding[lastIdx] = false;
        Level3TargetX[lastIdx] = 0f;
        Level3TargetY[lastIdx] = 0f;
        Health[lastIdx] = 0f;
        MaxHealth[lastIdx] = 0f;
        
        // Count drops only after all copies and resets, so lastIdx stays a valid slot until then.
        Count--;
        // Runs last, once the arrays and Count reflect the removal; the null-conditional call does
        // nothing when the bot had no positive ticket, its index was out of range, or that
        // building is not a Refinery.
        releasedRefinery?.TryReleaseNextWaitingCollector();
    }

    /// <summary>
    /// Only instance references and Count are reset; the other arrays keep their values until
    /// SpawnFriendlyBot writes new ones into each slot it reuses.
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
