/*
 * Keeps every harvesting robot as one row across many parallel static arrays, indexed by a dense
 * pool id from 0 to Count - 1, so per-frame systems can loop over plain arrays instead of objects.
 * SpawnBot appends a row at index Count, fills its columns with starting values and registers the
 * bot in the spatial grid. FreeSlot removes a row by moving the last row into the hole and
 * re-registering the moved bot under its new id. It then lets the refinery the removed bot was
 * queued at release its next waiting collector. Because ids move on removal, each BotCollector
 * object's PoolId is kept in step through Instances.
 */
using System.Numerics;
using MyFourthGame.Game.GameObjects;

public static class BotCollectorPool
{
    /// <summary>
    /// Every array below is allocated once at this length. Only indices 0 to Count - 1 hold live
    /// bots; rows past Count can keep old values until SpawnBot writes them again.
    /// </summary>
    public const int MaxBots = 50000;

    // Core hot data for fast iteration
    public static float[] X = new float[MaxBots];
    public static float[] Y = new float[MaxBots];
    public static float[] VX = new float[MaxBots];
    public static float[] VY = new float[MaxBots];
    public static float[] Width = new float[MaxBots];
    public static float[] Height = new float[MaxBots];
    public static float[] Speed = new float[MaxBots];
    /// <summary>
    /// SpawnBot starts this and the other index columns (TargetStarIndex, HarvestStarIndex,
    /// TargetBuildingIndex) at -1, which is outside any valid index.
    /// </summary>
    public static int[] TargetId = new int[MaxBots];
    public static byte[] State = new byte[MaxBots];
    public static bool[] Visible = new bool[MaxBots];
    /// <summary>
    /// Object for each row. FreeSlot moves it together with its row and rewrites its PoolId, so row
    /// and object stay paired after compaction.
    /// </summary>
    public static BotCollector[] Instances = new BotCollector[MaxBots];

    /// <summary>
    /// Number of live rows. SpawnBot hands out Count as the next id and FreeSlot shrinks it by one,
    /// so live ids stay contiguous.
    /// </summary>
    public static int Count = 0;

    // Extended hot-ish data for combat / behavior
    public static float[] Health = new float[MaxBots];
    public static float[] MaxHealth = new float[MaxBots];
    public static float[] AttackCooldown = new float[MaxBots];
    public static int[] TargetStarIndex = new int[MaxBots];
    public static bool[] HasTarget = new bool[MaxBots];
    public static bool[] IsHarvesting = new bool[MaxBots];
    public static int[] HarvestStarIndex = new int[MaxBots];
    public static float[] StarCargo = new float[MaxBots];
    public static float[] StarCargoCapacity = new float[MaxBots];
    public static HarvesterState[] HarvestState = new HarvesterState[MaxBots];
    /// <summary>
    /// Index into Core.BuildingsList. FreeSlot reads it together with RefineryQueueTicket to find
    /// the refinery whose queue a removed bot belongs to.
    /// </summary>
    public static int[] TargetBuildingIndex = new int[MaxBots];

    public static BotBehaviour[] BasicBehaviour = new BotBehaviour[MaxBots];
    public static float[] RetargetTimer = new float[MaxBots];
    public static float[] FallbackTimer = new float[MaxBots];
    public static bool[] GlobalScanUsedThisWindow = new bool[MaxBots];

    // Movement simulation state
    public static bool[] IsMoving = new bool[MaxBots];
    public static bool[] IsTurning = new bool[MaxBots];
    public static byte[] DesiredFrameIndex = new byte[MaxBots];
    public static float[] TurnStepAccumulator = new float[MaxBots];

    // Push state
    public static float[] PushDX = new float[MaxBots];
    public static float[] PushDY = new float[MaxBots];
    public static float[] PushTimeRemaining = new float[MaxBots];
    public static bool[] IsBeingPushed = new bool[MaxBots];
    public static bool[] PushFromPlacement = new bool[MaxBots];

    // Sensing state
    public static float[] VisionRadius = new float[MaxBots];
    public static float[] RetargetDelay = new float[MaxBots];
    public static bool[] WaitingToRetarget = new bool[MaxBots];

    // Visual cache
    public static byte[] RenderFrameIndex = new byte[MaxBots];
    public static int[] LastRenderTerrainLevel = new int[MaxBots];
    public static float[] TerrainBounceTimer = new float[MaxBots];
    public static float[] RefinerySearchCooldown = new float[MaxBots];
    public static float[] RefineryQueueRecheckTimer = new float[MaxBots];
    /// <summary>
    /// A value above zero makes FreeSlot treat the bot as holding a place in a refinery queue. Both
    /// a spawned bot and a cleared slot start at 0.
    /// </summary>
    public static long[] RefineryQueueTicket = new long[MaxBots];
    public static float[] RefineryExitDirectionX = new float[MaxBots];
    public static float[] RefineryExitDirectionY = new float[MaxBots];
    public static float[] RefineryExitDistanceRemaining = new float[MaxBots];
    public static float[] HarvestReturnX = new float[MaxBots];
    public static float[] HarvestReturnY = new float[MaxBots];
    public static bool[] HasHarvestReturnLocation = new bool[MaxBots];
    /// <summary>
    /// Starts true, both on spawn and in a cleared slot, unlike the other flags here.
    /// </summary>
    public static bool[] HasReachedReturnField = new bool[MaxBots];

    public static byte[] Level1PathAttempt = new byte[MaxBots];
    public static byte[] Level1PathBaseDirection = new byte[MaxBots];
    public static bool[] IsLevel1Pathfinding = new bool[MaxBots];
    public static float[] Level1PathDistanceRemaining = new float[MaxBots];
    public static float[] Level1PathDirectionX = new float[MaxBots];
    public static float[] Level1PathDirectionY = new float[MaxBots];
    public static byte[] Level1PathCurrentDirection = new byte[MaxBots];
    public static byte[] Level1PathDash = new byte[MaxBots];

    public static bool[] HasReachedRefineryApproach = new bool[MaxBots];

    public static bool[] IsLevel2Pathfinding = new bool[MaxBots];
    public static sbyte[] Level2BoundarySide = new sbyte[MaxBots];

    public static bool[] IsLevel3Pathfinding = new bool[MaxBots];
    public static float[] Level3TargetX = new float[MaxBots];
    public static float[] Level3TargetY = new float[MaxBots];

    /// <summary>
    /// Appends a bot at index Count and returns its id, or -1 when MaxBots rows are already in use.
    /// Each column is written because a reused row can still hold values from a bot freed earlier.
    /// Example: with Count 3 the new bot gets id 3 and Count becomes 4.
    /// </summary>
    public static int SpawnBot(float x, float y)
    {
        if (Count >= MaxBots) return -1;

        int id = Count++;

        X[id] = x;
        Y[id] = y;
        VX[id] = 0f;
        VY[id] = 0f;
        // Size starts at 0. When FreeSlot moves a row, it replaces a size below 1 with the size
        // from the instance's Entity.
        Width[id] = 0f;
        Height[id] = 0f;
        Speed[id] = 40f;
        State[id] = 0;
        Visible[id] = true;

        Health[id] = 100f;
        MaxHealth[id] = 100f;
        AttackCooldown[id] = 0f;
        TargetId[id] = -1;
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
        StarCargoCapacity[id] = 10f;
        HarvestState[id] = HarvesterState.SeekingStars;
        TargetBuildingIndex[id] = -1;
        HasReachedRefineryApproach[id] = false;
        RefinerySearchCooldown[id] = 0f;
        IsLevel1Pathfinding[id] = false;
        Level1PathDistanceRemaining[id] = 0f;
        Level1PathDirectionX[id] = 0f;
        Level1PathDirectionY[id] = 0f;
        Level1PathAttempt[id] = 0;
        Level1PathBaseDirection[id] = 0;
        Level1PathCurrentDirection[id] = 0;
        Level1PathDash[id] = 0;
        IsLevel2Pathfinding[id] = false;
        Level2BoundarySide[id] = 0;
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
        HasReachedReturnField[id] = true;
        BasicBehaviour[id] = BotBehaviour.Normal;
        IsMoving[id] = false;
        IsTurning[id] = false;
        DesiredFrameIndex[id] = 0;
        TurnStepAccumulator[id] = 0f;
        GlobalScanUsedThisWindow[id] = false;
        RetargetDelay[id] = 0f;
        WaitingToRetarget[id] = false;

        // The bot is registered in the spatial grid under this id and position. FreeSlot later
        // removes it using the same id and the X, Y stored in the row.
        MyFourthGame.Engine.Simulation.SpatialGrid.AddBot(id, x, y);

        RenderFrameIndex[id] = 0;
        LastRenderTerrainLevel[id] = int.MinValue;
        TerrainBounceTimer[id] = 0f;

        return id;
    }

    /// <summary>
    /// Removes the bot at id by swap-and-pop: the last row is copied into id and the last index is
    /// cleared, keeping rows 0 to Count - 1 dense. Example: with Count 5, FreeSlot(1) copies row 4
    /// into row 1, clears row 4 and leaves Count at 4, so the bot that was id 4 is now id 1. Ids
    /// outside 0 to Count - 1 are ignored.
    /// </summary>
    public static void FreeSlot(int id)
    {
        if (id < 0 || id >= Count) return;

        int last = Count - 1;

        float oldX = X[id];
        float oldY = Y[id];
        // The queued refinery is looked up before the copy, because the copy overwrites
        // TargetBuildingIndex[id] with the moved bot's value. The lookup only happens when the
        // ticket is positive and the index is inside BuildingsList; the as-cast yields null for
        // any building that is not a Refinery.
        Refinery queueRefinery = null;
        int queueBuildingIndex = TargetBuildingIndex[id];
        if (RefineryQueueTicket[id] > 0L && queueBuildingIndex >= 0 && queueBuildingIndex < MyFourthGame.Engine.Main.Core.BuildingsList.Count)
            queueRefinery = MyFourthGame.Engine.Main.Core.BuildingsList[queueBuildingIndex] as Refinery;

        // Grid and chunk entries are removed using the position still stored for this id, before
        // the row is overwritten.
        MyFourthGame.Engine.Simulation.SpatialGrid.RemoveBot(id, oldX, oldY);
        ChunkSystem.RemoveBot(id, oldX, oldY);

        if (id != last)
        {
            float lastX = X[last];
            float lastY = Y[last];

            // The moved bot is registered under index last, so it is removed under that index here
            // and added again under id at the end of this branch.
            MyFourthGame.Engine.Simulation.SpatialGrid.RemoveBot(last, lastX, lastY);
            ChunkSystem.RemoveBot(last, lastX, lastY);

            Instances[id] = Instances[last];
            Instances[last] = null;

            if (Instances[id] != null)
                Instances[id].PoolId = id;

            // slot copy
            X[id] = X[last];
            Y[id] = Y[last];
            VX[id] = VX[last];
            VY[id] = VY[last];
            Width[id] = Width[last];
            Height[id] = Height[last];
            // A size below 1 is taken from the instance's Entity, so a row whose size was never
            // set gets one when it is moved.
            if (Width[id] < 1f && Instances[id] != null)
                Width[id] = Instances[id].Entity.Width;
            if (Height[id] < 1f && Instances[id] != null)
                Height[id] = Instances[id].Entity.Height;

            Speed[id] = Speed[last];
            TargetId[id] = TargetId[last];
            State[id] = State[last];
            Visible[id] = Visible[last];

            Health[id] = Health[last];
            MaxHealth[id] = MaxHealth[last];
            AttackCooldown[id] = AttackCooldown[last];
            TargetStarIndex[id] = TargetStarIndex[last];
            HasTarget[id] = HasTarget[last];

            BasicBehaviour[id] = BasicBehaviour[last];
            RetargetTimer[id] = RetargetTimer[last];
            FallbackTimer[id] = FallbackTimer[last];

            IsMoving[id] = IsMoving[last];
            IsTurning[id] = IsTurning[last];
            DesiredFrameIndex[id] = DesiredFrameIndex[last];
            TurnStepAccumulator[id] = TurnStepAccumulator[last];

            GlobalScanUsedThisWindow[id] = GlobalScanUsedThisWindow[last];
            RetargetDelay[id] = RetargetDelay[last];
            WaitingToRetarget[id] = WaitingToRetarget[last];
            IsHarvesting[id] = IsHarvesting[last];
            HarvestStarIndex[id] = HarvestStarIndex[last];
            StarCargo[id] = StarCargo[last];
            StarCargoCapacity[id] = StarCargoCapacity[last];
            HarvestState[id] = HarvestState[last];
            TargetBuildingIndex[id] = TargetBuildingIndex[last];
            HasReachedRefineryApproach[id] = HasReachedRefineryApproach[last];
            RefinerySearchCooldown[id] = RefinerySearchCooldown[last];
            RefineryQueueRecheckTimer[id] = RefineryQueueRecheckTimer[last];
            RefineryQueueTicket[id] = RefineryQueueTicket[last];
            RefineryExitDirectionX[id] = RefineryExitDirectionX[last];
            RefineryExitDirectionY[id] = RefineryExitDirectionY[last];
            RefineryExitDistanceRemaining[id] = RefineryExitDistanceRemaining[last];
            HarvestReturnX[id] = HarvestReturnX[last];
            HarvestReturnY[id] = HarvestReturnY[last];
            HasHarvestReturnLocation[id] = HasHarvestReturnLocation[last];
            HasReachedReturnField[id] = HasReachedReturnField[last];

            IsLevel1Pathfinding[id] = IsLevel1Pathfinding[last];
            Level1PathDistanceRemaining[id] = Level1PathDistanceRemaining[last];
            Level1PathDirectionX[id] = Level1PathDirectionX[last];
            Level1PathDirectionY[id] = Level1PathDirectionY[last];
            Level1PathAttempt[id] = Level1PathAttempt[last];
            Level1PathBaseDirection[id] = Level1PathBaseDirection[last];
            Level1PathCurrentDirection[id] = Level1PathCurrentDirection[last];
            Level1PathDash[id] = Level1PathDash[last];

            IsLevel2Pathfinding[id] = IsLevel2Pathfinding[last];
            Level2BoundarySide[id] = Level2BoundarySide[last];

            // Push state
            PushDX[id] = PushDX[last];
            PushDY[id] = PushDY[last];
            PushTimeRemaining[id] = PushTimeRemaining[last];
            IsBeingPushed[id] = IsBeingPushed[last];
            PushFromPlacement[id] = PushFromPlacement[last];

            // Level 3 pathfinding
            IsLevel3Pathfinding[id] = IsLevel3Pathfinding[last];
            Level3TargetX[id] = Level3TargetX[last];
            Level3TargetY[id] = Level3TargetY[last];
            VisionRadius[id] = VisionRadius[last];
            RenderFrameIndex[id] = RenderFrameIndex[last];
            LastRenderTerrainLevel[id] = LastRenderTerrainLevel[last];
            TerrainBounceTimer[id] = TerrainBounceTimer[last];

            // Re-registers the moved bot at its unchanged position under its new id.
            MyFourthGame.Engine.Simulation.SpatialGrid.AddBot(id, X[id], Y[id]);
            ChunkSystem.RegisterBot(id, X[id], Y[id]);
        }
        else
        {
            // When the removed bot was already the last row, nothing is moved and only its object
            // reference is dropped.
            Instances[id] = null;
        }

        // clear removed slot
        RenderFrameIndex[last] = 0;
        LastRenderTerrainLevel[last] = int.MinValue;
        TerrainBounceTimer[last] = 0f;
        IsTurning[last] = false;
        DesiredFrameIndex[last] = 0;
        TurnStepAccumulator[last] = 0f;
        HarvestState[last] = HarvesterState.SeekingStars;
        TargetBuildingIndex[last] = -1;
        HasReachedRefineryApproach[last] = false;
        StarCargo[last] = 0;
        StarCargoCapacity[last] = 0;
        RefinerySearchCooldown[last] = 0f;
        RefineryQueueRecheckTimer[last] = 0f;
        RefineryQueueTicket[last] = 0L;
        RefineryExitDirectionX[last] = 0f;
        RefineryExitDirectionY[last] = 0f;
        RefineryExitDistanceRemaining[last] = 0f;
        HarvestReturnX[last] = 0f;
        HarvestReturnY[last] = 0f;
        HasHarvestReturnLocation[last] = false;
        HasReachedReturnField[last] = true;

        IsLevel1Pathfinding[last] = false;
        Level1PathDistanceRemaining[last] = 0f;
        Level1PathDirectionX[last] = 0f;
        Level1PathDirectionY[last] = 0f;
        Level1PathAttempt[last] = 0;
        Level1PathBaseDirection[last] = 0;
        Level1PathCurrentDirection[last] = 0;
        Level1PathDash[last] = 0;

        IsLevel2Pathfinding[last] = false;
        Level2BoundarySide[last] = 0;

        IsLevel3Pathfinding[last] = false;
        Level3TargetX[last] = 0f;
        Level3TargetY[last] = 0f;

        Health[last] = 0;
        MaxHealth[last] = 0;

        // Count drops only after the copy, so last still pointed at a live row while it was read.
        Count--;
        // The refinery is told last, after the pool is compacted, so whatever it releases sees the
        // final ids and Count. Nothing happens when the bot held no queue ticket.
        queueRefinery?.TryReleaseNextWaitingCollector();
    }

    /// <summary>
    /// Drops all object references and resets Count to 0, leaving the other columns and the grid
    /// registrations as they are. SpawnBot overwrites each row's columns as ids are handed out
    /// again from 0.
    /// </summary>
    public static void ClearAllBots()
    {
        for (int i = 0; i < Count; i++)
            Instances[i] = null;

        Count = 0;
    }
}
