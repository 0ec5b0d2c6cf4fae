/*
 * Stores star resources per faction and runs a one-at-a-time unloading queue for collector bots of
 * both factions. Collectors take increasing tickets, and the lowest live ticket is admitted only
 * once its owner is actually waiting, so a collector still driving in keeps its place. Queue state
 * is split between this class (tickets and one admitted entry) and the two collector pools. The
 * pools hold each collector's ticket, state and target refinery as an index into
 * Core.BuildingsList, so lookups first find this refinery's index. The slot must be freed before
 * TryTakeNextWaitingCollector will admit anyone else.
 */
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Game.GameSystems;

namespace MyFourthGame.Game.GameObjects
{
    public class Refinery : Building, IRenderable
    {
        public override float VisionRadius => 500;
        public override BuildingPurpose Purpose => BuildingPurpose.Refinery;
        public override bool ParticipatesInBaseInfrastructure => true;
        public override int PowerConsumption => 30;

        // A queue ticket is assigned on arrival, so stale arrival/leave events
        // can be ignored after save/load or bot state changes.
        private long nextQueueTicket = 1;
        /// <summary>
        /// The single admission slot: at most one collector holds it at a time, and null means
        /// free.
        /// </summary>
        private QueueEntry? _admittedEntry;

        public readonly struct QueueEntry
        {
            public readonly long Ticket;
            public readonly Faction Faction;
            public readonly object Collector;

            public QueueEntry(long ticket, Faction faction, object collector)
            {
                Ticket = ticket;
                Faction = faction;
                Collector = collector;
            }
        }


        public long NextQueueTicket => nextQueueTicket;
        public long HighestIssuedQueueTicket { get; private set; }
        /// <summary>
        /// Zero means no exit is pending; CompleteDrivewayExit only acts when handed this exact
        /// ticket, and every other path here resets it to 0.
        /// </summary>
        public long DrivewayExitTicket { get; private set; }
        public bool HasWaitingCollectors => CountWaitingCollectors() > 0;
        public bool HasAdmittedCollector => _admittedEntry.HasValue;
        /// <summary>
        /// Tickets start at 1, so 0 and negative values never match, even while the slot is filled.
        /// </summary>
        public bool IsAdmittedTicket(long queueTicket)
        {
            return queueTicket > 0 && _admittedEntry.HasValue && _admittedEntry.Value.Ticket == queueTicket;
        }
        public int WaitingCollectorCount => CountWaitingCollectors();


        /// <summary>
        /// Frees the slot if this ticket holds it, clears the pending exit, then admits the next
        /// waiting collector. This way the next collector is released as soon as the current one
        /// starts leaving.
        /// </summary>
        public void BeginDrivewayExit(long queueTicket)
        {
            if (queueTicket <= 0) return;
            CompleteAdmission(queueTicket);
            DrivewayExitTicket = 0;
            TryReleaseNextWaitingCollector();
        }

        /// <summary>
        /// Ignores tickets that do not match the pending exit, so a late or repeated call for an
        /// older ticket cannot cause an extra release.
        /// </summary>
        public void CompleteDrivewayExit(long queueTicket)
        {
            if (queueTicket <= 0 || DrivewayExitTicket != queueTicket) return;
            DrivewayExitTicket = 0;
            TryReleaseNextWaitingCollector();
        }

        public void ClearStaleDrivewayExit()
        {
            DrivewayExitTicket = 0;
        }

        /// <summary>
        /// Returns 0, which every other method treats as no ticket, when the collector is null.
        /// Otherwise it issues the next number and records it as the highest, so tickets 1, 2, 3
        /// follow arrival order until ResetQueueTickets restarts them.
        /// </summary>
        public long TakeQueueTicket(Faction faction, object collector)
        {
            if (collector == null)
                return 0;

            long ticket = nextQueueTicket++;
            HighestIssuedQueueTicket = ticket;
            return ticket;
        }
        /// <summary>
        /// Drops the admitted entry unless its collector still sits in the same pool slot, holds
        /// the same ticket, has left WaitingForRefinery, and still targets this refinery by
        /// BuildingsList index. Collectors of any other type are always dropped because
        /// admittedIsValid stays false.
        /// </summary>
        private void ClearStaleAdmission()
        {
            if (!_admittedEntry.HasValue)
                return;

            var entry = _admittedEntry.Value;
            bool admittedIsValid = false;

            if (entry.Collector is BotCollector hostile)
            {
                int poolId = hostile.PoolId;
                admittedIsValid = poolId >= 0 && poolId < BotCollectorPool.Count &&
                                  BotCollectorPool.Instances[poolId] == hostile &&
                                  BotCollectorPool.RefineryQueueTicket[poolId] == entry.Ticket &&
                                  BotCollectorPool.HarvestState[poolId] != HarvesterState.WaitingForRefinery &&
                                  BotCollectorPool.TargetBuildingIndex[poolId] >= 0 &&
                                  BotCollectorPool.TargetBuildingIndex[poolId] < Engine.Main.Core.BuildingsList.Count &&
                                  ReferenceEquals(
                                      Engine.Main.Core.BuildingsList[BotCollectorPool.TargetBuildingIndex[poolId]],
                                      this);
            }
            else if (entry.Collector is FriendlyBotCollector friendly)
            {
                int poolId = friendly.PoolId;
                admittedIsValid = poolId >= 0 && poolId < FriendlyBotCollectorPool.Count &&
                                  FriendlyBotCollectorPool.Instances[poolId] == friendly &&
                                  FriendlyBotCollectorPool.RefineryQueueTicket[poolId] == entry.Ticket &&
                                  FriendlyBotCollectorPool.HarvestState[poolId] != HarvesterState.WaitingForRefinery &&
                                  FriendlyBotCollectorPool.TargetBuildingIndex[poolId] >= 0 &&
                                  FriendlyBotCollectorPool.TargetBuildingIndex[poolId] < Engine.Main.Core.BuildingsList.Count &&
                                  ReferenceEquals(
                                      Engine.Main.Core.BuildingsList[FriendlyBotCollectorPool.TargetBuildingIndex[poolId]],
                                      this);
            }

            if (!admittedIsValid)
                _admittedEntry = null;
        }
        /// <summary>
        /// Admits the lowest live ticket, but returns false if that ticket's collector is still
        /// returning or unloading, so later arrivals cannot jump ahead. Example: ticket 1's owner
        /// is gone, ticket 2 is ReturningToRefinery and ticket 3 is WaitingForRefinery; ticket 1 is
        /// skipped, ticket 2 blocks, and nothing is admitted. If no ticket up to the highest has a
        /// live owner, the queue is empty and numbering restarts at 1.
        /// </summary>
        public bool TryTakeNextWaitingCollector(out QueueEntry entry)
        {
            entry = default;
            ClearStaleAdmission();
            if (_admittedEntry.HasValue)
                return false;

            for (long ticket = 1; ticket <= HighestIssuedQueueTicket; ticket++)
            {
                if (!TryFindLiveTicketOwner(ticket, out var ownerEntry, out bool waitingForAdmission))
                    continue;

                if (!waitingForAdmission)
                    return false;

                _admittedEntry = ownerEntry;
                entry = ownerEntry;
                return true;
            }

            ResetQueueTickets();
            return false;
        }

        /// <summary>
        /// A ticket is live when a non-null collector in either pool holds it, targets this
        /// refinery's index, and is returning, waiting or unloading; the hostile pool is searched
        /// first. Returns false when this refinery is not in BuildingsList.
        /// </summary>
        private bool TryFindLiveTicketOwner(long ticket, out QueueEntry entry, out bool waitingForAdmission)
        {
            entry = default;
            waitingForAdmission = false;
            int index = Engine.Main.Core.BuildingsList.IndexOf(this);
            if (index < 0)
                return false;

            for (int i = 0; i < BotCollectorPool.Count; i++)
            {
                if (BotCollectorPool.Instances[i] == null ||
                    BotCollectorPool.RefineryQueueTicket[i] != ticket ||
                    BotCollectorPool.TargetBuildingIndex[i] != index)
                {
                    continue;
                }

                var state = BotCollectorPool.HarvestState[i];
                if (state == HarvesterState.ReturningToRefinery ||
                    state == HarvesterState.WaitingForRefinery ||
                    state == HarvesterState.Unloading)
                {
                    entry = new QueueEntry(ticket, Faction.Hostile, BotCollectorPool.Instances[i]);
                    waitingForAdmission = state == HarvesterState.WaitingForRefinery;
                    return true;
                }
            }

            for (int i = 0; i < FriendlyBotCollectorPool.Count; i++)
            {
                if (FriendlyBotCollectorPool.Instances[i] == null ||
                    FriendlyBotCollectorPool.RefineryQueueTicket[i] != ticket ||
                    FriendlyBotCollectorPool.TargetBuildingIndex[i] != index)
                {
                    continue;
                }

                var state = FriendlyBotCollectorPool.HarvestState[i];
                if (state == HarvesterState.ReturningToRefinery ||
                    state == HarvesterState.WaitingForRefinery ||
                    state == HarvesterState.Unloading)
                {
                    entry = new QueueEntry(ticket, Faction.Friendly, FriendlyBotCollectorPool.Instances[i]);
                    waitingForAdmission = state == HarvesterState.WaitingForRefinery;
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Counts only collectors that hold a ticket, target this refinery and are in
        /// WaitingForRefinery. Both properties that use this rescan both pools on every read.
        /// </summary>
        private int CountWaitingCollectors()
        {
            int index = Engine.Main.Core.BuildingsList.IndexOf(this);
            if (index < 0)
                return 0;

            int count = 0;

            for (int i = 0; i < BotCollectorPool.Count; i++)
            {
                if (BotCollectorPool.Instances[i] != null &&
                    BotCollectorPool.RefineryQueueTicket[i] > 0 &&
                    BotCollectorPool.TargetBuildingIndex[i] == index &&
                    BotCollectorPool.HarvestState[i] == HarvesterState.WaitingForRefinery)
                {
                    count++;
                }
            }

            for (int i = 0; i < FriendlyBotCollectorPool.Count; i++)
            {
                if (FriendlyBotCollectorPool.Instances[i] != null &&
                    FriendlyBotCollectorPool.RefineryQueueTicket[i] > 0 &&
                    FriendlyBotCollectorPool.TargetBuildingIndex[i] == index &&
                    FriendlyBotCollectorPool.HarvestState[i] == HarvesterState.WaitingForRefinery)
                {
                    count++;
                }
            }

            return count;
        }


        /// <summary>
        /// Admits the next collector and wakes it. If the movement system cannot wake it, the slot
        /// just given is freed again so the queue is not blocked by a collector that will not
        /// arrive.
        /// </summary>
        public bool TryReleaseNextWaitingCollector()
        {
            if (!TryTakeNextWaitingCollector(out var entry))
                return false;

            if (SharedCollectorMovementSystem.WakeRefineryQueueEntry(this, entry))
                return true;

            // Defensive cleanup for a stale/reset collector: never strand the single admission slot.
            CompleteAdmission(entry.Ticket);
            return false;
        }

        /// <summary>
        /// Frees the slot only when the ticket matches the admitted one; like CancelAdmission, it
        /// does not admit a successor.
        /// </summary>
        public void CompleteAdmission(long queueTicket)
        {
            if (_admittedEntry.HasValue && queueTicket > 0 && _admittedEntry.Value.Ticket == queueTicket)
                _admittedEntry = null;
        }

        public bool CancelAdmission(long queueTicket)
        {
            if (!_admittedEntry.HasValue || queueTicket <= 0 || _admittedEntry.Value.Ticket != queueTicket)
                return false;

            _admittedEntry = null;
            return true;
        }

        /// <summary>
        /// Restarts numbering without touching the admitted entry or the pending exit.
        /// </summary>
        public void ResetQueueTickets()
        {
            nextQueueTicket = 1;
            HighestIssuedQueueTicket = 0;
        }
        /// <summary>
        /// Clears all queue state, including the admitted entry and the pending exit. Tickets still
        /// held in the pools fall outside the scanned range until new ones are issued.
        /// </summary>
        public void ResetQueueAfterTopologyChange()
        {
            _admittedEntry = null;
            nextQueueTicket = 1;
            HighestIssuedQueueTicket = 0;
            DrivewayExitTicket = 0;
        }

        public float FriendlyStoredStarResources { get; private set; }
        public float HostileStoredStarResources { get; private set; }

        /// <summary>
        /// Clamps loaded values: resources, highest ticket and exit ticket never go below 0, and
        /// the next ticket never goes below 1. The admitted entry is not among the restored values.
        /// </summary>
        public void RestorePersistentState(
            float friendlyStoredStarResources,
            float hostileStoredStarResources,
            long nextQueueTicketValue,
            long highestIssuedQueueTicket,
            long drivewayExitTicket)
        {
            FriendlyStoredStarResources = System.MathF.Max(0f, friendlyStoredStarResources);
            HostileStoredStarResources = System.MathF.Max(0f, hostileStoredStarResources);
            nextQueueTicket = System.Math.Max(1L, nextQueueTicketValue);
            HighestIssuedQueueTicket = System.Math.Max(0L, highestIssuedQueueTicket);
            DrivewayExitTicket = System.Math.Max(0L, drivewayExitTicket);
        }

        // Total across both factions.
        public float StoredStarResources => FriendlyStoredStarResources + HostileStoredStarResources;



        // Storage is intentionally unlimited.
        public float StarStorageCapacity => float.MaxValue;
        /// <summary>
        /// Because capacity is float.MaxValue, subtracting any amount far below it still leaves
        /// float.MaxValue, so StoreStars effectively accepts the full amount.
        /// </summary>
        public float AvailableStarStorage => System.MathF.Max(0f, StarStorageCapacity - StoredStarResources);

        public float GetStoredStarResources(Faction faction)
        {
            return faction == Faction.Friendly ? FriendlyStoredStarResources : HostileStoredStarResources;
        }

        /// <summary>
        /// Non-positive amounts store nothing, and every faction other than Friendly is credited to
        /// the hostile total. Returns the amount accepted.
        /// </summary>
        public float StoreStars(float amount, Faction faction)
        {
            if (amount <= 0f)
                return 0f;

            float accepted = System.MathF.Min(amount, AvailableStarStorage);
            if (faction == Faction.Friendly)
                FriendlyStoredStarResources += accepted;
            else
                HostileStoredStarResources += accepted;
            return accepted;
        }

        /// <summary>
        /// Removes at most that faction's balance: with 10 stored, asking for 15 removes and
        /// returns 10, leaving 0.
        /// </summary>
        public float WithdrawStars(float amount, Faction faction)
        {
            if (amount <= 0f)
                return 0f;

            float available = GetStoredStarResources(faction);
            float removed = System.MathF.Min(amount, available);
            if (faction == Faction.Friendly)
                FriendlyStoredStarResources -= removed;
            else
                HostileStoredStarResources -= removed;
            return removed;
        }

        /// <summary>
        /// Unloading point at the horizontal center, 80% down; for the 200x250 refinery that is (X
        /// + 100, Y + 200).
        /// </summary>
        public override Vector3 ReturnPoint =>
            new Vector3(
                WorldPosition.X + Width * 0.5f,
                WorldPosition.Y + Height * 0.8f,
                0f
            );

        /// <summary>
        /// A 100x20 strip centered horizontally and starting at the bottom edge: X + 50 to X + 150
        /// and Y + 250 to Y + 270 at this size.
        /// </summary>
        public FloatRect ArrivalBounds =>
            new FloatRect(
                WorldPosition.X + Width * 0.5f - 50f,
                WorldPosition.Y + Height,
                100f,
                20f
            );


        /// <summary>
        /// Full width by 65% of Height from WorldPosition, which is 200 by 162.5 here.
        /// </summary>
        public override FloatRect CollisionBounds =>
        new(
            WorldPosition.X,
            WorldPosition.Y, Width,
            Height * 0.65f    // collision only on bottom 65%
    );

        public Refinery(string uniqueId, bool movable)
            : base(uniqueId, movable, "Buildings/refinery_01.png")
        {
            Entity.Width = 200;
            Entity.Height = 250;
        }

        /// <summary>
        /// Same ghost-only drawing as the other buildings: half-transparent while placing, nothing
        /// otherwise.
        /// </summary>
        public void Render(IRenderer renderer)
        {


            if (PlacementSystem.Ghost != this)
                return;

            renderer.DrawSpriteTinted(
                Sprite,
                WorldPosition,
                Width,
                Height,
                new EngineColor(255, 255, 255, 128));
        }
    }
}
