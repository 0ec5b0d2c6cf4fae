/*
 * Draws a strategy-game HUD each frame: resource readouts, a segmented power meter for the base
 * nearest the screen centre, and a row of eight build buttons with icons and tooltips. Update
 * picks the viewed base from the camera. Render reads that id, queries power and star credits, and
 * lays out the buttons. It then calls four helpers, each owning one persistent renderer batch.
 * Each helper creates its batch on first use, rebuilds the contents only when its cached inputs
 * differ, and draws it every frame. Render also publishes the button rectangles to InputManager
 * and offers a tooltip for each between ThemedTooltip.BeginFrame and ThemedTooltip.Render.
 */
using System;
using System.Drawing;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Input;
using MyFourthGame.Engine.UI;
using MyFourthGame.Game.GameObjects;
using IntRect = MyFourthGame.Engine.Rendering.IntRect;

namespace MyFourthGame.Game.GameSystems
{
    /// <summary>
    /// Each instance holds its own batch ids and cached inputs, while the build icon sprites are
    /// static and shared by all instances.
    /// </summary>
    public class RTSHUDSystem
    {
        /// <summary>
        /// Starts at -1 and is set only by Update; Render passes it as is to TryGetBasePower, so
        /// Update must run before Render for the meter to follow the camera.
        /// </summary>
        public int ViewedBaseId { get; private set; } = -1;
        private int _previousViewedBaseId = -1;

        private readonly EngineColor HudBackground = new EngineColor(0, 0, 0, 180);
        private readonly EngineColor PanelBackground = new EngineColor(40, 40, 40, 200);
        private readonly EngineColor BorderColor = new EngineColor(255, 255, 255, 80);
        private readonly EngineColor TextColor = new EngineColor(255, 255, 255, 255);
        private readonly EngineColor PowerMeterBackground = new EngineColor(15, 15, 15, 210);
        private readonly EngineColor PowerMeterInactive = new EngineColor(55, 65, 68, 210);
        private readonly EngineColor PowerMeterNormal = new EngineColor(145, 220, 225, 255);
        private readonly EngineColor PowerMeterLow = new EngineColor(255, 220, 95, 255);
        private readonly EngineColor PowerMeterNoPower = new EngineColor(255, 115, 115, 255);
        private readonly EngineColor PowerMeterLoadMarker = new EngineColor(235, 255, 255, 255);

        /// <summary>
        /// The meter always has 20 segments, each 6 pixels tall; the primitive array has room for
        /// the background, every segment and one load marker, 22 slots in all.
        /// </summary>
        private const int PowerMeterMaximumSegments = 20;
        private const int PowerMeterSegmentHeight = 6;
        /// <summary>
        /// A value of -1 means no batch exists yet; the first RenderPowerMeter call creates it with
        /// the array length as capacity.
        /// </summary>
        private int _powerMeterBatchId = -1;
        private readonly HudPrimitive[] _powerMeterPrimitives = new HudPrimitive[2 + PowerMeterMaximumSegments];
        /// <summary>
        /// The last inputs written into the power meter batch. Their starting values are
        /// placeholders only, because _powerMeterCacheValid being false already forces the first
        /// rebuild.
        /// </summary>
        private int _powerMeterBaseId = int.MinValue;
        private int _powerMeterGeneration = int.MinValue;
        private int _powerMeterConsumption = int.MinValue;
        private BaseInfrastructureSystem.BasePowerState _powerMeterPowerState = (BaseInfrastructureSystem.BasePowerState)255;
        private IntRect _powerMeterResourcesRect;
        private bool _powerMeterCacheValid;
        /// <summary>
        /// Text cache: each rebuild writes exactly eight runs into this eight-slot array, and the
        /// renderer batch is created with capacity 64.
        /// </summary>
        private int _hudTextBatchId = -1;
        private readonly HudTextRun[] _hudTextRuns = new HudTextRun[8];
        private int _hudTextFriendlyStars = int.MinValue;
        private int _hudTextHostileStars = int.MinValue;
        private int _hudTextPowerGeneration = int.MinValue;
        private int _hudTextPowerConsumption = int.MinValue;
        private IntRect _hudTextResourcesRect;
        private IntRect _hudTextBuildRect;
        private bool _hudTextCacheValid;
        /// <summary>
        /// Eleven primitives: the HUD background, two panels and eight button backgrounds, rebuilt
        /// only when the viewport size changes.
        /// </summary>
        private int _hudGeometryBatchId = -1;
        private readonly HudPrimitive[] _hudGeometryPrimitives = new HudPrimitive[11];
        private int _hudGeometryViewportWidth = int.MinValue;
        private int _hudGeometryViewportHeight = int.MinValue;
        /// <summary>
        /// The icon batch is replaced rather than updated when the viewport size changes.
        /// </summary>
        private int _hudBuildIconBatchId = -1;
        private int _hudBuildIconViewportWidth = int.MinValue;
        private int _hudBuildIconViewportHeight = int.MinValue;


        /// <summary>
        /// Takes the world point under the centre of the viewport and makes the base nearest to it
        /// the viewed base.
        /// </summary>
        public void Update(Size viewportSize, IntPoint mousePos)
        {
            int gw = viewportSize.Width;
            int gh = viewportSize.Height;

            // Width and height are halved as floats, so an odd width of 1279 gives a centre x of
            // 639.5.
            Vector3 center = MyFourthGame.Engine.Main.Core.Camera.ScreenToWorld(new FloatPoint(gw / 2.0f, gh / 2.0f));
            ViewedBaseId = BaseInfrastructureSystem.GetNearestBaseId(center.X, center.Y);

            if (ViewedBaseId != _previousViewedBaseId)
            {
                _previousViewedBaseId = ViewedBaseId;
            }
        }

        /// <summary>
        /// Draws the power meter as a strip 18 pixels tall sitting above resourcesRect. It holds 20
        /// segments that show generation against a reference load, plus a marker for consumption.
        /// The batch is rebuilt only when the rectangle or any power input differs from the cached
        /// copy.
        /// </summary>
        private void RenderPowerMeter(IRenderer renderer, IntRect resourcesRect, int baseId, int generation, int consumption, BaseInfrastructureSystem.BasePowerState powerState)
        {
            // Created once per instance and reused on every later frame.
            if (_powerMeterBatchId < 0)
                _powerMeterBatchId = renderer.CreatePersistentHudPrimitiveBatch(_powerMeterPrimitives.Length);

            // Both flags are true on the first call because the cache starts invalid; after that,
            // a moved rectangle or any changed power value triggers a rebuild.
            bool geometryChanged =
                !_powerMeterCacheValid
                || resourcesRect.X != _powerMeterResourcesRect.X
                || resourcesRect.Y != _powerMeterResourcesRect.Y
                || resourcesRect.Width != _powerMeterResourcesRect.Width
                || resourcesRect.Height != _powerMeterResourcesRect.Height;
            bool powerChanged =
                !_powerMeterCacheValid
                || baseId != _powerMeterBaseId
                || generation != _powerMeterGeneration
                || consumption != _powerMeterConsumption
                || powerState != _powerMeterPowerState;
            if (geometryChanged || powerChanged)
            {
            int meterX = resourcesRect.X;
            // The meter's top is 24 pixels above the rectangle, 18 for its height plus a 6 pixel
            // gap, so its bottom sits 6 pixels above resourcesRect.Y.
            int meterY = resourcesRect.Y - 18 - 6;
            int meterWidth = resourcesRect.Width;
            int primitiveCount = 0;

            _powerMeterPrimitives[primitiveCount++] = new HudPrimitive(new IntRect(meterX, meterY, meterWidth, 18), PowerMeterBackground);

            // Padding is 6 pixels on each side; with an 18 pixel meter and 6 pixel segments, this
            // leaves exactly 6 above and below the segment row.
            int innerX = meterX + 6;
            int innerY = meterY + 6;
            int innerWidth = meterWidth - 12;
            int segmentHeight = PowerMeterSegmentHeight;
            // The scale is the larger of generation and consumption plus 10 percent, and never
            // less than 1.1, so a zero base does not divide by zero. For example, generation 100
            // and consumption 80 gives 110.
            float referenceLoad = Math.Max(1, Math.Max(generation, consumption)) * 1.1f;
            // Twenty segments share the inner width after nineteen 2 pixel gaps. A 300 pixel meter
            // has an inner width of 288, so each segment is (288 - 38) / 20 = 12 pixels, and
            // integer division can leave spare pixels on the right.
            int segmentWidth = Math.Max(1, (innerWidth - (PowerMeterMaximumSegments - 1) * 2) / PowerMeterMaximumSegments);
            // With 100 over 110 this gives ceil(18.18) = 19 lit segments. Zero or negative
            // generation clamps to 0, and the clamp caps the count at 20.
            int illuminatedCount = Math.Clamp((int)MathF.Ceiling(generation / referenceLoad * PowerMeterMaximumSegments), 0, PowerMeterMaximumSegments);
            // The marker goes on the segment where consumption ends: ceil(80 / 110 * 20) - 1 =
            // ceil(14.55) - 1 = 14. No marker is drawn when consumption is zero or negative, and
            // any positive value lands on an index from 0 to 19.
            int loadMarkerIndex = consumption <= 0 ? -1 : Math.Clamp((int)MathF.Ceiling(consumption / referenceLoad * PowerMeterMaximumSegments) - 1, 0, PowerMeterMaximumSegments - 1);
            // Lit segments take their colour from the power state; any state other than Normal or
            // LowPower uses the no-power colour.
            EngineColor highlightColor = powerState switch
            {
                BaseInfrastructureSystem.BasePowerState.Normal => PowerMeterNormal,
                BaseInfrastructureSystem.BasePowerState.LowPower => PowerMeterLow,
                _ => PowerMeterNoPower
            };

            for (int index = 0; index < PowerMeterMaximumSegments; index++)
            {
                // Each segment's x advances by its width plus the 2 pixel gap, so index 14 with 12
                // pixel segments starts 196 pixels into the inner area.
                int segmentX = innerX + index * (segmentWidth + 2);
                EngineColor segmentColor = index < illuminatedCount ? highlightColor : PowerMeterInactive;
                _powerMeterPrimitives[primitiveCount++] = new HudPrimitive(new IntRect(segmentX, innerY, segmentWidth, segmentHeight), segmentColor);
            }
            // The marker is a narrow bar over the left part of its segment, one third of the
            // segment width but at least 2 pixels; it is the 22nd primitive the array was sized
            // for.
            if (loadMarkerIndex >= 0)
            {
                int markerX = innerX + loadMarkerIndex * (segmentWidth + 2);
                _powerMeterPrimitives[primitiveCount++] = new HudPrimitive(new IntRect(markerX, innerY, Math.Max(2, segmentWidth / 3), segmentHeight), PowerMeterLoadMarker);
            }
            // Only primitiveCount entries are sent: 21 without a marker, 22 with one.
            renderer.UpdatePersistentHudPrimitiveBatch(_powerMeterBatchId, _powerMeterPrimitives, primitiveCount);
                // The cached values are stored after the batch update, so the next frame compares
                // against what was actually sent.
                _powerMeterBaseId = baseId;
                _powerMeterGeneration = generation;
                _powerMeterConsumption = consumption;
                _powerMeterPowerState = powerState;
                _powerMeterResourcesRect = resourcesRect;
                _powerMeterCacheValid = true;
            }
            // Drawn every frame, whether or not the batch was rebuilt.
            renderer.DrawPersistentHudPrimitiveBatch(_powerMeterBatchId);
        }

        /// <summary>
        /// Lays out eight text runs at fixed offsets: labels and values in the resources panel at
        /// 10, 40, 60 and 80 pixels down, values 120 pixels in, and the build menu title. It
        /// follows the power meter's cache pattern, rebuilding only when either rectangle or any
        /// shown number changes.
        /// </summary>
        private void RenderHudText(IRenderer renderer, IntRect resourcesRect, IntRect buildRect, int friendlyStars, int hostileStars, int powerGeneration, int powerConsumption)
        {
            if (_hudTextBatchId < 0)
                _hudTextBatchId = renderer.CreatePersistentHudTextBatch(64);
            bool rectanglesChanged =
                !_hudTextCacheValid
                || resourcesRect.X != _hudTextResourcesRect.X
                || resourcesRect.Y != _hudTextResourcesRect.Y
                || resourcesRect.Width != _hudTextResourcesRect.Width
                || resourcesRect.Height != _hudTextResourcesRect.Height
                || buildRect.X != _hudTextBuildRect.X
                || buildRect.Y != _hudTextBuildRect.Y
                || buildRect.Width != _hudTextBuildRect.Width
                || buildRect.Height != _hudTextBuildRect.Height;
            bool textChanged =
                !_hudTextCacheValid
                || friendlyStars != _hudTextFriendlyStars
                || hostileStars != _hudTextHostileStars
                || powerGeneration != _hudTextPowerGeneration
                || powerConsumption != _hudTextPowerConsumption;
            if (rectanglesChanged || textChanged)
            {
                int textCount = 0;
                _hudTextRuns[textCount++] = new HudTextRun("Resources", resourcesRect.X + 10, resourcesRect.Y + 10, TextColor);
                _hudTextRuns[textCount++] = new HudTextRun("Stars", resourcesRect.X + 10, resourcesRect.Y + 40, TextColor);
                // The "0" format prints the whole number with no group separators or decimals.
                _hudTextRuns[textCount++] = new HudTextRun(friendlyStars.ToString("0"), resourcesRect.X + 120, resourcesRect.Y + 40, TextColor);
                _hudTextRuns[textCount++] = new HudTextRun("Power", resourcesRect.X + 10, resourcesRect.Y + 60, TextColor);
                // Power is shown as generation over consumption, for example 100/80.
                _hudTextRuns[textCount++] = new HudTextRun($"{powerGeneration}/{powerConsumption}", resourcesRect.X + 120, resourcesRect.Y + 60, TextColor);
                _hudTextRuns[textCount++] = new HudTextRun("Ai Stars", resourcesRect.X + 10, resourcesRect.Y + 80, TextColor);
                _hudTextRuns[textCount++] = new HudTextRun(hostileStars.ToString("0"), resourcesRect.X + 120, resourcesRect.Y + 80, TextColor);
                _hudTextRuns[textCount++] = new HudTextRun("Build Menu", buildRect.X + 10, buildRect.Y + 10, TextColor);
                // textCount is always 8 here, within both the array and the batch capacity of 64.
                renderer.UpdatePersistentHudTextBatch(_hudTextBatchId, _hudTextRuns, textCount);
                _hudTextResourcesRect = resourcesRect;
                _hudTextBuildRect = buildRect;
                _hudTextFriendlyStars = friendlyStars;
                _hudTextHostileStars = hostileStars;
                _hudTextPowerGeneration = powerGeneration;
                _hudTextPowerConsumption = powerConsumption;
                _hudTextCacheValid = true;
            }
            renderer.DrawPersistentHudTextBatch(_hudTextBatchId);
        }

        /// <summary>
        /// Fills the HUD background, the resources and build panels and the eight button
        /// backgrounds with flat colours. The only cache key is the viewport size, so the
        /// rectangles passed in are expected to depend on nothing else.
        /// </summary>
        private void RenderHudGeometry(
            IRenderer renderer,
            Size viewportSize,
            IntRect hudRect,
            IntRect resourcesRect,
            IntRect buildRect,
            IntRect constructionYardBtn,
            IntRect powerPlantBtn,
            IntRect barracksBtn,
            IntRect refineryBtn,
            IntRect warFactoryBtn,
            IntRect radarBtn,
            IntRect archerBtn,
            IntRect wallBtn)
        {
            if (_hudGeometryBatchId < 0)
                _hudGeometryBatchId = renderer.CreatePersistentHudPrimitiveBatch(_hudGeometryPrimitives.Length);
            // The starting int.MinValue sizes never match a real viewport, so the first call
            // always fills the batch.
            if (viewportSize.Width != _hudGeometryViewportWidth || viewportSize.Height != _hudGeometryViewportHeight)
            {
                int primitiveCount = 0;
                _hudGeometryPrimitives[primitiveCount++] = new HudPrimitive(hudRect, HudBackground);
                _hudGeometryPrimitives[primitiveCount++] = new HudPrimitive(resourcesRect, PanelBackground);
                _hudGeometryPrimitives[primitiveCount++] = new HudPrimitive(buildRect, PanelBackground);
                _hudGeometryPrimitives[primitiveCount++] = new HudPrimitive(constructionYardBtn, PanelBackground);
                _hudGeometryPrimitives[primitiveCount++] = new HudPrimitive(powerPlantBtn, PanelBackground);
                _hudGeometryPrimitives[primitiveCount++] = new HudPrimitive(barracksBtn, PanelBackground);
                _hudGeometryPrimitives[primitiveCount++] = new HudPrimitive(refineryBtn, PanelBackground);
                _hudGeometryPrimitives[primitiveCount++] = new HudPrimitive(warFactoryBtn, PanelBackground);
                _hudGeometryPrimitives[primitiveCount++] = new HudPrimitive(radarBtn, PanelBackground);
                _hudGeometryPrimitives[primitiveCount++] = new HudPrimitive(archerBtn, PanelBackground);
                _hudGeometryPrimitives[primitiveCount++] = new HudPrimitive(wallBtn, PanelBackground);
                renderer.UpdatePersistentHudPrimitiveBatch(_hudGeometryBatchId, _hudGeometryPrimitives, primitiveCount);
                _hudGeometryViewportWidth = viewportSize.Width;
                _hudGeometryViewportHeight = viewportSize.Height;
            }
            renderer.DrawPersistentHudPrimitiveBatch(_hudGeometryBatchId);
        }

        /// <summary>
        /// Draws one white-tinted sprite per build button, sized to match the button. Unlike the
        /// other helpers, this batch is not updated in place: a size change removes the old batch
        /// and creates a new one from fresh instances. The static sprites must already be loaded,
        /// which Render ensures by calling EnsureLoaded first.
        /// </summary>
        private void RenderHudBuildIcons(IRenderer renderer, Size viewportSize, IntRect constructionYardBtn, IntRect powerPlantBtn, IntRect barracksBtn, IntRect refineryBtn, IntRect warFactoryBtn, IntRect radarBtn, IntRect archerBtn, IntRect wallBtn)
        {
            bool viewportChanged = viewportSize.Width != _hudBuildIconViewportWidth || viewportSize.Height != _hudBuildIconViewportHeight;
            if (_hudBuildIconBatchId < 0 || viewportChanged)
            {
                // The old batch is removed before its replacement is created, so this instance
                // keeps only one icon batch alive.
                if (_hudBuildIconBatchId >= 0)
                    renderer.RemovePersistentHudSpriteBatch(_hudBuildIconBatchId);
                // Each button's x and y become the sprite position with z at 0, in the same
                // left-to-right order as the buttons.
                GpuSpriteInstance[] instances = new GpuSpriteInstance[]
                {
                    new GpuSpriteInstance { Sprite = ConstructionYardSprite, WorldPosition = new Vector3(constructionYardBtn.X, constructionYardBtn.Y, 0), Width = constructionYardBtn.Width, Height = constructionYardBtn.Height, Tint = EngineColor.White },
                    new GpuSpriteInstance { Sprite = PowerPlantSprite, WorldPosition = new Vector3(powerPlantBtn.X, powerPlantBtn.Y, 0), Width = powerPlantBtn.Width, Height = powerPlantBtn.Height, Tint = EngineColor.White },
                    new GpuSpriteInstance { Sprite = BarracksSprite, WorldPosition = new Vector3(barracksBtn.X, barracksBtn.Y, 0), Width = barracksBtn.Width, Height = barracksBtn.Height, Tint = EngineColor.White },
                    new GpuSpriteInstance { Sprite = RefinerySprite, WorldPosition = new Vector3(refineryBtn.X, refineryBtn.Y, 0), Width = refineryBtn.Width, Height = refineryBtn.Height, Tint = EngineColor.White },
                    new GpuSpriteInstance { Sprite = WarFactorySprite, WorldPosition = new Vector3(warFactoryBtn.X, warFactoryBtn.Y, 0), Width = warFactoryBtn.Width, Height = warFactoryBtn.Height, Tint = EngineColor.White },
                    new GpuSpriteInstance { Sprite = RadarSprite, WorldPosition = new Vector3(radarBtn.X, radarBtn.Y, 0), Width = radarBtn.Width, Height = radarBtn.Height, Tint = EngineColor.White },
                    new GpuSpriteInstance { Sprite = ArcherSprite, WorldPosition = new Vector3(archerBtn.X, archerBtn.Y, 0), Width = archerBtn.Width, Height = archerBtn.Height, Tint = EngineColor.White },
                    new GpuSpriteInstance { Sprite = WallSprite, WorldPosition = new Vector3(wallBtn.X, wallBtn.Y, 0), Width = wallBtn.Width, Height = wallBtn.Height, Tint = EngineColor.White }
                };
                _hudBuildIconBatchId = renderer.CreatePersistentHudSpriteBatch(instances);
                _hudBuildIconViewportWidth = viewportSize.Width;
                _hudBuildIconViewportHeight = viewportSize.Height;
            }
            renderer.DrawPersistentHudSpriteBatch(_hudBuildIconBatchId);
        }

        /// <summary>
        /// Runs the whole HUD for one frame. It computes the layout from the viewport size, reads
        /// the viewed base's power and both factions' credits, and draws geometry, meter, text and
        /// icons in that order. It then publishes the button rectangles and tooltips.
        /// </summary>
        public void Render(IRenderer renderer, Size viewportSize)
        {
            // Tooltip offers are collected between this call and ThemedTooltip.Render at the end,
            // so every Offer must come after it.
            ThemedTooltip.BeginFrame();

            Rectangle hudRect = RTSHUDLayout.HudRect(viewportSize);
            Rectangle resourcesRect = RTSHUDLayout.ResourcesRect(viewportSize);
            Rectangle buildRect = RTSHUDLayout.BuildGridRect(viewportSize);

            int baseId = ViewedBaseId;
            int generation = 0, consumption = 0, powerRemaining = 0;
            BaseInfrastructureSystem.BasePowerState powerState = BaseInfrastructureSystem.BasePowerState.Normal;
            // Whatever TryGetBasePower writes to the out values is displayed, whether or not it
            // reports success.
            BaseInfrastructureSystem.TryGetBasePower(baseId, out generation, out consumption, out powerRemaining, out powerState);

            // Credits are cast to int before display, so the text cache compares whole numbers.
            int friendlyStars = (int)FactionEconomySystem.GetAvailableStarCredits(Faction.Friendly);
            int hostileStars = (int)FactionEconomySystem.GetAvailableStarCredits(Faction.Hostile);

            // Eight 64 pixel buttons sit in one row, 76 pixels apart, leaving 12 pixel gaps. The
            // first starts 10 pixels into the build panel and the eighth at 10 + 532 = 542, ending
            // 606 pixels in. The row is 40 pixels down, below the Build Menu title at 10.
            int iconSize = 64;
            int iconStartX = buildRect.X + 10;
            int iconY = buildRect.Y + 40;
            IntRect cyBtn = new IntRect(iconStartX, iconY, iconSize, iconSize);
            IntRect ppBtn = new IntRect(iconStartX + 76, iconY, iconSize, iconSize);
            IntRect brBtn = new IntRect(iconStartX + 76 * 2, iconY, iconSize, iconSize);
            IntRect rfBtn = new IntRect(iconStartX + 76 * 3, iconY, iconSize, iconSize);
            IntRect wfBtn = new IntRect(iconStartX + 76 * 4, iconY, iconSize, iconSize);
            IntRect roBtn = new IntRect(iconStartX + 76 * 5, iconY, iconSize, iconSize);
            IntRect atBtn = new IntRect(iconStartX + 76 * 6, iconY, iconSize, iconSize);
            IntRect cwBtn = new IntRect(iconStartX + 76 * 7, iconY, iconSize, iconSize);
            RenderHudGeometry(renderer, viewportSize,
                new IntRect(hudRect.X, hudRect.Y, hudRect.Width, hudRect.Height),
                new IntRect(resourcesRect.X, resourcesRect.Y, resourcesRect.Width, resourcesRect.Height),
                new IntRect(buildRect.X, buildRect.Y, buildRect.Width, buildRect.Height),
                cyBtn, ppBtn, brBtn, rfBtn, wfBtn, roBtn, atBtn, cwBtn);
            // The meter spans from the HUD's left edge to the start of the build panel and uses
            // resourcesRect's Y and height; RenderPowerMeter then places it above that Y.
            RenderPowerMeter(renderer, new IntRect(hudRect.X, resourcesRect.Y, buildRect.X - hudRect.X, resourcesRect.Height), baseId, generation, consumption, powerState);
            RenderHudText(renderer,
                new IntRect(resourcesRect.X, resourcesRect.Y, resourcesRect.Width, resourcesRect.Height),
                new IntRect(buildRect.X, buildRect.Y, buildRect.Width, buildRect.Height),
                friendlyStars, hostileStars, generation, consumption);

            // Must run before RenderHudBuildIcons, which reads the static sprites when it builds
            // its batch.
            EnsureLoaded();
            RenderHudBuildIcons(renderer, viewportSize,
                cyBtn, ppBtn, brBtn, rfBtn, wfBtn, roBtn, atBtn, cwBtn);

            // InputManager uses the Engine.Math IntRect type, while this file's alias names the
            // Rendering one, so each button is copied field by field. They are reassigned every
            // frame, so they follow any viewport change.
            InputManager.BuildArcherRect = new MyFourthGame.Engine.Math.IntRect(atBtn.X, atBtn.Y, atBtn.Width, atBtn.Height);
            InputManager.BuildWallRect = new MyFourthGame.Engine.Math.IntRect(cwBtn.X, cwBtn.Y, cwBtn.Width, cwBtn.Height);
            InputManager.BuildConstructionYardRect = new MyFourthGame.Engine.Math.IntRect(cyBtn.X, cyBtn.Y, cyBtn.Width, cyBtn.Height);
            InputManager.BuildPowerPlantRect = new MyFourthGame.Engine.Math.IntRect(ppBtn.X, ppBtn.Y, ppBtn.Width, ppBtn.Height);
            InputManager.BuildBarracksRect = new MyFourthGame.Engine.Math.IntRect(brBtn.X, brBtn.Y, brBtn.Width, brBtn.Height);
            InputManager.BuildRefineryRect = new MyFourthGame.Engine.Math.IntRect(rfBtn.X, rfBtn.Y, rfBtn.Width, rfBtn.Height);
            InputManager.BuildRadarRect = new MyFourthGame.Engine.Math.IntRect(roBtn.X, roBtn.Y, roBtn.Width, roBtn.Height);
            InputManager.BuildWarFactoryRect = new MyFourthGame.Engine.Math.IntRect(wfBtn.X, wfBtn.Y, wfBtn.Width, wfBtn.Height);

            // Each offer pairs a button rectangle with a title, cost, power, build time and
            // description. These figures are fixed text and are not read from the economy or power
            // systems.
            ThemedTooltip.Offer(InputManager.BuildConstructionYardRect, "Construction Yard", "Cost: 72 Stars", "Power: +15", "Build Time: 2m", "Provides central construction and deployment infrastructure");
            ThemedTooltip.Offer(InputManager.BuildPowerPlantRect, "Power Plant", "Cost: 5 Stars", "Power: +100", "Build Time: 11s", "Supplies power required by the base and its structures");
            ThemedTooltip.Offer(InputManager.BuildBarracksRect, "Barracks", "Cost: 5 Stars", "Power: -20", "Build Time: 11s", "Provides infantry production and related unit support");
            ThemedTooltip.Offer(InputManager.BuildRefineryRect, "Refinery", "Cost: 29 Stars", "Power: -30", "Build Time: 21s", "Stores harvested stars and supports friendly harvesters");
            ThemedTooltip.Offer(InputManager.BuildWarFactoryRect, "War Factory", "Cost: 29 Stars", "Power: -30", "Build Time: 1m 7s", "Provides production infrastructure for combat vehicles");
            ThemedTooltip.Offer(InputManager.BuildRadarRect, "Radar Outpost", "Cost: 16 Stars", "Power: -40", "Build Time: 34s", "Provides radar and battlefield-awareness support");
            ThemedTooltip.Offer(InputManager.BuildArcherRect, "Archer Tower", "Cost: 16 Stars", "Power: -20", "Build Time: 17s", "Defends nearby territory by attacking hostile units");
            ThemedTooltip.Offer(InputManager.BuildWallRect, "Concrete Wall", "Cost: 2 Stars", "Power: 0", "Build Time: 2s", "Blocks movement and protects vulnerable base structures");
            // Drawn last, after all the HUD batches.
            ThemedTooltip.Render(renderer, viewportSize.Width, viewportSize.Height);
        }

        /// <summary>
        /// These are static, so the eight sprites are looked up once per process and shared by
        /// every RTSHUDSystem.
        /// </summary>
        private static bool loaded;
        private static Sprite ConstructionYardSprite;
        private static Sprite PowerPlantSprite;
        private static Sprite BarracksSprite;
        private static Sprite RefinerySprite;
        private static Sprite WarFactorySprite;
        private static Sprite RadarSprite;
        private static Sprite ArcherSprite;
        private static Sprite WallSprite;


        /// <summary>
        /// Fetches each build icon from SpriteRegistry by path on the first call only; later calls
        /// return at once because loaded stays true.
        /// </summary>
        private static void EnsureLoaded()
        {
            if (loaded) return;
            ConstructionYardSprite = SpriteRegistry.Get("Buildings/constructionyard_00.png");
            PowerPlantSprite = SpriteRegistry.Get("Buildings/powerplant_00.png");
            BarracksSprite = SpriteRegistry.Get("Buildings/barracks_00.png");
            RefinerySprite = SpriteRegistry.Get("Buildings/refinery_00.png");
            WarFactorySprite = SpriteRegistry.Get("Buildings/warfactory_00.png");
            RadarSprite = SpriteRegistry.Get("Buildings/radaroutpost_00.png");
            ArcherSprite = SpriteRegistry.Get("Buildings/archertower_00.png");
            WallSprite = SpriteRegistry.Get("Buildings/concretewall_00.png");
            loaded = true;
        }
    }
}
