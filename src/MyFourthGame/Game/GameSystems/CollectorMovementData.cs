/*
 * Bundles one faction's per-bot state and its behaviour hooks into a single object, so the same
 * movement code can run for either faction by being handed a different instance. Every per-bot
 * value lives in a parallel array indexed by bot id, so entry i of X, Y, HarvestState and the rest
 * all describe the same bot. Most arrays are supplied by the caller and kept by reference, so
 * reads and writes land in the caller's storage. The rest are allocated by the constructor, start
 * at zero or false and are reachable only through this object. The delegate properties route
 * collisions, neighbour lookups and registration moves to faction-specific code.
 */
using System;
using MyFourthGame.Game.CollisionSystem;
using MyFourthGame.Game.GameObjects;
using MyFourthGame.Engine.Simulation;

namespace MyFourthGame.Game.GameSystems
{
    /// <summary>
    /// Every property is get-only, so the array references and hooks cannot be swapped after
    /// construction, although array contents stay freely writable; BotStateDebugTimer is the one
    /// writable field.
    /// </summary>
    public sealed class CollectorMovementData
    {
        /// <summary>
        /// Set from the constructor argument and never checked against the hooks, so the faction
        /// value and the delegates only agree if the caller passes matching ones.
        /// </summary>
        public Faction Faction { get; }
        public string DebugPrefix { get; }
        public string DebugName { get; }

        /// <summary>
        /// Unlike the arrays, whose length is fixed when the object is built, this is read through
        /// the delegate on every call, so it follows the owner's current count.
        /// </summary>
        public Func<int> GetCount { get; }
        /// <summary>
        /// Maps a bot id to its entity object; the nullable return type means a caller has to
        /// handle an id that has no entity.
        /// </summary>
        public Func<int, BotEntityBase?> GetEntity { get; }
        /// <summary>
        /// The three resolvers take only a bot id and act on this faction's bot, so one call site
        /// resolves either side depending on which instance it holds.
        /// </summary>
        public CollectorOperation ResolveObstacleCollision { get; }
        public CollectorOperation ResolveStarCapture { get; }
        public CollectorOperation ResolveWorldAndStaticCollisions { get; }
        /// <summary>
        /// Neighbour queries by world position and radius, kept as two hooks so a bot can search
        /// its own side and the other side independently.
        /// </summary>
        public CollectorNearbyQuery GetNearbySameFactionBots { get; }
        public CollectorNearbyQuery GetNearbyOpposingFactionBots { get; }
        /// <summary>
        /// Both registration hooks receive the old and the new position, so a caller has to read X
        /// and Y before overwriting them and then pass both pairs.
        /// </summary>
        public CollectorPositionOperation MoveSpatialRegistration { get; }
        public CollectorPositionOperation MoveChunkRegistration { get; }

        /// <summary>
        /// Properties without an initializer hold arrays passed in by the caller and kept by
        /// reference; those marked default! are allocated by the constructor with MaxBots entries.
        /// All of them are indexed by the same bot id.
        /// </summary>
        public float[] X { get; }
        public float[] Y { get; }
        public float[] VX { get; }
        public float[] VY { get; }
        public float[] Width { get; }
        public float[] Height { get; }
        /// <summary>
        /// Held apart from HarvestStarIndex; nothing in this class keeps the two equal.
        /// </summary>
        public int[] TargetStarIndex { get; }
        public bool[] HasTarget { get; }
        public bool[] IsHarvesting { get; }
        public int[] HarvestStarIndex { get; }
        public float[] StarCargo { get; }
        public float[] StarCargoCapacity { get; }
        public HarvesterState[] HarvestState { get; }
        public int[] TargetBuildingIndex { get; }
        public float[] RetargetTimer { get; }
        public float[] FallbackTimer { get; }
        public float[] RetargetDelay { get; }
        public bool[] WaitingToRetarget { get; }
        /// <summary>
        /// The only public field and the only member that is not per bot: a single timer for the
        /// whole faction, writable by any code holding this object.
        /// </summary>
        public float BotStateDebugTimer;
        public bool[] IsMoving { get; }
        public bool[] IsTurning { get; }
        public byte[] RenderFrameIndex { get; }
        public byte[] DesiredFrameIndex { get; }
        public float[] TurnStepAccumulator { get; }
        /// <summary>
        /// The default! initializers only silence the nullable warning; the constructor body
        /// assigns each of these properties a fresh array, so none of them is null once
        /// construction finishes.
        /// </summary>
        public float[] MovementAcceleration { get; } = default!;
        public bool[] LevelXTurnLimitedStepActive { get; } = default!;
        public float[] LevelXTurnLimitedStepDirectionX { get; } = default!;
        public float[] LevelXTurnLimitedStepDirectionY { get; } = default!;
        public float[] LevelXTurnLimitedStepDistanceRemaining { get; } = default!;
        public float[] MovementBlockedTime { get; } = default!;
        public float[] MovementProgressAnchorX { get; } = default!;
        public float[] MovementProgressAnchorY { get; } = default!;
        public bool[] MovementProgressTracking { get; } = default!;
        public float[] MovementIntentDirectionX { get; } = default!;
        public float[] MovementIntentDirectionY { get; } = default!;
        public float[] MovementReverseDirectionX { get; } = default!;
        public float[] MovementReverseDirectionY { get; } = default!;
        public float[] MovementReverseDistanceRemaining { get; } = default!;
        public float[] MovementReversePauseTime { get; } = default!;
        public byte[] LevelXReverseRecoveryCount { get; } = default!;
        public float[] LevelXReverseRecoveryAnchorX { get; } = default!;
        public float[] LevelXReverseRecoveryAnchorY { get; } = default!;
        public bool[] LevelXReverseRecoveryTracking { get; } = default!;
        public float[] LevelXDispersalAnchorX { get; } = default!;
        public float[] LevelXDispersalAnchorY { get; } = default!;
        public float[] LevelXDispersalStuckTime { get; } = default!;
        public bool[] LevelXDispersalTracking { get; } = default!;
        public bool[] LevelXDispersalActive { get; } = default!;
        public sbyte[] LevelXDispersalTurnStep { get; } = default!;
        public byte[] LevelXDispersalDirection { get; } = default!;
        public byte[] LevelXDispersalAttempts { get; } = default!;
        public float[] LevelXDispersalDistanceRemaining { get; } = default!;
        public byte[] LevelXDispersalStartDirection { get; } = default!;
        public byte[] LevelXDispersalSearchOffset { get; } = default!;
        public byte[] LevelXDispersalSearchPhase { get; } = default!;
        public float[] LevelXDispersalTurnAccumulator { get; } = default!;
        public int[] LastRenderTerrainLevel { get; }
        public float[] TerrainBounceTimer { get; }
        public float[] RefinerySearchCooldown { get; }
        public float[] RefineryQueueRecheckTimer { get; }
        public long[] RefineryQueueTicket { get; }
        public float[] RefineryExitDirectionX { get; }
        public float[] RefineryExitDirectionY { get; }
        public float[] RefineryExitDistanceRemaining { get; }
        public bool[] HasReachedRefineryApproach { get; }
        public float[] HarvestReturnX { get; }
        public float[] HarvestReturnY { get; }
        public bool[] HasHarvestReturnLocation { get; }
        public bool[] HasReachedReturnField { get; }
        public bool[] IsLevel1Pathfinding { get; }
        public float[] Level1PathDistanceRemaining { get; }
        public float[] Level1PathDirectionX { get; }
        public float[] Level1PathDirectionY { get; }
        public byte[] Level1PathAttempt { get; }
        public byte[] Level1PathBaseDirection { get; }
        public byte[] Level1PathCurrentDirection { get; }
        public byte[] Level1PathDash { get; }
        public bool[] IsLevel2Pathfinding { get; }
        public sbyte[] Level2BoundarySide { get; }
        public bool[] IsLevel3Pathfinding { get; }
        public float[] Level3TargetX { get; }
        public float[] Level3TargetY { get; }
        /// <summary>
        /// The Level4 and Level6 state is allocated here rather than supplied, so it exists only in
        /// this object and is not visible to other holders of the pool arrays, such as the
        /// targeting data.
        /// </summary>
        public bool[] IsLevel4Pathfinding { get; } = default!;
        public float[] Level4TargetX { get; } = default!;
        public float[] Level4TargetY { get; } = default!;
        public byte[] Level4RotationOffset { get; } = default!;
        public float[] Level6CycleAnchorX { get; } = default!;
        public float[] Level6CycleAnchorY { get; } = default!;
        public float[] Level6CycleAnchorTargetDistance { get; } = default!;
        public float[] Level6CycleElapsedTime { get; } = default!;
        public byte[] Level6CycleRecoveryCount { get; } = default!;
        public bool[] Level6CycleTracking { get; } = default!;
        public float[] PushDX { get; }
        public float[] PushDY { get; }
        public float[] PushTimeRemaining { get; }
        public bool[] IsBeingPushed { get; }
        public bool[] PushFromPlacement { get; }
        /// <summary>
        /// Owned like the other default! arrays; they start at 0, so a reader sees the origin
        /// rather than the bot's position until something writes them.
        /// </summary>
        public float[] NextX { get; } = default!;
        public float[] NextY { get; } = default!;
        public float[] StuckTurnAnchorX { get; } = default!;
        public float[] StuckTurnAnchorY { get; } = default!;
        public float[] StuckTurnTime { get; } = default!;
        public bool[] StuckTurnTracking { get; } = default!;
        public float[] RefineryApproachAnchorX { get; } = default!;
        public float[] RefineryApproachAnchorY { get; } = default!;
        public float[] RefineryApproachBlockedTime { get; } = default!;
        public bool[] RefineryApproachTracking { get; } = default!;
        public bool[] MovedByLocalSeparation { get; } = default!;
        public bool[] MovedByPlacementPush { get; } = default!;
        /// <summary>
        /// One generator per data object, created with it and shared by every bot of the faction,
        /// so each draw advances a single sequence for all of them; the two faction objects draw
        /// from independent generators.
        /// </summary>
        public Random Random { get; } = new Random();
        /// <summary>
        /// Length of every array the constructor allocates; supplied arrays keep whatever length
        /// they came with, so an id used on both kinds must be below both lengths.
        /// </summary>
        public int MaxBots { get; }

        /// <summary>
        /// Stores each argument as given and then allocates the owned arrays; a null argument is
        /// stored as is and only throws when that property is later dereferenced.
        /// </summary>
        public CollectorMovementData(
            Faction faction,
            string debugPrefix,
            string debugName,
            int maxBots,
            Func<int> getCount,
            Func<int, BotEntityBase?> getEntity,
            CollectorOperation resolveObstacleCollision,
            CollectorOperation resolveStarCapture,
            CollectorOperation resolveWorldAndStaticCollisions,
            CollectorNearbyQuery getNearbySameFactionBots,
            CollectorNearbyQuery getNearbyOpposingFactionBots,
            CollectorPositionOperation moveSpatialRegistration,
            CollectorPositionOperation moveChunkRegistration,
            float[] x,
            float[] y,
            float[] vx,
            float[] vy,
            float[] width,
            float[] height,
            int[] targetStarIndex,
            bool[] hasTarget,
            bool[] isHarvesting,
            int[] harvestStarIndex,
            float[] starCargo,
            float[] starCargoCapacity,
            HarvesterState[] harvestState,
            int[] targetBuildingIndex,
            float[] retargetTimer,
            float[] fallbackTimer,
            float[] retargetDelay,
            bool[] waitingToRetarget,
            bool[] isMoving,
            bool[] isTurning,
            byte[] renderFrameIndex,
            byte[] desiredFrameIndex,
            float[] turnStepAccumulator,
            int[] lastRenderTerrainLevel,
            float[] terrainBounceTimer,
            float[] refinerySearchCooldown,
            float[] refineryQueueRecheckTimer,
            long[] refineryQueueTicket,
            float[] refineryExitDirectionX,
            float[] refineryExitDirectionY,
            float[] refineryExitDistanceRemaining,
            bool[] hasReachedRefineryApproach,
            float[] harvestReturnX,
            float[] harvestReturnY,
            bool[] hasHarvestReturnLocation,
            bool[] hasReachedReturnField,
            bool[] isLevel1Pathfinding,
            float[] level1PathDistanceRemaining,
            float[] level1PathDirectionX,
            float[] level1PathDirectionY,
            byte[] level1PathAttempt,
            byte[] level1PathBaseDirection,
            byte[] level1PathCurrentDirection,
            byte[] level1PathDash,
            bool[] isLevel2Pathfinding,
            sbyte[] level2BoundarySide,
            bool[] isLevel3Pathfinding,
            float[] level3TargetX,
            float[] level3TargetY,
            float[] pushDX,
            float[] pushDY,
            float[] pushTimeRemaining,
            bool[] isBeingPushed,
            bool[] pushFromPlacement)
        {
            // MaxBots is set first, but the allocations below read the maxBots parameter rather
            // than the property, so the order of these assignments does not matter.
            MaxBots = maxBots;
            Faction = faction;
            DebugPrefix = debugPrefix;
            DebugName = debugName;
            // The delegates are stored, not invoked, so construction reads nothing from the pools
            // beyond the values the caller already evaluated.
            GetCount = getCount;
            GetEntity = getEntity;
            ResolveObstacleCollision = resolveObstacleCollision;
            ResolveStarCapture = resolveStarCapture;
            ResolveWorldAndStaticCollisions = resolveWorldAndStaticCollisions;
            GetNearbySameFactionBots = getNearbySameFactionBots;
            GetNearbyOpposingFactionBots = getNearbyOpposingFactionBots;
            MoveSpatialRegistration = moveSpatialRegistration;
            MoveChunkRegistration = moveChunkRegistration;
            // Each assignment keeps the array reference only, so this object and the caller share
            // storage: a write to X[i] here is the same write as to the caller's array, and the
            // reverse.
            X = x;
            Y = y;
            VX = vx;
            VY = vy;
            Width = width;
            Height = height;
            TargetStarIndex = targetStarIndex;
            HasTarget = hasTarget;
            IsHarvesting = isHarvesting;
            HarvestStarIndex = harvestStarIndex;
            StarCargo = starCargo;
            StarCargoCapacity = starCargoCapacity;
            HarvestState = harvestState;
            TargetBuildingIndex = targetBuildingIndex;
            RetargetTimer = retargetTimer;
            FallbackTimer = fallbackTimer;
            RetargetDelay = retargetDelay;
            WaitingToRetarget = waitingToRetarget;
            IsMoving = isMoving;
            IsTurning = isTurning;
            RenderFrameIndex = renderFrameIndex;
            DesiredFrameIndex = desiredFrameIndex;
            TurnStepAccumulator = turnStepAccumulator;
            LastRenderTerrainLevel = lastRenderTerrainLevel;
            TerrainBounceTimer = terrainBounceTimer;
            RefinerySearchCooldown = refinerySearchCooldown;
            RefineryQueueRecheckTimer = refineryQueueRecheckTimer;
            RefineryQueueTicket = refineryQueueTicket;
            RefineryExitDirectionX = refineryExitDirectionX;
            RefineryExitDirectionY = refineryExitDirectionY;
            RefineryExitDistanceRemaining = refineryExitDistanceRemaining;
            HasReachedRefineryApproach = hasReachedRefineryApproach;
            HarvestReturnX = harvestReturnX;
            HarvestReturnY = harvestReturnY;
            HasHarvestReturnLocation = hasHarvestReturnLocation;
            HasReachedReturnField = hasReachedReturnField;
            IsLevel1Pathfinding = isLevel1Pathfinding;
            Level1PathDistanceRemaining = level1PathDistanceRemaining;
            Level1PathDirectionX = level1PathDirectionX;
            Level1PathDirectionY = level1PathDirectionY;
            Level1PathAttempt = level1PathAttempt;
            Level1PathBaseDirection = level1PathBaseDirection;
            Level1PathCurrentDirection = level1PathCurrentDirection;
            Level1PathDash = level1PathDash;
            IsLevel2Pathfinding = isLevel2Pathfinding;
            Level2BoundarySide = level2BoundarySide;
            IsLevel3Pathfinding = isLevel3Pathfinding;
            Level3TargetX = level3TargetX;
            Level3TargetY = level3TargetY;
            PushDX = pushDX;
            PushDY = pushDY;
            PushTimeRemaining = pushTimeRemaining;
            IsBeingPushed = isBeingPushed;
            PushFromPlacement = pushFromPlacement;
            // Each owned array gets maxBots entries that the runtime sets to 0 or false, so every
            // bot starts with tracking flags off and counters at zero; a maxBots of 0 gives empty
            // arrays and a negative value makes the allocation throw.
            IsLevel4Pathfinding = new bool[maxBots];
            Level4TargetX = new float[maxBots];
            Level4TargetY = new float[maxBots];
            Level4RotationOffset = new byte[maxBots];
            Level6CycleAnchorX = new float[maxBots];
            Level6CycleAnchorY = new float[maxBots];
            Level6CycleAnchorTargetDistance = new float[maxBots];
            Level6CycleElapsedTime = new float[maxBots];
            Level6CycleRecoveryCount = new byte[maxBots];
            Level6CycleTracking = new bool[maxBots];
            NextX = new float[maxBots];
            NextY = new float[maxBots];
            // With maxBots at 50000, these 54 allocations take about 7.8 MB per object: 34 float
            // arrays at 200,000 bytes each plus 20 arrays of one-byte elements at 50,000 bytes
            // each.
            MovementAcceleration = new float[maxBots];
            LevelXTurnLimitedStepActive = new bool[maxBots];
            LevelXTurnLimitedStepDirectionX = new float[maxBots];
            LevelXTurnLimitedStepDirectionY = new float[maxBots];
            LevelXTurnLimitedStepDistanceRemaining = new float[maxBots];
            MovementBlockedTime = new float[maxBots];
            MovementProgressAnchorX = new float[maxBots];
            MovementProgressAnchorY = new float[maxBots];
            MovementProgressTracking = new bool[maxBots];
            MovementIntentDirectionX = new float[maxBots];
            MovementIntentDirectionY = new float[maxBots];
            MovementReverseDirectionX = new float[maxBots];
            MovementReverseDirectionY = new float[maxBots];
            MovementReverseDistanceRemaining = new float[maxBots];
            MovementReversePauseTime = new float[maxBots];
            LevelXReverseRecoveryCount = new byte[maxBots];
            LevelXReverseRecoveryAnchorX = new float[maxBots];
            LevelXReverseRecoveryAnchorY = new float[maxBots];
            LevelXReverseRecoveryTracking = new bool[maxBots];
            LevelXDispersalAnchorX = new float[maxBots];
            LevelXDispersalAnchorY = new float[maxBots];
            LevelXDispersalStuckTime = new float[maxBots];
            LevelXDispersalTracking = new bool[maxBots];
            LevelXDispersalActive = new bool[maxBots];
            LevelXDispersalTurnStep = new sbyte[maxBots];
            LevelXDispersalDirection = new byte[maxBots];
            LevelXDispersalAttempts = new byte[maxBots];
            LevelXDispersalDistanceRemaining = new float[maxBots];
            LevelXDispersalStartDirection = new byte[maxBots];
            LevelXDispersalSearchOffset = new byte[maxBots];
            LevelXDispersalSearchPhase = new byte[maxBots];
            LevelXDispersalTurnAccumulator = new float[maxBots];
            StuckTurnAnchorX = new float[maxBots];
            StuckTurnAnchorY = new float[maxBots];
            StuckTurnTime = new float[maxBots];
            StuckTurnTracking = new bool[maxBots];
            RefineryApproachAnchorX = new float[maxBots];
            RefineryApproachAnchorY = new float[maxBots];
            RefineryApproachBlockedTime = new float[maxBots];
            RefineryApproachTracking = new bool[maxBots];
            // Kept apart from the supplied PushFromPlacement array: that one is shared with the
            // pool, while these two are visible only through this object.
            MovedByLocalSeparation = new bool[maxBots];
            MovedByPlacementPush = new bool[maxBots];
        }
    }
}
