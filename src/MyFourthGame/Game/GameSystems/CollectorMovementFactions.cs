/*
 * Builds the two faction instances of the movement data by wiring each faction's pool arrays and
 * its collision, spatial-grid and chunk calls into the shared constructor. The hostile instance
 * reads BotCollectorPool and the friendly one FriendlyBotCollectorPool, argument for argument, so
 * one movement routine handles either side by taking one object or the other. Both are static
 * readonly fields created when this class is first used. The array arguments are read at that
 * moment, while the lambdas read their pool again on every call.
 */
using MyFourthGame.Engine.Simulation;
using MyFourthGame.Game.GameObjects;

namespace MyFourthGame.Game.GameSystems
{
    /// <summary>
    /// Holds exactly two instances with no lookup by Faction value, so callers pick the field
    /// directly.
    /// </summary>
    public static class CollectorMovementFactions
    {
        /// <summary>
        /// Static initializers run in textual order, so Hostile is built before Friendly; each
        /// reads its pool's arrays once, and if a pool later replaces an array, this object keeps
        /// the earlier reference.
        /// </summary>
        public static readonly CollectorMovementData Hostile = new CollectorMovementData(
            faction: Faction.Hostile,
            debugPrefix: "H",
            debugName: "HOSTILE",
            maxBots: 50000,
            getCount: () => BotCollectorPool.Count,
            getEntity: botId => BotCollectorPool.Instances[botId]?.Entity,
            resolveObstacleCollision: botId => CollisionSystem.ObstacleCollision.ResolveBotObstacleCollision(botId),
            resolveStarCapture: botId => CollisionSystem.CollisionSystem.ResolveBotStarCapture(botId),
            resolveWorldAndStaticCollisions: botId => CollisionSystem.CollisionSystem.ResolveBotWorldAndStaticCollisions(botId),
            getNearbySameFactionBots: (worldX, worldY, radius) => SpatialGrid.GetNearbyBots(worldX, worldY, radius),
            getNearbyOpposingFactionBots: (worldX, worldY, radius) => SpatialGrid.GetNearbyFriendlyBots(worldX, worldY, radius),
            moveSpatialRegistration: (botId, oldX, oldY, newX, newY) => SpatialGrid.MoveBot(botId, oldX, oldY, newX, newY),
            moveChunkRegistration: (botId, oldX, oldY, newX, newY) => ChunkSystem.MoveBot(botId, oldX, oldY, newX, newY),
            x: BotCollectorPool.X,
            y: BotCollectorPool.Y,
            vx: BotCollectorPool.VX,
            vy: BotCollectorPool.VY,
            width: BotCollectorPool.Width,
            height: BotCollectorPool.Height,
            targetStarIndex: BotCollectorPool.TargetStarIndex,
            hasTarget: BotCollectorPool.HasTarget,
            isHarvesting: BotCollectorPool.IsHarvesting,
            harvestStarIndex: BotCollectorPool.HarvestStarIndex,
            starCargo: BotCollectorPool.StarCargo,
            starCargoCapacity: BotCollectorPool.StarCargoCapacity,
            harvestState: BotCollectorPool.HarvestState,
            targetBuildingIndex: BotCollectorPool.TargetBuildingIndex,
            retargetTimer: BotCollectorPool.RetargetTimer,
            fallbackTimer: BotCollectorPool.FallbackTimer,
            retargetDelay: BotCollectorPool.RetargetDelay,
            waitingToRetarget: BotCollectorPool.WaitingToRetarget,
            isMoving: BotCollectorPool.IsMoving,
            isTurning: BotCollectorPool.IsTurning,
            renderFrameIndex: BotCollectorPool.RenderFrameIndex,
            desiredFrameIndex: BotCollectorPool.DesiredFrameIndex,
            turnStepAccumulator: BotCollectorPool.TurnStepAccumulator,
            lastRenderTerrainLevel: BotCollectorPool.LastRenderTerrainLevel,
            terrainBounceTimer: BotCollectorPool.TerrainBounceTimer,
            refinerySearchCooldown: BotCollectorPool.RefinerySearchCooldown,
            refineryQueueRecheckTimer: BotCollectorPool.RefineryQueueRecheckTimer,
            refineryQueueTicket: BotCollectorPool.RefineryQueueTicket,
            refineryExitDirectionX: BotCollectorPool.RefineryExitDirectionX,
            refineryExitDirectionY: BotCollectorPool.RefineryExitDirectionY,
            refineryExitDistanceRemaining: BotCollectorPool.RefineryExitDistanceRemaining,
            hasReachedRefineryApproach: BotCollectorPool.HasReachedRefineryApproach,
            harvestReturnX: BotCollectorPool.HarvestReturnX,
            harvestReturnY: BotCollectorPool.HarvestReturnY,
            hasHarvestReturnLocation: BotCollectorPool.HasHarvestReturnLocation,
            hasReachedReturnField: BotCollectorPool.HasReachedReturnField,
            isLevel1Pathfinding: BotCollectorPool.IsLevel1Pathfinding,
            level1PathDistanceRemaining: BotCollectorPool.Level1PathDistanceRemaining,
            level1PathDirectionX: BotCollectorPool.Level1PathDirectionX,
            level1PathDirectionY: BotCollectorPool.Level1PathDirectionY,
            level1PathAttempt: BotCollectorPool.Level1PathAttempt,
            level1PathBaseDirection: BotCollectorPool.Level1PathBaseDirection,
            level1PathCurrentDirection: BotCollectorPool.Level1PathCurrentDirection,
            level1PathDash: BotCollectorPool.Level1PathDash,
            isLevel2Pathfinding: BotCollectorPool.IsLevel2Pathfinding,
            level2BoundarySide: BotCollectorPool.Level2BoundarySide,
            isLevel3Pathfinding: BotCollectorPool.IsLevel3Pathfinding,
            level3TargetX: BotCollectorPool.Level3TargetX,
            level3TargetY: BotCollectorPool.Level3TargetY,
            pushDX: BotCollectorPool.PushDX,
            pushDY: BotCollectorPool.PushDY,
            pushTimeRemaining: BotCollectorPool.PushTimeRemaining,
            isBeingPushed: BotCollectorPool.IsBeingPushed,
            pushFromPlacement: BotCollectorPool.PushFromPlacement);

        /// <summary>
        /// Mirrors Hostile argument for argument with FriendlyBotCollectorPool and the
        /// Friendly-named hooks. A field added to the data class has to be wired in both
        /// initializers, and the named arguments keep each value bound to the parameter of the same
        /// name.
        /// </summary>
        public static readonly CollectorMovementData Friendly = new CollectorMovementData(
            faction: Faction.Friendly,
            debugPrefix: "F",
            debugName: "FRIENDLY",
            maxBots: 50000,
            getCount: () => FriendlyBotCollectorPool.Count,
            getEntity: botId => FriendlyBotCollectorPool.Instances[botId]?.Entity,
            resolveObstacleCollision: botId => CollisionSystem.ObstacleCollision.ResolveFriendlyBotObstacleCollision(botId),
            resolveStarCapture: botId => CollisionSystem.CollisionSystem.ResolveFriendlyBotStarCapture(botId),
            resolveWorldAndStaticCollisions: botId => CollisionSystem.CollisionSystem.ResolveFriendlyBotWorldAndStaticCollisions(botId),
            getNearbySameFactionBots: (worldX, worldY, radius) => SpatialGrid.GetNearbyFriendlyBots(worldX, worldY, radius),
            getNearbyOpposingFactionBots: (worldX, worldY, radius) => SpatialGrid.GetNearbyBots(worldX, worldY, radius),
            moveSpatialRegistration: (botId, oldX, oldY, newX, newY) => SpatialGrid.MoveFriendlyBot(botId, oldX, oldY, newX, newY),
            moveChunkRegistration: (botId, oldX, oldY, newX, newY) => ChunkSystem.MoveFriendlyBot(botId, oldX, oldY, newX, newY),
            x: FriendlyBotCollectorPool.X,
            y: FriendlyBotCollectorPool.Y,
            vx: FriendlyBotCollectorPool.VX,
            vy: FriendlyBotCollectorPool.VY,
            width: FriendlyBotCollectorPool.Width,
            height: FriendlyBotCollectorPool.Height,
            targetStarIndex: FriendlyBotCollectorPool.TargetStarIndex,
            hasTarget: FriendlyBotCollectorPool.HasTarget,
            isHarvesting: FriendlyBotCollectorPool.IsHarvesting,
            harvestStarIndex: FriendlyBotCollectorPool.HarvestStarIndex,
            starCargo: FriendlyBotCollectorPool.StarCargo,
            starCargoCapacity: FriendlyBotCollectorPool.StarCargoCapacity,
            harvestState: FriendlyBotCollectorPool.HarvestState,
            targetBuildingIndex: FriendlyBotCollectorPool.TargetBuildingIndex,
            retargetTimer: FriendlyBotCollectorPool.RetargetTimer,
            fallbackTimer: FriendlyBotCollectorPool.FallbackTimer,
            retargetDelay: FriendlyBotCollectorPool.RetargetDelay,
            waitingToRetarget: FriendlyBotCollectorPool.WaitingToRetarget,
            isMoving: FriendlyBotCollectorPool.IsMoving,
            isTurning: FriendlyBotCollectorPool.IsTurning,
            renderFrameIndex: FriendlyBotCollectorPool.RenderFrameIndex,
            desiredFrameIndex: FriendlyBotCollectorPool.DesiredFrameIndex,
            turnStepAccumulator: FriendlyBotCollectorPool.TurnStepAccumulator,
            lastRenderTerrainLevel: FriendlyBotCollectorPool.LastRenderTerrainLevel,
            terrainBounceTimer: FriendlyBotCollectorPool.TerrainBounceTimer,
            refinerySearchCooldown: FriendlyBotCollectorPool.RefinerySearchCooldown,
            refineryQueueRecheckTimer: FriendlyBotCollectorPool.RefineryQueueRecheckTimer,
            refineryQueueTicket: FriendlyBotCollectorPool.RefineryQueueTicket,
            refineryExitDirectionX: FriendlyBotCollectorPool.RefineryExitDirectionX,
            refineryExitDirectionY: FriendlyBotCollectorPool.RefineryExitDirectionY,
            refineryExitDistanceRemaining: FriendlyBotCollectorPool.RefineryExitDistanceRemaining,
            hasReachedRefineryApproach: FriendlyBotCollectorPool.HasReachedRefineryApproach,
            harvestReturnX: FriendlyBotCollectorPool.HarvestReturnX,
            harvestReturnY: FriendlyBotCollectorPool.HarvestReturnY,
            hasHarvestReturnLocation: FriendlyBotCollectorPool.HasHarvestReturnLocation,
            hasReachedReturnField: FriendlyBotCollectorPool.HasReachedReturnField,
            isLevel1Pathfinding: FriendlyBotCollectorPool.IsLevel1Pathfinding,
            level1PathDistanceRemaining: FriendlyBotCollectorPool.Level1PathDistanceRemaining,
            level1PathDirectionX: FriendlyBotCollectorPool.Level1PathDirectionX,
            level1PathDirectionY: FriendlyBotCollectorPool.Level1PathDirectionY,
            level1PathAttempt: FriendlyBotCollectorPool.Level1PathAttempt,
            level1PathBaseDirection: FriendlyBotCollectorPool.Level1PathBaseDirection,
            level1PathCurrentDirection: FriendlyBotCollectorPool.Level1PathCurrentDirection,
            level1PathDash: FriendlyBotCollectorPool.Level1PathDash,
            isLevel2Pathfinding: FriendlyBotCollectorPool.IsLevel2Pathfinding,
            level2BoundarySide: FriendlyBotCollectorPool.Level2BoundarySide,
            isLevel3Pathfinding: FriendlyBotCollectorPool.IsLevel3Pathfinding,
            level3TargetX: FriendlyBotCollectorPool.Level3TargetX,
            level3TargetY: FriendlyBotCollectorPool.Level3TargetY,
            pushDX: FriendlyBotCollectorPool.PushDX,
            pushDY: FriendlyBotCollectorPool.PushDY,
            pushTimeRemaining: FriendlyBotCollectorPool.PushTimeRemaining,
            isBeingPushed: FriendlyBotCollectorPool.IsBeingPushed,
            pushFromPlacement: FriendlyBotCollectorPool.PushFromPlacement);
    }
}
