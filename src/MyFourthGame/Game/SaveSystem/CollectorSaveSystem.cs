/*
 * Snapshots the hostile and friendly collector pools into per-slot save records, plus one
 * movement-runtime block for each faction, and writes such records back on load. The pools keep
 * per-unit state in parallel arrays indexed by slot. Capture walks slots 0 to Count-1, checks each
 * façade against its slot and the live world, and copies every array entry. Loading runs in a
 * fixed order: validate both factions against the saved star and building data, tear down both
 * pools and their grid and chunk registrations, then rebuild each faction's façades, arrays,
 * movement data and spatial registrations. Restoring requires both pools to be empty first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Simulation;
using MyFourthGame.Game.GameObjects;
using MyFourthGame.Game.GameSystems;

namespace MyFourthGame.Game.SaveSystem
{
    /// <summary>
    /// Holds no state of its own. Every method reads or writes shared static structures: the two
    /// collector pools, the per-faction movement data, Core's bot and building lists, SpatialGrid
    /// and ChunkSystem. No method takes a lock on any of them.
    /// </summary>
    public static class CollectorSaveSystem
    {
        /// <summary>
        /// Builds a snapshot of hostile slots 0 to Count-1 only; entries past Count are never
        /// saved. Each slot is checked and validated as it is copied, so the first bad slot throws
        /// and no partial result is returned. The movement runtime is captured last with the same
        /// count, which keeps every saved movement array exactly Count long, as
        /// ValidateRuntimeArray later demands on load.
        /// </summary>
        public static CollectorPoolSaveData CaptureHostileCollectors()
        {
            int count = BotCollectorPool.Count;

            // The 50000 bound matches the MaxBots value written into the result and the
            // expectedMaxBots used during restore validation. A count outside 0..50000 means the
            // live pool is inconsistent, so capture throws instead of producing a save that could
            // never pass restore validation.
            if (count < 0 || count > 50000)
                throw new InvalidOperationException(
                    $"Hostile collector count {count} is outside the valid pool range.");

            // The slot array is sized to the live count, so a pool with Count 0 yields an empty,
            // non-null Slots array, which is the shape restore validation expects for an empty
            // faction.
            CollectorSlotSaveData[] slots = new CollectorSlotSaveData[count];

            for (int i = 0; i < count; i++)
            {
                // Instances holds the reference-type façade for each slot, while the numeric state
                // lives in the pool's parallel arrays read below. Both must agree on the slot
                // index for the snapshot to describe one unit per slot.
                BotCollector bot = BotCollectorPool.Instances[i];

                if (bot == null)
                    throw new InvalidOperationException(
                        $"Hostile collector pool slot {i} has no façade instance.");

                // PoolId must equal the slot index because restore rebuilds each façade with
                // PoolId set to its slot. A mismatch would mean the saved array values and the
                // saved identity describe different units.
                if (bot.PoolId != i)
                    throw new InvalidOperationException(
                        $"Hostile collector pool slot {i} contains façade PoolId {bot.PoolId}.");

                // BotId is the identity that restore passes to the BotCollector constructor and
                // the key used for the duplicate checks within and across factions, so a blank or
                // whitespace-only ID is rejected at capture rather than producing a save that
                // restore validation would refuse.
                if (string.IsNullOrWhiteSpace(bot.BotId))
                    throw new InvalidOperationException(
                        $"Hostile collector pool slot {i} has no persistent BotId.");

                // Each memory list is copied with ToArray, so the save holds its own arrays. If
                // Memory or any of its lists is null, an empty array is stored instead, which
                // RestoreBotMemory turns back into an empty list. Behaviour and harvest state are
                // narrowed to bytes because the record stores them that way; restore casts them
                // back only after Enum.IsDefined accepts them.
                slots[i] = new CollectorSlotSaveData
                {
                    BotId = bot.BotId,

                    MemoryEvents = bot.Entity.Memory?.Events?.ToArray() ?? Array.Empty<string>(),
                    MemoryStats = bot.Entity.Memory?.Stats?.ToArray() ?? Array.Empty<string>(),
                    MemoryEnvironment = bot.Entity.Memory?.Environment?.ToArray() ?? Array.Empty<string>(),

                    X = BotCollectorPool.X[i],
                    Y = BotCollectorPool.Y[i],
                    VelocityX = BotCollectorPool.VX[i],
                    VelocityY = BotCollectorPool.VY[i],

                    Width = BotCollectorPool.Width[i],
                    Height = BotCollectorPool.Height[i],
                    Speed = BotCollectorPool.Speed[i],

                    TargetId = BotCollectorPool.TargetId[i],
                    State = BotCollectorPool.State[i],
                    Visible = BotCollectorPool.Visible[i],

                    Health = BotCollectorPool.Health[i],
                    MaximumHealth = BotCollectorPool.MaxHealth[i],
                    AttackCooldown = BotCollectorPool.AttackCooldown[i],
                    BasicBehaviour = (byte)BotCollectorPool.BasicBehaviour[i],

                    TargetStarIndex = BotCollectorPool.TargetStarIndex[i],
                    HasTarget = BotCollectorPool.HasTarget[i],
                    IsHarvesting = BotCollectorPool.IsHarvesting[i],
                    HarvestStarIndex = BotCollectorPool.HarvestStarIndex[i],
                    StarCargo = BotCollectorPool.StarCargo[i],
                    StarCargoCapacity = BotCollectorPool.StarCargoCapacity[i],
                    HarvestState = (byte)BotCollectorPool.HarvestState[i],

                    TargetBuildingIndex = BotCollectorPool.TargetBuildingIndex[i],

                    RetargetTimer = BotCollectorPool.RetargetTimer[i],
                    FallbackTimer = BotCollectorPool.FallbackTimer[i],
                    GlobalScanUsedThisWindow = BotCollectorPool.GlobalScanUsedThisWindow[i],
                    RetargetDelay = BotCollectorPool.RetargetDelay[i],
                    WaitingToRetarget = BotCollectorPool.WaitingToRetarget[i],

                    IsMoving = BotCollectorPool.IsMoving[i],
                    IsTurning = BotCollectorPool.IsTurning[i],
                    RenderFrameIndex = BotCollectorPool.RenderFrameIndex[i],
                    DesiredFrameIndex = BotCollectorPool.DesiredFrameIndex[i],
                    TurnStepAccumulator = BotCollectorPool.TurnStepAccumulator[i],
                    LastRenderTerrainLevel = BotCollectorPool.LastRenderTerrainLevel[i],
                    TerrainBounceTimer = BotCollectorPool.TerrainBounceTimer[i],
                    VisionRadius = BotCollectorPool.VisionRadius[i],

                    RefinerySearchCooldown = BotCollectorPool.RefinerySearchCooldown[i],
                    RefineryQueueRecheckTimer = BotCollectorPool.RefineryQueueRecheckTimer[i],
                    RefineryQueueTicket = BotCollectorPool.RefineryQueueTicket[i],

                    RefineryExitDirectionX = BotCollectorPool.RefineryExitDirectionX[i],
                    RefineryExitDirectionY = BotCollectorPool.RefineryExitDirectionY[i],
                    RefineryExitDistanceRemaining = BotCollectorPool.RefineryExitDistanceRemaining[i],
                    HasReachedRefineryApproach = BotCollectorPool.HasReachedRefineryApproach[i],

                    HarvestReturnX = BotCollectorPool.HarvestReturnX[i],
                    HarvestReturnY = BotCollectorPool.HarvestReturnY[i],
                    HasHarvestReturnLocation = BotCollectorPool.HasHarvestReturnLocation[i],
                    HasReachedReturnField = BotCollectorPool.HasReachedReturnField[i],

                    IsLevel1Pathfinding = BotCollectorPool.IsLevel1Pathfinding[i],
                    Level1PathDistanceRemaining = BotCollectorPool.Level1PathDistanceRemaining[i],
                    Level1PathDirectionX = BotCollectorPool.Level1PathDirectionX[i],
                    Level1PathDirectionY = BotCollectorPool.Level1PathDirectionY[i],
                    Level1PathAttempt = BotCollectorPool.Level1PathAttempt[i],
                    Level1PathBaseDirection = BotCollectorPool.Level1PathBaseDirection[i],
                    Level1PathCurrentDirection = BotCollectorPool.Level1PathCurrentDirection[i],
                    Level1PathDash = BotCollectorPool.Level1PathDash[i],

                    IsLevel2Pathfinding = BotCollectorPool.IsLevel2Pathfinding[i],
                    Level2BoundarySide = BotCollectorPool.Level2BoundarySide[i],

                    IsLevel3Pathfinding = BotCollectorPool.IsLevel3Pathfinding[i],
                    Level3TargetX = BotCollectorPool.Level3TargetX[i],
                    Level3TargetY = BotCollectorPool.Level3TargetY[i],

                    PushDirectionX = BotCollectorPool.PushDX[i],
                    PushDirectionY = BotCollectorPool.PushDY[i],
                    PushTimeRemaining = BotCollectorPool.PushTimeRemaining[i],
                    IsBeingPushed = BotCollectorPool.IsBeingPushed[i],
                    PushFromPlacement = BotCollectorPool.PushFromPlacement[i]
                };

                // These checks run against the live StarPool and Core.BuildingsList, not against
                // saved data, so a snapshot is produced only when every star and building
                // reference is valid in the current world at the moment of capture.
                ValidateCollectorRelationships(slots[i], i, "Hostile");
                ValidateHostileBehaviour(slots[i], i);
            }

            // MaxBots is written as 50000 so that ValidateCollectorPoolRestoreData can reject a
            // save whose recorded capacity differs from the 50000 it expects.
            return new CollectorPoolSaveData
            {
                MaxBots = 50000,
                Count = count,
                Slots = slots,
                MovementRuntime = CaptureMovementRuntime(
                    CollectorMovementFactions.Hostile,
                    count)
            };
        }

        /// <summary>
        /// Mirrors CaptureHostileCollectors for the friendly pool. The only differences are the
        /// pool and façade types, the FriendlyBasicBehaviour array being saved into the shared
        /// BasicBehaviour field, and behaviour validation against FriendlyBotBehaviour. Any change
        /// to the saved field set has to be made in both capture methods and in both slot-restore
        /// methods.
        /// </summary>
        public static CollectorPoolSaveData CaptureFriendlyCollectors()
        {
            int count = FriendlyBotCollectorPool.Count;

            if (count < 0 || count > 50000)
                throw new InvalidOperationException(
                    $"Friendly collector count {count} is outside the valid pool range.");

            CollectorSlotSaveData[] slots = new CollectorSlotSaveData[count];

            for (int i = 0; i < count; i++)
            {
                FriendlyBotCollector bot = FriendlyBotCollectorPool.Instances[i];

                if (bot == null)
                    throw new InvalidOperationException(
                        $"Friendly collector pool slot {i} has no façade instance.");

                if (bot.PoolId != i)
                    throw new InvalidOperationException(
                        $"Friendly collector pool slot {i} contains façade PoolId {bot.PoolId}.");

                if (string.IsNullOrWhiteSpace(bot.BotId))
                    throw new InvalidOperationException(
                        $"Friendly collector pool slot {i} has no persistent BotId.");

                // The same record type serves both factions, so whether the BasicBehaviour byte is
                // read as BotBehaviour or FriendlyBotBehaviour depends only on which pool's save
                // data holds it.
                slots[i] = new CollectorSlotSaveData
                {
                    BotId = bot.BotId,

                    MemoryEvents = bot.Entity.Memory?.Events?.ToArray() ?? Array.Empty<string>(),
                    MemoryStats = bot.Entity.Memory?.Stats?.ToArray() ?? Array.Empty<string>(),
                    MemoryEnvironment = bot.Entity.Memory?.Environment?.ToArray() ?? Array.Empty<string>(),

                    X = FriendlyBotCollectorPool.X[i],
                    Y = FriendlyBotCollectorPool.Y[i],
                    VelocityX = FriendlyBotCollectorPool.VX[i],
                    VelocityY = FriendlyBotCollectorPool.VY[i],

                    Width = FriendlyBotCollectorPool.Width[i],
                    Height = FriendlyBotCollectorPool.Height[i],
                    Speed = FriendlyBotCollectorPool.Speed[i],

                    TargetId = FriendlyBotCollectorPool.TargetId[i],
                    State = FriendlyBotCollectorPool.State[i],
                    Visible = FriendlyBotCollectorPool.Visible[i],

                    Health = FriendlyBotCollectorPool.Health[i],
                    MaximumHealth = FriendlyBotCollectorPool.MaxHealth[i],
                    AttackCooldown = FriendlyBotCollectorPool.AttackCooldown[i],
                    BasicBehaviour = (byte)FriendlyBotCollectorPool.FriendlyBasicBehaviour[i],

                    TargetStarIndex = FriendlyBotCollectorPool.TargetStarIndex[i],
                    HasTarget = FriendlyBotCollectorPool.HasTarget[i],
                    IsHarvesting = FriendlyBotCollectorPool.IsHarvesting[i],
                    HarvestStarIndex = FriendlyBotCollectorPool.HarvestStarIndex[i],
                    StarCargo = FriendlyBotCollectorPool.StarCargo[i],
                    StarCargoCapacity = FriendlyBotCollectorPool.StarCargoCapacity[i],
                    HarvestState = (byte)FriendlyBotCollectorPool.HarvestState[i],

                    TargetBuildingIndex = FriendlyBotCollectorPool.TargetBuildingIndex[i],

                    RetargetTimer = FriendlyBotCollectorPool.RetargetTimer[i],
                    FallbackTimer = FriendlyBotCollectorPool.FallbackTimer[i],
                    GlobalScanUsedThisWindow = FriendlyBotCollectorPool.GlobalScanUsedThisWindow[i],
                    RetargetDelay = FriendlyBotCollectorPool.RetargetDelay[i],
                    WaitingToRetarget = FriendlyBotCollectorPool.WaitingToRetarget[i],

                    IsMoving = FriendlyBotCollectorPool.IsMoving[i],
                    IsTurning = FriendlyBotCollectorPool.IsTurning[i],
                    RenderFrameIndex = FriendlyBotCollectorPool.RenderFrameIndex[i],
                    DesiredFrameIndex = FriendlyBotCollectorPool.DesiredFrameIndex[i],
                    TurnStepAccumulator = FriendlyBotCollectorPool.TurnStepAccumulator[i],
                    LastRenderTerrainLevel = FriendlyBotCollectorPool.LastRenderTerrainLevel[i],
                    TerrainBounceTimer = FriendlyBotCollectorPool.TerrainBounceTimer[i],
                    VisionRadius = FriendlyBotCollectorPool.VisionRadius[i],

                    RefinerySearchCooldown = FriendlyBotCollectorPool.RefinerySearchCooldown[i],
                    RefineryQueueRecheckTimer = FriendlyBotCollectorPool.RefineryQueueRecheckTimer[i],
                    RefineryQueueTicket = FriendlyBotCollectorPool.RefineryQueueTicket[i],

                    RefineryExitDirectionX = FriendlyBotCollectorPool.RefineryExitDirectionX[i],
                    RefineryExitDirectionY = FriendlyBotCollectorPool.RefineryExitDirectionY[i],
                    RefineryExitDistanceRemaining = FriendlyBotCollectorPool.RefineryExitDistanceRemaining[i],
                    HasReachedRefineryApproach = FriendlyBotCollectorPool.HasReachedRefineryApproach[i],

                    HarvestReturnX = FriendlyBotCollectorPool.HarvestReturnX[i],
                    HarvestReturnY = FriendlyBotCollectorPool.HarvestReturnY[i],
                    HasHarvestReturnLocation = FriendlyBotCollectorPool.HasHarvestReturnLocation[i],
                    HasReachedReturnField = FriendlyBotCollectorPool.HasReachedReturnField[i],

                    IsLevel1Pathfinding = FriendlyBotCollectorPool.IsLevel1Pathfinding[i],
                    Level1PathDistanceRemaining = FriendlyBotCollectorPool.Level1PathDistanceRemaining[i],
                    Level1PathDirectionX = FriendlyBotCollectorPool.Level1PathDirectionX[i],
                    Level1PathDirectionY = FriendlyBotCollectorPool.Level1PathDirectionY[i],
                    Level1PathAttempt = FriendlyBotCollectorPool.Level1PathAttempt[i],
                    Level1PathBaseDirection = FriendlyBotCollectorPool.Level1PathBaseDirection[i],
                    Level1PathCurrentDirection = FriendlyBotCollectorPool.Level1PathCurrentDirection[i],
                    Level1PathDash = FriendlyBotCollectorPool.Level1PathDash[i],

                    IsLevel2Pathfinding = FriendlyBotCollectorPool.IsLevel2Pathfinding[i],
                    Level2BoundarySide = FriendlyBotCollectorPool.Level2BoundarySide[i],

                    IsLevel3Pathfinding = FriendlyBotCollectorPool.IsLevel3Pathfinding[i],
                    Level3TargetX = FriendlyBotCollectorPool.Level3TargetX[i],
                    Level3TargetY = FriendlyBotCollectorPool.Level3TargetY[i],

                    PushDirectionX = FriendlyBotCollectorPool.PushDX[i],
                    PushDirectionY = FriendlyBotCollectorPool.PushDY[i],
                    PushTimeRemaining = FriendlyBotCollectorPool.PushTimeRemaining[i],
                    IsBeingPushed = FriendlyBotCollectorPool.IsBeingPushed[i],
                    PushFromPlacement = FriendlyBotCollectorPool.PushFromPlacement[i]
                };

                // Friendly slots get the same star, building, dimension, health, cargo and
                // harvest-state checks as hostile ones; only the behaviour enum differs.
                ValidateCollectorRelationships(slots[i], i, "Friendly");
                ValidateFriendlyBehaviour(slots[i], i);
            }

            // The friendly movement runtime is captured with the friendly count, so its arrays
            // line up one-to-one with Slots.
            return new CollectorPoolSaveData
            {
                MaxBots = 50000,
                Count = count,
                Slots = slots,
                MovementRuntime = CaptureMovementRuntime(
                    CollectorMovementFactions.Friendly,
                    count)
            };
        }

        /// <summary>
        /// Copies the first count entries of each per-unit movement array into new arrays, so the
        /// snapshot shares no storage with the live buffers and every saved array is exactly count
        /// long. With count 0 every array is empty. BotStateDebugTimer is a single faction-wide
        /// value rather than a per-unit array and is copied as is.
        /// </summary>
        private static CollectorMovementRuntimeSaveData CaptureMovementRuntime(
            CollectorMovementData movementData,
            int count)
        {
            // A missing movement block is an error during capture, whereas
            // ClearMovementRuntimeForLoad simply skips a null block.
            if (movementData == null)
                throw new ArgumentNullException(nameof(movementData));

            return new CollectorMovementRuntimeSaveData
            {
                IsLevel4Pathfinding = CopyLiveRange(movementData.IsLevel4Pathfinding, count),
                Level4TargetX = CopyLiveRange(movementData.Level4TargetX, count),
                Level4TargetY = CopyLiveRange(movementData.Level4TargetY, count),
                Level4RotationOffset = CopyLiveRange(movementData.Level4RotationOffset, count),

                NextX = CopyLiveRange(movementData.NextX, count),
                NextY = CopyLiveRange(movementData.NextY, count),

                StuckTurnAnchorX = CopyLiveRange(movementData.StuckTurnAnchorX, count),
                StuckTurnAnchorY = CopyLiveRange(movementData.StuckTurnAnchorY, count),
                StuckTurnTime = CopyLiveRange(movementData.StuckTurnTime, count),
                StuckTurnTracking = CopyLiveRange(movementData.StuckTurnTracking, count),

                RefineryApproachAnchorX = CopyLiveRange(movementData.RefineryApproachAnchorX, count),
                RefineryApproachAnchorY = CopyLiveRange(movementData.RefineryApproachAnchorY, count),
                RefineryApproachBlockedTime = CopyLiveRange(movementData.RefineryApproachBlockedTime, count),
                RefineryApproachTracking = CopyLiveRange(movementData.RefineryApproachTracking, count),

                MovedByLocalSeparation = CopyLiveRange(movementData.MovedByLocalSeparation, count),
                MovedByPlacementPush = CopyLiveRange(movementData.MovedByPlacementPush, count),

                BotStateDebugTimer = movementData.BotStateDebugTimer
            };
        }

        /// <summary>
        /// Capture-time consistency check of one slot against the current world. Indices use -1 for
        /// "no reference", and the upper bounds come from the live StarPool capacity and the live
        /// building count. Example: with a StarPool capacity of 100, TargetStarIndex may be -1
        /// through 99, and 100 throws.
        /// </summary>
        private static void ValidateCollectorRelationships(
            CollectorSlotSaveData savedSlot,
            int botId,
            string factionName)
        {
            if (savedSlot.TargetStarIndex < -1 ||
                savedSlot.TargetStarIndex >= StarPool.Capacity)
            {
                throw new InvalidOperationException(
                    $"{factionName} collector {botId} contains invalid target StarPool index {savedSlot.TargetStarIndex}.");
            }

            if (savedSlot.HarvestStarIndex < -1 ||
                savedSlot.HarvestStarIndex >= StarPool.Capacity)
            {
                throw new InvalidOperationException(
                    $"{factionName} collector {botId} contains invalid harvest StarPool index {savedSlot.HarvestStarIndex}.");
            }

            // An in-range index is not enough when the flag is set: HasTarget true requires a
            // non-negative index whose StarPool slot is currently active. HasTarget false with any
            // in-range index passes, even an index pointing at an inactive star.
            if (savedSlot.HasTarget &&
                (savedSlot.TargetStarIndex < 0 ||
                 !StarPool.GetActive(savedSlot.TargetStarIndex)))
            {
                throw new InvalidOperationException(
                    $"{factionName} collector {botId} claims an active target but references inactive StarPool slot {savedSlot.TargetStarIndex}.");
            }

            // Same rule for harvesting: IsHarvesting true together with HarvestStarIndex -1, or
            // with a slot that StarPool reports as inactive, throws.
            if (savedSlot.IsHarvesting &&
                (savedSlot.HarvestStarIndex < 0 ||
                 !StarPool.GetActive(savedSlot.HarvestStarIndex)))
            {
                throw new InvalidOperationException(
                    $"{factionName} collector {botId} claims active harvesting but references inactive StarPool slot {savedSlot.HarvestStarIndex}.");
            }

            // -1 means no building target. Any index from 0 to BuildingsList.Count-1 is accepted
            // here without looking at that building's state. Restore validation additionally
            // requires the saved building to exist and not be destroyed.
            if (savedSlot.TargetBuildingIndex < -1 ||
                savedSlot.TargetBuildingIndex >= Core.BuildingsList.Count)
            {
                throw new InvalidOperationException(
                    $"{factionName} collector {botId} contains invalid target building index {savedSlot.TargetBuildingIndex}.");
            }

            // Zero or negative sizes are rejected. Health must lie in 0..MaximumHealth and cargo
            // in 0..StarCargoCapacity, so a cargo of 50 with capacity 50 passes, while 51 with
            // capacity 50 throws.
            if (savedSlot.Width <= 0f || savedSlot.Height <= 0f)
            {
                throw new InvalidOperationException(
                    $"{factionName} collector {botId} has invalid dimensions.");
            }

            if (savedSlot.Health < 0f ||
                savedSlot.MaximumHealth < 0f ||
                savedSlot.Health > savedSlot.MaximumHealth)
            {
                throw new InvalidOperationException(
                    $"{factionName} collector {botId} has invalid health state.");
            }

            if (savedSlot.StarCargo < 0f ||
                savedSlot.StarCargoCapacity < 0f ||
                savedSlot.StarCargo > savedSlot.StarCargoCapacity)
            {
                throw new InvalidOperationException(
                    $"{factionName} collector {botId} has invalid cargo state.");
            }

            // The range test runs before the byte cast so that a value outside 0..255 cannot wrap
            // into a declared member. Enum.IsDefined then requires the byte to be one of
            // HarvesterState's declared values.
            if (savedSlot.HarvestState < 0 ||
                savedSlot.HarvestState > byte.MaxValue ||
                !Enum.IsDefined(typeof(HarvesterState), (byte)savedSlot.HarvestState))
            {
                throw new InvalidOperationException(
                    $"{factionName} collector {botId} contains invalid harvester state {savedSlot.HarvestState}.");
            }
        }

        /// <summary>
        /// Capture-time behaviour check for hostile slots: the stored byte must name a declared
        /// BotBehaviour member. It is separate from the friendly check because the two factions use
        /// different behaviour enums in the same field.
        /// </summary>
        private static void ValidateHostileBehaviour(
            CollectorSlotSaveData savedSlot,
            int botId)
        {
            if (savedSlot.BasicBehaviour < 0 ||
                savedSlot.BasicBehaviour > byte.MaxValue ||
                !Enum.IsDefined(typeof(BotBehaviour), (byte)savedSlot.BasicBehaviour))
            {
                throw new InvalidOperationException(
                    $"Hostile collector {botId} contains invalid behaviour {savedSlot.BasicBehaviour}.");
            }
        }

        /// <summary>
        /// Friendly counterpart of ValidateHostileBehaviour, checking the byte against
        /// FriendlyBotBehaviour instead.
        /// </summary>
        private static void ValidateFriendlyBehaviour(
            CollectorSlotSaveData savedSlot,
            int botId)
        {
            if (savedSlot.BasicBehaviour < 0 ||
                savedSlot.BasicBehaviour > byte.MaxValue ||
                !Enum.IsDefined(typeof(FriendlyBotBehaviour), (byte)savedSlot.BasicBehaviour))
            {
                throw new InvalidOperationException(
                    $"Friendly collector {botId} contains invalid behaviour {savedSlot.BasicBehaviour}.");
            }
        }

        /// <summary>
        /// Checks both factions' save data before anything in the live world is touched. Each pool
        /// is checked on its own first: structure, capacity, unique BotIds, per-slot values and
        /// movement arrays. BotIds are then compared across pools so that no unit identity is
        /// restored into both factions. Star and building references are resolved only against the
        /// saved star and building data passed in, never against the live StarPool or building
        /// list.
        /// </summary>
        public static void ValidateRestoreData(
            CollectorPoolSaveData hostileSaveData,
            CollectorPoolSaveData friendlySaveData,
            StarPoolSaveData starSaveData,
            BuildingSaveData[] savedBuildings)
        {
            // Both capacities are fixed at 50000 to match the MaxBots written during capture. The
            // behaviour type tells the slot check which enum the stored behaviour byte must belong
            // to.
            ValidateCollectorPoolRestoreData(
                hostileSaveData,
                starSaveData,
                savedBuildings,
                50000,
                "Hostile",
                typeof(BotBehaviour));

            ValidateCollectorPoolRestoreData(
                friendlySaveData,
                starSaveData,
                savedBuildings,
                50000,
                "Friendly",
                typeof(FriendlyBotBehaviour));

            // Ordinal comparison means two IDs clash only when their characters are identical, so
            // "A1" and "a1" are treated as distinct.
            HashSet<string> hostileBotIds =
                new HashSet<string>(StringComparer.Ordinal);

            // Reaching this loop means both pool checks passed. Slots is therefore non-null and
            // exactly Count long, and every entry has a non-blank BotId that is unique within its
            // own faction.
            for (int i = 0; i < hostileSaveData.Count; i++)
                hostileBotIds.Add(hostileSaveData.Slots[i].BotId);

            for (int friendlyIndex = 0;
                friendlyIndex < friendlySaveData.Count;
                friendlyIndex++)
            {
                string friendlyBotId =
                    friendlySaveData.Slots[friendlyIndex].BotId;

                // A single shared ID rejects the whole load. Each friendly ID is looked up in the
                // hostile set, so the work grows with the sum of the two counts rather than their
                // product.
                if (hostileBotIds.Contains(friendlyBotId))
                {
                    throw new InvalidOperationException(
                        $"Collector BotId `{friendlyBotId}` appears in both hostile and friendly saved pools.");
                }
            }
        }

        /// <summary>
        /// Tears down both factions: slot references, spatial-grid and chunk registrations, Core's
        /// bot lists, pool counts, and then every per-unit movement array. The pools are cleared
        /// before the movement data.
        /// </summary>
        public static void ClearCollectorsForLoad()
        {
            ClearHostileCollectorsForLoad();
            ClearFriendlyCollectorsForLoad();
            ClearMovementRuntimeForLoad(CollectorMovementFactions.Hostile);
            ClearMovementRuntimeForLoad(CollectorMovementFactions.Friendly);

            // All four values are checked because the restore methods refuse to run unless both
            // pool counts and both Core lists are empty.
            if (BotCollectorPool.Count != 0 ||
                FriendlyBotCollectorPool.Count != 0 ||
                Core.BotsList.Count != 0 ||
                Core.FriendlyBotsList.Count != 0)
            {
                throw new InvalidOperationException(
                    "Collector teardown did not leave both faction pools completely empty.");
            }
        }

        /// <summary>
        /// Rebuilds the hostile pool from one faction's save data. It requires an empty pool and an
        /// empty Core.BotsList, which ClearCollectorsForLoad provides. Called on its own, it
        /// performs only the structural checks below and not the star, building and value
        /// validation of ValidateRestoreData; RestoreCollectors and ReplaceCollectorsForLoad run
        /// both.
        /// </summary>
        public static void RestoreHostileCollectors(
            CollectorPoolSaveData saveData)
        {
            if (saveData == null)
                throw new ArgumentNullException(nameof(saveData));

            if (BotCollectorPool.Count != 0 || Core.BotsList.Count != 0)
            {
                throw new InvalidOperationException(
                    "Hostile collectors must be cleared before saved hostile collector state is restored.");
            }

            // Repeating the structural check means this method never indexes past Slots or past
            // the pool capacity, even when it is called directly. Slots must hold exactly Count
            // entries.
            if (saveData.Count < 0 ||
                saveData.Count > 50000 ||
                saveData.Slots == null ||
                saveData.Slots.Length != saveData.Count)
            {
                throw new InvalidOperationException(
                    "Saved hostile collector pool structure is invalid.");
            }

            // Every Instances entry is nulled, including those beyond the saved count, so no
            // façade from before the load remains in a slot that this restore does not fill.
            Array.Clear(
                BotCollectorPool.Instances,
                0,
                BotCollectorPool.Instances.Length);

            for (int i = 0; i < saveData.Count; i++)
            {
                CollectorSlotSaveData savedSlot = saveData.Slots[i];

                // A null slot throws partway through. When the call comes through
                // RestoreCollectors, ValidateRestoreData has already rejected null slots.
                if (savedSlot == null)
                    throw new InvalidOperationException(
                        $"Saved hostile collector slot {i} is missing.");

                // Each façade is built from the saved BotId and bound to slot i, matching the rule
                // checked at capture that PoolId equals the slot index.
                BotCollector bot = new BotCollector(savedSlot.BotId)
                {
                    PoolId = i
                };

                // Memory goes onto the fresh façade's container, then the pool arrays for slot i
                // are written. The façade is then stored in Instances and appended to
                // Core.BotsList, so list order follows slot order.
                RestoreBotMemory(bot.Entity.Memory, savedSlot);
                RestoreHostilePoolSlot(i, savedSlot, bot);

                BotCollectorPool.Instances[i] = bot;
                Core.BotsList.Add(bot);
            }

            // Count is set only after every slot has been written. The movement runtime is
            // restored with that same count, so its arrays cover exactly the live slots and hold
            // zeros beyond them.
            BotCollectorPool.Count = saveData.Count;
            RestoreMovementRuntime(
                CollectorMovementFactions.Hostile,
                saveData.MovementRuntime,
                saveData.Count);

            // In this second pass, façade fields are synchronised and spatial registrations added
            // only after all slots, the count and the movement arrays are in place.
            for (int i = 0; i < saveData.Count; i++)
            {
                BotCollector bot = BotCollectorPool.Instances[i];
                CollectorSlotSaveData savedSlot = saveData.Slots[i];

                SynchronizeHostileFacade(bot, savedSlot);

                // The unit is registered in SpatialGrid and ChunkSystem by slot index at its saved
                // position. ClearHostileCollectorsForLoad later removes it using the pool's X and
                // Y at that time, so the pool arrays and these two structures have to stay in
                // step.
                SpatialGrid.AddBot(
                    i,
                    savedSlot.X,
                    savedSlot.Y);

                ChunkSystem.RegisterBot(
                    i,
                    savedSlot.X,
                    savedSlot.Y);
            }
        }

        /// <summary>
        /// Friendly counterpart of RestoreHostileCollectors, with the same ordering. It requires an
        /// empty pool and an empty Core.FriendlyBotsList, runs the structural check and clears
        /// Instances. The first pass builds façades and slots, then the count and movement runtime
        /// are set, and a second pass syncs façades and adds friendly grid and chunk registrations.
        /// </summary>
        public static void RestoreFriendlyCollectors(
            CollectorPoolSaveData saveData)
        {
            if (saveData == null)
                throw new ArgumentNullException(nameof(saveData));

            if (FriendlyBotCollectorPool.Count != 0 ||
                Core.FriendlyBotsList.Count != 0)
            {
                throw new InvalidOperationException(
                    "Friendly collectors must be cleared before saved friendly collector state is restored.");
            }

            if (saveData.Count < 0 ||
                saveData.Count > 50000 ||
                saveData.Slots == null ||
                saveData.Slots.Length != saveData.Count)
            {
                throw new InvalidOperationException(
                    "Saved friendly collector pool structure is invalid.");
            }

            Array.Clear(
                FriendlyBotCollectorPool.Instances,
                0,
                FriendlyBotCollectorPool.Instances.Length);

            for (int i = 0; i < saveData.Count; i++)
            {
                CollectorSlotSaveData savedSlot = saveData.Slots[i];

                if (savedSlot == null)
                    throw new InvalidOperationException(
                        $"Saved friendly collector slot {i} is missing.");

                FriendlyBotCollector bot = new FriendlyBotCollector(savedSlot.BotId)
                {
                    PoolId = i
                };

                RestoreBotMemory(bot.Entity.Memory, savedSlot);
                RestoreFriendlyPoolSlot(i, savedSlot, bot);

                FriendlyBotCollectorPool.Instances[i] = bot;
                Core.FriendlyBotsList.Add(bot);
            }

            // As on the hostile side, the count is set before the movement arrays are restored, so
            // both agree on how many slots are live.
            FriendlyBotCollectorPool.Count = saveData.Count;
            RestoreMovementRuntime(
                CollectorMovementFactions.Friendly,
                saveData.MovementRuntime,
                saveData.Count);

            for (int i = 0; i < saveData.Count; i++)
            {
                FriendlyBotCollector bot = FriendlyBotCollectorPool.Instances[i];
                CollectorSlotSaveData savedSlot = saveData.Slots[i];

                SynchronizeFriendlyFacade(bot, savedSlot);

                // Friendly units use the separate AddFriendlyBot and RegisterFriendlyBot entry
                // points, which keep the factions in distinct spatial registrations addressed by
                // the same slot numbers.
                SpatialGrid.AddFriendlyBot(
                    i,
                    savedSlot.X,
                    savedSlot.Y);

                ChunkSystem.RegisterFriendlyBot(
                    i,
                    savedSlot.X,
                    savedSlot.Y);
            }
        }

        /// <summary>
        /// Validates everything, requires both factions to be empty, then restores hostile before
        /// friendly. Unlike ReplaceCollectorsForLoad, it clears nothing, so a caller that still
        /// holds live collectors gets an exception instead of an overwrite.
        /// </summary>
        public static void RestoreCollectors(
            CollectorPoolSaveData hostileSaveData,
            CollectorPoolSaveData friendlySaveData,
            StarPoolSaveData starSaveData,
            BuildingSaveData[] savedBuildings)
        {
            ValidateRestoreData(
                hostileSaveData,
                friendlySaveData,
                starSaveData,
                savedBuildings);

            if (BotCollectorPool.Count != 0 ||
                FriendlyBotCollectorPool.Count != 0 ||
                Core.BotsList.Count != 0 ||
                Core.FriendlyBotsList.Count != 0)
            {
                throw new InvalidOperationException(
                    "Both collector factions must be cleared before saved collector state is restored.");
            }

            // Hostile is restored first, so if the friendly restore throws, the hostile pool is
            // left populated.
            RestoreHostileCollectors(hostileSaveData);
            RestoreFriendlyCollectors(friendlySaveData);
        }

        /// <summary>
        /// Main load entry point. Validation runs first, so a bad save throws while the current
        /// collectors are still intact; only then are both factions cleared and rebuilt.
        /// RestoreCollectors validates the same data a second time and rechecks that everything is
        /// empty, which holds after ClearCollectorsForLoad.
        /// </summary>
        public static void ReplaceCollectorsForLoad(
            CollectorPoolSaveData hostileSaveData,
            CollectorPoolSaveData friendlySaveData,
            StarPoolSaveData starSaveData,
            BuildingSaveData[] savedBuildings)
        {
            ValidateRestoreData(
                hostileSaveData,
                friendlySaveData,
                starSaveData,
                savedBuildings);

            ClearCollectorsForLoad();

            RestoreCollectors(
                hostileSaveData,
                friendlySaveData,
                starSaveData,
                savedBuildings);
        }

        /// <summary>
        /// Writes every saved field into the friendly pool's parallel arrays at index botId. The
        /// behaviour and harvest-state bytes are cast back to their enums without checks here;
        /// prior validation guarantees they are declared members. The field list must match
        /// CaptureFriendlyCollectors, because any field left out keeps whatever value the array
        /// held before.
        /// </summary>
        private static void RestoreFriendlyPoolSlot(
            int botId,
            CollectorSlotSaveData savedSlot,
            FriendlyBotCollector bot)
        {
            FriendlyBotCollectorPool.X[botId] = savedSlot.X;
            FriendlyBotCollectorPool.Y[botId] = savedSlot.Y;
            FriendlyBotCollectorPool.VX[botId] = savedSlot.VelocityX;
            FriendlyBotCollectorPool.VY[botId] = savedSlot.VelocityY;

            FriendlyBotCollectorPool.Width[botId] = savedSlot.Width;
            FriendlyBotCollectorPool.Height[botId] = savedSlot.Height;
            FriendlyBotCollectorPool.Speed[botId] = savedSlot.Speed;

            FriendlyBotCollectorPool.TargetId[botId] = savedSlot.TargetId;
            FriendlyBotCollectorPool.State[botId] = savedSlot.State;
            FriendlyBotCollectorPool.Visible[botId] = savedSlot.Visible;

            FriendlyBotCollectorPool.Health[botId] = savedSlot.Health;
            FriendlyBotCollectorPool.MaxHealth[botId] = savedSlot.MaximumHealth;
            FriendlyBotCollectorPool.AttackCooldown[botId] =
                savedSlot.AttackCooldown;
            // The shared byte is read back as FriendlyBotBehaviour, just as the hostile slot reads
            // the same field as BotBehaviour.
            FriendlyBotCollectorPool.FriendlyBasicBehaviour[botId] =
                (FriendlyBotBehaviour)savedSlot.BasicBehaviour;

            FriendlyBotCollectorPool.TargetStarIndex[botId] =
                savedSlot.TargetStarIndex;
            FriendlyBotCollectorPool.HasTarget[botId] =
                savedSlot.HasTarget;
            FriendlyBotCollectorPool.IsHarvesting[botId] =
                savedSlot.IsHarvesting;
            FriendlyBotCollectorPool.HarvestStarIndex[botId] =
                savedSlot.HarvestStarIndex;
            FriendlyBotCollectorPool.StarCargo[botId] =
                savedSlot.StarCargo;
            FriendlyBotCollectorPool.StarCargoCapacity[botId] =
                savedSlot.StarCargoCapacity;
            FriendlyBotCollectorPool.HarvestState[botId] =
                (HarvesterState)savedSlot.HarvestState;

            FriendlyBotCollectorPool.TargetBuildingIndex[botId] =
                savedSlot.TargetBuildingIndex;

            FriendlyBotCollectorPool.RetargetTimer[botId] =
                savedSlot.RetargetTimer;
            FriendlyBotCollectorPool.FallbackTimer[botId] =
                savedSlot.FallbackTimer;
            FriendlyBotCollectorPool.GlobalScanUsedThisWindow[botId] =
                savedSlot.GlobalScanUsedThisWindow;
            FriendlyBotCollectorPool.RetargetDelay[botId] =
                savedSlot.RetargetDelay;
            FriendlyBotCollectorPool.WaitingToRetarget[botId] =
                savedSlot.WaitingToRetarget;

            FriendlyBotCollectorPool.IsMoving[botId] = savedSlot.IsMoving;
            FriendlyBotCollectorPool.IsTurning[botId] = savedSlot.IsTurning;
            FriendlyBotCollectorPool.RenderFrameIndex[botId] =
                savedSlot.RenderFrameIndex;
            FriendlyBotCollectorPool.DesiredFrameIndex[botId] =
                savedSlot.DesiredFrameIndex;
            FriendlyBotCollectorPool.TurnStepAccumulator[botId] =
                savedSlot.TurnStepAccumulator;
            FriendlyBotCollectorPool.LastRenderTerrainLevel[botId] =
                savedSlot.LastRenderTerrainLevel;
            FriendlyBotCollectorPool.TerrainBounceTimer[botId] =
                savedSlot.TerrainBounceTimer;
            FriendlyBotCollectorPool.VisionRadius[botId] =
                savedSlot.VisionRadius;

            FriendlyBotCollectorPool.RefinerySearchCooldown[botId] =
                savedSlot.RefinerySearchCooldown;
            FriendlyBotCollectorPool.RefineryQueueRecheckTimer[botId] =
                savedSlot.RefineryQueueRecheckTimer;
            FriendlyBotCollectorPool.RefineryQueueTicket[botId] =
                savedSlot.RefineryQueueTicket;

            FriendlyBotCollectorPool.RefineryExitDirectionX[botId] =
                savedSlot.RefineryExitDirectionX;
            FriendlyBotCollectorPool.RefineryExitDirectionY[botId] =
                savedSlot.RefineryExitDirectionY;
            FriendlyBotCollectorPool.RefineryExitDistanceRemaining[botId] =
                savedSlot.RefineryExitDistanceRemaining;
            FriendlyBotCollectorPool.HasReachedRefineryApproach[botId] =
                savedSlot.HasReachedRefineryApproach;

            FriendlyBotCollectorPool.HarvestReturnX[botId] =
                savedSlot.HarvestReturnX;
            FriendlyBotCollectorPool.HarvestReturnY[botId] =
                savedSlot.HarvestReturnY;
            FriendlyBotCollectorPool.HasHarvestReturnLocation[botId] =
                savedSlot.HasHarvestReturnLocation;
            FriendlyBotCollectorPool.HasReachedReturnField[botId] =
                savedSlot.HasReachedReturnField;

            FriendlyBotCollectorPool.IsLevel1Pathfinding[botId] =
                savedSlot.IsLevel1Pathfinding;
            FriendlyBotCollectorPool.Level1PathDistanceRemaining[botId] =
                savedSlot.Level1PathDistanceRemaining;
            FriendlyBotCollectorPool.Level1PathDirectionX[botId] =
                savedSlot.Level1PathDirectionX;
            FriendlyBotCollectorPool.Level1PathDirectionY[botId] =
                savedSlot.Level1PathDirectionY;
            FriendlyBotCollectorPool.Level1PathAttempt[botId] =
                savedSlot.Level1PathAttempt;
            FriendlyBotCollectorPool.Level1PathBaseDirection[botId] =
                savedSlot.Level1PathBaseDirection;
            FriendlyBotCollectorPool.Level1PathCurrentDirection[botId] =
                savedSlot.Level1PathCurrentDirection;
            FriendlyBotCollectorPool.Level1PathDash[botId] =
                savedSlot.Level1PathDash;
            FriendlyBotCollectorPool.IsLevel2Pathfinding[botId] =
                savedSlot.IsLevel2Pathfinding;
            FriendlyBotCollectorPool.Level2BoundarySide[botId] =
                savedSlot.Level2BoundarySide;

            FriendlyBotCollectorPool.IsLevel3Pathfinding[botId] =
                savedSlot.IsLevel3Pathfinding;
            FriendlyBotCollectorPool.Level3TargetX[botId] =
                savedSlot.Level3TargetX;
            FriendlyBotCollectorPool.Level3TargetY[botId] =
                savedSlot.Level3TargetY;

            FriendlyBotCollectorPool.PushDX[botId] =
                savedSlot.PushDirectionX;
            FriendlyBotCollectorPool.PushDY[botId] =
                savedSlot.PushDirectionY;
            FriendlyBotCollectorPool.PushTimeRemaining[botId] =
                savedSlot.PushTimeRemaining;
            FriendlyBotCollectorPool.IsBeingPushed[botId] =
                savedSlot.IsBeingPushed;
            FriendlyBotCollectorPool.PushFromPlacement[botId] =
                savedSlot.PushFromPlacement;

            // The façade is stored in the slot here as well; RestoreFriendlyCollectors assigns the
            // same reference again right after this call.
            FriendlyBotCollectorPool.Instances[botId] = bot;
        }

        /// <summary>
        /// Hostile counterpart of RestoreFriendlyPoolSlot. It writes the same saved fields into
        /// BotCollectorPool's arrays and reads the behaviour byte as BotBehaviour.
        /// </summary>
        private static void RestoreHostilePoolSlot(
            int botId,
            CollectorSlotSaveData savedSlot,
            BotCollector bot)
        {
            BotCollectorPool.X[botId] = savedSlot.X;
            BotCollectorPool.Y[botId] = savedSlot.Y;
            BotCollectorPool.VX[botId] = savedSlot.VelocityX;
            BotCollectorPool.VY[botId] = savedSlot.VelocityY;

            BotCollectorPool.Width[botId] = savedSlot.Width;
            BotCollectorPool.Height[botId] = savedSlot.Height;
            BotCollectorPool.Speed[botId] = savedSlot.Speed;

            BotCollectorPool.TargetId[botId] = savedSlot.TargetId;
            BotCollectorPool.State[botId] = savedSlot.State;
            BotCollectorPool.Visible[botId] = savedSlot.Visible;

            BotCollectorPool.Health[botId] = savedSlot.Health;
            BotCollectorPool.MaxHealth[botId] = savedSlot.MaximumHealth;
            BotCollectorPool.AttackCooldown[botId] = savedSlot.AttackCooldown;
            BotCollectorPool.BasicBehaviour[botId] =
                (BotBehaviour)savedSlot.BasicBehaviour;

            BotCollectorPool.TargetStarIndex[botId] =
                savedSlot.TargetStarIndex;
            BotCollectorPool.HasTarget[botId] = savedSlot.HasTarget;
            BotCollectorPool.IsHarvesting[botId] = savedSlot.IsHarvesting;
            BotCollectorPool.HarvestStarIndex[botId] =
                savedSlot.HarvestStarIndex;
            BotCollectorPool.StarCargo[botId] = savedSlot.StarCargo;
            BotCollectorPool.StarCargoCapacity[botId] =
                savedSlot.StarCargoCapacity;
            BotCollectorPool.HarvestState[botId] =
                (HarvesterState)savedSlot.HarvestState;

            BotCollectorPool.TargetBuildingIndex[botId] =
                savedSlot.TargetBuildingIndex;

            BotCollectorPool.RetargetTimer[botId] = savedSlot.RetargetTimer;
            BotCollectorPool.FallbackTimer[botId] = savedSlot.FallbackTimer;
            BotCollectorPool.GlobalScanUsedThisWindow[botId] =
                savedSlot.GlobalScanUsedThisWindow;
            BotCollectorPool.RetargetDelay[botId] =
                savedSlot.RetargetDelay;
            BotCollectorPool.WaitingToRetarget[botId] =
                savedSlot.WaitingToRetarget;

            BotCollectorPool.IsMoving[botId] = savedSlot.IsMoving;
            BotCollectorPool.IsTurning[botId] = savedSlot.IsTurning;
            BotCollectorPool.RenderFrameIndex[botId] =
                savedSlot.RenderFrameIndex;
            BotCollectorPool.DesiredFrameIndex[botId] =
                savedSlot.DesiredFrameIndex;
            BotCollectorPool.TurnStepAccumulator[botId] =
                savedSlot.TurnStepAccumulator;
            BotCollectorPool.LastRenderTerrainLevel[botId] =
                savedSlot.LastRenderTerrainLevel;
            BotCollectorPool.TerrainBounceTimer[botId] =
                savedSlot.TerrainBounceTimer;
            BotCollectorPool.VisionRadius[botId] =
                savedSlot.VisionRadius;

            BotCollectorPool.RefinerySearchCooldown[botId] =
                savedSlot.RefinerySearchCooldown;
            BotCollectorPool.RefineryQueueRecheckTimer[botId] =
                savedSlot.RefineryQueueRecheckTimer;
            BotCollectorPool.RefineryQueueTicket[botId] =
                savedSlot.RefineryQueueTicket;

            BotCollectorPool.RefineryExitDirectionX[botId] =
                savedSlot.RefineryExitDirectionX;
            BotCollectorPool.RefineryExitDirectionY[botId] =
                savedSlot.RefineryExitDirectionY;
            BotCollectorPool.RefineryExitDistanceRemaining[botId] =
                savedSlot.RefineryExitDistanceRemaining;
            BotCollectorPool.HasReachedRefineryApproach[botId] =
                savedSlot.HasReachedRefineryApproach;

            BotCollectorPool.HarvestReturnX[botId] =
                savedSlot.HarvestReturnX;
            BotCollectorPool.HarvestReturnY[botId] =
                savedSlot.HarvestReturnY;
            BotCollectorPool.HasHarvestReturnLocation[botId] =
                savedSlot.HasHarvestReturnLocation;
            BotCollectorPool.HasReachedReturnField[botId] =
                savedSlot.HasReachedReturnField;

            BotCollectorPool.IsLevel1Pathfinding[botId] =
                savedSlot.IsLevel1Pathfinding;
            BotCollectorPool.Level1PathDistanceRemaining[botId] =
                savedSlot.Level1PathDistanceRemaining;
            BotCollectorPool.Level1PathDirectionX[botId] =
                savedSlot.Level1PathDirectionX;
            BotCollectorPool.Level1PathDirectionY[botId] =
                savedSlot.Level1PathDirectionY;
            BotCollectorPool.Level1PathAttempt[botId] =
                savedSlot.Level1PathAttempt;
            BotCollectorPool.Level1PathBaseDirection[botId] =
                savedSlot.Level1PathBaseDirection;
            BotCollectorPool.Level1PathCurrentDirection[botId] =
                savedSlot.Level1PathCurrentDirection;
            BotCollectorPool.Level1PathDash[botId] =
                savedSlot.Level1PathDash;
            BotCollectorPool.IsLevel2Pathfinding[botId] =
                savedSlot.IsLevel2Pathfinding;
            BotCollectorPool.Level2BoundarySide[botId] =
                savedSlot.Level2BoundarySide;

            BotCollectorPool.IsLevel3Pathfinding[botId] =
                savedSlot.IsLevel3Pathfinding;
            BotCollectorPool.Level3TargetX[botId] =
                savedSlot.Level3TargetX;
            BotCollectorPool.Level3TargetY[botId] =
                savedSlot.Level3TargetY;

            BotCollectorPool.PushDX[botId] =
                savedSlot.PushDirectionX;
            BotCollectorPool.PushDY[botId] =
                savedSlot.PushDirectionY;
            BotCollectorPool.PushTimeRemaining[botId] =
                savedSlot.PushTimeRemaining;
            BotCollectorPool.IsBeingPushed[botId] =
                savedSlot.IsBeingPushed;
            BotCollectorPool.PushFromPlacement[botId] =
                savedSlot.PushFromPlacement;

            BotCollectorPool.Instances[botId] = bot;
        }

        /// <summary>
        /// Walks the slots that were live before the load and removes each unit from SpatialGrid
        /// and ChunkSystem. Each removal takes the slot and its current pool coordinates, so
        /// positions are read before anything is reset. The façade reference is then dropped. The
        /// numeric pool arrays are left untouched; restore overwrites the slots it uses.
        /// </summary>
        private static void ClearHostileCollectorsForLoad()
        {
            int savedCount = BotCollectorPool.Count;

            for (int i = 0; i < savedCount; i++)
            {
                float currentX = BotCollectorPool.X[i];
                float currentY = BotCollectorPool.Y[i];

                SpatialGrid.RemoveBot(i, currentX, currentY);
                ChunkSystem.RemoveBot(i, currentX, currentY);

                BotCollectorPool.Instances[i] = null;
            }

            // The Core list and Count are reset last, leaving the pool at Count 0 as the restore
            // precondition requires.
            Core.BotsList.Clear();
            BotCollectorPool.Count = 0;
        }

        /// <summary>
        /// Friendly counterpart of ClearHostileCollectorsForLoad, using RemoveFriendlyBot on both
        /// spatial structures and clearing Core.FriendlyBotsList.
        /// </summary>
        private static void ClearFriendlyCollectorsForLoad()
        {
            int savedCount = FriendlyBotCollectorPool.Count;

            for (int i = 0; i < savedCount; i++)
            {
                float currentX = FriendlyBotCollectorPool.X[i];
                float currentY = FriendlyBotCollectorPool.Y[i];

                SpatialGrid.RemoveFriendlyBot(i, currentX, currentY);
                ChunkSystem.RemoveFriendlyBot(i, currentX, currentY);

                FriendlyBotCollectorPool.Instances[i] = null;
            }

            Core.FriendlyBotsList.Clear();
            FriendlyBotCollectorPool.Count = 0;
        }

        /// <summary>
        /// Replaces the contents of the façade's three memory lists with the saved contents while
        /// keeping the list objects themselves. A null saved array leaves that list empty, matching
        /// capture, which stores empty arrays when memory is missing. A façade with no memory
        /// container throws, and the message names the BotId.
        /// </summary>
        private static void RestoreBotMemory(
            BotMemory memory,
            CollectorSlotSaveData savedSlot)
        {
            if (memory == null)
                throw new InvalidOperationException(
                    $"Collector `{savedSlot.BotId}` has no memory container.");

            memory.Events.Clear();
            memory.Stats.Clear();
            memory.Environment.Clear();

            if (savedSlot.MemoryEvents != null)
                memory.Events.AddRange(savedSlot.MemoryEvents);

            if (savedSlot.MemoryStats != null)
                memory.Stats.AddRange(savedSlot.MemoryStats);

            if (savedSlot.MemoryEnvironment != null)
                memory.Environment.AddRange(savedSlot.MemoryEnvironment);
        }

        /// <summary>
        /// Copies the part of the saved state that the hostile façade's Entity exposes, after the
        /// pool arrays are already restored. Position becomes a Vector3 with Z set to 0. Health is
        /// truncated to an int and floored at 0, so 37.9 becomes 37. The facing angle is
        /// RenderFrameIndex times 11.25 degrees, so frame 8 gives 90. The same index selects the
        /// sprite frame, and validation limits it to values below 32.
        /// </summary>
        private static void SynchronizeHostileFacade(
            BotCollector bot,
            CollectorSlotSaveData savedSlot)
        {
            bot.Entity.WorldPosition = new Vector3(
                savedSlot.X,
                savedSlot.Y,
                0f);

            bot.Entity.Speed = savedSlot.Speed;
            bot.Entity.HP = Math.Max(0, (int)savedSlot.Health);
            bot.Entity.Width = savedSlot.Width;
            bot.Entity.Height = savedSlot.Height;
            bot.Entity.IsMoving = savedSlot.IsMoving;
            bot.Entity.FacingAngle = savedSlot.RenderFrameIndex * 11.25f;

            bot.Entity.CurrentFrame =
                bot.Entity.DirSprite32.Frames[savedSlot.RenderFrameIndex];

            // The entity keeps its behaviour as the enum member's name, so the byte is cast to
            // BotBehaviour and converted to that name.
            bot.Entity.BasicBehaviour =
                ((BotBehaviour)savedSlot.BasicBehaviour).ToString();
        }

        /// <summary>
        /// Friendly counterpart of SynchronizeHostileFacade. The only difference is that behaviour
        /// goes through FriendlyBotBehaviour into FriendlyBasicBehaviour.
        /// </summary>
        private static void SynchronizeFriendlyFacade(
            FriendlyBotCollector bot,
            CollectorSlotSaveData savedSlot)
        {
            bot.Entity.WorldPosition = new Vector3(
                savedSlot.X,
                savedSlot.Y,
                0f);

            bot.Entity.Speed = savedSlot.Speed;
            bot.Entity.HP = Math.Max(0, (int)savedSlot.Health);
            bot.Entity.Width = savedSlot.Width;
            bot.Entity.Height = savedSlot.Height;
            bot.Entity.IsMoving = savedSlot.IsMoving;
            bot.Entity.FacingAngle = savedSlot.RenderFrameIndex * 11.25f;

            bot.Entity.CurrentFrame =
                bot.Entity.DirSprite32.Frames[savedSlot.RenderFrameIndex];

            bot.Entity.FriendlyBasicBehaviour =
                ((FriendlyBotBehaviour)savedSlot.BasicBehaviour).ToString();
        }

        /// <summary>
        /// Zeroes every per-unit movement array over its full length, not just the live range, and
        /// resets the faction's debug timer. A null block is skipped, so teardown never fails on a
        /// faction without movement data; RestoreMovementRuntime, by contrast, requires one.
        /// </summary>
        private static void ClearMovementRuntimeForLoad(
            CollectorMovementData movementData)
        {
            if (movementData == null)
                return;

            Array.Clear(
                movementData.IsLevel4Pathfinding,
                0,
                movementData.IsLevel4Pathfinding.Length);

            Array.Clear(
                movementData.Level4TargetX,
                0,
                movementData.Level4TargetX.Length);

            Array.Clear(
                movementData.Level4TargetY,
                0,
                movementData.Level4TargetY.Length);

            Array.Clear(
                movementData.Level4RotationOffset,
                0,
                movementData.Level4RotationOffset.Length);

            Array.Clear(
                movementData.NextX,
                0,
                movementData.NextX.Length);

            Array.Clear(
                movementData.NextY,
                0,
                movementData.NextY.Length);

            Array.Clear(
                movementData.StuckTurnAnchorX,
                0,
                movementData.StuckTurnAnchorX.Length);

            Array.Clear(
                movementData.StuckTurnAnchorY,
                0,
                movementData.StuckTurnAnchorY.Length);

            Array.Clear(
                movementData.StuckTurnTime,
                0,
                movementData.StuckTurnTime.Length);

            Array.Clear(
                movementData.StuckTurnTracking,
                0,
                movementData.StuckTurnTracking.Length);

            Array.Clear(
                movementData.RefineryApproachAnchorX,
                0,
                movementData.RefineryApproachAnchorX.Length);

            Array.Clear(
                movementData.RefineryApproachAnchorY,
                0,
                movementData.RefineryApproachAnchorY.Length);

            Array.Clear(
                movementData.RefineryApproachBlockedTime,
                0,
                movementData.RefineryApproachBlockedTime.Length);

            Array.Clear(
                movementData.RefineryApproachTracking,
                0,
                movementData.RefineryApproachTracking.Length);

            Array.Clear(
                movementData.MovedByLocalSeparation,
                0,
                movementData.MovedByLocalSeparation.Length);

            Array.Clear(
                movementData.MovedByPlacementPush,
                0,
                movementData.MovedByPlacementPush.Length);

            movementData.BotStateDebugTimer = 0f;
        }

        /// <summary>
        /// Writes a faction's saved movement runtime back into its live arrays. Each
        /// RestoreLiveRange call wipes the whole destination and then copies the first count
        /// entries, so slots past the restored count hold zero or false. Validation has already
        /// ensured that each saved array is exactly count long.
        /// </summary>
        private static void RestoreMovementRuntime(
            CollectorMovementData movementData,
            CollectorMovementRuntimeSaveData savedRuntime,
            int count)
        {
            if (movementData == null)
                throw new ArgumentNullException(nameof(movementData));

            if (savedRuntime == null)
                throw new ArgumentNullException(nameof(savedRuntime));

            RestoreLiveRange(
                savedRuntime.IsLevel4Pathfinding,
                movementData.IsLevel4Pathfinding,
                count);

            RestoreLiveRange(
                savedRuntime.Level4TargetX,
                movementData.Level4TargetX,
                count);

            RestoreLiveRange(
                savedRuntime.Level4TargetY,
                movementData.Level4TargetY,
                count);

            RestoreLiveRange(
                savedRuntime.Level4RotationOffset,
                movementData.Level4RotationOffset,
                count);

            RestoreLiveRange(
                savedRuntime.NextX,
                movementData.NextX,
                count);

            RestoreLiveRange(
                savedRuntime.NextY,
                movementData.NextY,
                count);

            RestoreLiveRange(
                savedRuntime.StuckTurnAnchorX,
                movementData.StuckTurnAnchorX,
                count);

            RestoreLiveRange(
                savedRuntime.StuckTurnAnchorY,
                movementData.StuckTurnAnchorY,
                count);

            RestoreLiveRange(
                savedRuntime.StuckTurnTime,
                movementData.StuckTurnTime,
                count);

            RestoreLiveRange(
                savedRuntime.StuckTurnTracking,
                movementData.StuckTurnTracking,
                count);

            RestoreLiveRange(
                savedRuntime.RefineryApproachAnchorX,
                movementData.RefineryApproachAnchorX,
                count);

            RestoreLiveRange(
                savedRuntime.RefineryApproachAnchorY,
                movementData.RefineryApproachAnchorY,
                count);

            RestoreLiveRange(
                savedRuntime.RefineryApproachBlockedTime,
                movementData.RefineryApproachBlockedTime,
                count);

            RestoreLiveRange(
                savedRuntime.RefineryApproachTracking,
                movementData.RefineryApproachTracking,
                count);

            RestoreLiveRange(
                savedRuntime.MovedByLocalSeparation,
                movementData.MovedByLocalSeparation,
                count);

            RestoreLiveRange(
                savedRuntime.MovedByPlacementPush,
                movementData.MovedByPlacementPush,
                count);

            // The faction-wide debug timer is restored as saved; validation accepted it only if it
            // is finite.
            movementData.BotStateDebugTimer =
                savedRuntime.BotStateDebugTimer;
        }

        /// <summary>
        /// Zeroes the entire destination, then copies the first count entries from source.
        /// Array.Copy throws if either array is shorter than count. Example: with a destination of
        /// length 50000 and count 3, entries 0 to 2 come from source and entries 3 to 49999 become
        /// 0.
        /// </summary>
        private static void RestoreLiveRange(
            float[] source,
            float[] destination,
            int count)
        {
            Array.Clear(destination, 0, destination.Length);
            Array.Copy(source, destination, count);
        }

        /// <summary>
        /// Bool overload of the same clear-then-copy; cleared entries become false.
        /// </summary>
        private static void RestoreLiveRange(
            bool[] source,
            bool[] destination,
            int count)
        {
            Array.Clear(destination, 0, destination.Length);
            Array.Copy(source, destination, count);
        }

        /// <summary>
        /// Byte overload of the same clear-then-copy; cleared entries become 0.
        /// </summary>
        private static void RestoreLiveRange(
            byte[] source,
            byte[] destination,
            int count)
        {
            Array.Clear(destination, 0, destination.Length);
            Array.Copy(source, destination, count);
        }

        /// <summary>
        /// Validates one faction against saved data only, never the live world. The order matters:
        /// the null, capacity, count and slot-length checks run before anything indexes Slots, and
        /// the movement arrays are checked next. Each slot is then checked for presence, for a
        /// non-blank BotId unique within the faction, and for valid values and references.
        /// </summary>
        private static void ValidateCollectorPoolRestoreData(
            CollectorPoolSaveData saveData,
            StarPoolSaveData starSaveData,
            BuildingSaveData[] savedBuildings,
            int expectedMaxBots,
            string factionName,
            Type behaviourType)
        {
            if (saveData == null)
                throw new ArgumentNullException(
                    factionName + " collector save data is missing.");

            // Star and building data are required unconditionally, even for a faction with Count
            // 0.
            if (starSaveData == null || starSaveData.Slots == null)
                throw new InvalidOperationException(
                    "Collector restoration requires valid saved StarPool data.");

            if (savedBuildings == null)
                throw new InvalidOperationException(
                    "Collector restoration requires valid saved building data.");

            // Capacity must match exactly, so a save with MaxBots 40000 is rejected even if its
            // count would fit.
            if (saveData.MaxBots != expectedMaxBots)
            {
                throw new InvalidOperationException(
                    $"Saved {factionName} collector capacity {saveData.MaxBots} does not match current capacity {expectedMaxBots}.");
            }

            if (saveData.Count < 0 || saveData.Count > expectedMaxBots)
            {
                throw new InvalidOperationException(
                    $"Saved {factionName} collector count {saveData.Count} is outside the valid pool range.");
            }

            // Slots must contain exactly Count entries; for Count 0, an empty, non-null array is
            // required.
            if (saveData.Slots == null || saveData.Slots.Length != saveData.Count)
            {
                throw new InvalidOperationException(
                    "Saved " + factionName +
                    " collector slot count does not match its declared live count.");
            }

            ValidateMovementRuntimeRestoreData(
                saveData.MovementRuntime,
                saveData.Count,
                factionName);

            HashSet<string> restoredBotIds =
                new HashSet<string>(StringComparer.Ordinal);

            for (int i = 0; i < saveData.Count; i++)
            {
                CollectorSlotSaveData savedSlot = saveData.Slots[i];

                if (savedSlot == null)
                    throw new InvalidOperationException(
                        $"Saved {factionName} collector slot {i} is missing.");

                if (string.IsNullOrWhiteSpace(savedSlot.BotId))
                    throw new InvalidOperationException(
                        $"Saved {factionName} collector slot {i} has no persistent BotId.");

                // HashSet.Add returns false on a repeat, so the second slot carrying an already
                // seen BotId throws, and the message names that ID.
                if (!restoredBotIds.Add(savedSlot.BotId))
                {
                    throw new InvalidOperationException(
                        $"Saved {factionName} collector BotId `{savedSlot.BotId}` appears more than once.");
                }

                ValidateSavedCollectorSlot(
                    savedSlot,
                    i,
                    factionName,
                    behaviourType,
                    starSaveData,
                    savedBuildings);
            }
        }

        /// <summary>
        /// Checks one saved slot's values without consulting the live world. Enum bytes are
        /// range-checked before the cast so that values above 255 cannot wrap into a declared
        /// member. Floats are checked for NaN and infinity before the ordering tests, because every
        /// comparison with NaN is false; a NaN health would otherwise slip past the Health &gt;
        /// MaximumHealth test.
        /// </summary>
        private static void ValidateSavedCollectorSlot(
            CollectorSlotSaveData savedSlot,
            int botId,
            string factionName,
            Type behaviourType,
            StarPoolSaveData starSaveData,
            BuildingSaveData[] savedBuildings)
        {
            if (savedSlot.BasicBehaviour < 0 ||
                savedSlot.BasicBehaviour > byte.MaxValue ||
                !Enum.IsDefined(behaviourType, (byte)savedSlot.BasicBehaviour))
            {
                throw new InvalidOperationException(
                    $"Saved {factionName} collector {botId} contains invalid behaviour {savedSlot.BasicBehaviour}.");
            }

            if (savedSlot.HarvestState < 0 ||
                savedSlot.HarvestState > byte.MaxValue ||
                !Enum.IsDefined(typeof(HarvesterState), (byte)savedSlot.HarvestState))
            {
                throw new InvalidOperationException(
                    $"Saved {factionName} collector {botId} contains invalid harvester state {savedSlot.HarvestState}.");
            }

            // Position and velocity may take any finite value, including negative ones; only NaN
            // and infinity are rejected.
            if (!IsFinite(savedSlot.X) ||
                !IsFinite(savedSlot.Y) ||
                !IsFinite(savedSlot.VelocityX) ||
                !IsFinite(savedSlot.VelocityY))
            {
                throw new InvalidOperationException(
                    $"Saved {factionName} collector {botId} contains invalid movement values.");
            }

            if (!IsFinite(savedSlot.Width) ||
                !IsFinite(savedSlot.Height) ||
                savedSlot.Width <= 0f ||
                savedSlot.Height <= 0f)
            {
                throw new InvalidOperationException(
                    $"Saved {factionName} collector {botId} contains invalid dimensions.");
            }

            // Speed may be zero but not negative.
            if (!IsFinite(savedSlot.Speed) || savedSlot.Speed < 0f)
            {
                throw new InvalidOperationException(
                    $"Saved {factionName} collector {botId} contains invalid speed.");
            }

            // Health 0 with MaximumHealth 0 passes; any negative value, or health above the
            // maximum, throws.
            if (!IsFinite(savedSlot.Health) ||
                !IsFinite(savedSlot.MaximumHealth) ||
                savedSlot.Health < 0f ||
                savedSlot.MaximumHealth < 0f ||
                savedSlot.Health > savedSlot.MaximumHealth)
            {
                throw new InvalidOperationException(
                    $"Saved {factionName} collector {botId} contains invalid health state.");
            }

            if (!IsFinite(savedSlot.StarCargo) ||
                !IsFinite(savedSlot.StarCargoCapacity) ||
                savedSlot.StarCargo < 0f ||
                savedSlot.StarCargoCapacity < 0f ||
                savedSlot.StarCargo > savedSlot.StarCargoCapacity)
            {
                throw new InvalidOperationException(
                    $"Saved {factionName} collector {botId} contains invalid cargo state.");
            }

            // Both star references follow the same rule. The index must run from -1 to the saved
            // StarPool slot count minus one, and a set flag requires a non-null, active saved
            // star.
            ValidateSavedStarRelationship(
                savedSlot.TargetStarIndex,
                savedSlot.HasTarget,
                starSaveData,
                factionName,
                botId,
                "target");

            ValidateSavedStarRelationship(
                savedSlot.HarvestStarIndex,
                savedSlot.IsHarvesting,
                starSaveData,
                factionName,
                botId,
                "harvest");

            // -1 means no building. A non-negative index must point at a saved building entry that
            // is present.
            if (savedSlot.TargetBuildingIndex < -1 ||
                savedSlot.TargetBuildingIndex >= savedBuildings.Length)
            {
                throw new InvalidOperationException(
                    $"Saved {factionName} collector {botId} contains invalid building index {savedSlot.TargetBuildingIndex}.");
            }

            if (savedSlot.TargetBuildingIndex >= 0)
            {
                BuildingSaveData targetBuilding =
                    savedBuildings[savedSlot.TargetBuildingIndex];

                // A null entry, a slot marked as not existing, or a destroyed building all count
                // as an invalid target.
                if (targetBuilding == null ||
                    !targetBuilding.Exists ||
                    targetBuilding.IsDestroyed)
                {
                    throw new InvalidOperationException(
                        $"Saved {factionName} collector {botId} targets missing or destroyed building slot {savedSlot.TargetBuildingIndex}.");
                }
            }

            // Frame indices must be below 32. Façade synchronisation uses RenderFrameIndex both to
            // index DirSprite32.Frames and to compute the facing angle.
            if (savedSlot.RenderFrameIndex >= 32 ||
                savedSlot.DesiredFrameIndex >= 32)
            {
                throw new InvalidOperationException(
                    $"Saved {factionName} collector {botId} contains an invalid directional frame.");
            }

            // The Level 1 pathfinding attempt and both direction fields must be below 24.
            if (savedSlot.Level1PathAttempt >= 24 ||
                savedSlot.Level1PathBaseDirection >= 24 ||
                savedSlot.Level1PathCurrentDirection >= 24)
            {
                throw new InvalidOperationException(
                    $"Saved {factionName} collector {botId} contains an invalid 24-way pathfinding direction.");
            }

            // Level2BoundarySide accepts only -1, 0 or 1.
            if (savedSlot.Level2BoundarySide < -1 ||
                savedSlot.Level2BoundarySide > 1)
            {
                throw new InvalidOperationException(
                    $"Saved {factionName} collector {botId} contains invalid Level 2 boundary side {savedSlot.Level2BoundarySide}.");
            }
        }

        /// <summary>
        /// Checks one star reference of a saved slot against saved StarPool data. Any in-range
        /// index, including -1, passes while the relationship flag is false. When the flag is true,
        /// the index must be non-negative and its saved slot must be present and Active. Example:
        /// with 64 saved star slots, index 64 always throws, and index 5 with the flag set throws
        /// if slot 5 is inactive.
        /// </summary>
        private static void ValidateSavedStarRelationship(
            int starIndex,
            bool relationshipActive,
            StarPoolSaveData starSaveData,
            string factionName,
            int botId,
            string relationshipName)
        {
            if (starIndex < -1 || starIndex >= starSaveData.Slots.Length)
            {
                throw new InvalidOperationException(
                    $"Saved {factionName} collector {botId} contains invalid {relationshipName} StarPool index {starIndex}.");
            }

            if (!relationshipActive)
                return;

            if (starIndex < 0 ||
                starSaveData.Slots[starIndex] == null ||
                !starSaveData.Slots[starIndex].Active)
            {
                throw new InvalidOperationException(
                    $"Saved {factionName} collector {botId} claims an active {relationshipName} relationship with inactive StarPool slot {starIndex}.");
            }
        }

        /// <summary>
        /// Requires the movement runtime block, and each of its per-unit arrays, to be present and
        /// exactly count long, matching what CaptureMovementRuntime writes. The single debug timer
        /// must be finite.
        /// </summary>
        private static void ValidateMovementRuntimeRestoreData(
            CollectorMovementRuntimeSaveData runtimeData,
            int count,
            string factionName)
        {
            if (runtimeData == null)
                throw new InvalidOperationException(
                    "Saved " + factionName +
                    " collector movement runtime is missing.");

            ValidateRuntimeArray(
                runtimeData.IsLevel4Pathfinding,
                count,
                factionName,
                nameof(runtimeData.IsLevel4Pathfinding));

            ValidateRuntimeArray(
                runtimeData.Level4TargetX,
                count,
                factionName,
                nameof(runtimeData.Level4TargetX));

            ValidateRuntimeArray(
                runtimeData.Level4TargetY,
                count,
                factionName,
                nameof(runtimeData.Level4TargetY));

            ValidateRuntimeArray(
                runtimeData.Level4RotationOffset,
                count,
                factionName,
                nameof(runtimeData.Level4RotationOffset));

            ValidateRuntimeArray(
                runtimeData.NextX,
                count,
                factionName,
                nameof(runtimeData.NextX));

            ValidateRuntimeArray(
                runtimeData.NextY,
                count,
                factionName,
                nameof(runtimeData.NextY));

            ValidateRuntimeArray(
                runtimeData.StuckTurnAnchorX,
                count,
                factionName,
                nameof(runtimeData.StuckTurnAnchorX));

            ValidateRuntimeArray(
                runtimeData.StuckTurnAnchorY,
                count,
                factionName,
                nameof(runtimeData.StuckTurnAnchorY));

            ValidateRuntimeArray(
                runtimeData.StuckTurnTime,
                count,
                factionName,
                nameof(runtimeData.StuckTurnTime));

            ValidateRuntimeArray(
                runtimeData.StuckTurnTracking,
                count,
                factionName,
                nameof(runtimeData.StuckTurnTracking));

            ValidateRuntimeArray(
                runtimeData.RefineryApproachAnchorX,
                count,
                factionName,
                nameof(runtimeData.RefineryApproachAnchorX));

            ValidateRuntimeArray(
                runtimeData.RefineryApproachAnchorY,
                count,
                factionName,
                nameof(runtimeData.RefineryApproachAnchorY));

            ValidateRuntimeArray(
                runtimeData.RefineryApproachBlockedTime,
                count,
                factionName,
                nameof(runtimeData.RefineryApproachBlockedTime));

            ValidateRuntimeArray(
                runtimeData.RefineryApproachTracking,
                count,
                factionName,
                nameof(runtimeData.RefineryApproachTracking));

            ValidateRuntimeArray(
                runtimeData.MovedByLocalSeparation,
                count,
                factionName,
                nameof(runtimeData.MovedByLocalSeparation));

            ValidateRuntimeArray(
                runtimeData.MovedByPlacementPush,
                count,
                factionName,
                nameof(runtimeData.MovedByPlacementPush));

            if (!IsFinite(runtimeData.BotStateDebugTimer))
            {
                throw new InvalidOperationException(
                    "Saved " + factionName +
                    " collector movement runtime contains an invalid debug timer.");
            }
        }

        /// <summary>
        /// Takes the non-generic Array type so that float, bool and byte arrays share one check. A
        /// null array and any length other than count are both rejected, and the message names the
        /// array.
        /// </summary>
        private static void ValidateRuntimeArray(
            Array runtimeArray,
            int count,
            string factionName,
            string arrayName)
        {
            if (runtimeArray == null || runtimeArray.Length != count)
            {
                throw new InvalidOperationException(
                    $"Saved {factionName} collector movement array `{arrayName}` does not match the declared collector count.");
            }
        }

        /// <summary>
        /// True for every float except NaN and positive or negative infinity.
        /// </summary>
        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Returns a new array holding the first count entries of source. Count 0 gives an empty
        /// array, and Array.Copy throws if source is shorter than count.
        /// </summary>
        private static float[] CopyLiveRange(float[] source, int count)
        {
            float[] result = new float[count];
            Array.Copy(source, result, count);
            return result;
        }

        /// <summary>
        /// Bool overload of the same bounded copy.
        /// </summary>
        private static bool[] CopyLiveRange(bool[] source, int count)
        {
            bool[] result = new bool[count];
            Array.Copy(source, result, count);
            return result;
        }

        /// <summary>
        /// Byte overload of the same bounded copy.
        /// </summary>
        private static byte[] CopyLiveRange(byte[] source, int count)
        {
            byte[] result = new byte[count];
            Array.Copy(source, result, count);
            return result;
        }
    }
}
