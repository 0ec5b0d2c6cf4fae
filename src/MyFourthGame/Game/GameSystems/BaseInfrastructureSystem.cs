/*
 * Partitions the live, infrastructure-participating buildings in Core.BuildingsList into bases:
 * two buildings share a base when their rectangular footprints lie within
 * ConstructionConnectivityDistance of each other, either directly or through a chain of such
 * links. All state is static and cached. InvalidatePowerCache only sets a dirty flag, and the next
 * public query calls EnsurePowerCache. That call snapshots per-building power states, runs
 * RebuildBaseComponents (grouping, stable base ids, then power totals) and marks changed buildings
 * for GPU refresh. Queries then read the structure-to-base map and the per-base records. The code
 * assumes a building's StructureId equals its index in Core.BuildingsList.
 */
using System;
using System.Collections.Generic;
using MyFourthGame.Game.GameObjects;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Engine.Rendering.OpenGL;

namespace MyFourthGame.Game.GameSystems
{
    /// <summary>
    /// Rebuilds logical Base components from infrastructure connectivity
    /// and derives the power state of each Base from its members.
    /// </summary>
    public static class BaseInfrastructureSystem
    {
        /// <summary>
        /// Largest footprint gap, in world units, that still links two buildings; it is compared
        /// squared (9216), so no square root is needed.
        /// </summary>
        public const float ConstructionConnectivityDistance = 96f;

        /// <summary>
        /// Per-base record rebuilt on every cache refresh; MemberStructureIds holds the structure
        /// ids grouped into this base, and the power fields are recomputed from zero by
        /// RebuildBaseComponentPower.
        /// </summary>
        private sealed class BaseComponent
        {
            public int BaseId { get; set; }
            public int PowerGeneration { get; set; }
            public int PowerConsumption { get; set; }
            public int PowerSurplusOrDeficit { get; set; }
            public BasePowerState PowerState { get; set; } = BasePowerState.Normal;
            public readonly HashSet<int> MemberStructureIds = new();
        }

        public enum BasePowerState : byte
        {
            Normal,
            LowPower,
            NoPower
        }
        /// <summary>
        /// BaseId to record; cleared and refilled together with _structureToBaseId on each rebuild,
        /// so every BaseId in that map has a record here.
        /// </summary>
        private static readonly Dictionary<int, BaseComponent> _baseComponents = new();
        private static readonly Dictionary<int, int> _structureToBaseId = new();
        /// <summary>
        /// Power state each member had before the latest rebuild, read only by EnsurePowerCache to
        /// find which buildings changed.
        /// </summary>
        private static readonly Dictionary<int, BasePowerState> _previousStructurePowerStates = new();
        /// <summary>
        /// Next fresh BaseId; raised after every rebuild so it stays above every BaseId in use.
        /// </summary>
        private static int _nextBaseId = 1;
        /// <summary>
        /// Starts true so the first query builds the cache.
        /// </summary>
        private static bool _powerCacheDirty = true;

        /// <summary>
        /// Rebuilds nothing itself; the work waits for the next query that calls EnsurePowerCache,
        /// so several invalidations before a query cost one rebuild.
        /// </summary>
        public static void InvalidatePowerCache()
        {
            _powerCacheDirty = true;
        }

        /// <summary>
        /// Drops all bases and the id history, so ids restart at 1 and the next query rebuilds from
        /// Core.BuildingsList with no ids carried over.
        /// </summary>
        public static void Reset()
        {
            _baseComponents.Clear();
            _structureToBaseId.Clear();
            _previousStructurePowerStates.Clear();
            _nextBaseId = 1;
            _powerCacheDirty = true;
        }

        /// <summary>
        /// Runs a breadth-first flood fill from every unvisited participating building to form
        /// connected groups, then maps old BaseIds onto the new groups, replaces both maps and
        /// recomputes power. Each dequeued building scans the whole list, so the cost grows with
        /// the square of the building count.
        /// </summary>
        private static void RebuildBaseComponents()
        {
            // Copied before the maps are cleared below, because id preservation needs the old
            // membership.
            var previousStructureToBaseId = new Dictionary<int, int>(_structureToBaseId);
            var components = new List<HashSet<int>>();
            var visitedStructureIds = new HashSet<int>();
            var breadthFirstQueue = new Queue<int>();

            for (int structureIndex = 0; structureIndex < Core.BuildingsList.Count; structureIndex++)
            {
                Building? startingBuilding = Core.BuildingsList[structureIndex];
                if (startingBuilding is null
                    || startingBuilding.IsDestroyed
                    || !startingBuilding.ParticipatesInBaseInfrastructure
                    || visitedStructureIds.Contains(startingBuilding.StructureId))
                {
                    continue;
                }

                var component = new HashSet<int>();
                // Marked visited on enqueue rather than dequeue, so a building reachable from
                // several members is queued only once.
                visitedStructureIds.Add(startingBuilding.StructureId);
                breadthFirstQueue.Enqueue(startingBuilding.StructureId);

                while (breadthFirstQueue.Count > 0)
                {
                    int currentStructureId = breadthFirstQueue.Dequeue();
                    component.Add(currentStructureId);

                    // Indexes the list by StructureId; the null-forgiving read holds because only
                    // non-null buildings were enqueued.
                    Building current = Core.BuildingsList[currentStructureId]!;
                    FloatRect currentBounds = GetInfrastructureBounds(current, current.WorldPosition);

                    for (int neighbourIndex = 0; neighbourIndex < Core.BuildingsList.Count; neighbourIndex++)
                    {
                        Building? neighbour = Core.BuildingsList[neighbourIndex];
                        if (neighbour is null
                            || neighbour.IsDestroyed
                            || !neighbour.ParticipatesInBaseInfrastructure
                            || visitedStructureIds.Contains(neighbour.StructureId))
                        {
                            continue;
                        }

                        // Closed real-footprint gap/contact, independent of Euclidean centre distance.
                        FloatRect neighbourBounds = GetInfrastructureBounds(neighbour, neighbour.WorldPosition);
                        float footprintGapSquared = GetFootprintGapSquared(currentBounds, neighbourBounds);
                        const float constructionConnectivityDistanceSquared =
                            ConstructionConnectivityDistance * ConstructionConnectivityDistance;

                        // Example: two footprints side by side with a 64-unit gap give 4096,
                        // within 9216, so they join; gaps of 70 on both axes give 9800, so they do
                        // not, even though each axis alone is under 96.
                        if (footprintGapSquared > constructionConnectivityDistanceSquared)
                        {
                            continue;
                        }

                        visitedStructureIds.Add(neighbour.StructureId);
                        breadthFirstQueue.Enqueue(neighbour.StructureId);
                    }
                }

                components.Add(component);
            }

            // Stable BaseIds:
            // 1. Each previous BaseId follows its lowest numbered surviving member.
            // 2. A component reached by several previous BaseIds keeps the lowest one.
            // 3. Any other component receives a fresh BaseId.
            var preservedBaseIdForComponent = new Dictionary<int, int>();
            // Pass 1: for each previous BaseId, find the lowest structure id among its former
            // members that are still in some component; members no longer present simply drop out.
            var lowestPreviousCypherNumberForPreservedBase = new Dictionary<int, int>();
            for (int componentIndex = 0; componentIndex < components.Count; componentIndex++)
            {
                foreach (int structureId in components[componentIndex])
                {
                    if (!previousStructureToBaseId.TryGetValue(structureId, out int previousBaseId))
                        continue;

                    if (!lowestPreviousCypherNumberForPreservedBase.TryGetValue(previousBaseId, out int lowestExistingStructureId)
                        || structureId < lowestExistingStructureId)
                    {
                        lowestPreviousCypherNumberForPreservedBase[previousBaseId] = structureId;
                    }
                }
            }

            // Pass 2: give each previous BaseId to the component that holds its lowest member, and
            // keep the smaller id on a clash so the result does not depend on dictionary order.
            // Example: bases 3 {4,7} and 5 {9} merge into one group, which keeps 3 and retires 5.
            // If base 3 instead split into {4} and {7}, the group with 4 keeps 3 and the group
            // with 7 gets a fresh id.
            foreach (KeyValuePair<int, int> previousBase in lowestPreviousCypherNumberForPreservedBase)
            {
                for (int componentIndex = 0; componentIndex < components.Count; componentIndex++)
                {
                    if (!components[componentIndex].Contains(previousBase.Value))
                        continue;

                    if (!preservedBaseIdForComponent.TryGetValue(componentIndex, out int existingBaseId)
                        || previousBase.Key < existingBaseId)
                    {
                        preservedBaseIdForComponent[componentIndex] = previousBase.Key;
                    }

                    // A structure belongs to exactly one component, so the search stops at the
                    // first match.
                    break;
                }
            }

            _baseComponents.Clear();
            _structureToBaseId.Clear();

            for (int componentIndex = 0; componentIndex < components.Count; componentIndex++)
            {
                HashSet<int> component = components[componentIndex];
                // Fresh ids are handed out in component order, which follows the position of each
                // group's first unvisited building in Core.BuildingsList.
                int stableBaseId = preservedBaseIdForComponent.TryGetValue(componentIndex, out int preservedBaseId)
                    ? preservedBaseId
                    : _nextBaseId++;

                var record = new BaseComponent
                {
                    BaseId = stableBaseId
                };
                foreach (int structureId in component)
                {
                    record.MemberStructureIds.Add(structureId);
                    _structureToBaseId[structureId] = stableBaseId;
                }
                _baseComponents[stableBaseId] = record;
            }

            // Keeps _nextBaseId above every BaseId now in use, so later fresh ids never collide
            // with a preserved one.
            foreach (int baseId in _baseComponents.Keys)
            {
                if (baseId >= _nextBaseId)
                {
                    _nextBaseId = baseId + 1;
                }
            }

            // Power is computed only after membership is final, because it sums over
            // MemberStructureIds.
            RebuildBaseComponentPower();

            ReportBaseTopology();
        }

        /// <summary>
        /// Totals generation and consumption per base from its members' current values and then
        /// classifies the base; a member that is now out of range, null, destroyed or no longer
        /// participating adds nothing.
        /// </summary>
        private static void RebuildBaseComponentPower()
        {
            foreach (BaseComponent baseComponent in _baseComponents.Values)
            {
                baseComponent.PowerGeneration = 0;
                baseComponent.PowerConsumption = 0;
                baseComponent.PowerSurplusOrDeficit = 0;
                baseComponent.PowerState = BasePowerState.Normal;

                foreach (int structureId in baseComponent.MemberStructureIds)
                {
                    if (structureId < 0 || structureId >= Core.BuildingsList.Count)
                        continue;

                    Building? building = Core.BuildingsList[structureId];
                    if (building is null || building.IsDestroyed || !building.ParticipatesInBaseInfrastructure)
                        continue;

                    // Negative per-building values are clamped to zero so they cannot offset other
                    // members.
                    baseComponent.PowerGeneration += Math.Max(0, building.PowerGeneration);
                    baseComponent.PowerConsumption += Math.Max(0, building.PowerConsumption);
                }

                // Negative when the base is short of power.
                baseComponent.PowerSurplusOrDeficit = baseComponent.PowerGeneration - baseComponent.PowerConsumption;

                // A base that consumes nothing is Normal even with zero generation. Otherwise the
                // next test compares generation*5 with consumption*4 in long to avoid int
                // overflow: 80 against 100 gives 400 >= 400, LowPower, while 79 gives 395,
                // NoPower.
                if (baseComponent.PowerConsumption <= 0
                    || baseComponent.PowerGeneration >= baseComponent.PowerConsumption)
                {
                    baseComponent.PowerState = BasePowerState.Normal;
                }
                else if ((long)baseComponent.PowerGeneration * 5 >= (long)baseComponent.PowerConsumption * 4)
                {
                    // Generation covering 80-99% of demand is LowPower; less is NoPower.
                    baseComponent.PowerState = BasePowerState.LowPower;
                }
                else
                {
                    baseComponent.PowerState = BasePowerState.NoPower;
                }
            }
        }

        /// <summary>
        /// Returns -1 for a null, destroyed or non-participating building, or for one not grouped
        /// at the last rebuild; otherwise it refreshes the cache if dirty and returns the
        /// building's BaseId.
        /// </summary>
        public static int GetBuildingBaseId(Building? building)
        {
            if (building is null || building.IsDestroyed || !building.ParticipatesInBaseInfrastructure)
                return -1;

            EnsurePowerCache();

            return _structureToBaseId.TryGetValue(building.StructureId, out int baseId)
                ? baseId
                : -1;
        }

        /// <summary>
        /// Fills the caller's list instead of allocating one; the list is cleared first, so an
        /// unknown baseId leaves it empty.
        /// </summary>
        public static void GetBaseRefineryBuildingIndices(int baseId, List<int> refineryBuildingIndices)
        {
            if (refineryBuildingIndices is null)
                throw new ArgumentNullException(nameof(refineryBuildingIndices));

            refineryBuildingIndices.Clear();
            EnsurePowerCache();

            if (!_baseComponents.TryGetValue(baseId, out BaseComponent? component))
                return;

            // Membership is derived from the same infrastructure topology as power.
            // The output is sorted by structure id.
            foreach (int structureId in component.MemberStructureIds)
            {
                if (structureId < 0 || structureId >= Core.BuildingsList.Count)
                    continue;

                Building? building = Core.BuildingsList[structureId];
                // Checks only liveness and the Refinery type, because members were already
                // filtered for participation when the base was built.
                if (building is null || building.IsDestroyed || building is not Refinery)
                    continue;

                refineryBuildingIndices.Add(structureId);
            }

            // Sorting is needed because MemberStructureIds is a HashSet with no defined order.
            refineryBuildingIndices.Sort();
        }
        public static int GetBaseComponentCount()
        {
            EnsurePowerCache();
            return _baseComponents.Count;
        }

        /// <summary>
        /// For an unknown baseId, returns false with zeroed outputs and Normal, so the outputs
        /// alone do not show whether the base exists.
        /// </summary>
        public static bool TryGetBasePower(
            int baseId,
            out int generation,
            out int consumption,
            out int surplusOrDeficit,
            out BasePowerState powerState)
        {
            EnsurePowerCache();

            if (!_baseComponents.TryGetValue(baseId, out BaseComponent? baseComponent))
            {
                generation = 0;
                consumption = 0;
                surplusOrDeficit = 0;
                powerState = BasePowerState.Normal;
                return false;
            }

            generation = baseComponent.PowerGeneration;
            consumption = baseComponent.PowerConsumption;
            surplusOrDeficit = baseComponent.PowerSurplusOrDeficit;
            powerState = baseComponent.PowerState;
            return true;
        }
        /// <summary>
        /// Measures from each live mapped member's centre, not its footprint, to the point and
        /// returns the base of the closest member; equal distances go to the lower BaseId. Returns
        /// -1 when no live mapped building exists.
        /// </summary>
        public static int GetNearestBaseId(float worldX, float worldY)
        {
            EnsurePowerCache();

            int bestBaseId = -1;
            float bestDistanceSquared = float.MaxValue;

            foreach (KeyValuePair<int, int> memberToBase in _structureToBaseId)
            {
                int structureId = memberToBase.Key;
                int candidateBaseId = memberToBase.Value;

                if (structureId < 0 || structureId >= Core.BuildingsList.Count)
                    continue;

                Building? building = Core.BuildingsList[structureId];
                if (building is null || building.IsDestroyed || !building.ParticipatesInBaseInfrastructure)
                    continue;

                // WorldPosition is treated as the footprint's corner, so half the size is added to
                // reach the centre.
                float centreX = building.WorldPosition.X + building.Width * 0.5f;
                float centreY = building.WorldPosition.Y + building.Height * 0.5f;
                float dx = centreX - worldX;
                float dy = centreY - worldY;
                float distanceSquared = dx * dx + dy * dy;

                if (distanceSquared < bestDistanceSquared ||
                    (distanceSquared == bestDistanceSquared && candidateBaseId < bestBaseId))
                {
                    bestDistanceSquared = distanceSquared;
                    bestBaseId = candidateBaseId;
                }
            }

            return bestBaseId;
        }

        private static void ReportBaseTopology()
        {
            var baseIds = new List<int>(_baseComponents.Keys);
            baseIds.Sort();

            for (int baseIdIndex = 0; baseIdIndex < baseIds.Count; baseIdIndex++)
            {
                int baseId = baseIds[baseIdIndex];
                BaseComponent component = _baseComponents[baseId];

                var orderedMemberIds = new List<int>(component.MemberStructureIds);
                orderedMemberIds.Sort();

                /* Intentionally no ordinary rebuild logging. */
            }
        }

        /// <summary>
        /// True for membership in any base, whatever that base's power state; a LowPower or NoPower
        /// base still counts.
        /// </summary>
        public static bool IsBuildingConnectedToPoweredBase(Building? building)
        {
            if (building is null || building.IsDestroyed || !building.ParticipatesInBaseInfrastructure)
                return false;

            EnsurePowerCache();

            return _structureToBaseId.ContainsKey(building.StructureId);
        }

        /// <summary>
        /// Maps the base state to a factor: Normal gives 1, LowPower 0.5 and NoPower 0. A participating
        /// building that was not grouped at the last rebuild also gets 0.
        /// </summary>
        public static float GetBuildingPowerPerformance(Building? building)
        {
            if (building is null || building.IsDestroyed)
                return 0f;

            // Construction Yards and buildings outside base infrastructure always run at full performance.
            if (building is ConstructionYard || !building.ParticipatesInBaseInfrastructure)
                return 1f;

            EnsurePowerCache();

            if (!_structureToBaseId.TryGetValue(building.StructureId, out int baseId))
                return 0f;

            if (!_baseComponents.TryGetValue(baseId, out BaseComponent? baseComponent))
                return 0f;

            return baseComponent.PowerState switch
            {
                BasePowerState.Normal => 1.0f,
                BasePowerState.LowPower => 0.5f,
                _ => 0.0f
            };
        }

        /// <summary>
        /// White means no tint. It is used for Normal bases and for buildings that power does not
        /// affect. LowPower gets its own tint, and a participating building that is in no base gets
        /// the same tint as NoPower.
        /// </summary>
        public static EngineColor GetBuildingPowerTint(Building? building)
        {
            if (building is null
                || building.IsDestroyed
                || building is ConstructionYard
                || !building.ParticipatesInBaseInfrastructure)
            {
                return EngineColor.White;
            }

            EnsurePowerCache();

            if (!_structureToBaseId.TryGetValue(building.StructureId, out int baseId)
                || !_baseComponents.TryGetValue(baseId, out BaseComponent? baseComponent))
            {
                return new EngineColor(255, 175, 175, 255);
            }

            return baseComponent.PowerState switch
            {
                BasePowerState.Normal => EngineColor.White,
                BasePowerState.LowPower => new EngineColor(255, 225, 175, 255),
                _ => new EngineColor(255, 175, 175, 255)
            };
        }

        /// <summary>
        /// True for LowPower and NoPower bases. False for a building in no base, unlike the tint,
        /// which treats such a building like NoPower.
        /// </summary>
        public static bool IsBuildingInPowerProblemBase(Building? building)
        {
            if (building is null || building.IsDestroyed || !building.ParticipatesInBaseInfrastructure)
                return false;

            EnsurePowerCache();

            if (!_structureToBaseId.TryGetValue(building.StructureId, out int baseId))
                return false;

            if (!_baseComponents.TryGetValue(baseId, out BaseComponent? baseComponent))
                return false;

            return baseComponent.PowerState != BasePowerState.Normal;
        }
        /// <summary>
        /// Does nothing unless invalidated. The snapshot must be taken before
        /// RebuildBaseComponents, because that method clears the maps the snapshot reads.
        /// </summary>
        public static void EnsurePowerCache()
        {
            if (!_powerCacheDirty)
                return;

            _previousStructurePowerStates.Clear();

            foreach (KeyValuePair<int, int> memberToBase in _structureToBaseId)
            {
                if (_baseComponents.TryGetValue(memberToBase.Value, out BaseComponent? baseComponent))
                    _previousStructurePowerStates[memberToBase.Key] = baseComponent.PowerState;
            }

            RebuildBaseComponents();
            _powerCacheDirty = false;

            // Only buildings whose per-structure power state changed are marked dirty.
            for (int structureId = 0; structureId < Core.BuildingsList.Count; structureId++)
            {
                Building? building = Core.BuildingsList[structureId];
                // Construction Yards are skipped because their tint and performance never depend
                // on power.
                if (building is null || building.IsDestroyed
                    || !building.ParticipatesInBaseInfrastructure
                    || building is ConstructionYard)
                {
                    continue;
                }

                // A participating building left out of every base counts as NoPower, which matches
                // its tint.
                BasePowerState currentPowerState = BasePowerState.NoPower;
                if (_structureToBaseId.TryGetValue(building.StructureId, out int baseId)
                    && _baseComponents.TryGetValue(baseId, out BaseComponent? component))
                {
                    currentPowerState = component.PowerState;
                }

                // A building with no snapshot entry, such as one newly grouped, is always marked
                // dirty.
                if (!_previousStructurePowerStates.TryGetValue(building.StructureId, out BasePowerState previousPowerState)
                    || previousPowerState != currentPowerState)
                {
                    StructureGpuChangeTracker.MarkBuildingDirty(building.StructureId);
                }
            }

            // Runs on every rebuild while the OpenGL renderer is active, whether or not any state
            // changed.
            if (Core.Renderer is OpenGLRenderer openGlRenderer)
                openGlRenderer.InvalidateConstructionArea();
        }

        /// <summary>
        /// Tells whether a building placed at candidatePosition would link to the infrastructure:
        /// one live participating building within 96 units of its footprint is enough, whatever
        /// base or power state that building has. Construction Yards connect anywhere, and a
        /// non-participating candidate never connects.
        /// </summary>
        public static bool IsConstructionConnected(
            Building candidate,
            Vector3 candidatePosition,
            Building? excludedBuilding = null)
        {
            if (candidate is null || !candidate.ParticipatesInBaseInfrastructure)
                return false;

            if (candidate is ConstructionYard)
                return true;

            FloatRect candidateBounds = GetInfrastructureBounds(candidate, candidatePosition);

            // Reads Core.BuildingsList directly rather than the cached maps, so the test reflects
            // the list as it is now even while the cache is dirty.
            for (int structureId = 0; structureId < Core.BuildingsList.Count; structureId++)
            {
                Building? neighbour = Core.BuildingsList[structureId];

                if (neighbour is null)
                    continue;

                if (neighbour.IsDestroyed)
                    continue;

                // Compared by reference, so the given instance is left out of the test even though
                // it is in the list.
                if (ReferenceEquals(neighbour, excludedBuilding))
                    continue;

                if (!neighbour.ParticipatesInBaseInfrastructure)
                    continue;

                FloatRect neighbourBounds = GetInfrastructureBounds(
                    neighbour,
                    neighbour.WorldPosition);

                /*
                    Closed footprint/contact connectivity.
                    Zero means exact contact/overlap.
                */
                float footprintGapSquared = GetFootprintGapSquared(
                    candidateBounds,
                    neighbourBounds);

                const float constructionConnectivityDistanceSquared =
                    ConstructionConnectivityDistance * ConstructionConnectivityDistance;

                if (footprintGapSquared <= constructionConnectivityDistanceSquared)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Uses only X and Y of the position, plus the building's width and height, so a building
        /// can be tested at a position it does not occupy yet.
        /// </summary>
        public static FloatRect GetInfrastructureBounds(
            Building building,
            Vector3 worldPosition)
        {
            return new FloatRect(
                worldPosition.X,
                worldPosition.Y,
                building.Width,
                building.Height);
        }

        /// <summary>
        /// On each axis the gap is the distance between facing edges when the rectangles are apart,
        /// and zero when their spans overlap or touch; the sum of the squared gaps is returned.
        /// Strict comparisons make edges that meet exactly count as a zero gap.
        /// </summary>
        public static float GetFootprintGapSquared(
            FloatRect first,
            FloatRect second)
        {
            float horizontalGap;

            if (first.Right < second.Left)
                horizontalGap = second.Left - first.Right;
            else if (second.Right < first.Left)
                horizontalGap = first.Left - second.Right;
            else
                horizontalGap = 0f;

            float verticalGap;

            if (first.Bottom < second.Top)
                verticalGap = second.Top - first.Bottom;
            else if (second.Bottom < first.Top)
                verticalGap = first.Top - second.Bottom;
            else
                verticalGap = 0f;

            return horizontalGap * horizontalGap + verticalGap * verticalGap;
        }
    }
}
