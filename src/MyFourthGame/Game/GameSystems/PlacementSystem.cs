/*
 * Runs the player's building placement from start to finish. BeginPlacement creates a preview
 * ghost for the chosen type. Update moves the ghost to the cursor each frame, optionally snaps it
 * to the 16-pixel grid, and re-checks whether it fits. HandleClick then places it, cancels it, or
 * for walls sets a start point and lays a line of wall pieces. Placing charges the friendly
 * faction and registers the result with the chunk, GPU, power and passability systems. A refinery
 * also spawns harvesters. The ghost, wall-line anchor and preview list are shared static state,
 * cleared on every place, cancel or restart.
 */
using OpenTK.Windowing.Common;
using MyFourthGame.Engine.Audio;
using MyFourthGame.Engine.Input;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Engine.Rendering.OpenGL;
using MyFourthGame.Engine;
using MyFourthGame.Engine.Main;
using MyFourthGame.Game.GameObjects;
using System.Runtime.CompilerServices;

namespace MyFourthGame.Game.GameSystems
{
    /// <summary>
    /// All state is static, so only one placement can be in progress at a time.
    /// </summary>
    public static class PlacementSystem
    {
        /// <summary>
        /// Margin kept around a building's footprint when testing against other buildings and the
        /// player; the tested rectangle grows by twice this on each axis.
        /// </summary>
        private const float CLEARANCE = 20f;
        /// <summary>
        /// Extra spacing between wall pieces in a line, added to the larger side of the wall
        /// footprint.
        /// </summary>
        private const float WALL_PYLON_GAP = 10f;
        /// <summary>
        /// Caps the preview list however far the cursor is dragged from the anchor.
        /// </summary>
        private const int MAX_WALL_LINE_PYLONS = 512;

        /// <summary>
        /// One proposed wall piece in a line, with its own validity and its own overlap with
        /// collector bots.
        /// </summary>
        public readonly struct WallLinePreview
        {
            public Vector3 Position { get; }
            public bool IsValid { get; }
            public bool HasBotOverlap { get; }

            public WallLinePreview(Vector3 position, bool isValid, bool hasBotOverlap)
            {
                Position = position;
                IsValid = isValid;
                HasBotOverlap = hasBotOverlap;
            }
        }

        private const int ConstructionYardCost = 72;
        private const int PowerPlantCost = 5;
        private const int BarracksCost = 5;
        private const int RefineryCost = 29;
        private const int WarFactoryCost = 29;
        private const int RadarOutpostCost = 16;
        private const int ArcherTowerCost = 16;
        private const int WallCost = 2;

        /// <summary>
        /// True once the first left click of a wall placement has fixed the line's start; Update
        /// and HandleClick switch to line mode on this flag.
        /// </summary>
        private static bool _wallLineAnchorSet;
        private static Vector3 _wallLineAnchor;
        /// <summary>
        /// Refilled by BuildWallLinePreview. The starting capacity only avoids early regrowth.
        /// </summary>
        private static readonly List<WallLinePreview> _wallLinePreviews = new List<WallLinePreview>(128);

        /// <summary>
        /// Set by Update. In line mode it means at least one wall piece is valid, not that every
        /// piece is.
        /// </summary>
        public static bool IsPlacementValid { get; private set; } = false;
        public static bool IsPlacing { get; private set; }

        public static IPlaceable Ghost { get; private set; }
        /// <summary>
        /// Set by HandleClick whenever placement is active, so other click handlers can skip that
        /// click; ResetClickConsumed clears it.
        /// </summary>
        public static bool ClickConsumedThisFrame { get; set; } = false;
        /// <summary>
        /// Both overlap flags are refreshed only by the single-ghost check, not in wall-line mode.
        /// </summary>
        public static bool HasBotOverlap { get; private set; }
        public static bool HasStarOverlap { get; private set; }

        public static IReadOnlyList<WallLinePreview> WallLinePreviews => _wallLinePreviews;

        /// <summary>
        /// True only between the first wall click and the placement or cancel that follows it.
        /// </summary>
        public static bool IsWallLineActive => IsPlacing && Ghost is Wall && _wallLineAnchorSet;

        public static void ResetClickConsumed()
        {
            ClickConsumedThisFrame = false;
        }

        public static void UpdateClickConsumption()
        {
        }

        /// <summary>
        /// Resets any earlier ghost and wall line before building the new one, so calling it while
        /// placing replaces the current placement.
        /// </summary>
        public static void BeginPlacement(string type)
        {
            // Nothing starts while the HUD is hidden.
            if (!Core.HUDVisible) return;

            Ghost = null;
            _wallLineAnchorSet = false;
            _wallLineAnchor = Vector3.Zero;
            _wallLinePreviews.Clear();
            IsPlacementValid = false;

            // A type string that matches no case leaves Ghost null, so IsPlacing stays false and
            // the call does nothing else.
            if (type == "ArcherTower")
                Ghost = new ArcherTower((Guid.NewGuid()).ToString(), false);
            if (type == "Wall")
                Ghost = new Wall((Guid.NewGuid()).ToString(), false);
            if (type == "Barracks")
                Ghost = new Barracks((Guid.NewGuid()).ToString(), false);
            if (type == "ConstructionYard")
                Ghost = new ConstructionYard((Guid.NewGuid()).ToString(), false);
            if (type == "PowerPlant")
                Ghost = new PowerPlant((Guid.NewGuid()).ToString(), false);
            if (type == "RadarOutpost")
                Ghost = new RadarOutpost((Guid.NewGuid()).ToString(), false);
            if (type == "Refinery")
                Ghost = new Refinery((Guid.NewGuid()).ToString(), false);
            if (type == "WarFactory")
                Ghost = new WarFactory((Guid.NewGuid()).ToString(), false);

            IsPlacing = Ghost != null;
            // Asks the renderer to redraw the construction area when an infrastructure building
            // other than a construction yard is picked.
            if (IsPlacing && Ghost is Building placementFootprintBuilding && placementFootprintBuilding.ParticipatesInBaseInfrastructure && !(placementFootprintBuilding is ConstructionYard))
            {
                (Core.Renderer as OpenGLRenderer)?.InvalidateConstructionArea();
            }
        }

        /// <summary>
        /// Must run each frame while placing. Place reads the IsPlacementValid and HasBotOverlap
        /// values it leaves behind.
        /// </summary>
        public static void Update()
        {
            if (!IsPlacing || Ghost == null) return;

            // The offset by half the size centres the ghost on the cursor.
            Vector3 worldTarget = Core.Camera.ScreenToWorld(new FloatPoint(InputManager.MousePosition.X, InputManager.MousePosition.Y));
            Vector3 worldPos = new Vector3(
                worldTarget.X - (Ghost.Width * 0.5f),
                worldTarget.Y - (Ghost.Height * 0.5f),
                0f);

            // Holding left Shift snaps to 16-pixel tiles.
            bool snapToAxis = InputManager.IsKeyDown(KeyCode.LeftShift);
            if (snapToAxis)
            {
                int footprintTilesX = Ghost.Width / 16;
                int footprintTilesY = Ghost.Height / 16;

                // When both tile counts are odd, the centre snaps to a grid line; otherwise the
                // top-left corner does. For example, a 48-wide ghost whose centre is at 170 moves
                // its centre to 176, so X becomes 152, while a 32-wide ghost at X 37 snaps to 32.
                if (footprintTilesX % 2 == 1 && footprintTilesY % 2 == 1)
                {
                    float centerX = worldPos.X + Ghost.Width * 0.5f;
                    float centerY = worldPos.Y + Ghost.Height * 0.5f;

                    float snappedCenterX = (float)System.Math.Round(centerX / 16f) * 16f;
                    float snappedCenterY = (float)System.Math.Round(centerY / 16f) * 16f;

                    worldPos.X = snappedCenterX - Ghost.Width * 0.5f;
                    worldPos.Y = snappedCenterY - Ghost.Height * 0.5f;
                }
                else
                {
                    worldPos.X = (float)System.Math.Round(worldPos.X / 16f) * 16f;
                    worldPos.Y = (float)System.Math.Round(worldPos.Y / 16f) * 16f;
                }
            }

            // The ghost is moved before validation because CheckPlacementValidity reads
            // Ghost.WorldPosition.
            Ghost.WorldPosition = worldPos;

            // After a wall anchor is set, validity means that some piece in the line can be
            // placed.
            if (Ghost is Wall && _wallLineAnchorSet)
            {
                BuildWallLinePreview(worldPos);
                IsPlacementValid = HasAnyValidWallLinePreview();
            }
            else
            {
                IsPlacementValid = CheckPlacementValidity();
            }
        }

        /// <summary>
        /// Lays candidate pieces from the anchor toward the cursor and tests each one on its own.
        /// Pieces are not tested against each other, because the spacing keeps them apart.
        /// </summary>
        private static void BuildWallLinePreview(Vector3 cursorPosition)
        {
            _wallLinePreviews.Clear();

            float dx = cursorPosition.X - _wallLineAnchor.X;
            float dy = cursorPosition.Y - _wallLineAnchor.Y;
            float distance = MathF.Sqrt((dx * dx) + (dy * dy));
            // Spacing is the larger footprint side plus the gap. With a 16 by 16 footprint the
            // step is 26, so a distance of 100 gives floor(100 / 26) + 1 = 4 pieces at 0, 26, 52
            // and 78.
            float step = MathF.Max(Ghost.Width, Ghost.Height) + WALL_PYLON_GAP;

            // The direction snaps to multiples of π/16, that is 32 possible headings. The line can
            // therefore end short of, or off to the side of, the cursor.
            float angle = MathF.Atan2(dy, dx);
            float snapStep = MathF.PI / 16.0f;
            float snappedAngle = MathF.Round(angle / snapStep) * snapStep;

            float dirX = MathF.Cos(snappedAngle);
            float dirY = MathF.Sin(snappedAngle);

            // The + 1 keeps the piece at the anchor, so a zero distance still yields one piece.
            int maxCount = System.Math.Min(
                MAX_WALL_LINE_PYLONS,
                (int)MathF.Floor(distance / step) + 1);

            for (int i = 0; i < maxCount; i++)
            {
                float travel = i * step;

                Vector3 candidatePosition = new Vector3(
                    _wallLineAnchor.X + (dirX * travel),
                    _wallLineAnchor.Y + (dirY * travel),
                    0f);

                // Passing no building means walls are checked without the building clearance, the
                // connection rule or the refinery margin. Star overlap is not recorded, although
                // it still rejects the piece.
                bool candidateValid = CheckPlacementValidityAt(
                    candidatePosition,
                    Ghost.Width,
                    Ghost.Height,
                    null,
                    false,
                    out bool candidateBotOverlap,
                    out bool _);

                _wallLinePreviews.Add(new WallLinePreview(
                    candidatePosition,
                    candidateValid,
                    candidateBotOverlap));
            }
        }

        private static bool HasAnyValidWallLinePreview()
        {
            for (int i = 0; i < _wallLinePreviews.Count; i++)
            {
                if (_wallLinePreviews[i].IsValid)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Any button press during placement counts as consumed, even one that is then ignored.
        /// </summary>
        public static void HandleClick(MouseButton button)
        {
            if (!IsPlacing) return;

            ClickConsumedThisFrame = true;

            if (button == MouseButton.Right)
            {
                Cancel();
                return;
            }

            if (button != MouseButton.Left) return;

            // The first left click on a wall only fixes the anchor and builds a one-piece preview.
            // The second left click commits the line.
            if (Ghost is Wall && !_wallLineAnchorSet)
            {
                _wallLineAnchorSet = true;
                _wallLineAnchor = Ghost.WorldPosition;
                BuildWallLinePreview(Ghost.WorldPosition);
                return;
            }

            if (Ghost is Wall)
            {
                PlaceWallLine();
                return;
            }

            Place();
        }

        /// <summary>
        /// Every type BeginPlacement can create has a price; any other type throws.
        /// </summary>
        private static int GetPlacementCost(IPlaceable placeable)
        {
            return placeable switch
            {
                ConstructionYard => ConstructionYardCost,
                PowerPlant => PowerPlantCost,
                Barracks => BarracksCost,
                Refinery => RefineryCost,
                WarFactory => WarFactoryCost,
                RadarOutpost => RadarOutpostCost,
                ArcherTower => ArcherTowerCost,
                Wall => WallCost,
                _ => throw new InvalidOperationException(
                    $"Unsupported RTS placement cost for `{placeable?.GetType().Name ?? "null"}`.")
            };
        }

        /// <summary>
        /// Registers a newly placed object with every system that tracks structures. hasBotOverlap
        /// decides whether bots under the final footprint are told to move out of the way.
        /// </summary>
        private static void CommitPlaceable(IPlaceable placeable, bool hasBotOverlap)
        {
            // Buildings use their collision bounds for the push area, and other objects use their
            // raw rectangle. This is computed before registration.
            FloatRect committedFootprint = placeable is Building footprintBuilding
                ? footprintBuilding.CollisionBounds
                : new FloatRect(placeable.WorldPosition.X, placeable.WorldPosition.Y, placeable.Width, placeable.Height);

            if (placeable is Building building)
            {
                // The ID is the list count just before Add, so it equals the building's index in
                // Core.BuildingsList.
                building.StructureId = Core.BuildingsList.Count;
                Core.BuildingsList.Add(building);
                BuildingPurposeIndex.Register(building);
                ChunkSystem.RegisterBuilding(building.StructureId, building.WorldPosition.X, building.WorldPosition.Y);
                StructureGpuChangeTracker.MarkBuildingDirty(building.StructureId);
                // Stars under the building's drawn rectangle are consumed.
                StarSystem.ConsumeStarsUnderBuilding(new FloatRect(
                    building.WorldPosition.X,
                    building.WorldPosition.Y,
                    building.Width,
                    building.Height));

                // The power cache is cleared and then rebuilt right away, so later checks in the
                // same frame see the new building.
                if (building.ParticipatesInBaseInfrastructure)
                {
                    BaseInfrastructureSystem.InvalidatePowerCache();
                    BaseInfrastructureSystem.EnsurePowerCache();
                    (Core.Renderer as OpenGLRenderer)?.InvalidateConstructionArea();
                }

                if (building is Refinery refineryBuilding)
                {
                    SharedCollectorMovementSystem.NotifyRefineryPlaced(refineryBuilding);
                }

                // Spawns Core.refinerybotCount harvesters at the refinery's return point. It
                // throws if the sprite is missing or not in the atlas; by then the refinery is
                // already registered.
                if (building is Refinery refinery)
                {
                    Sprite harvesterSprite = SpriteRegistry.Get("friendlyharvester32/00_friendlyharvester.png");
                    if (harvesterSprite == null || !harvesterSprite.UsesAtlas)
                    {
                        throw new InvalidOperationException("Friendly harvester spawn sprite is not atlas-ready.");
                    }

                    Vector3 returnPoint = refinery.ReturnPoint;
                    // The 1.2 factor matches the harvester's drawn scale, so the spawn position
                    // centres the scaled sprite on the return point.
                    float halfScaledWidth = harvesterSprite.Width * 1.2f * 0.5f;
                    float halfScaledHeight = harvesterSprite.Height * 1.2f * 0.5f;
                    float spawnX = returnPoint.X - halfScaledWidth;
                    float spawnY = returnPoint.Y - halfScaledHeight;

                    // Bots are spaced 30 pixels apart and centred on the spawn point. With 5 bots,
                    // offsetStart is -60, giving X offsets -60, -30, 0, 30 and 60.
                    float offsetStart = -((Core.refinerybotCount - 1) * 30f * 0.5f);
                    for (int i = 0; i < Core.refinerybotCount; i++)
                    {
                        // The Y nudges -8, -4, 0, -4, -8 form a shallow arc for the first five
                        // bots; bots after the fifth get no nudge.
                        float perpendicularOffsetPixels = i switch
                        {
                            0 => -8f,
                            1 => -4f,
                            2 => 0f,
                            3 => -4f,
                            4 => -8f,
                            _ => 0f
                        };

                        FriendlyBotCollector spawnedBot = Core.SpawnFriendlyBot(spawnX + offsetStart + i * 30f, spawnY + perpendicularOffsetPixels);
                        if (spawnedBot != null)
                        {
                            int friendlyBotIndex = spawnedBot.PoolId;
                            // Each bot gets a unit exit direction fanned out by its slot. For bot
                            // 0 of 5, (-2, 1) normalises to about (-0.894, 0.447); the middle bot
                            // heads straight along +Y.
                            float spreadX = i - ((Core.refinerybotCount - 1) * 0.5f);
                            float spreadY = 1f;
                            float spreadInverseLength = 1f / MathF.Sqrt((spreadX * spreadX) + (spreadY * spreadY));
                            spreadX *= spreadInverseLength;
                            spreadY *= spreadInverseLength;

                            FriendlyBotCollectorPool.HarvestState[friendlyBotIndex] = HarvesterState.LeavingRefinery;
                            // IndexOf finds the same index as the StructureId just assigned, as
                            // long as nothing has been added since.
                            FriendlyBotCollectorPool.TargetBuildingIndex[friendlyBotIndex] = Core.BuildingsList.IndexOf(refinery);
                            FriendlyBotCollectorPool.RefineryExitDirectionX[friendlyBotIndex] = spreadX;
                            FriendlyBotCollectorPool.RefineryExitDirectionY[friendlyBotIndex] = spreadY;
                            FriendlyBotCollectorPool.RefineryExitDistanceRemaining[friendlyBotIndex] = 96f;
                            FriendlyBotCollectorPool.IsMoving[friendlyBotIndex] = true;
                            FriendlyBotCollectorPool.IsTurning[friendlyBotIndex] = true;
                            FriendlyBotCollectorPool.TurnStepAccumulator[friendlyBotIndex] = 0f;
                        }
                    }
                }
            }

            if (placeable is Wall wall)
            {
                wall.StructureId = Core.WallsList.Count;
                Core.WallsList.Add(wall);
                ChunkSystem.RegisterWall(wall.StructureId, wall.WorldPosition.X, wall.WorldPosition.Y);
                StructureGpuChangeTracker.MarkWallDirty(wall.StructureId);
            }

            // Bots are only flagged here to be pushed; the overlap never blocked the placement.
            if (hasBotOverlap)
            {
                FlagOverlappingBotsForPush(committedFootprint);
            }
        }

        /// <summary>
        /// Sets PushFromPlacement on enemy and friendly collector bots whose rectangles intersect
        /// the footprint. Indices outside each pool's count are skipped, and no bot is moved here.
        /// </summary>
        private static void FlagOverlappingBotsForPush(FloatRect footprintRect)
        {
            foreach (var chunk in ChunkSystem.GetChunksOverlappingRect(footprintRect))
            {
                List<int> botIndices = chunk.BotIndices;
                for (int i = 0; i < botIndices.Count; i++)
                {
                    int botIndex = botIndices[i];
                    if (botIndex < 0 || botIndex >= BotCollectorPool.Count)
                        continue;

                    FloatRect botRect = new FloatRect(
                        BotCollectorPool.X[botIndex],
                        BotCollectorPool.Y[botIndex],
                        BotCollectorPool.Width[botIndex],
                        BotCollectorPool.Height[botIndex]);

                    if (footprintRect.Intersects(botRect))
                    {
                        BotCollectorPool.PushFromPlacement[botIndex] = true;
                    }
                }

                List<int> friendlyBotIndices = chunk.FriendlyBotIndices;
                for (int i = 0; i < friendlyBotIndices.Count; i++)
                {
                    int botIndex = friendlyBotIndices[i];
                    if (botIndex < 0 || botIndex >= FriendlyBotCollectorPool.Count)
                        continue;

                    FloatRect botRect = new FloatRect(
                        FriendlyBotCollectorPool.X[botIndex],
                        FriendlyBotCollectorPool.Y[botIndex],
                        FriendlyBotCollectorPool.Width[botIndex],
                        FriendlyBotCollectorPool.Height[botIndex]);

                    if (footprintRect.Intersects(botRect))
                    {
                        FriendlyBotCollectorPool.PushFromPlacement[botIndex] = true;
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing unless a line is active. Only the pieces marked valid by the last preview
        /// build are placed and charged, and invalid pieces are skipped.
        /// </summary>
        private static void PlaceWallLine()
        {
            if (!IsWallLineActive || Ghost is not Wall) return;

            int validCount = 0;
            for (int i = 0; i < _wallLinePreviews.Count; i++)
            {
                if (_wallLinePreviews[i].IsValid)
                    validCount++;
            }

            // If no piece is valid, the click is ignored and the line stays active.
            if (validCount == 0) return;

            // The checked multiply would throw on overflow, which the 512-piece cap keeps out of
            // reach.
            int totalCost = checked(validCount * WallCost);

            // If funds are short, nothing is placed and the line stays active for another try.
            if (!FactionEconomySystem.TrySpend(Faction.Friendly, totalCost)) return;

            for (int i = 0; i < _wallLinePreviews.Count; i++)
            {
                WallLinePreview preview = _wallLinePreviews[i];
                if (!preview.IsValid)
                    continue;

                Wall instance = new Wall((Guid.NewGuid()).ToString(), false)
                {
                    WorldPosition = preview.Position
                };

                CommitPlaceable(instance, preview.HasBotOverlap);
            }

            // Passability is refreshed once after all pieces are committed, not once per piece.
            CollectorGpsSystem.RefreshWorldPassability();
            SoundManager.PlayPlacementSound();

            // A successful placement ends placement mode; starting another needs a new
            // BeginPlacement.
            IsPlacing = false;
            Ghost = null;
            _wallLineAnchorSet = false;
            _wallLinePreviews.Clear();
        }

        /// <summary>
        /// Depends on Update having set IsPlacementValid and HasBotOverlap for the ghost's current
        /// position.
        /// </summary>
        public static void Place()
        {
            if (!IsPlacing || Ghost == null || !IsPlacementValid) return;

            int placementCost = GetPlacementCost(Ghost);
            // If the spend fails, placement stays active and the ghost is kept.
            if (!FactionEconomySystem.TrySpend(Faction.Friendly, placementCost)) return;

            // The ghost object itself becomes the placed structure.
            CommitPlaceable(Ghost, HasBotOverlap);
            CollectorGpsSystem.RefreshWorldPassability();
            SoundManager.PlayPlacementSound();

            IsPlacing = false;
            Ghost = null;
            _wallLineAnchorSet = false;
            _wallLinePreviews.Clear();
        }

        /// <summary>
        /// Unlike Place, this always plays a sound and also zeroes the anchor, even when no
        /// placement was active.
        /// </summary>
        public static void Cancel()
        {
            IsPlacing = false;
            Ghost = null;
            _wallLineAnchorSet = false;
            _wallLineAnchor = Vector3.Zero;
            _wallLinePreviews.Clear();
            SoundManager.PlayPlacementCancelSound();
        }

        /// <summary>
        /// Checks the single ghost and copies its overlap flags into the public properties for
        /// other systems to read.
        /// </summary>
        private static bool CheckPlacementValidity()
        {
            if (Ghost == null)
            {
                HasBotOverlap = false;
                HasStarOverlap = false;
                return false;
            }

            bool valid = CheckPlacementValidityAt(
                Ghost.WorldPosition,
                Ghost.Width,
                Ghost.Height,
                Ghost as Building,
                Ghost is Refinery,
                out bool hasBotOverlap,
                out bool hasStarOverlap);

            HasBotOverlap = hasBotOverlap;
            HasStarOverlap = hasStarOverlap;
            return valid;
        }

        /// <summary>
        /// Returns false at the first failed test. Overlap with collector bots is recorded but
        /// never rejects a placement. Overlap with an active, exposed star rejects it and sets
        /// hasStarOverlap.
        /// </summary>
        private static bool CheckPlacementValidityAt(
            Vector3 position,
            int width,
            int height,
            Building candidateBuilding,
            bool isRefinery,
            out bool hasBotOverlap,
            out bool hasStarOverlap)
        {
            hasBotOverlap = false;
            hasStarOverlap = false;

            // A NaN position or an empty size is rejected before any rectangle is built.
            if (float.IsNaN(position.X) || float.IsNaN(position.Y) || width <= 0 || height <= 0)
                return false;

            bool isBuilding = candidateBuilding != null;

            FloatRect ghostRect = new FloatRect(position.X, position.Y, width, height);
            // Buildings are tested against other buildings and the player with a 20-pixel margin
            // on every side. Walls and non-buildings use their exact rectangle.
            FloatRect footprintRect = isBuilding
                ? new FloatRect(position.X - CLEARANCE, position.Y - CLEARANCE, width + 40f, height + 40f)
                : ghostRect;
            // A refinery needs an extra 96 pixels on both sides and 128 beyond its far Y edge, all
            // inside the world. This rectangle is used for nothing else.
            FloatRect refineryProtectionRect = isRefinery
                ? new FloatRect(position.X - 96f, position.Y, width + 192f, height + 128f)
                : ghostRect;

            if (!PlacementValidation.IsInsideWorld(ghostRect)) return false;
            if (!PlacementValidation.IsInsideWorld(refineryProtectionRect)) return false;
            if (TerrainCollision.IntersectsImpassable(ghostRect)) return false;
            // The margin applies only against buildings. Walls are always tested against the exact
            // rectangle, so a building may sit next to a wall.
            if (PlacementValidation.IntersectsAnyBuilding(isBuilding ? footprintRect : ghostRect)) return false;
            if (PlacementValidation.IntersectsAnyWall(ghostRect)) return false;
            // The footprint may not cover the player's bounds; when Core.Player1 is null this test
            // is skipped.
            if (Core.Player1 != null && footprintRect.Intersects(Core.Player1.WorldBounds)) return false;
            if (candidateBuilding != null && candidateBuilding.ParticipatesInBaseInfrastructure && !BaseInfrastructureSystem.IsConstructionConnected(candidateBuilding, position))
                return false;

            // Scans enemy and friendly collector bots in every chunk the rectangle touches. It
            // skips indices outside each pool's count and records any intersection.
            foreach (var chunk in ChunkSystem.GetChunksOverlappingRect(ghostRect))
            {
                List<int> botIndices = chunk.BotIndices;
                for (int i = 0; i < botIndices.Count; i++)
                {
                    int botIndex = botIndices[i];
                    if (botIndex < 0 || botIndex >= BotCollectorPool.Count)
                        continue;

                    FloatRect botRect = new FloatRect(
                        BotCollectorPool.X[botIndex],
                        BotCollectorPool.Y[botIndex],
                        BotCollectorPool.Width[botIndex],
                        BotCollectorPool.Height[botIndex]);

                    if (ghostRect.Intersects(botRect))
                    {
                        hasBotOverlap = true;
                    }
                }

                List<int> friendlyBotIndices = chunk.FriendlyBotIndices;
                for (int i = 0; i < friendlyBotIndices.Count; i++)
                {
                    int botIndex = friendlyBotIndices[i];
                    if (botIndex < 0 || botIndex >= FriendlyBotCollectorPool.Count)
                        continue;

                    FloatRect botRect = new FloatRect(
                        FriendlyBotCollectorPool.X[botIndex],
                        FriendlyBotCollectorPool.Y[botIndex],
                        FriendlyBotCollectorPool.Width[botIndex],
                        FriendlyBotCollectorPool.Height[botIndex]);

                    if (ghostRect.Intersects(botRect))
                    {
                        hasBotOverlap = true;
                    }
                }
            }

            // A second pass over the same chunks looks only at stars that are active and exposed.
            foreach (var chunk in ChunkSystem.GetChunksOverlappingRect(ghostRect))
            {
                List<int> starIndices = chunk.StarIndices;
                for (int i = 0; i < starIndices.Count; i++)
                {
                    int starIndex = starIndices[i];
                    if (!StarPool.GetActive(starIndex) || !StarPool.IsExposed(starIndex))
                        continue;

                    Vector3 starPos = StarPool.GetPosition(starIndex);
                    FloatRect starRect = new FloatRect(
                        starPos.X,
                        starPos.Y,
                        StarPool.GetWidth(starIndex),
                        StarPool.GetHeight(starIndex));

                    if (ghostRect.Intersects(starRect))
                    {
                        hasStarOverlap = true;
                        // Returns at once, so bot flags set earlier stay as they are and the
                        // remaining stars are not examined.
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
