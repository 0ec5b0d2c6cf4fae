/*
 * Shows at most one hover tooltip per frame, with a title, up to three stat fields and a two-line
 * description. Each frame, BeginFrame clears the request and widgets then call Offer or
 * OfferSetting with their bounds; the first offer under the mouse wins. Render then places the
 * panel beside the cursor and draws it through two persistent renderer batches created on first
 * use. The batches are rebuilt only when position, text or theme colours differ from the last
 * upload. Setting tooltips take their text from a fixed label-to-description table and request a
 * fully opaque background.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using MyFourthGame.Engine.Input;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using EngineColor = MyFourthGame.Engine.Rendering.EngineColor;
using EngineIntRect = MyFourthGame.Engine.Rendering.IntRect;

namespace MyFourthGame.Engine.UI
{
    public static class ThemedTooltip
    {
        /// <summary>
        /// Panel size in pixels; the inner outline and text offsets in Render are laid out for
        /// exactly 520 by 142.
        /// </summary>
        private const int TooltipWidth = 520;
        private const int TooltipHeight = 142;
        /// <summary>
        /// Minimum gap kept between the panel and each screen edge.
        /// </summary>
        private const int TooltipMargin = 12;
        /// <summary>
        /// Distance between the cursor and the panel on each axis.
        /// </summary>
        private const int TooltipOffset = 16;
        /// <summary>
        /// Pixels cut from each corner of the panel border and the inner outline.
        /// </summary>
        private const int CornerInset = 4;
        /// <summary>
        /// Background alpha for normal tooltips; setting tooltips use 255.
        /// </summary>
        private const byte TooltipBackgroundAlpha = 220;
        /// <summary>
        /// The wrap width counts characters, not pixels, and applies to the first description line
        /// only.
        /// </summary>
        private const int DescriptionCharactersPerLine = 54;

        /// <summary>
        /// Per-frame request: reset by BeginFrame, filled by the winning Offer and read by Render
        /// in the same frame.
        /// </summary>
        private static string title = "";
        private static string cost = "";
        private static string power = "";
        private static string buildTime = "";
        private static string description = "";
        private static bool visible;
        private static bool opaqueBackground;

        /// <summary>
        /// Renderer batch ids stay -1 until Render creates them; after that they are kept and
        /// refilled in place.
        /// </summary>
        private static int panelBatchId = -1;
        private static int textBatchId = -1;
        /// <summary>
        /// Fixed buffers sized for the worst case: the panel uses 7 primitives and the outline 4
        /// more (11 of 16), and text needs at most 6 runs.
        /// </summary>
        private static readonly HudPrimitive[] panelPrimitives = new HudPrimitive[16];
        private static readonly HudTextRun[] textRuns = new HudTextRun[6];
        /// <summary>
        /// The last uploaded layout, text and colours, which Render compares against the current
        /// frame to skip re-uploading; cacheValid stays false until the first upload.
        /// </summary>
        private static bool cachedOpaqueBackground;
        private static EngineColor cachedOuterBorder, cachedInnerBorder, cachedBackground;
        private static EngineColor cachedTitleColor, cachedTextColor, cachedSecondaryTextColor;
        private static bool cacheValid;
        private static string cachedTitle = "", cachedCost = "", cachedPower = "", cachedBuildTime = "";
        private static string cachedDescriptionLine1 = "", cachedDescriptionLine2 = "";
        private static int cachedX = int.MinValue, cachedY = int.MinValue, cachedDescriptionY = int.MinValue;

        public static void BeginFrame()
        {
            visible = false;
            title = "";
            cost = "";
            power = "";
            buildTime = "";
            description = "";
            opaqueBackground = false;
        }

        public static void Offer(
            MyFourthGame.Engine.Math.IntRect hoverBounds,
            string tooltipTitle,
            string tooltipCost,
            string tooltipPower,
            string tooltipBuildTime,
            string tooltipDescription)
        {
            // Draw one tooltip per frame with a deterministic first-widget priority.
            if (visible)
                return;

            // An offer made while the cursor is outside the window or outside the bounds is
            // ignored, leaving the slot for a later widget.
            if (!InputManager.MouseInsideWindow || !InputManager.IsMouseOver(hoverBounds))
                return;

            title = tooltipTitle;
            cost = tooltipCost;
            power = tooltipPower;
            buildTime = tooltipBuildTime;
            description = tooltipDescription;
            visible = true;
        }

        /// <summary>
        /// True only for labels listed in the description table.
        /// </summary>
        public static bool HasSettingDescription(string label) =>
            TryGetSettingDescription(label, out _);

        public static void OfferSetting(MyFourthGame.Engine.Math.IntRect hoverBounds, string label)
        {
            // Labels with no table entry offer nothing.
            if (!TryGetSettingDescription(label, out string settingDescription))
                return;

            bool alreadyVisible = visible;
            Offer(hoverBounds, label, "", "", "", settingDescription);
            // Sets the full-alpha flag only when this offer made the tooltip visible.
            if (!alreadyVisible && visible)
                opaqueBackground = true;
        }

        private static bool ColorsMatch(EngineColor first, EngineColor second) =>
            first.R == second.R && first.G == second.G && first.B == second.B && first.A == second.A;

        /// <summary>
        /// The count is not bounds-checked, so callers keep it within the 16-entry buffer.
        /// </summary>
        private static void AppendPrimitive(EngineIntRect rect, EngineColor color, ref int primitiveCount)
        {
            panelPrimitives[primitiveCount++] = new HudPrimitive(rect, color);
        }

        /// <summary>
        /// Builds a rectangle with corners cut by CornerInset. Four 1-pixel border edges stop 4
        /// pixels short of each corner, and three fill bands cover the inside. For the 142-pixel
        /// panel, the top band fills rows 1 to 3, the body rows 4 to 137 and the bottom band rows
        /// 138 to 140, meeting the border rows at 0 and 141.
        /// </summary>
        private static void AppendClippedPanel(EngineIntRect bounds, EngineColor borderColor, EngineColor fillColor, ref int primitiveCount)
        {
            AppendPrimitive(new EngineIntRect(bounds.X + CornerInset, bounds.Y, bounds.Width - (CornerInset * 2), 1), borderColor, ref primitiveCount);
            AppendPrimitive(new EngineIntRect(bounds.X + CornerInset, bounds.Y + bounds.Height - 1, bounds.Width - (CornerInset * 2), 1), borderColor, ref primitiveCount);
            AppendPrimitive(new EngineIntRect(bounds.X, bounds.Y + CornerInset, 1, bounds.Height - (CornerInset * 2)), borderColor, ref primitiveCount);
            AppendPrimitive(new EngineIntRect(bounds.X + bounds.Width - 1, bounds.Y + CornerInset, 1, bounds.Height - (CornerInset * 2)), borderColor, ref primitiveCount);

            AppendPrimitive(new EngineIntRect(bounds.X + CornerInset, bounds.Y + 1, bounds.Width - (CornerInset * 2), 3), fillColor, ref primitiveCount);
            AppendPrimitive(new EngineIntRect(bounds.X + 1, bounds.Y + CornerInset, bounds.Width - 2, bounds.Height - (CornerInset * 2)), fillColor, ref primitiveCount);
            AppendPrimitive(new EngineIntRect(bounds.X + CornerInset, bounds.Y + bounds.Height - CornerInset, bounds.Width - (CornerInset * 2), 3), fillColor, ref primitiveCount);
        }

        /// <summary>
        /// The same corner-cut border as the panel but with no fill, adding four primitives.
        /// </summary>
        private static void AppendClippedOutline(EngineIntRect bounds, EngineColor color, ref int primitiveCount)
        {
            AppendPrimitive(new EngineIntRect(bounds.X + CornerInset, bounds.Y, bounds.Width - (CornerInset * 2), 1), color, ref primitiveCount);
            AppendPrimitive(new EngineIntRect(bounds.X + CornerInset, bounds.Y + bounds.Height - 1, bounds.Width - (CornerInset * 2), 1), color, ref primitiveCount);
            AppendPrimitive(new EngineIntRect(bounds.X, bounds.Y + CornerInset, 1, bounds.Height - (CornerInset * 2)), color, ref primitiveCount);
            AppendPrimitive(new EngineIntRect(bounds.X + bounds.Width - 1, bounds.Y + CornerInset, 1, bounds.Height - (CornerInset * 2)), color, ref primitiveCount);
        }

        public static void Render(IRenderer renderer, int screenWidth, int screenHeight)
        {
            if (!visible)
                return;

            // The default spot is to the right of and above the cursor. With the mouse at (900,
            // 100) on a 1280 by 720 screen, x starts at 916 and y at -58. x then moves to 1280 -
            // 520 - 12 = 748 because the panel would cross the right margin, and y flips below the
            // cursor to 116.
            int x = (int)InputManager.MousePosition.X + TooltipOffset;
            int y = (int)InputManager.MousePosition.Y - TooltipHeight - TooltipOffset;

            if (x + TooltipWidth > screenWidth - TooltipMargin)
                x = screenWidth - TooltipWidth - TooltipMargin;

            if (y < TooltipMargin)
                y = (int)InputManager.MousePosition.Y + TooltipOffset;

            // A panel flipped below the cursor near the bottom edge is pulled back inside the
            // margin. The final clamps keep it on screen from the left and top, and they win on
            // screens too small for the panel.
            if (y + TooltipHeight > screenHeight - TooltipMargin)
                y = screenHeight - TooltipHeight - TooltipMargin;

            x = System.Math.Max(TooltipMargin, x);
            y = System.Math.Max(TooltipMargin, y);

            EngineColor panelBorderColor = MenuThemePalette.PanelBorderColor;
            EngineColor innerBorderColor = MenuThemePalette.AccentColor;
            // Colours are read from the palette every frame, so a theme change reaches the cache
            // comparison below.
            EngineColor backgroundColor = WithAlpha(MenuThemePalette.PanelColor, opaqueBackground ? (byte)255 : TooltipBackgroundAlpha);
            EngineColor titleColor = MenuThemePalette.AccentColor;
            EngineColor textColor = MenuThemePalette.TextColor;
            EngineColor secondaryTextColor = MenuThemePalette.SecondaryTextColor;

            int descriptionY = string.IsNullOrEmpty(cost) && string.IsNullOrEmpty(power) && string.IsNullOrEmpty(buildTime)
                ? y + 42
                : y + 72;

            WrapDescription(description, DescriptionCharactersPerLine, out string descriptionLine1, out string descriptionLine2);

            // The cache key covers everything that goes into both batches, using the wrapped lines
            // instead of the raw description.
            bool replayedCacheValid = cacheValid
                && cachedX == x
                && cachedY == y
                && cachedDescriptionY == descriptionY
                && cachedOpaqueBackground == opaqueBackground
                && string.Equals(cachedTitle, title, StringComparison.Ordinal)
                && string.Equals(cachedCost, cost, StringComparison.Ordinal)
                && string.Equals(cachedPower, power, StringComparison.Ordinal)
                && string.Equals(cachedBuildTime, buildTime, StringComparison.Ordinal)
                && string.Equals(cachedDescriptionLine1, descriptionLine1, StringComparison.Ordinal)
                && string.Equals(cachedDescriptionLine2, descriptionLine2, StringComparison.Ordinal)
                && ColorsMatch(cachedOuterBorder, panelBorderColor)
                && ColorsMatch(cachedInnerBorder, innerBorderColor)
                && ColorsMatch(cachedBackground, backgroundColor)
                && ColorsMatch(cachedTitleColor, titleColor)
                && ColorsMatch(cachedTextColor, textColor)
                && ColorsMatch(cachedSecondaryTextColor, secondaryTextColor);

            // Each batch is created on first use with the renderer passed to that call, then
            // reused.
            if (panelBatchId < 0)
                panelBatchId = renderer.CreatePersistentHudPrimitiveBatch(panelPrimitives.Length);
            if (textBatchId < 0)
                textBatchId = renderer.CreatePersistentHudTextBatch(256);

            // Only a changed tooltip rebuilds and uploads primitives and text; unchanged frames
            // just redraw the stored batches.
            if (!replayedCacheValid)
            {
                int primitiveCount = 0;
                AppendClippedPanel(new EngineIntRect(x, y, TooltipWidth, TooltipHeight), panelBorderColor, backgroundColor, ref primitiveCount);
                // The inner accent outline sits 5 pixels inside each panel edge: 520 - 10 = 510
                // wide and 142 - 10 = 132 high.
                AppendClippedOutline(new EngineIntRect(x + 5, y + 5, 510, 132), innerBorderColor, ref primitiveCount);
                renderer.UpdatePersistentHudPrimitiveBatch(panelBatchId, panelPrimitives, primitiveCount);

                int textCount = 0;
                // Stat fields share the row at y + 42 in fixed columns at x + 18, x + 190 and x +
                // 342, and empty fields are left out.
                textRuns[textCount++] = new HudTextRun(title, x + 18, y + 15, titleColor);
                if (!string.IsNullOrEmpty(cost))
                    textRuns[textCount++] = new HudTextRun(cost, x + 18, y + 42, textColor);
                if (!string.IsNullOrEmpty(power))
                    textRuns[textCount++] = new HudTextRun(power, x + 190, y + 42, textColor);
                if (!string.IsNullOrEmpty(buildTime))
                    textRuns[textCount++] = new HudTextRun(buildTime, x + 342, y + 42, textColor);
                textRuns[textCount++] = new HudTextRun(descriptionLine1, x + 18, descriptionY, secondaryTextColor);
                if (!string.IsNullOrEmpty(descriptionLine2))
                    textRuns[textCount++] = new HudTextRun(descriptionLine2, x + 18, descriptionY + 20, secondaryTextColor);
                renderer.UpdatePersistentHudTextBatch(textBatchId, textRuns, textCount);

                cachedTitle = title;
                cachedCost = cost;
                cachedPower = power;
                cachedBuildTime = buildTime;
                cachedDescriptionLine1 = descriptionLine1;
                cachedDescriptionLine2 = descriptionLine2;
                cachedX = x;
                cachedY = y;
                cachedDescriptionY = descriptionY;
                cachedOpaqueBackground = opaqueBackground;
                cachedOuterBorder = panelBorderColor;
                cachedInnerBorder = innerBorderColor;
                cachedBackground = backgroundColor;
                cachedTitleColor = titleColor;
                cachedTextColor = textColor;
                cachedSecondaryTextColor = secondaryTextColor;
                cacheValid = true;
            }

            renderer.DrawPersistentHudPrimitiveBatch(panelBatchId);
            renderer.DrawPersistentHudTextBatch(textBatchId);
        }

        /// <summary>
        /// Splits text into at most two lines. The cut is at the last space within the first
        /// maximumCharacters + 1 characters, or a hard cut at maximumCharacters when there is none.
        /// line2 takes the whole remainder and is not wrapped again. With a limit of 54, a
        /// 70-character text whose last such space is at index 50 gives a 50-character line1 and a
        /// line2 starting at index 51.
        /// </summary>
        private static void WrapDescription(
            string text,
            int maximumCharacters,
            out string line1,
            out string line2)
        {
            line1 = text ?? "";
            line2 = "";

            if (line1.Length <= maximumCharacters)
                return;

            int separator = line1.LastIndexOf(' ', System.Math.Min(maximumCharacters, line1.Length - 1));
            // A space only at index 0, or no space at all, forces a hard cut; the trims below drop
            // spaces at the cut.
            if (separator <= 0)
                separator = System.Math.Min(maximumCharacters, line1.Length);

            line2 = line1[separator..].TrimStart();
            line1 = line1[..separator].TrimEnd();
        }

        private static EngineColor WithAlpha(EngineColor color, byte alpha) =>
            new(color.R, color.G, color.B, alpha);

        /// <summary>
        /// Matching is on the exact, case-sensitive label; unknown labels get an empty description
        /// and return false.
        /// </summary>
        private static bool TryGetSettingDescription(string label, out string settingDescription)
        {
            settingDescription = label switch
            {
                "Game Speed Multiplier" => "Controls how quickly the complete single-player simulation advances",
                "Maximum Bots" => "Limits how many hostile bots may exist in the world at once",
                "Maximum Stars" => "Limits how many collectible stars may exist in the world at once",
                "Bot Spawn Interval" => "Controls the delay between scheduled hostile bot spawns",
                "Refinery Bot Spawn Count" => "Sets how many friendly harvesters a newly placed refinery creates",
                "Star Spawn Interval" => "Controls the delay between scheduled star-spawning attempts",
                "Star Spawn Dead-Zone" => "Keeps newly spawned stars away from impassable terrain",
                "Minimum Cluster Stars" => "Sets the inclusive minimum number of stars produced in one cluster",
                "Maximum Cluster Stars" => "Sets the exclusive upper limit used when choosing a cluster size",
                "Star Cluster Inner Radius" => "Sets the nearest distance clustered stars may appear from the primary star",
                "Star Cluster Outer Radius" => "Sets the furthest distance clustered stars may appear from the primary star",
                "Harvester Field Memory" => "Controls whether harvesters return to their previous resource field after unloading",
                "Base Movement Speed" => "Controls the standard movement speed shared by units",
                "Player Speed Boost" => "Controls the movement multiplier applied while the player uses speed boost",
                "Player Vision Radius" => "Controls how far the player reveals through fog of war",
                "World Width" => "Sets the horizontal world size in terrain tiles",
                "World Height" => "Sets the vertical world size in terrain tiles",
                "Terrain Heal Interval" => "Controls how often damaged terrain restores one layer",
                "Above-Ground Slowdown" => "Controls the maximum movement reduction caused by elevated terrain",
                "Below-Ground Slowdown" => "Controls the maximum movement reduction caused by crater depth",
                "Crater Biome Size" => "Controls the diameter of generated crater and inverse-crater biomes",
                "Crater Biome Intensity" => "Controls the maximum terrain-layer depth or elevation of crater biomes",
                "Fog Mode" => "Selects how unexplored and previously explored terrain is concealed",
                "Self-Healing Delay" => "Controls how long self-healing fog waits before concealing terrain again",
                "Archer Tower Range" => "Controls how far archer towers detect targets",
                "Friendly Fire" => "Controls whether friendly projectiles may damage friendly units",
                "Minimum Health-Bar Zoom" => "Controls the closest zoom threshold at which unit health bars remain visible",
                "Edge Scroll Speed" => "Controls the maximum camera speed while scrolling from a screen edge",
                "Camera Snap Threshold" => "Controls how close the camera must be before return movement completes",
                "Edge Scroll Priority" => "Selects whether player movement or mouse-edge scrolling owns camera control",
                "Follow Style" => "Selects player-centred camera following or RTS free-roam movement",
                "Minimap Return Protection" => "Prevents camera return while the minimap mouse button remains held",
                _ => ""
            };

            return !string.IsNullOrEmpty(settingDescription);
        }
    }
}
