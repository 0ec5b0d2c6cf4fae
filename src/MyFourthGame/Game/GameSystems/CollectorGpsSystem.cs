/*
 * Keeps a walkability map of 16-unit tiles and of the nodes on their corners, answers waypoint
 * queries for collector bots, and computes their routes a slice at a time. Initialize fills both
 * maps at once. RefreshWorldPassability and Update later rebuild them into scratch buffers and
 * swap them in only when the rebuild is finished, dropping every stored route if anything changed.
 * TryGetTargetWaypoint keeps one route state per bot per faction; it reuses a cached route whose
 * endpoints lie near the bot's, or it queues a request. Each Update takes queued requests one at a
 * time and runs a budgeted breadth-first search, then simplifies the path it finds and stores it
 * both on the bot and in the regional cache.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using MyFourthGame.Engine.Math;
using MyFourthGame.Game.CollisionSystem;
using MyFourthGame.Game.GameObjects;

namespace MyFourthGame.Game.GameSystems
{
    /// <summary>
    /// Global collector GPS system. It owns a map built from the same tile AABBs used by the existing voxel
    /// collision system, builds navigation nodes between four tiles, and gives each collector bot its own
    /// waypoint route toward the bot's logical target. This keeps path-finding separate from voxel collision
    /// and prevents HarvestField or Star collectors from sharing/misusing one another's navigation state.
    /// </summary>
    public static class CollectorGpsSystem
    {
        /// <summary>
        /// Identifies what a bot is heading for; together with the target id it decides whether a
        /// call means a new target. TryGetTargetWaypoint rejects None, and None is also the kind
        /// held by a fresh route state, so the first real request always counts as a change.
        /// </summary>
        public enum GpsTargetKind : byte
        {
            None = 0,
            Star,
            Refinery,
            HarvestField,
            WorldPosition
        }

        /// <summary>
        /// Tile counts are copied from TerrainSystem in Initialize and are zero after Reset.
        /// </summary>
        public static int WidthInTiles { get; private set; }
        public static int HeightInTiles { get; private set; }
        /// <summary>
        /// Nodes sit on tile corners, one more per axis than tiles: a 100 by 100 tile world has 101
        /// by 101 nodes, indexed as y * WidthInNodes + x.
        /// </summary>
        public static int WidthInNodes { get; private set; }
        public static int HeightInNodes { get; private set; }
        /// <summary>
        /// False until Initialize and again after Reset; while false, tiles read as blocked, nodes
        /// as not traversable, and waypoint queries fail.
        /// </summary>
        public static bool IsInitialized { get; private set; }

        /// <summary>
        /// Committed maps read by every query, both row-major: _blockedTiles holds one flag per
        /// tile and _traversableNodes one per node.
        /// </summary>
        private static bool[] _blockedTiles = Array.Empty<bool>();
        private static bool[] _traversableNodes = Array.Empty<bool>();

        /// <summary>
        /// Scratch buffers that the amortized rebuild fills; on a commit that changes the map they
        /// swap roles with the committed arrays, so neither side is reallocated.
        /// </summary>
        private static bool[] _refreshBlockedTiles = Array.Empty<bool>();
        private static bool[] _refreshTraversableNodes = Array.Empty<bool>();
        /// <summary>
        /// Cursors of the rebuild: tiles are recomputed first, then nodes, and each cursor counts
        /// how many flat indices are done.
        /// </summary>
        private static int _refreshTileIndex;
        private static int _refreshNodeIndex;
        private static bool _refreshInProgress;
        /// <summary>
        /// Set when a refresh is requested after the rebuild has already sampled some terrain, so
        /// that a second full pass starts right after the commit.
        /// </summary>
        private static bool _refreshRequestedDuringBuild;

        // Amortized voxel navigation refresh. A routing query must not refresh the voxel layer;
        // it uses only the completed snapshot until Update advances this bounded rebuild.
        private const int GPS_REFRESH_ITEMS_PER_UPDATE = 128;
        private const float GPS_CLEARANCE_BUFFER = 32f;

        private static readonly object _tempGpsPerformanceLock = new();
        private static long _tempGpsFindRouteTicks;
        private static long _tempGpsSimplifyRouteTicks;
        private static long _tempGpsCompleteRouteTicks;
        private static long _tempGpsMaximumFindRouteTicks;
        private static long _tempGpsMaximumSimplifyRouteTicks;
        private static long _tempGpsMaximumCompleteRouteTicks;
        private static long _tempGpsTotalNodesExplored;
        private static long _tempGpsTotalRawNodes;
        private static long _tempGpsTotalSimplifiedWaypoints;
        private static long _tempGpsDirectRouteCalls;
        private static long _tempGpsDirectRouteSamples;
        private static int _tempGpsMaximumDirectRouteSamples;
        private static int _tempGpsRouteCalls;
        private static int _tempGpsRouteSuccesses;
        private static int _tempGpsRouteFailures;

        // Regional GPS cache. A successful route computed by any worker becomes
        // eligible for reuse by nearby workers headed to the same target, which
        // avoids refining the same depot/asteroid territory for every collector.
        private const float GPS_ROUTE_CACHE_GREEN_RADIUS = 288f;
        /// <summary>
        /// Largest ring distance, in nodes, searched around an endpoint whose nearest node is not
        /// traversable; eight nodes reach 128 world units.
        /// </summary>
        private const int GPS_ENDPOINT_SEARCH_RADIUS_TILES = 8;
        /// <summary>
        /// Node budget per Update for the single active search; a search that needs 1000 dequeues
        /// finishes in its fourth Update.
        /// </summary>
        private const int GPS_ROUTE_NODES_PER_UPDATE = 256;

        /// <summary>
        /// Snapshot of one route request: the positions as they were when it was queued, plus the
        /// version number its route state held then. A request whose version no longer matches its
        /// state is discarded.
        /// </summary>
        private sealed class PendingGpsRouteRequest
        {
            public readonly CollectorGpsRouteState RouteState;
            public readonly int RequestVersion;
            public readonly string CollectorName;

            public readonly float StartWorldCenterX;
            public readonly float StartWorldCenterY;
            public readonly float TargetWorldCenterX;
            public readonly float TargetWorldCenterY;

            public PendingGpsRouteRequest(
                CollectorGpsRouteState routeState,
                int requestVersion,
                string collectorName,
                float startWorldCenterX,
                float startWorldCenterY,
                float targetWorldCenterX,
                float targetWorldCenterY)
            {
                RouteState = routeState;
                RequestVersion = requestVersion;
                CollectorName = collectorName;

                StartWorldCenterX = startWorldCenterX;
                StartWorldCenterY = startWorldCenterY;
                TargetWorldCenterX = targetWorldCenterX;
                TargetWorldCenterY = targetWorldCenterY;
            }
        }

        /// <summary>
        /// State of one breadth-first search that survives across Updates. CameFrom records the
        /// predecessor of each reached node (-1 when none), Visited stops a node from being queued
        /// twice, and OpenNodes is the frontier. Completed with Found false means the frontier
        /// emptied before the target was dequeued.
        /// </summary>
        private sealed class IncrementalGpsRouteSearch
        {
            public readonly PendingGpsRouteRequest Request;
            public readonly int StartIndex;
            public readonly int TargetIndex;
            public readonly int[] CameFrom;
            public readonly bool[] Visited;
            public readonly Queue<int> OpenNodes = new();
            public readonly long CompleteRouteStart;
            public long FindRouteTicks;
            public int NodesExplored;
            public bool Completed;
            public bool Found;
            public int[] RawRouteNodeIndices = Array.Empty<int>();

            public IncrementalGpsRouteSearch(
                PendingGpsRouteRequest request,
                int startIndex,
                int targetIndex)
            {
                Request = request;
                StartIndex = startIndex;
                TargetIndex = targetIndex;

                // The arrays cover the whole node grid and are allocated per search; checked makes
                // an overflowing size throw rather than wrap.
                int nodeCount = checked(WidthInNodes * HeightInNodes);
                CameFrom = new int[nodeCount];
                Visited = new bool[nodeCount];
                Array.Fill(CameFrom, -1);
                // The start is marked visited when it is queued so that no neighbour queues it
                // again; its CameFrom stays -1, which ends path reconstruction.
                OpenNodes.Enqueue(startIndex);
                Visited[startIndex] = true;
                CompleteRouteStart = 0L;
            }
        }

        /// <summary>
        /// Per-bot routing state held in the faction tables. RouteNodeIndices is a simplified list
        /// of node indices, and WaypointIndex points at the node the bot is currently steered to.
        /// The target fields detect target changes. RouteRequestVersion grows each time a request
        /// is queued or the route is cleared, so older requests can be recognised as stale.
        /// </summary>
        private sealed class CollectorGpsRouteState
        {
            public int[] RouteNodeIndices = Array.Empty<int>();
            public int WaypointIndex;
            public GpsTargetKind TargetKind;
            public int TargetId = -1;
            public float TargetWorldCenterX;
            public float TargetWorldCenterY;
            public float FinalRenderX;
            public float FinalRenderY;
            public bool RouteRequestPending;
            public int RouteRequestVersion;
        }

        /// <summary>
        /// Cached successful route, keyed by the world positions of the request that produced it;
        /// its node array is handed out by reference to every bot that matches.
        /// </summary>
        private sealed class GpsRegionalRoute
        {
            public readonly float SourceX;
            public readonly float SourceY;
            public readonly float DestinationX;
            public readonly float DestinationY;
            public readonly int[] RouteNodeIndices;

            public GpsRegionalRoute(
                float sourceX,
                float sourceY,
                float destinationX,
                float destinationY,
                int[] routeNodeIndices)
            {
                SourceX = sourceX;
                SourceY = sourceY;
                DestinationX = destinationX;
                DestinationY = destinationY;
                RouteNodeIndices = routeNodeIndices;
            }
        }

        // Routing work is budgeted globally. Queued workers resume this same search,
        // so heavy route search work no longer needs to run synchronously inside one
        // worker's movement update.
        private static readonly object PendingRouteLock = new();
        /// <summary>
        /// FIFO of waiting requests; only access to this queue goes through PendingRouteLock.
        /// </summary>
        private static readonly Queue<PendingGpsRouteRequest> PendingRouteRequests = new();
        /// <summary>
        /// The one search being advanced; null when none is running, and set to null whenever
        /// queued work is dropped.
        /// </summary>
        private static IncrementalGpsRouteSearch _activeRouteSearch;
        /// <summary>
        /// Regional cache, searched front to back; entries are removed only when the whole list is
        /// cleared by Initialize, by Reset or by a commit that changed the map.
        /// </summary>
        private static readonly List<GpsRegionalRoute> RegionalRoutes = new();

        /// <summary>
        /// Each faction has its own weak table keyed by bot entity, so a bot's state disappears
        /// with the entity and the two factions never share state; replacing a table discards all
        /// of its routes at once.
        /// </summary>
        private static ConditionalWeakTable<BotEntityBase, CollectorGpsRouteState> _hostileRoutes = new();
        private static ConditionalWeakTable<BotEntityBase, CollectorGpsRouteState> _friendlyRoutes = new();

        /// <summary>
        /// Creates the global navigation map from the current voxel terrain. Call after
        /// TerrainSystem.Initialize has loaded the level data. Dynamic terrain changes can rebuild it.
        /// </summary>
        public static void Initialize()
        {
            // Sizes must be copied before any index math below, since tile and node indices depend
            // on these widths.
            WidthInTiles = TerrainSystem.WidthInTiles;
            HeightInTiles = TerrainSystem.HeightInTiles;
            WidthInNodes = WidthInTiles + 1;
            HeightInNodes = HeightInTiles + 1;

            _blockedTiles = new bool[checked(WidthInTiles * HeightInTiles)];
            _traversableNodes = new bool[checked(WidthInNodes * HeightInNodes)];
            // The scratch buffers get the same sizes, so a later refresh can fill them without
            // reallocating.
            _refreshBlockedTiles = new bool[_blockedTiles.Length];
            _refreshTraversableNodes = new bool[_traversableNodes.Length];

            _refreshTileIndex = 0;
            _refreshNodeIndex = 0;
            _refreshInProgress = false;
            _refreshRequestedDuringBuild = false;

            // Tiles are filled before nodes because each node's flag is computed from the tile
            // flags under its footprint.
            for (int y = 0; y < HeightInTiles; y++)
            {
                int row = y * WidthInTiles;

                for (int x = 0; x < WidthInTiles; x++)
                    _blockedTiles[row + x] = TerrainCollision.IsImpassableTile(x, y);
            }

            for (int y = 0; y < HeightInNodes; y++)
            {
                int row = y * WidthInNodes;

                for (int x = 0; x < WidthInNodes; x++)
                    _traversableNodes[row + x] = CalculateNodeTraversability(x, y, _blockedTiles);
            }

            // New tables, an empty queue and an empty cache drop any route computed against a
            // previous map.
            _hostileRoutes = new ConditionalWeakTable<BotEntityBase, CollectorGpsRouteState>();
            _friendlyRoutes = new ConditionalWeakTable<BotEntityBase, CollectorGpsRouteState>();
            ClearPendingRouteRequests();
            RegionalRoutes.Clear();
            IsInitialized = true;
        }

        /// <summary>
        /// Always called together with replacing both route tables, so the states whose requests
        /// are dropped here are discarded as well and none is left waiting.
        /// </summary>
        private static void ClearPendingRouteRequests()
        {
            lock (PendingRouteLock)
                PendingRouteRequests.Clear();

            _activeRouteSearch = null;
        }

        /// <summary>
        /// Queues at most one request per route state: while one is pending, later calls return
        /// without queuing, and the pending request keeps the coordinates it was queued with.
        /// </summary>
        private static void QueuePendingRouteRequest(
            CollectorGpsRouteState routeState,
            string collectorName,
            float startWorldCenterX,
            float startWorldCenterY,
            float targetWorldCenterX,
            float targetWorldCenterY)
        {
            if (routeState.RouteRequestPending)
                return;

            routeState.RouteRequestPending = true;
            // Bumping the version before capturing it lets the processing and completion steps
            // compare the request against its state and skip it once the state has moved on.
            routeState.RouteRequestVersion++;

            PendingGpsRouteRequest request = new(
                routeState,
                routeState.RouteRequestVersion,
                collectorName,
                startWorldCenterX,
                startWorldCenterY,
                targetWorldCenterX,
                targetWorldCenterY);

            lock (PendingRouteLock)
                PendingRouteRequests.Enqueue(request);
        }

        /// <summary>
        /// Runs once per Update. The loop takes queued requests until it has a search to run: stale
        /// requests are dropped, cache hits are answered at once, and requests whose endpoints
        /// can't be resolved are closed as failures, all without using the node budget. The single
        /// active search then gets GPS_ROUTE_NODES_PER_UPDATE dequeues. If it completes, its result
        /// is applied and the slot is freed for the next request.
        /// </summary>
        private static void ProcessPendingRouteRequests()
        {
            while (_activeRouteSearch == null)
            {
                PendingGpsRouteRequest request;
                lock (PendingRouteLock)
                {
                    // The lock is held only for the dequeue, so the rest of the processing runs
                    // outside it.
                    if (PendingRouteRequests.Count == 0)
                        return;

                    request = PendingRouteRequests.Dequeue();
                }

                CollectorGpsRouteState routeState = request.RouteState;

                // A request is stale when its state was cleared (pending is false) or requested
                // again (the version has moved on); stale entries are skipped without any route
                // work.
                if (!routeState.RouteRequestPending ||
                    routeState.RouteRequestVersion != request.RequestVersion)
                    continue;

                if (TryGetGreenCachedRoute(
                    request.StartWorldCenterX,
                    request.StartWorldCenterY,
                    request.TargetWorldCenterX,
                    request.TargetWorldCenterY,
                    out int[] cachedRoute))
                {
                    routeState.RouteNodeIndices = cachedRoute;
                    // Index 0 is the node the route starts from, so a route of two or more nodes
                    // steers straight to index 1; a single-node route stays on 0.
                    routeState.WaypointIndex = routeState.RouteNodeIndices.Length > 1 ? 1 : 0;
                    routeState.RouteRequestPending = false;
                    continue;
                }

                // A start equal to the target comes back already completed, so the loop exits and
                // the completion below applies the one-node route in this same Update.
                _activeRouteSearch = BeginIncrementalRouteSearch(request);
                if (_activeRouteSearch == null)
                {
                    // Null means one endpoint had no traversable node within the search radius;
                    // the request ends with no route, and the loop moves on to the next queued
                    // request.
                    routeState.RouteRequestPending = false;
                    RecordTempGpsRoutePerformance(
                        request.CollectorName,
                        false,
                        0L,
                        0L,
                        0L,
                        0,
                        0,
                        0);
                }
            }

            IncrementalGpsRouteSearch search = _activeRouteSearch;
            CollectorGpsRouteState activeState = search.Request.RouteState;
            // The bot may have been cleared or given a new target since its search started; in
            // that case the partial search is discarded rather than finished.
            if (!activeState.RouteRequestPending ||
                activeState.RouteRequestVersion != search.Request.RequestVersion)
            {
                _activeRouteSearch = null;
                return;
            }

            AdvanceIncrementalRouteSearch(search, GPS_ROUTE_NODES_PER_UPDATE);

            if (!search.Completed)
                return;

            // Completion checks the version again before it writes into the route state.
            CompleteIncrementalRouteSearch(search);
            _activeRouteSearch = null;
        }

        /// <summary>
        /// Marks the navigation graph for an amortized rebuild after voxel terrain changes,
        /// such as destroyed asteroid or refinery tiles. No O(world) work is performed here.
        /// </summary>
        public static void RefreshWorldPassability()
        {
            if (!IsInitialized)
                return;

            // A rebuild that has not sampled anything yet will still read the latest terrain, so a
            // repeated request is ignored.
            if (_refreshInProgress && _refreshTileIndex == 0 && _refreshNodeIndex == 0)
                return;

            // Once sampling has begun, terrain already read may be out of date, so the request is
            // remembered and a fresh pass starts after this one commits.
            if (_refreshInProgress)
            {
                _refreshRequestedDuringBuild = true;
                return;
            }

            BeginWorldPassabilityRefresh();
        }

        /// <summary>
        /// Advances a bounded rebuild of the navigation map. Routes keep using the committed map until
        /// the entire new map has been built, eliminating per-routing-call voxel rebuilds.
        /// </summary>
        public static void Update(float deltaTime)
        {
            if (!IsInitialized)
                return;

            // Routes are processed before the rebuild advances, so searches in this Update read
            // the committed map; a commit later in the same call may clear the search that was
            // just advanced.
            ProcessPendingRouteRequests();

            if (!_refreshInProgress)
                return;

            // One budget is shared by both phases. With 100 by 100 tiles there are 10000 tile
            // items and 10201 node items, so a rebuild takes 158 Updates of 128 items.
            int remainingWork = GPS_REFRESH_ITEMS_PER_UPDATE;

            while (remainingWork > 0 && _refreshTileIndex < _refreshBlockedTiles.Length)
            {
                // Converts the flat index to tile coordinates; with a width of 100, index 250 is
                // tile (50, 2).
                int tileX = _refreshTileIndex % WidthInTiles;
                int tileY = _refreshTileIndex / WidthInTiles;

                _refreshBlockedTiles[_refreshTileIndex] = TerrainCollision.IsImpassableTile(tileX, tileY);
                _refreshTileIndex++;
                remainingWork--;
            }

            // The node phase starts only after every tile is done, because node flags read
            // _refreshBlockedTiles; in the Update where the tiles finish, the leftover budget goes
            // to nodes.
            while (remainingWork > 0 &&
                _refreshTileIndex >= _refreshBlockedTiles.Length &&
                _refreshNodeIndex < _refreshTraversableNodes.Length)
            {
                int nodeX = _refreshNodeIndex % WidthInNodes;
                int nodeY = _refreshNodeIndex / WidthInNodes;

                _refreshTraversableNodes[_refreshNodeIndex] =
                    CalculateNodeTraversability(nodeX, nodeY, _refreshBlockedTiles);

                _refreshNodeIndex++;
                remainingWork--;
            }

            // Reached in the Update that computes the last node; the commit also handles the case
            // where nothing changed.
            if (_refreshNodeIndex >= _refreshTraversableNodes.Length)
                CommitWorldPassabilityRefresh();
        }

        /// <summary>
        /// Prepares a pass over the scratch buffers, reallocating them only if their size no longer
        /// matches the current dimensions; their previous contents are overwritten as the cursors
        /// advance.
        /// </summary>
        private static void BeginWorldPassabilityRefresh()
        {
            if (_refreshBlockedTiles.Length != WidthInTiles * HeightInTiles)
                _refreshBlockedTiles = new bool[checked(WidthInTiles * HeightInTiles)];

            if (_refreshTraversableNodes.Length != WidthInNodes * HeightInNodes)
                _refreshTraversableNodes = new bool[checked(WidthInNodes * HeightInNodes)];

            _refreshTileIndex = 0;
            _refreshNodeIndex = 0;
            _refreshInProgress = true;
            _refreshRequestedDuringBuild = false;
        }

        /// <summary>
        /// Swaps in the rebuilt map only when a tile or node flag differs. It then drops every bot
        /// route, queued request, active search and cached route, since their node indices refer to
        /// the old map. A rebuild that changed nothing leaves routes intact. The cursors are reset
        /// in both cases, and a refresh requested mid-build starts a new pass at once.
        /// </summary>
        private static void CommitWorldPassabilityRefresh()
        {
            bool terrainChanged =
                !BuffersMatch(_blockedTiles, _refreshBlockedTiles) ||
                !BuffersMatch(_traversableNodes, _refreshTraversableNodes);

            if (terrainChanged)
            {
                // The old committed arrays become the next scratch buffers, so no allocation
                // happens.
                bool[] oldBlockedTiles = _blockedTiles;
                bool[] oldTraversableNodes = _traversableNodes;

                _blockedTiles = _refreshBlockedTiles;
                _traversableNodes = _refreshTraversableNodes;

                _refreshBlockedTiles = oldBlockedTiles;
                _refreshTraversableNodes = oldTraversableNodes;

                _hostileRoutes = new ConditionalWeakTable<BotEntityBase, CollectorGpsRouteState>();
                _friendlyRoutes = new ConditionalWeakTable<BotEntityBase, CollectorGpsRouteState>();
                ClearPendingRouteRequests();
                RegionalRoutes.Clear();
            }

            // Captured before the flags are reset, because BeginWorldPassabilityRefresh clears it.
            bool refreshRequested = _refreshRequestedDuringBuild;

            _refreshTileIndex = 0;
            _refreshNodeIndex = 0;
            _refreshInProgress = false;
            _refreshRequestedDuringBuild = false;

            if (refreshRequested)
                BeginWorldPassabilityRefresh();
        }

        /// <summary>
        /// Compares element by element; arrays of different length never match.
        /// </summary>
        private static bool BuffersMatch(bool[] first, bool[] second)
        {
            if (first.Length != second.Length)
                return false;

            for (int index = 0; index < first.Length; index++)
            {
                if (first[index] != second[index])
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Returns to the uninitialized state: all arrays are empty, sizes are zero, and every
        /// route and request is dropped. Until Initialize runs again, queries report blocked tiles
        /// and no traversable nodes.
        /// </summary>
        public static void Reset()
        {
            _blockedTiles = Array.Empty<bool>();
            _traversableNodes = Array.Empty<bool>();
            _refreshBlockedTiles = Array.Empty<bool>();
            _refreshTraversableNodes = Array.Empty<bool>();
            _refreshTileIndex = 0;
            _refreshNodeIndex = 0;
            _refreshInProgress = false;
            _refreshRequestedDuringBuild = false;
            WidthInTiles = 0;
            HeightInTiles = 0;
            WidthInNodes = 0;
            HeightInNodes = 0;
            IsInitialized = false;
            _hostileRoutes = new ConditionalWeakTable<BotEntityBase, CollectorGpsRouteState>();
            _friendlyRoutes = new ConditionalWeakTable<BotEntityBase, CollectorGpsRouteState>();
            ClearPendingRouteRequests();
            RegionalRoutes.Clear();
        }

        /// <summary>
        /// Reads the committed map; tiles outside the world count as blocked, so any hull test that
        /// reaches outside the world fails.
        /// </summary>
        public static bool IsBlockedTile(int tileX, int tileY)
        {
            if (!IsInitialized)
                return true;

            if (tileX < 0 || tileY < 0 || tileX >= WidthInTiles || tileY >= HeightInTiles)
                return true;

            return _blockedTiles[(tileY * WidthInTiles) + tileX];
        }

        public static bool IsOpenTile(int tileX, int tileY)
        {
            return !IsBlockedTile(tileX, tileY);
        }

        /// <summary>
        /// Reads the committed map; nodes that are out of range, or any node before Initialize, are
        /// not traversable, which lets neighbour expansion skip its own bounds checks.
        /// </summary>
        public static bool IsTraversableNode(int nodeX, int nodeY)
        {
            if (!IsInitialized)
                return false;

            if (nodeX < 0 || nodeY < 0 || nodeX >= WidthInNodes || nodeY >= HeightInNodes)
                return false;

            return _traversableNodes[(nodeY * WidthInNodes) + nodeX];
        }

        /// <summary>
        /// A node's world position is its tile corner: node (3, 2) is at (48, 32).
        /// </summary>
        public static void NodeToWorldCenter(int nodeX, int nodeY, out float worldCenterX, out float worldCenterY)
        {
            worldCenterX = nodeX * 16;
            worldCenterY = nodeY * 16;
        }

        /// <summary>
        /// Rounds to the closest corner and clamps the result into the grid: (37, 90) gives 2.31
        /// and 5.63, so node (2, 6). MathF.Round rounds halves to even, so 24 gives node 2 and 40
        /// also gives node 2.
        /// </summary>
        public static void WorldCenterToNearestNode(float worldCenterX, float worldCenterY, out int nodeX, out int nodeY)
        {
            nodeX = Math.Clamp((int)MathF.Round(worldCenterX / 16f), 0, WidthInNodes - 1);
            nodeY = Math.Clamp((int)MathF.Round(worldCenterY / 16f), 0, HeightInNodes - 1);
        }

        /// <summary>
        /// Maps a world point to a node the search can use. If the nearest node is blocked, rings
        /// of growing radius around it are scanned. The traversable node on the first ring that has
        /// one, closest in world distance, wins.
        /// </summary>
        private static bool TryResolveTraversableEndpoint(
            float worldCenterX,
            float worldCenterY,
            out int nodeX,
            out int nodeY)
        {
            WorldCenterToNearestNode(worldCenterX, worldCenterY, out int expectedX, out int expectedY);

            if (IsTraversableNode(expectedX, expectedY))
            {
                nodeX = expectedX;
                nodeY = expectedY;
                return true;
            }

            int maxRadius = GPS_ENDPOINT_SEARCH_RADIUS_TILES;
            // A bestX of -1 marks that no traversable node has been found yet.
            int bestX = -1;
            int bestY = -1;
            float bestDistanceSquared = float.MaxValue;

            for (int radius = 1; radius <= maxRadius; radius++)
            {
                int minX = Math.Max(0, expectedX - radius);
                int maxX = Math.Min(WidthInNodes - 1, expectedX + radius);
                int minY = Math.Max(0, expectedY - radius);
                int maxY = Math.Min(HeightInNodes - 1, expectedY + radius);

                for (int y = minY; y <= maxY; y++)
                {
                    for (int x = minX; x <= maxX; x++)
                    {
                        // Interior cells were already scanned at smaller radii, so only the ring's
                        // border is tested: at radius 1 that is the 8 cells around the centre.
                        if (x != minX && x != maxX && y != minY && y != maxY)
                            continue;

                        if (!IsTraversableNode(x, y))
                            continue;

                        NodeToWorldCenter(x, y, out float worldX, out float worldY);
                        float deltaX = worldX - worldCenterX;
                        float deltaY = worldY - worldCenterY;
                        float distanceSquared = (deltaX * deltaX) + (deltaY * deltaY);

                        // The strict comparison keeps the first of equally distant nodes in scan
                        // order, top row first and left to right.
                        if (distanceSquared < bestDistanceSquared)
                        {
                            bestDistanceSquared = distanceSquared;
                            bestX = x;
                            bestY = y;
                        }
                    }
                }

                // The first ring with any candidate ends the search; rings farther out are not
                // examined.
                if (bestX >= 0)
                {
                    nodeX = bestX;
                    nodeY = bestY;
                    return true;
                }
            }

            // Preserve the existing (possibly blocked) endpoint so TryFindRoute returns false
            // instead of reporting a frame-dependent missing system whenever a target bot crosses
            // a voxel boundary between updates.
            nodeX = expectedX;
            nodeY = expectedY;
            return false;
        }

        /// <summary>
        /// Overload that discards the blocking point.
        /// </summary>
        public static bool IsDirectRouteTraversable(
            float startWorldCenterX,
            float startWorldCenterY,
            float targetWorldCenterX,
            float targetWorldCenterY)
        {
            return IsDirectRouteTraversable(
                startWorldCenterX,
                startWorldCenterY,
                targetWorldCenterX,
                targetWorldCenterY,
                out _,
                out _);
        }

        /// <summary>
        /// Tests whether the collector hull can move in a straight line from start to target by
        /// checking the hull at evenly spaced points. On failure it returns the first blocked
        /// sample as the out point; on success the out point is the target. Before Initialize it
        /// fails with the start as the out point.
        /// </summary>
        public static bool IsDirectRouteTraversable(
            float startWorldCenterX,
            float startWorldCenterY,
            float targetWorldCenterX,
            float targetWorldCenterY,
            out float blockedWorldCenterX,
            out float blockedWorldCenterY)
        {
            blockedWorldCenterX = startWorldCenterX;
            blockedWorldCenterY = startWorldCenterY;

            if (!IsInitialized)
                return false;

            float deltaX = targetWorldCenterX - startWorldCenterX;
            float deltaY = targetWorldCenterY - startWorldCenterY;

            float distance =
                MathF.Sqrt((deltaX * deltaX) + (deltaY * deltaY));

            // Samples are at most 8 units apart, half a tile.
            float sampleStep = 8f;

            // At least one interval, so a zero-length move still tests the start. A distance of 20
            // gives ceil(2.5) = 3 intervals, tested at progress 0, 1/3, 2/3 and 1.
            int sampleCount =
                Math.Max(1,
                    (int)MathF.Ceiling(distance / sampleStep));

            // The bound is inclusive, so both endpoints are tested.
            for (int sampleIndex = 0; sampleIndex <= sampleCount; sampleIndex++)
            {
                float progress =
                    sampleIndex / (float)sampleCount;

                float sampleWorldCenterX =
                    startWorldCenterX + (deltaX * progress);

                float sampleWorldCenterY =
                    startWorldCenterY + (deltaY * progress);

                if (!IsCollectorHullTraversableAtWorldCenter(
                        sampleWorldCenterX,
                        sampleWorldCenterY))
                {
                    blockedWorldCenterX = sampleWorldCenterX;
                    blockedWorldCenterY = sampleWorldCenterY;
                    return false;
                }
            }

            blockedWorldCenterX = targetWorldCenterX;
            blockedWorldCenterY = targetWorldCenterY;

            return true;
        }

        /// <summary>
        /// Checks an 84 by 84 box centred on the point, the same footprint
        /// CalculateNodeTraversability uses. The box must lie inside the world, overlap no blocked
        /// tile of the committed map and not intersect the collision system's environment.
        /// </summary>
        private static bool IsCollectorHullTraversableAtWorldCenter(float worldCenterX, float worldCenterY)
        {
            float halfWidth = 42f;

            float halfHeight = 42f;

            float left = worldCenterX - halfWidth;
            float top = worldCenterY - halfHeight;

            float right = worldCenterX + halfWidth;
            float bottom = worldCenterY + halfHeight;

            // A box that leaves the world fails at once, before any tile lookup.
            if (left < 0f ||
                top < 0f ||
                right > TerrainSystem.WorldWidth ||
                bottom > TerrainSystem.WorldHeight)
            {
                return false;
            }

            int firstTileX =
                (int)MathF.Floor(left / 16f);

            int firstTileY =
                (int)MathF.Floor(top / 16f);

            // Subtracting 0.001 stops an edge that lies exactly on a tile boundary from claiming
            // the next tile. A centre of 54 spans 12 to 96, so tiles 0 to 5; without the offset,
            // 96 would add tile 6.
            int lastTileX =
                (int)MathF.Floor(
                    (right - 0.001f) / 16f);

            int lastTileY =
                (int)MathF.Floor(
                    (bottom - 0.001f) / 16f);

            // Tile checks run first; the environment query is reached only when every tile under
            // the box is open.
            for (int tileY = firstTileY; tileY <= lastTileY; tileY++)
            {
                for (int tileX = firstTileX; tileX <= lastTileX; tileX++)
                {
                    if (IsBlockedTile(tileX, tileY))
                        return false;
                }
            }

            // Tiles come from this system's own map, while the environment test asks the collision
            // system.
            FloatRect collisionBounds =
                new FloatRect(left, top, halfWidth * 2f, halfHeight * 2f);

            return !CollisionSystem.CollisionSystem
                .IntersectsEnvironment(collisionBounds);
        }

        private static void RecordTempGpsRoutePerformance(
            string collectorName,
            bool succeeded,
            long findRouteTicks,
            long simplifyRouteTicks,
            long completeRouteTicks,
            int nodesExplored,
            int rawNodeCount,
            int simplifiedWaypointCount)
        {
        }

        // Starts an incremental nearest-node endpoint resolve and breadth-first expansion.
        // Queued routes return false until AdvanceIncrementalRouteSearch finishes them.
        private static IncrementalGpsRouteSearch BeginIncrementalRouteSearch(
            PendingGpsRouteRequest request)
        {
            // Both endpoints must resolve; if either has no traversable node within range, null
            // tells the processor to close the request without a search.
            if (!TryResolveTraversableEndpoint(
                request.StartWorldCenterX,
                request.StartWorldCenterY,
                out int startX,
                out int startY) ||
                !TryResolveTraversableEndpoint(
                request.TargetWorldCenterX,
                request.TargetWorldCenterY,
                out int targetX,
                out int targetY))
            {
                return null;
            }

            int startIndex = (startY * WidthInNodes) + startX;
            int targetIndex = (targetY * WidthInNodes) + targetX;

            IncrementalGpsRouteSearch search =
                new IncrementalGpsRouteSearch(request, startIndex, targetIndex);

            // When start and target are the same node, the route is that one node, marked found so
            // that no expansion runs.
            if (startIndex == targetIndex)
            {
                search.RawRouteNodeIndices = new[] { startIndex };
                search.Completed = true;
                search.Found = true;
            }

            return search;
        }

        /// <summary>
        /// Expands the breadth-first frontier by up to nodeBudget dequeues and reports the outcome
        /// through Completed and Found. Every step costs the same, straight or diagonal, so the
        /// route found has the fewest steps, not the shortest length. Once the target is reached,
        /// the route is rebuilt here by walking CameFrom back from the target.
        /// </summary>
        private static void AdvanceIncrementalRouteSearch(IncrementalGpsRouteSearch search, int nodeBudget)
        {
            if (search.Completed || nodeBudget <= 0)
                return;

            // The first four entries are straight moves and the last four diagonal; this order
            // decides which of several equal-length paths is kept.
            int[] directionDeltaX = new[] { 1, 0, -1, 0, 1, 1, -1, -1 };
            int[] directionDeltaY = new[] { 0, 1, 0, -1, 1, -1, 1, -1 };

            // Stops when the budget is used or the frontier is empty; a later call resumes from
            // the same queue.
            while (nodeBudget > 0 && search.OpenNodes.Count > 0)
            {
                int currentIndex = search.OpenNodes.Dequeue();
                search.NodesExplored++;
                nodeBudget--;

                // The target counts as reached when it is dequeued, not when it is queued, so its
                // own dequeue uses one unit of budget.
                if (currentIndex == search.TargetIndex)
                {
                    search.Found = true;
                    search.Completed = true;
                    break;
                }

                int currentX = currentIndex % WidthInNodes;
                int currentY = currentIndex / WidthInNodes;

                for (int directionIndex = 0; directionIndex < 8; directionIndex++)
                {
                    int neighborX = currentX + directionDeltaX[directionIndex];
                    int neighborY = currentY + directionDeltaY[directionIndex];

                    if (!IsTraversableNode(neighborX, neighborY))
                        continue;

                    int neighborIndex = (neighborY * WidthInNodes) + neighborX;

                    if (search.Visited[neighborIndex])
                        continue;

                    // A diagonal step needs both adjacent straight nodes to be traversable, so
                    // routes never cut corners: going from (4, 4) to (5, 5) needs (5, 4) and (4,
                    // 5).
                    if (directionDeltaX[directionIndex] != 0 &&
                        directionDeltaY[directionIndex] != 0)
                    {
                        bool horizontalPassable =
                            IsTraversableNode(currentX + directionDeltaX[directionIndex], currentY);

                        bool verticalPassable =
                            IsTraversableNode(currentX, currentY + directionDeltaY[directionIndex]);

                        if (!horizontalPassable || !verticalPassable)
                            continue;
                    }

                    // Nodes are marked visited when queued, so the first predecessor found, which
                    // lies on a shortest path, is the one kept.
                    search.Visited[neighborIndex] = true;
                    search.CameFrom[neighborIndex] = currentIndex;
                    search.OpenNodes.Enqueue(neighborIndex);
                }
            }

            // An empty frontier before the target is reached means no path exists in the committed
            // map.
            if (!search.Completed && search.OpenNodes.Count == 0)
            {
                search.Completed = true;
                search.Found = false;
            }

            if (!search.Completed || !search.Found)
                return;

            List<int> rawRoute = new();
            int currentPathIndex = search.TargetIndex;

            // Walks predecessors from the target back to the start; the -1 check ends the walk if
            // a chain ever lacks the start.
            while (currentPathIndex >= 0)
            {
                rawRoute.Add(currentPathIndex);

                if (currentPathIndex == search.StartIndex)
                    break;

                currentPathIndex = search.CameFrom[currentPathIndex];
            }

            // Reversed so that index 0 is the start node.
            rawRoute.Reverse();
            search.RawRouteNodeIndices = rawRoute.ToArray();
        }

        /// <summary>
        /// Applies a finished search to its route state if the request is still current. A failure
        /// leaves the route empty and clears pending. A success stores the simplified route, starts
        /// steering at its second node, and adds the route to the regional cache under the
        /// request's original world positions.
        /// </summary>
        private static void CompleteIncrementalRouteSearch(IncrementalGpsRouteSearch search)
        {
            PendingGpsRouteRequest request = search.Request;
            CollectorGpsRouteState routeState = request.RouteState;

            if (!routeState.RouteRequestPending ||
                routeState.RouteRequestVersion != request.RequestVersion)
                return;

            if (!search.Found)
            {
                long failureCompleteRouteTicks = 0L;

                routeState.RouteRequestPending = false;

                RecordTempGpsRoutePerformance(
                    request.CollectorName,
                    false,
                    search.FindRouteTicks,
                    0L,
                    failureCompleteRouteTicks,
                    search.NodesExplored,
                    0,
                    0);

                return;
            }

            int[] simplifiedRouteNodeIndices =
                SimplifyRoute(search.RawRouteNodeIndices);

            long simplifyRouteTicks = 0L;

            // Rechecked before the state is written, so only a request that is still current can
            // install its route.
            if (!routeState.RouteRequestPending ||
                routeState.RouteRequestVersion != request.RequestVersion)
                return;

            routeState.RouteNodeIndices =
                simplifiedRouteNodeIndices;

            routeState.WaypointIndex =
                routeState.RouteNodeIndices.Length > 1 ? 1 : 0;

            routeState.RouteRequestPending = false;

            // The cached array is the same instance the bot holds, so later cache hits share it by
            // reference.
            RegionalRoutes.Add(new GpsRegionalRoute(
                request.StartWorldCenterX,
                request.StartWorldCenterY,
                request.TargetWorldCenterX,
                request.TargetWorldCenterY,
                routeState.RouteNodeIndices));

            long completeRouteTicks = 0L;

            RecordTempGpsRoutePerformance(
                request.CollectorName,
                true,
                search.FindRouteTicks,
                simplifyRouteTicks,
                completeRouteTicks,
                search.NodesExplored,
                search.RawRouteNodeIndices.Length,
                routeState.RouteNodeIndices.Length);
        }

        /// <summary>
        /// Synchronous version of the search. It resolves both endpoints, runs the whole
        /// breadth-first search in one call and returns the raw, unsimplified node path from start
        /// to target. nodesExplored counts dequeued nodes. Each call allocates grid-sized arrays,
        /// and the call uses neither the queue nor the cache.
        /// </summary>
        public static bool TryFindRoute(
            float startWorldCenterX,
            float startWorldCenterY,
            float targetWorldCenterX,
            float targetWorldCenterY,
            out int[] routeNodeIndices,
            out int nodesExplored)
        {
            nodesExplored = 0;
            routeNodeIndices = Array.Empty<int>();

            if (!IsInitialized)
                return false;

            if (!TryResolveTraversableEndpoint(startWorldCenterX, startWorldCenterY, out int startX, out int startY) ||
                !TryResolveTraversableEndpoint(targetWorldCenterX, targetWorldCenterY, out int targetX, out int targetY))
                return false;

            int startIndex = (startY * WidthInNodes) + startX;
            int targetIndex = (targetY * WidthInNodes) + targetX;

            if (startIndex == targetIndex)
            {
                routeNodeIndices = new[] { startIndex };
                return true;
            }

            int nodeCount = checked(WidthInNodes * HeightInNodes);
            int[] cameFrom = new int[nodeCount];
            bool[] visited = new bool[nodeCount];

            Array.Fill(cameFrom, -1);

            Queue<int> openNodes = new Queue<int>();
            openNodes.Enqueue(startIndex);
            visited[startIndex] = true;

            int[] directionDeltaX = new[] { 1, 0, -1, 0, 1, 1, -1, -1 };
            int[] directionDeltaY = new[] { 0, 1, 0, -1, 1, -1, 1, -1 };

            while (openNodes.Count > 0)
            {
                int currentIndex = openNodes.Dequeue();
                nodesExplored++;

                if (currentIndex == targetIndex)
                    break;

                int currentX = currentIndex % WidthInNodes;
                int currentY = currentIndex / WidthInNodes;

                for (int directionIndex = 0; directionIndex < 8; directionIndex++)
                {
                    int neighborX = currentX + directionDeltaX[directionIndex];
                    int neighborY = currentY + directionDeltaY[directionIndex];

                    if (!IsTraversableNode(neighborX, neighborY))
                        continue;

                    int neighborIndex = (neighborY * WidthInNodes) + neighborX;

                    if (visited[neighborIndex])
                        continue;

                    if (directionDeltaX[directionIndex] != 0 && directionDeltaY[directionIndex] != 0)
                    {
                        bool horizontalPassable = IsTraversableNode(currentX + directionDeltaX[directionIndex], currentY);
                        bool verticalPassable = IsTraversableNode(currentX, currentY + directionDeltaY[directionIndex]);

                        if (!horizontalPassable || !verticalPassable)
                            continue;
                    }

                    visited[neighborIndex] = true;
                    cameFrom[neighborIndex] = currentIndex;
                    openNodes.Enqueue(neighborIndex);
                }
            }

            // A target that was never visited means the frontier emptied without reaching it.
            if (!visited[targetIndex])
                return false;

            List<int> rawRoute = new List<int>();
            int currentPathIndex = targetIndex;

            while (currentPathIndex >= 0)
            {
                rawRoute.Add(currentPathIndex);

                if (currentPathIndex == startIndex)
                    break;

                currentPathIndex = cameFrom[currentPathIndex];
            }

            rawRoute.Reverse();
            routeNodeIndices = rawRoute.ToArray();
            return true;
        }

        /// <summary>
        /// Converts a flat node index back to world coordinates; with 101 nodes per row, index 505
        /// is node (0, 5), at world (0, 80). Invalid indices, or any index before Initialize, yield
        /// (0, 0).
        /// </summary>
        public static void RouteNodeIndexToWorldCenter(int nodeIndex, out float worldCenterX, out float worldCenterY)
        {
            if (!IsInitialized || nodeIndex < 0 || nodeIndex >= WidthInNodes * HeightInNodes)
            {
                worldCenterX = 0f;
                worldCenterY = 0f;
                return;
            }

            int nodeX = nodeIndex % WidthInNodes;
            int nodeY = nodeIndex / WidthInNodes;
            NodeToWorldCenter(nodeX, nodeY, out worldCenterX, out worldCenterY);
        }

        /// <summary>
        /// Shrinks a node path in two passes. The first keeps only the nodes where the step
        /// direction changes. The second skips ahead greedily from each kept node to the farthest
        /// later one that a straight hull sweep can reach. Paths of up to two nodes come back as a
        /// copy, and null or empty input yields an empty array.
        /// </summary>
        public static int[] SimplifyRoute(int[] routeNodeIndices)
        {
            if (routeNodeIndices == null || routeNodeIndices.Length == 0)
                return Array.Empty<int>();

            if (routeNodeIndices.Length <= 2)
                return (int[])routeNodeIndices.Clone();

            // Example with 10 nodes per row: the path 0, 1, 2, 12, 22 steps right, right, down,
            // down; the turn keeps node 2 and the goal is appended, leaving 0, 2, 22.
            List<int> remainingAxisAlignedWaypoints = new List<int>();
            remainingAxisAlignedWaypoints.Add(routeNodeIndices[0]);

            // Direction of the first step, compared against each following step.
            int previousNodeX = routeNodeIndices[0] % WidthInNodes;
            int previousNodeY = routeNodeIndices[0] / WidthInNodes;
            int nextNodeX = routeNodeIndices[1] % WidthInNodes;
            int nextNodeY = routeNodeIndices[1] / WidthInNodes;
            int previousDirectionX = nextNodeX - previousNodeX;
            int previousDirectionY = nextNodeY - previousNodeY;

            for (int index = 2; index < routeNodeIndices.Length; index++)
            {
                int previousIndex = routeNodeIndices[index - 1];
                int candidateIndex = routeNodeIndices[index];

                int previousCandidateNodeX = previousIndex % WidthInNodes;
                int previousCandidateNodeY = previousIndex / WidthInNodes;
                int candidateNodeX = candidateIndex % WidthInNodes;
                int candidateNodeY = candidateIndex / WidthInNodes;
                int candidateDirectionX = candidateNodeX - previousCandidateNodeX;
                int candidateDirectionY = candidateNodeY - previousCandidateNodeY;

                // A change of direction makes the node before the candidate a corner, and that
                // node is kept; straight runs collapse to their ends.
                if (candidateDirectionX != previousDirectionX ||
                    candidateDirectionY != previousDirectionY)
                    remainingAxisAlignedWaypoints.Add(previousIndex);

                previousDirectionX = candidateDirectionX;
                previousDirectionY = candidateDirectionY;
            }

            int goalIndex = routeNodeIndices[routeNodeIndices.Length - 1];

            // The goal is never recorded as a turn point, so it is added unless it is already
            // last.
            if (remainingAxisAlignedWaypoints[remainingAxisAlignedWaypoints.Count - 1] != goalIndex)
                remainingAxisAlignedWaypoints.Add(goalIndex);

            // Two points already form a single segment and need no sweep.
            if (remainingAxisAlignedWaypoints.Count <= 2)
                return remainingAxisAlignedWaypoints.ToArray();

            List<int> finalWaypoints = new List<int>();
            int waypointIndex = 0;
            finalWaypoints.Add(remainingAxisAlignedWaypoints[waypointIndex]);

            while (waypointIndex < remainingAxisAlignedWaypoints.Count - 1)
            {
                RouteNodeIndexToWorldCenter(
                    remainingAxisAlignedWaypoints[waypointIndex],
                    out float startWorldCenterX,
                    out float startWorldCenterY);

                // The next kept node is always accepted without a sweep, since consecutive kept
                // nodes lie on the searched path, so the loop always advances.
                int farthestAcceptedWaypointIndex = waypointIndex + 1;

                for (int candidateIndex = waypointIndex + 2;
                     candidateIndex < remainingAxisAlignedWaypoints.Count;
                     candidateIndex++)
                {
                    RouteNodeIndexToWorldCenter(
                        remainingAxisAlignedWaypoints[candidateIndex],
                        out float candidateWorldCenterX,
                        out float candidateWorldCenterY);

                    // Stops at the first failing candidate instead of testing farther ones; in the
                    // example, a clear sweep from node 0 to node 22 leaves 0, 22.
                    if (!IsDirectRouteTraversable(
                            startWorldCenterX,
                            startWorldCenterY,
                            candidateWorldCenterX,
                            candidateWorldCenterY))
                        break;

                    farthestAcceptedWaypointIndex = candidateIndex;
                }

                waypointIndex = farthestAcceptedWaypointIndex;
                finalWaypoints.Add(remainingAxisAlignedWaypoints[waypointIndex]);
            }

            return finalWaypoints.ToArray();
        }

        /// <summary>
        /// Returns the first cached route whose source lies within 288 units of the given source
        /// and whose destination lies within 288 units of the given destination; both conditions
        /// must hold. The array is returned by reference and starts at the cached source's node,
        /// not at the caller's position.
        /// </summary>
        private static bool TryGetGreenCachedRoute(
            float sourceX,
            float sourceY,
            float destinationX,
            float destinationY,
            out int[] routeNodeIndices)
        {
            // The squared radius, 82944, avoids a square root for each entry.
            float maximumGreenDistanceSquared =
                GPS_ROUTE_CACHE_GREEN_RADIUS *
                GPS_ROUTE_CACHE_GREEN_RADIUS;

            for (int routeIndex = 0; routeIndex < RegionalRoutes.Count; routeIndex++)
            {
                GpsRegionalRoute cachedRoute =
                    RegionalRoutes[routeIndex];

                float sourceDeltaX =
                    sourceX - cachedRoute.SourceX;

                float sourceDeltaY =
                    sourceY - cachedRoute.SourceY;

                if ((sourceDeltaX * sourceDeltaX) +
                    (sourceDeltaY * sourceDeltaY) >
                    maximumGreenDistanceSquared)
                {
                    continue;
                }

                float destinationDeltaX =
                    destinationX - cachedRoute.DestinationX;

                float destinationDeltaY =
                    destinationY - cachedRoute.DestinationY;

                if ((destinationDeltaX * destinationDeltaX) +
                    (destinationDeltaY * destinationDeltaY) >
                    maximumGreenDistanceSquared)
                {
                    continue;
                }

                routeNodeIndices =
                    cachedRoute.RouteNodeIndices;

                return true;
            }

            routeNodeIndices = Array.Empty<int>();
            return false;
        }

        /// <summary>
        /// Forgets a bot's route. Bumping the version and clearing pending makes any queued or
        /// running request for the bot stale, so that request is skipped or discarded. The state is
        /// then removed, and the next waypoint query starts fresh. Invalid ids or missing entities
        /// do nothing.
        /// </summary>
        public static void ClearTargetRoute(CollectorMovementData data, int botId)
        {
            if (data == null || botId < 0 || botId >= data.GetCount())
                return;

            BotEntityBase entity = data.GetEntity(botId);

            if (entity == null)
                return;

            // Only an identity match with the hostile data set picks the hostile table; every
            // other data set uses the friendly one.
            var routes = ReferenceEquals(data, CollectorMovementFactions.Hostile) ? _hostileRoutes : _friendlyRoutes;

            if (routes.TryGetValue(entity, out CollectorGpsRouteState routeState))
            {
                routeState.RouteRequestPending = false;
                routeState.RouteRequestVersion++;
            }
            routes.Remove(entity);
        }

        /// <summary>
        /// Main per-frame query for a bot. It looks up or creates the bot's state and recomputes
        /// the bot's centre from its collision bounds. On any target change it resets the route and
        /// either takes a cached route or queues a request and returns false. With a route, it
        /// steers to the current waypoint and returns render coordinates for it; on the last
        /// waypoint it returns the target's final render position. A false return leaves the outs
        /// at the bot's own render position.
        /// </summary>
        public static bool TryGetTargetWaypoint(
            CollectorMovementData data,
            int botId,
            GpsTargetKind targetKind,
            int targetId,
            float targetWorldCenterX,
            float targetWorldCenterY,
            float finalRenderX,
            float finalRenderY,
            float renderX,
            float renderY,
            float renderWidth,
            float renderHeight,
            out float waypointRenderX,
            out float waypointRenderY,
            out bool finalWaypoint)
        {
            waypointRenderX = renderX;
            waypointRenderY = renderY;
            finalWaypoint = false;

            // A system that is not initialized, missing data, target None or an out-of-range bot
            // id fail before any state is created.
            if (!IsInitialized || data == null || targetKind == GpsTargetKind.None || botId < 0 || botId >= data.GetCount())
                return false;

            BotEntityBase entity = data.GetEntity(botId);

            if (entity == null)
                return false;

            var routes = ReferenceEquals(data, CollectorMovementFactions.Hostile) ? _hostileRoutes : _friendlyRoutes;
            // Created on first use; a fresh state has target None, so the first call always counts
            // as a target change.
            CollectorGpsRouteState routeState = routes.GetValue(entity, _ => new CollectorGpsRouteState());

            // The bot's centre comes from its collision bounds rather than its render rectangle,
            // and it is the point compared against waypoints and sent to the route search.
            FloatRect collisionBounds =
                CollisionSystem.CollisionSystem.GetBotCollisionBounds(renderX, renderY, renderWidth, renderHeight);

            float entityWorldCenterX = collisionBounds.Left + (collisionBounds.Width * 0.5f);
            float entityWorldCenterY = collisionBounds.Top + (collisionBounds.Height * 0.5f);

            // A change of kind or id, or a move of the target centre or final render position by
            // more than 0.001 units, discards the current route.
            bool targetChanged = routeState.TargetKind != targetKind || routeState.TargetId != targetId;
            bool targetMoved = MathF.Abs(routeState.TargetWorldCenterX - targetWorldCenterX) > 0.001f ||
                               MathF.Abs(routeState.TargetWorldCenterY - targetWorldCenterY) > 0.001f;
            bool finalRenderMoved = MathF.Abs(routeState.FinalRenderX - finalRenderX) > 0.001f ||
                                    MathF.Abs(routeState.FinalRenderY - finalRenderY) > 0.001f;

            if (targetChanged || targetMoved || finalRenderMoved)
            {
                routeState.TargetKind = targetKind;
                routeState.TargetId = targetId;
                routeState.TargetWorldCenterX = targetWorldCenterX;
                routeState.TargetWorldCenterY = targetWorldCenterY;
                routeState.FinalRenderX = finalRenderX;
                routeState.FinalRenderY = finalRenderY;
                routeState.RouteNodeIndices = Array.Empty<int>();
                routeState.WaypointIndex = 0;
                routeState.RouteRequestPending = false;

                // A cache hit skips the queue entirely and can steer in this same call.
                if (TryGetGreenCachedRoute(
                    entityWorldCenterX,
                    entityWorldCenterY,
                    targetWorldCenterX,
                    targetWorldCenterY,
                    out int[] cachedRoute))
                {
                    routeState.RouteNodeIndices = cachedRoute;
                    routeState.WaypointIndex =
                        routeState.RouteNodeIndices.Length > 1 ? 1 : 0;
                    routeState.RouteRequestPending = false;
                }
                else
                {
                    // The request carries the bot's current centre; until the search completes,
                    // RouteNodeIndices stays empty and the calls below return false.
                    QueuePendingRouteRequest(
                        routeState,
                        $"{data.DebugPrefix}{botId}",
                        entityWorldCenterX,
                        entityWorldCenterY,
                        targetWorldCenterX,
                        targetWorldCenterY);

                    return false;
                }
            }

            // Covers a pending request, an out-of-range index and a failed search, which leaves
            // the route empty until the target changes again.
            if (routeState.RouteNodeIndices.Length == 0 || routeState.WaypointIndex < 0 || routeState.WaypointIndex >= routeState.RouteNodeIndices.Length)
                return false;

            RouteNodeIndexToWorldCenter(routeState.RouteNodeIndices[routeState.WaypointIndex], out float waypointWorldCenterX, out float waypointWorldCenterY);

            float deltaX = waypointWorldCenterX - entityWorldCenterX;
            float deltaY = waypointWorldCenterY - entityWorldCenterY;
            // 1024 is 32 squared: within 32 units of the waypoint the bot moves on to the next
            // one, at most one waypoint per call.
            float reachRadiusSquared = 1024f;

            if (deltaX * deltaX + deltaY * deltaY <= reachRadiusSquared && routeState.WaypointIndex < routeState.RouteNodeIndices.Length - 1)
            {
                routeState.WaypointIndex++;
                RouteNodeIndexToWorldCenter(routeState.RouteNodeIndices[routeState.WaypointIndex], out waypointWorldCenterX, out waypointWorldCenterY);
            }

            // The waypoint is final when its index is the last node, whether it was reached by
            // advancing or because the route has only one node.
            finalWaypoint = routeState.WaypointIndex == routeState.RouteNodeIndices.Length - 1;

            if (finalWaypoint)
            {
                // The last node is replaced by the target's own render position.
                waypointRenderX = routeState.FinalRenderX;
                waypointRenderY = routeState.FinalRenderY;
                return true;
            }

            // Turns the node centre into a top-left render position: a node centre of (160, 80)
            // with a 32 by 32 render size gives (144, 64).
            waypointRenderX = waypointWorldCenterX - renderWidth * 0.5f;
            waypointRenderY = waypointWorldCenterY - renderHeight * 0.5f;
            return true;
        }

        /// <summary>
        /// Wrapper for star targets. A negative index, an inactive star or a star with no resource
        /// left clears the bot's route and fails. Otherwise the star's centre becomes the target
        /// and its top-left position the final render point.
        /// </summary>
        public static bool TryGetStarWaypoint(
            CollectorMovementData data,
            int botId,
            int targetStarIndex,
            float renderX,
            float renderY,
            float renderWidth,
            float renderHeight,
            out float waypointRenderX,
            out float waypointRenderY,
            out bool finalWaypoint)
        {
            waypointRenderX = renderX;
            waypointRenderY = renderY;
            finalWaypoint = false;

            if (targetStarIndex < 0 ||
                !StarPool.GetActive(targetStarIndex) ||
                StarPool.GetResourceHP(targetStarIndex) <= 0f)
            {
                ClearTargetRoute(data, botId);
                return false;
            }

            // The centre is the position plus half the size: a star at (100, 200) sized 32 by 48
            // is targeted at (116, 224).
            Vector3 starPosition = StarPool.GetPosition(targetStarIndex);
            float starWorldCenterX = starPosition.X + (StarPool.GetWidth(targetStarIndex) * 0.5f);
            float starWorldCenterY = starPosition.Y + (StarPool.GetHeight(targetStarIndex) * 0.5f);

            return TryGetTargetWaypoint(
                data,
                botId,
                GpsTargetKind.Star,
                targetStarIndex,
                starWorldCenterX,
                starWorldCenterY,
                starPosition.X,
                starPosition.Y,
                renderX,
                renderY,
                renderWidth,
                renderHeight,
                out waypointRenderX,
                out waypointRenderY,
                out finalWaypoint);
        }

        /// <summary>
        /// Decides whether a collector can stand on a node. An 84 by 84 box centred on the node's
        /// corner must lie inside the world, overlap no blocked tile in the given buffer and not
        /// intersect the collision system's environment. The buffer is a parameter so the rebuild
        /// can use its scratch tiles while queries keep the committed ones.
        /// </summary>
        private static bool CalculateNodeTraversability(int nodeX, int nodeY, bool[] blockedTiles)
        {
            NodeToWorldCenter(nodeX, nodeY, out float worldCenterX, out float worldCenterY);

            float width = 84f;
            float height = 84f;
            float left = worldCenterX - (width * 0.5f);
            float top = worldCenterY - (height * 0.5f);
            FloatRect bounds = new FloatRect(left, top, width, height);

            // Node (0, 0) lies at the world origin, so its box starts at -42 and fails; any node
            // within 42 units of a world edge is never traversable.
            if (bounds.Left < 0f || bounds.Top < 0f || bounds.Right > TerrainSystem.WorldWidth || bounds.Bottom > TerrainSystem.WorldHeight)
                return false;

            // With the 0.001 offset, a node at (48, 48) spans 6 to 90 and covers tiles 0 through 5
            // on each axis, 36 tiles in all.
            int firstTileX = (int)MathF.Floor(bounds.Left / 16f);
            int firstTileY = (int)MathF.Floor(bounds.Top / 16f);
            int lastTileX = (int)MathF.Floor((bounds.Right - 0.001f) / 16f);
            int lastTileY = (int)MathF.Floor((bounds.Bottom - 0.001f) / 16f);


            for (int tileY = firstTileY; tileY <= lastTileY; tileY++)
            {
                int row = tileY * WidthInTiles;

                for (int tileX = firstTileX; tileX <= lastTileX; tileX++)
                {
                    if (blockedTiles[row + tileX])
                        return false;
                }
            }

            return !CollisionSystem.CollisionSystem.IntersectsEnvironment(bounds);
        }
    }
}
