/*
 * Draws a centred, scrollable help panel listing the game's controls, filling in key names from
 * the current key binding settings. Each Render call lays out the panel from the screen size,
 * rebuilds the help text, and measures its total height with CalculateDocumentHeight. It then
 * applies this frame's mouse-wheel movement to the stored scroll offset, draws only the lines that
 * fit wholly inside the viewport, and adds a proportional scrollbar. The scroll offset is the only
 * state kept between calls, so the scroll position survives closing and reopening the screen.
 * CalculateDocumentHeight and the drawing loop must advance by the same amounts, or the scroll
 * range and the drawn text drift apart.
 */
using MyFourthGame.Engine.Configuration;
using MyFourthGame.Engine.Input;
using MyFourthGame.Engine.Rendering;
using System;
using System.Collections.Generic;

namespace MyFourthGame.Engine.UI
{
    public static class HelpScreen
    {
        /// <summary>
        /// Number of pixels the text is shifted up. It is kept between frames and clamped to
        /// 0..maximumScroll on every Render, so a value left over from a larger window corrects
        /// itself.
        /// </summary>
        private static int scrollOffset = 0;

        /// <summary>
        /// One row of help text. Rows marked Heading get extra space above them, a taller row and
        /// the accent colour.
        /// </summary>
        private readonly struct HelpLine
        {
            public readonly string Text;
            public readonly bool Heading;

            public HelpLine(string text, bool heading)
            {
                Text = text;
                Heading = heading;
            }
        }

        private const int LineHeight = 22;
        private const int SectionSpacing = 8;
        /// <summary>
        /// 66 pixels equals three normal lines (3 × 22) per wheel notch.
        /// </summary>
        private const int ScrollStep = 66;
        private static EngineColor PanelColor => MenuThemePalette.PanelColor;
        private static EngineColor BorderColor => MenuThemePalette.PanelBorderColor;
        private static EngineColor ContentColor => MenuThemePalette.ContentColor;
        private static EngineColor TextColor => MenuThemePalette.TextColor;
        private static EngineColor HeadingColor => MenuThemePalette.AccentColor;
        private static EngineColor ScrollTrackColor => MenuThemePalette.TabColor;
        private static EngineColor ScrollThumbColor => MenuThemePalette.AccentColor;

        public static void Render(IRenderer renderer, int screenWidth, int screenHeight)
        {
            // Caps the panel at 1000×760 and otherwise leaves a 40-pixel margin on each side; the
            // next two lines centre it.
            int panelW = System.Math.Min(1000, screenWidth - 80);
            int panelH = System.Math.Min(760, screenHeight - 80);
            int panelX = (screenWidth - panelW) / 2;
            int panelY = (screenHeight - panelH) / 2;
            // The border is a full rectangle that is then covered by the panel colour inset by 2
            // pixels, which leaves a 2-pixel frame.
            renderer.FillRectangle(BorderColor, new IntRect(panelX, panelY, panelW, panelH));
            renderer.FillRectangle(PanelColor, new IntRect(panelX + 2, panelY + 2, panelW - 4, panelH - 4));
            renderer.DrawTextCentered("Ai Command - Help", panelX + panelW / 2, panelY + 22, HeadingColor);

            int textLeft = panelX + 25;
            int contentY = panelY + 60;
            int contentHeight = panelH - 85;
            int textX = textLeft + 25;
            int textStartY = contentY + LineHeight;
            // Worked example at 1920×1080: the panel is 1000×760 at (460,160), contentY is 220 and
            // contentHeight is 675, so the viewport runs from 242 to 873 and is 631 pixels tall.
            int viewportTop = textStartY;
            int viewportBottom = contentY + contentHeight - 22;
            int viewportHeight = viewportBottom - viewportTop;
            int scrollbarWidth = 10;
            // The content box is panelW - 50 wide starting at textLeft. Subtracting 18 more places
            // the 10-pixel scrollbar 8 pixels inside the box's right edge.
            int scrollbarX = textLeft + panelW - 50 - 18;

            renderer.FillRectangle(BorderColor, new IntRect(textLeft, contentY, panelW - 50, contentHeight));
            renderer.FillRectangle(ContentColor, new IntRect(textLeft + 1, contentY + 1, panelW - 52, contentHeight - 2));

            // Rebuilt every frame, so changed key bindings or a changed speed multiplier appear at
            // once.
            var lines = BuildHelpLines();
            int documentHeight = CalculateDocumentHeight(lines);
            // Zero when all the text fits, which also hides the scrollbar below. The current text
            // has 7 headings at 36 pixels and 32 lines at 22 pixels, 956 in total, so with the
            // 631-pixel viewport above the scroll range is 0..325.
            int maximumScroll = System.Math.Max(0, documentHeight - viewportHeight);

            // Subtracting means a positive wheel delta scrolls toward the top. The delta is
            // applied on every call, so the step size assumes one Render per frame.
            if (InputManager.ScrollDeltaFrame != 0)
                scrollOffset -= InputManager.ScrollDeltaFrame * ScrollStep;

            // The clamp runs every frame, not only after scrolling, so the offset stays valid when
            // the window is resized.
            scrollOffset = System.Math.Clamp(scrollOffset, 0, maximumScroll);

            int drawY = textStartY - scrollOffset;

            for (int index = 0; index < lines.Count; index++)
            {
                var line = lines[index];

                // Follows the same advance rule as CalculateDocumentHeight: 8 pixels before a
                // heading, then 28 for a heading or 22 for a normal line.
                if (line.Heading)
                    drawY += SectionSpacing;

                // Only lines lying entirely inside the viewport are drawn. A partly visible line
                // is skipped rather than clipped, so text never spills over the frame.
                if (drawY >= viewportTop && drawY + LineHeight <= viewportBottom)
                {
                    renderer.DrawText(
                        line.Text,
                        textX,
                        drawY,
                        line.Heading ? HeadingColor : TextColor);
                }

                drawY += line.Heading ? 28 : LineHeight;
            }

            if (maximumScroll > 0)
            {
                int trackY = viewportTop;
                int trackHeight = viewportHeight;

                renderer.FillRectangle(
                    ScrollTrackColor,
                    new IntRect(
                        scrollbarX,
                        trackY,
                        scrollbarWidth,
                        trackHeight));

                // The thumb's share of the track equals the visible share of the text, but it is
                // never shorter than 36 pixels. In the 1920×1080 example this gives 631 × 631 /
                // 956 ≈ 416 pixels.
                int thumbHeight = System.Math.Max(
                    36,
                    (int)(trackHeight * ((float)viewportHeight / (float)documentHeight)));

                // The thumb position scales scrollOffset / maximumScroll over the free part of the
                // track; maximumScroll is above zero here, so the division is defined. In the
                // example the free track is 215 pixels, and an offset of 325 gives 215, which puts
                // the thumb's bottom on the track's bottom.
                int maximumThumbY = trackHeight - thumbHeight;
                int thumbY = trackY + (int)(
                    maximumThumbY *
                    ((float)scrollOffset / (float)maximumScroll));

                renderer.FillRectangle(
                    ScrollThumbColor,
                    new IntRect(scrollbarX, thumbY, scrollbarWidth, thumbHeight));
            }
        }

        private static List<HelpLine> BuildHelpLines()
        {
            var kb = Settings.Current.KeyBindings;
            // Mouse button names in the bindings are shortened to LMB and RMB for display; other
            // key names pass through unchanged.
            string terrainHint = kb.DestroyTerrain.Replace("MouseLeft", "LMB").Replace("MouseRight", "RMB");
            string craterHint = kb.DropBomb.Replace("MouseLeft", "LMB").Replace("MouseRight", "RMB");
            // The speed-boost key joined by '+' to the crater binding, used as the hint for the
            // mountain actions.
            string speedBoostCraterHint = $"{kb.SpeedBoost}+{craterHint}";

            // A line without a leading '- ' continues the previous bullet, as with the terrain
            // sampling steps under MAP EDITOR.
            return new List<HelpLine>
            {
                new HelpLine("MOVEMENT", true),
                new HelpLine($"- Move the player with {kb.MoveUp}, {kb.MoveLeft}, {kb.MoveDown}, {kb.MoveRight}, or LMB", false),
                new HelpLine($"- Hold {kb.SpeedBoost} for a {Settings.Current.Player.PlayerSpeedBoostMultiplier}x player speed boost", false),
                new HelpLine($"- Freeze all bots with {kb.FreezeBots}", false),
                new HelpLine($"- Melee attack nearby bots with {kb.MeleeKill}", false),

                new HelpLine("NAVIGATION & CAMERA", true),
                new HelpLine("- Zoom using the mouse wheel", false),
                new HelpLine("- Move the camera using corner and edge mouse scrolling", false),
                new HelpLine("- Pan the camera by holding the middle mouse button", false),
                new HelpLine("- Click or drag the minimap to navigate the world", false),
                new HelpLine($"- {kb.CameraModeCentered} Diablo Centered camera", false),
                new HelpLine($"- {kb.CameraModeFreeRoam} RTS Free Roam camera", false),

                new HelpLine("WORLD TERRAIN", true),
                new HelpLine($"- Destroy terrain tiles and layers with {terrainHint}", false),
                new HelpLine($"- Create craters with {craterHint}", false),
                new HelpLine($"- Create mountain biomes with {speedBoostCraterHint}", false),
                new HelpLine("- Terrain layers affect unit movement speed both in craters and atop mountains", false),

                new HelpLine("STRUCTURES", true),
                new HelpLine("- Deploy buildings and walls from the HUD Deployment Bar", false),
                new HelpLine("- Right click to cancel structure placement", false),
                new HelpLine($"- Hold {kb.SpeedBoost} while deploying or dragging structures and walls to snap to the tile grid", false),
                new HelpLine("- Deploy a single wall with a double click or single click to deploy a row of anti tank wall pylons", false),

                new HelpLine("MAP EDITOR", true),
                new HelpLine($"- {kb.ToggleMapEditor} toggles Map Editor mode", false),
                new HelpLine($"- {terrainHint} Destroy individual terrain tiles one layer down at a time, create holes!", false),
                new HelpLine($"- {kb.SpeedBoost}+{terrainHint} Elevate the terrain tile one layer up, create cliffs!", false),
                new HelpLine($"- {craterHint} Create permanent craters, rivers, and lakes", false),
                new HelpLine($"- {speedBoostCraterHint} Create permanent mountain biomes", false),
                new HelpLine($"- {terrainHint} click the Green Grass paintbrush tool to paint ground layer grass over any terrain", false),
                new HelpLine($"- {craterHint} click the Green Grass paintbrush tool to enter terrain sample mode, then", false),
                new HelpLine($"{terrainHint} click any terrain tile to sample it, then paint that layer with {terrainHint}, {craterHint} to exit sampling", false),
                new HelpLine("- Terrain changes made in Map Editor mode remain permanent and do not heal", false),

                new HelpLine("FOG OF WAR", true),
                new HelpLine($"- {kb.FogCycle} cycles the available fog modes", false),
                new HelpLine($"- {kb.FogToggle} toggles Fog of War on or off", false),

                new HelpLine("INTERFACE", true),
                new HelpLine($"- {kb.ToggleHUD} toggles the HUD", false),
                new HelpLine($"- {kb.ToggleFPS} toggles the FPS counter", false),
                new HelpLine($"- {kb.PauseGame} opens the pause menu", false),
            };
        }

        /// <summary>
        /// Must match the advance in Render's drawing loop exactly, because the result sets the
        /// scroll range and the thumb size. An empty list returns 0.
        /// </summary>
        private static int CalculateDocumentHeight(List<HelpLine> lines)
        {
            int height = 0;

            for (int index = 0; index < lines.Count; index++)
            {
                if (lines[index].Heading)
                    height += SectionSpacing;

                height += lines[index].Heading ? 28 : LineHeight;
            }

            return height;
        }
    }
}
