/*
 * Draws the whole settings screen once per call in immediate mode: nothing drawn is kept between
 * calls, and every value is read fresh from Settings.Current, SettingsMenuSystem and
 * SettingsNumericEditor. Render first has SettingsMenuSystem recompute its layout for the screen
 * size, then draws the frame, the tabs, the page for the selected tab, the buttons and the focus
 * border, all from the bounds that layout produced. Each page stacks rows by passing a y cursor by
 * ref, and each row helper moves it down by a fixed step. Row helpers register hover areas with
 * ThemedTooltip between BeginFrame and Render, so that pair must enclose all page drawing.
 */
using System;
using MyFourthGame.Engine.Configuration;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Engine.Rendering.OpenGL;
using OpenTK.Windowing.GraphicsLibraryFramework;
using IntRect = MyFourthGame.Engine.Math.IntRect;
using RenderRect = MyFourthGame.Engine.Rendering.IntRect;

namespace MyFourthGame.Engine.UI
{
    /// <summary>
    /// Holds no mutable state of its own; the only fields are colors, so every frame's output
    /// depends only on the shared settings, layout and editor state it reads.
    /// </summary>
    public static class SettingsMenuRenderer
    {
        /// <summary>
        /// Each color is re-read from MenuThemePalette on every access and nothing is cached here,
        /// so a theme change shows on the next frame drawn.
        /// </summary>
        private static EngineColor PanelBorderColor => MenuThemePalette.PanelBorderColor;
        private static EngineColor PanelColor => MenuThemePalette.PanelColor;
        private static EngineColor ContentColor => MenuThemePalette.ContentColor;
        private static EngineColor TabColor => MenuThemePalette.TabColor;
        private static EngineColor SelectedTabColor => MenuThemePalette.SelectedTabColor;
        private static EngineColor ButtonColor => MenuThemePalette.ButtonColor;
        /// <summary>
        /// Section titles, the value being edited and the slider knob all use the palette's accent
        /// color.
        /// </summary>
        private static EngineColor SectionColor => MenuThemePalette.AccentColor;
        private static EngineColor DisabledButtonTextColor => MenuThemePalette.DisabledTextColor;

        private static EngineColor TextColor => MenuThemePalette.TextColor;
        private static EngineColor SecondaryTextColor => MenuThemePalette.SecondaryTextColor;
        private static EngineColor ValueColor => MenuThemePalette.ValueColor;
        private static EngineColor EditableValueColor => MenuThemePalette.AccentColor;
        private static EngineColor SliderTrackColor => MenuThemePalette.SliderTrackColor;
        private static EngineColor SliderFillColor => MenuThemePalette.SliderFillColor;
        private static EngineColor SliderKnobColor => MenuThemePalette.AccentColor;
        private static EngineColor TextboxFocusedBorderColor => MenuThemePalette.FocusedBorderColor;
        /// <summary>
        /// The invalid-input colors are fixed RGBA values, not palette entries, so the error
        /// styling looks the same under every menu theme.
        /// </summary>
        private static readonly EngineColor TextboxInvalidBorderColor = new(255, 90, 90, 255);
        private static readonly EngineColor TextboxInvalidTextColor = new(255, 150, 150, 255);

        public static void Render(IRenderer renderer, int screenWidth, int screenHeight)
        {
            // Must run before any bounds are read: the panel, tab, content, button and control
            // rectangles used below all come from this layout pass.
            SettingsMenuSystem.UpdateLayout(screenWidth, screenHeight);

            // Opens the tooltip frame before any row calls ThemedTooltip.OfferSetting; the offered
            // areas are used by ThemedTooltip.Render at the end of this method.
            ThemedTooltip.BeginFrame();

            var panel = SettingsMenuSystem.PanelBounds;
            // The outer panel is drawn first so that everything else paints over it.
            DrawPanel(renderer, panel, PanelBorderColor, PanelColor);

            renderer.DrawTextCentered("AI COMMAND - SETTINGS", panel.X + panel.Width / 2, panel.Y + 20, TextColor);

            // All four tabs are drawn every frame; DrawTab compares each one with SelectedTab to
            // decide which is highlighted.
            DrawTab(renderer, SettingsMenuSystem.GeneralTabBounds, "GENERAL", SettingsMenuTab.General);
            DrawTab(renderer, SettingsMenuSystem.GraphicsTabBounds, "GRAPHICS", SettingsMenuTab.Graphics);
            DrawTab(renderer, SettingsMenuSystem.AudioTabBounds, "AUDIO", SettingsMenuTab.Audio);
            DrawTab(renderer, SettingsMenuSystem.ControlsTabBounds, "CONTROLS", SettingsMenuTab.Controls);

            // The content area is drawn with a 1 px border before the page, so the page rows
            // appear on top of it.
            DrawPanel(renderer, SettingsMenuSystem.ContentBounds, PanelBorderColor, ContentColor, borderThickness: 1);
            RenderSelectedPage(renderer);

            // The reason text sits 18 px above the bottom of the content area and is drawn only
            // while the numeric editor reports the current input as invalid.
            if (SettingsNumericEditor.IsInvalid)
            {
                renderer.DrawTextCentered(
                    SettingsNumericEditor.ValidationReason,
                    panel.X + panel.Width / 2,
                    SettingsMenuSystem.ContentBounds.Y + SettingsMenuSystem.ContentBounds.Height - 18,
                    TextboxInvalidTextColor);
            }

            // Both buttons are passed true, so they always get the 2 px border and the primary
            // text color.
            DrawButton(renderer, SettingsMenuSystem.RestoreDefaultsButtonBounds, "RESTORE DEFAULTS", true);
            DrawButton(renderer, SettingsMenuSystem.OkButtonBounds, "OK", true);

            // Drawn after every control so the highlight lies over it; when no control has focus,
            // nothing is drawn.
            if (SettingsMenuSystem.TryGetFocusedControlBounds(out var focusedBounds))
            {
                DrawFocusBorder(renderer, focusedBounds);
            }

            // Right-aligned by assuming 8 px per character: a 20-character string starts 160 + 24
            // = 184 px left of the panel's right edge, 18 px above its bottom.
            var buildText = $"v0.000.004.098  Build 2356";
            renderer.DrawText(
                buildText,
                panel.X + panel.Width - (buildText.Length * 8) - 24,
                panel.Y + panel.Height - 18,
                SecondaryTextColor);

            // Drawn last so a tooltip covers the panel and the focus border; it receives the full
            // screen size, not the panel bounds.
            ThemedTooltip.Render(renderer, screenWidth, screenHeight);
        }

        /// <summary>
        /// Draws a border by filling the whole rectangle, then filling an inner rectangle inset by
        /// borderThickness on every side. Inner width and height are clamped to at least 1: a 3 px
        /// wide rectangle with thickness 2 would give 3 − 4 = −1, so 1 is used instead.
        /// </summary>
        private static void DrawPanel(
            IRenderer renderer,
            IntRect bounds,
            EngineColor borderColor,
            EngineColor fillColor,
            int borderThickness = 2)
        {
            renderer.FillRectangle(borderColor, ToRenderRect(bounds));
            renderer.FillRectangle(fillColor, new RenderRect(
                bounds.X + borderThickness,
                bounds.Y + borderThickness,
                System.Math.Max(1, bounds.Width - borderThickness * 2),
                System.Math.Max(1, bounds.Height - borderThickness * 2)));
        }

        /// <summary>
        /// Four 3 px strips along the inside edges of the bounds; the corners overlap, and the
        /// interior is left untouched so the control under it stays visible.
        /// </summary>
        private static void DrawFocusBorder(IRenderer renderer, IntRect bounds)
        {
            const int borderThickness = 3;

            renderer.FillRectangle(TextboxFocusedBorderColor, new RenderRect(bounds.X, bounds.Y, bounds.Width, borderThickness));
            renderer.FillRectangle(TextboxFocusedBorderColor, new RenderRect(bounds.X, bounds.Y + bounds.Height - borderThickness, bounds.Width, borderThickness));
            renderer.FillRectangle(TextboxFocusedBorderColor, new RenderRect(bounds.X, bounds.Y, borderThickness, bounds.Height));
            renderer.FillRectangle(TextboxFocusedBorderColor, new RenderRect(bounds.X + bounds.Width - borderThickness, bounds.Y, borderThickness, bounds.Height));
        }

        /// <summary>
        /// The active tab gets the selected fill, a 2 px border and primary text, while the others
        /// get a 1 px border and secondary text. The label is centered horizontally and drawn 22 px
        /// below the tab's top.
        /// </summary>
        private static void DrawTab(IRenderer renderer, IntRect bounds, string label, SettingsMenuTab tab)
        {
            var active = SettingsMenuSystem.SelectedTab == tab;
            DrawPanel(renderer, bounds, PanelBorderColor, active ? SelectedTabColor : TabColor, borderThickness: active ? 2 : 1);
            renderer.DrawTextCentered(label, bounds.X + bounds.Width / 2, bounds.Y + 22, active ? TextColor : SecondaryTextColor);
        }

        /// <summary>
        /// active picks between a 2 px border with primary text and a 1 px border with the disabled
        /// text color; the label sits 15 px below the top.
        /// </summary>
        private static void DrawButton(IRenderer renderer, IntRect bounds, string label, bool active)
        {
            DrawPanel(renderer, bounds, PanelBorderColor, ButtonColor, borderThickness: active ? 2 : 1);
            renderer.DrawTextCentered(label, bounds.X + bounds.Width / 2, bounds.Y + 15, active ? TextColor : DisabledButtonTextColor);
        }

        /// <summary>
        /// A tab value with no case draws nothing, leaving the content panel empty.
        /// </summary>
        private static void RenderSelectedPage(IRenderer renderer)
        {
            switch (SettingsMenuSystem.SelectedTab)
            {
                case SettingsMenuTab.General: RenderGeneralPage(renderer); break;
                case SettingsMenuTab.Graphics: RenderGraphicsPage(renderer); break;
                case SettingsMenuTab.Audio: RenderAudioPage(renderer); break;
                case SettingsMenuTab.Controls: RenderControlsPage(renderer); break;
            }
        }

        /// <summary>
        /// Lays the page out in two columns that share colWidth. With a content width of 1000,
        /// colWidth is 458: the left column spans X+24 to X+482 and the right column spans X+512 to
        /// X+970, leaving a 30 px gap between them.
        /// </summary>
        private static void RenderGeneralPage(IRenderer renderer)
        {
            var bounds = SettingsMenuSystem.ContentBounds;
            var settings = Settings.Current;

            var leftX = bounds.X + 24;
            var middleX = bounds.X + bounds.Width / 2 + 12;
            var colWidth = bounds.Width / 2 - 42;
            // Each column keeps its own y cursor, so the rows in one column never shift the rows
            // in the other.
            var leftY = bounds.Y + 22;
            var rightY = bounds.Y + 22;

            DrawSection(renderer, "GAMEPLAY", leftX, ref leftY);

            // The section and key pair identifies the field to SettingsNumericEditor, and nameof
            // keeps the key equal to the property name. The invariant culture keeps "." as the
            // decimal mark, and "0.#" turns 1.5 into "1.5" and 2 into "2".
            DrawNumericSetting(renderer, "Gameplay", nameof(settings.Gameplay.GameSpeedMultiplier), "Game Speed Multiplier", settings.Gameplay.GameSpeedMultiplier.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture), leftX, ref leftY, colWidth);
            DrawNumericSetting(renderer, "Gameplay", nameof(settings.Gameplay.MaxBots), "Maximum Bots", settings.Gameplay.MaxBots.ToString(), leftX, ref leftY, colWidth);
            DrawNumericSetting(renderer, "Gameplay", nameof(settings.Gameplay.PlayerStartingStarCredits), "Player Starting Stars", settings.Gameplay.PlayerStartingStarCredits.ToString(), leftX, ref leftY, colWidth);
            DrawNumericSetting(renderer, "Gameplay", nameof(settings.Gameplay.AiStartingStarCredits), "AI Starting Stars", settings.Gameplay.AiStartingStarCredits.ToString(), leftX, ref leftY, colWidth);
            DrawNumericSetting(renderer, "Gameplay", nameof(settings.Gameplay.MaxStars), "Maximum Stars", settings.Gameplay.MaxStars.ToString(), leftX, ref leftY, colWidth);
            DrawNumericSetting(renderer, "Gameplay", nameof(settings.Gameplay.BotSpawnIntervalSeconds), "Bot Spawn Interval", settings.Gameplay.BotSpawnIntervalSeconds.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture), leftX, ref leftY, colWidth);
            DrawNumericSetting(renderer, "Gameplay", nameof(settings.Gameplay.RefineryBotSpawnCount), "Refinery Bot Spawn Count", settings.Gameplay.RefineryBotSpawnCount.ToString(), leftX, ref leftY, colWidth);
            DrawNumericSetting(renderer, "Gameplay", nameof(settings.Gameplay.StarSpawnIntervalSeconds), "Star Spawn Interval", settings.Gameplay.StarSpawnIntervalSeconds.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture), leftX, ref leftY, colWidth);
            DrawNumericSetting(renderer, "Gameplay", nameof(settings.Gameplay.StarSpawnerDeadZoneTiles), "Star Spawn Dead-Zone", settings.Gameplay.StarSpawnerDeadZoneTiles.ToString(), leftX, ref leftY, colWidth);
            DrawNumericSetting(renderer, "Gameplay", nameof(settings.Gameplay.MinClusterStars), "Minimum Cluster Stars", settings.Gameplay.MinClusterStars.ToString(), leftX, ref leftY, colWidth);
            DrawNumericSetting(renderer, "Gameplay", nameof(settings.Gameplay.MaxClusterStarsExclusive), "Maximum Cluster Stars", settings.Gameplay.MaxClusterStarsExclusive.ToString(), leftX, ref leftY, colWidth);
            DrawNumericSetting(renderer, "Gameplay", nameof(settings.Gameplay.ClusterInnerRadius), "Star Cluster Inner Radius", settings.Gameplay.ClusterInnerRadius.ToString("0"), leftX, ref leftY, colWidth);
            DrawNumericSetting(renderer, "Gameplay", nameof(settings.Gameplay.ClusterOuterRadius), "Star Cluster Outer Radius", settings.Gameplay.ClusterOuterRadius.ToString("0"), leftX, ref leftY, colWidth);
            // A selector row only shows "< On >" or "< Off >"; it is drawn from the cursor, with
            // no layout rectangle from SettingsMenuSystem.
            DrawSelectorSetting(renderer, "Harvester Field Memory", OnOff(settings.Gameplay.HarvestersReturnToPreviousField), leftX, ref leftY, colWidth);

            DrawSection(renderer, "UNITS & PLAYER", leftX, ref leftY);

            // "0.####" shows up to four decimals and drops trailing zeros, so 2 shows as "2" and
            // 1.5 as "1.5".
            DrawNumericSetting(renderer, "Units", nameof(settings.Units.BaseMovementSpeed), "Base Movement Speed", settings.Units.BaseMovementSpeed.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture), leftX, ref leftY, colWidth);
            DrawNumericSetting(renderer, "Player", nameof(settings.Player.PlayerSpeedBoostMultiplier), "Player Speed Boost", settings.Player.PlayerSpeedBoostMultiplier.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture), leftX, ref leftY, colWidth);
            DrawNumericSetting(renderer, "Player", nameof(settings.Player.PlayerVisionRadius), "Player Vision Radius", settings.Player.PlayerVisionRadius.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture), leftX, ref leftY, colWidth);

            // The right column starts at the top again, because rightY has not moved yet.
            DrawSection(renderer, "WORLD & TERRAIN", middleX, ref rightY);

            DrawNumericSetting(renderer, "Terrain", nameof(settings.Terrain.WorldWidthInTiles), "World Width", settings.Terrain.WorldWidthInTiles.ToString(), middleX, ref rightY, colWidth);
            DrawNumericSetting(renderer, "Terrain", nameof(settings.Terrain.WorldHeightInTiles), "World Height", settings.Terrain.WorldHeightInTiles.ToString(), middleX, ref rightY, colWidth);
            DrawNumericSetting(renderer, "Terrain", nameof(settings.Terrain.HealSecondsPerLayer), "Terrain Heal Interval", settings.Terrain.HealSecondsPerLayer.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture), middleX, ref rightY, colWidth);
            DrawNumericSetting(renderer, "Terrain", nameof(settings.Terrain.AboveGroundMovementSlowdownMultiplier), "Above-Ground Slowdown", settings.Terrain.AboveGroundMovementSlowdownMultiplier.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture), middleX, ref rightY, colWidth);
            DrawNumericSetting(renderer, "Terrain", nameof(settings.Terrain.BelowGroundMovementSlowdownMultiplier), "Below-Ground Slowdown", settings.Terrain.BelowGroundMovementSlowdownMultiplier.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture), middleX, ref rightY, colWidth);
            DrawNumericSetting(renderer, "Terrain", nameof(settings.Terrain.CraterBiomeSize), "Crater Biome Size", settings.Terrain.CraterBiomeSize.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture), middleX, ref rightY, colWidth);
            DrawNumericSetting(renderer, "Terrain", nameof(settings.Terrain.CraterBiomeIntensity), "Crater Biome Intensity", settings.Terrain.CraterBiomeIntensity.ToString(), middleX, ref rightY, colWidth);

            DrawSection(renderer, "FOG OF WAR", middleX, ref rightY);

            // An interactive row draws its box at FogModeControlBounds from the layout and only
            // its label follows rightY, so adding rows above it moves the label but not the box.
            DrawInteractiveSetting(renderer, "Fog Mode", FormatFogMode(settings.FogOfWar.FogMode), SettingsMenuSystem.FogModeControlBounds, middleX, ref rightY);
            DrawNumericSetting(renderer, "FogOfWar", nameof(settings.FogOfWar.FogSelfHealSeconds), "Self-Healing Delay", settings.FogOfWar.FogSelfHealSeconds.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture), middleX, ref rightY, colWidth);

            DrawSection(renderer, "COMBAT", middleX, ref rightY);

            DrawNumericSetting(renderer, "Combat", nameof(settings.Combat.ArcherTowerRange), "Archer Tower Range", settings.Combat.ArcherTowerRange.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture), middleX, ref rightY, colWidth);
            DrawInteractiveSetting(renderer, "Friendly Fire", OnOff(settings.Combat.FriendlyFireEnabled), SettingsMenuSystem.FriendlyFireControlBounds, middleX, ref rightY);

            DrawSection(renderer, "DEBUG", middleX, ref rightY);

            DrawSelectorSetting(renderer, "Draw Chunk Boundaries", OnOff(settings.Debug.DebugDrawChunks), middleX, ref rightY, colWidth);
            DrawSelectorSetting(renderer, "Draw Vision Radius", OnOff(settings.Debug.DebugDrawLOS), middleX, ref rightY, colWidth);
            DrawSelectorSetting(renderer, "Show Collision Bounds", OnOff(settings.Debug.ShowCollisionBounds), middleX, ref rightY, colWidth);
        }

        private static void RenderGraphicsPage(IRenderer renderer)
        {
            var content = SettingsMenuSystem.ContentBounds;
            var settings = Settings.Current;
            var leftX = content.X + 24;
            var rightX = content.X + content.Width / 2 + 12;
            var colWidth = content.Width / 2 - 42;
            var leftY = content.Y + 22;
            var rightY = content.Y + 22;

            DrawSection(renderer, "DISPLAY", leftX, ref leftY);
            DrawInteractiveSetting(
                renderer,
                "Menu Theme",
                FormatMenuTheme(settings.Display.MenuTheme),
                SettingsMenuSystem.MenuThemeControlBounds,
                leftX,
                ref leftY);
            DrawSelectorSetting(renderer, "Start Fullscreen", OnOff(settings.Display.StartFullscreen), leftX, ref leftY, colWidth);
            // When StartFullscreen is on, the mode can be picked and the window size is read-only;
            // when it is off, the mode is plain text and the size is editable. Both branches add
            // three 27 px rows, so the GRAPHICS section starts at the same y either way.
            if (settings.Display.StartFullscreen)
            {
                DrawInteractiveSetting(
                    renderer,
                    "Fullscreen Mode",
                    FormatFullscreenMode(settings.Display.FullscreenMode),
                    SettingsMenuSystem.FullscreenModeControlBounds,
                    leftX,
                    ref leftY);
            }
            else
            {
                DrawSetting(renderer, "Fullscreen Mode", FormatFullscreenMode(settings.Display.FullscreenMode), leftX, ref leftY, colWidth);
            }

            if (settings.Display.StartFullscreen)
            {
                // Drawn as plain text with no editor key, so these values cannot be edited while
                // fullscreen is on.
                DrawSetting(renderer, "Window Width", settings.Display.LogicalWidth.ToString(), leftX, ref leftY, colWidth);
                DrawSetting(renderer, "Window Height", settings.Display.LogicalHeight.ToString(), leftX, ref leftY, colWidth);
            }
            else
            {
                DrawNumericSetting(renderer, "Display", nameof(settings.Display.LogicalWidth), "Window Width", settings.Display.LogicalWidth.ToString(), leftX, ref leftY, colWidth);
                DrawNumericSetting(renderer, "Display", nameof(settings.Display.LogicalHeight), "Window Height", settings.Display.LogicalHeight.ToString(), leftX, ref leftY, colWidth);
            }

            DrawSection(renderer, "GRAPHICS", leftX, ref leftY);
            DrawNumericSetting(renderer, "Graphics", nameof(settings.Graphics.PostFxBrightness), "World Brightness", settings.Graphics.PostFxBrightness.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture), leftX, ref leftY, colWidth);
            DrawNumericSetting(renderer, "Graphics", nameof(settings.Graphics.MinimapBrightnessBoost), "Minimap Brightness", settings.Graphics.MinimapBrightnessBoost.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture), leftX, ref leftY, colWidth);
            DrawNumericSetting(renderer, "Graphics", nameof(settings.Graphics.MinimapUpdateRate), "Minimap Update Rate", settings.Graphics.MinimapUpdateRate.ToString(), leftX, ref leftY, colWidth);
            DrawNumericSetting(renderer, "Graphics", nameof(settings.Graphics.MinHealthBarZoom), "Minimum Health-Bar Zoom", settings.Graphics.MinHealthBarZoom.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture), leftX, ref leftY, colWidth);

            DrawSection(renderer, "CAMERA", rightX, ref rightY);
            // The enum name is split into words by FormatName, so a value named "FreeRoam" shows
            // as "Free Roam".
            DrawSelectorSetting(renderer, "Camera Movement Style", FormatName(settings.Camera.CameraMode.ToString()), rightX, ref rightY, colWidth);
            DrawNumericSetting(renderer, "Camera", nameof(settings.Camera.EdgeScrollSpeed), "Edge Scroll Speed", settings.Camera.EdgeScrollSpeed.ToString("0"), rightX, ref rightY, colWidth);
            DrawNumericSetting(renderer, "Camera", nameof(settings.Camera.CameraSnapThreshold), "Camera Snap Threshold", settings.Camera.CameraSnapThreshold.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture), rightX, ref rightY, colWidth);
            DrawSelectorSetting(renderer, "Edge Scroll Priority", FormatName(settings.Camera.CameraPriority.ToString()), rightX, ref rightY, colWidth);
            // The follow mode goes through FormatCameraFollow as a string, and its box is placed
            // by CameraFollowControlBounds.
            DrawInteractiveSetting(renderer, "Camera Follow Style", FormatCameraFollow(settings.Camera.CameraFollow.ToString()), SettingsMenuSystem.CameraFollowControlBounds, rightX, ref rightY);
            DrawSelectorSetting(renderer, "Minimap Return Protection", OnOff(settings.Camera.PreventCameraReturnWhileMinimapHeld), rightX, ref rightY, colWidth);

            DrawSection(renderer, "GRAPHICS HARDWARE", rightX, ref rightY);
            // Checks the global Core.Renderer, not the renderer parameter; the four hardware rows
            // appear only when that is an OpenGLRenderer, and otherwise a single "Unavailable" row
            // is drawn.
            if (Core.Renderer is OpenGLRenderer openGLRenderer)
            {
                DrawSetting(renderer, "Graphics Card", openGLRenderer.GraphicsRenderer, rightX, ref rightY, colWidth);
                DrawSetting(renderer, "Vendor", openGLRenderer.GraphicsVendor, rightX, ref rightY, colWidth);
                DrawSetting(renderer, "OpenGL", openGLRenderer.GraphicsOpenGLVersion, rightX, ref rightY, colWidth);
                DrawSetting(renderer, "GLSL", openGLRenderer.GraphicsShadingLanguageVersion, rightX, ref rightY, colWidth);
            }
            else
            {
                DrawSetting(renderer, "Graphics Card", "Unavailable", rightX, ref rightY, colWidth);
            }
        }

        /// <summary>
        /// Uses one column indented 60 px, no wider than 560 px: content 900 wide gives 560,
        /// content 500 wide gives 380. The heading is drawn directly rather than through
        /// DrawSection, with a 48 px gap below it.
        /// </summary>
        private static void RenderAudioPage(IRenderer renderer)
        {
            var bounds = SettingsMenuSystem.ContentBounds;
            var audio = Settings.Current.Audio;
            var x = bounds.X + 60;
            var y = bounds.Y + 38;
            var width = System.Math.Min(560, bounds.Width - 120);
            renderer.DrawText("AUDIO", x, y, TextColor);
            y += 48;
            // Each slider moves y down by 64, so the four sliders sit 64 px apart.
            DrawAudioSlider(renderer, "Master Volume", audio.MasterVolume, x, ref y, width);
            DrawAudioSlider(renderer, "Music Volume", audio.MusicVolume, x, ref y, width);
            DrawAudioSlider(renderer, "SFX Volume", audio.SfxVolume, x, ref y, width);
            DrawAudioSlider(renderer, "Unit Voice Volume", audio.UnitVoiceVolume, x, ref y, width);
        }

        /// <summary>
        /// Uses the same two-column measures as the other pages; each key binding is identified by
        /// its property name through nameof, and that name is checked against the key that
        /// SettingsMenuSystem is capturing.
        /// </summary>
        private static void RenderControlsPage(IRenderer renderer)
        {
            var bounds = SettingsMenuSystem.ContentBounds;
            var settings = Settings.Current;
            var leftX = bounds.X + 24;
            var rightX = bounds.X + bounds.Width / 2 + 12;
            var colWidth = bounds.Width / 2 - 42;
            var leftY = bounds.Y + 22;
            var rightY = bounds.Y + 22;

            // The left column holds the movement and terrain bindings, and the right column holds
            // the interface and camera bindings.
            DrawSection(renderer, "MOVEMENT & PLAYER", leftX, ref leftY);
            DrawKeyBindingSetting(renderer, nameof(settings.KeyBindings.MoveUp), "Move Up", settings.KeyBindings.MoveUp, leftX, ref leftY, colWidth);
            DrawKeyBindingSetting(renderer, nameof(settings.KeyBindings.MoveDown), "Move Down", settings.KeyBindings.MoveDown, leftX, ref leftY, colWidth);
            DrawKeyBindingSetting(renderer, nameof(settings.KeyBindings.MoveLeft), "Move Left", settings.KeyBindings.MoveLeft, leftX, ref leftY, colWidth);
            DrawKeyBindingSetting(renderer, nameof(settings.KeyBindings.MoveRight), "Move Right", settings.KeyBindings.MoveRight, leftX, ref leftY, colWidth);
            DrawKeyBindingSetting(renderer, nameof(settings.KeyBindings.SpeedBoost), "Speed Boost", settings.KeyBindings.SpeedBoost, leftX, ref leftY, colWidth);
            DrawKeyBindingSetting(renderer, nameof(settings.KeyBindings.FreezeBots), "Freeze Bots", settings.KeyBindings.FreezeBots, leftX, ref leftY, colWidth);
            DrawKeyBindingSetting(renderer, nameof(settings.KeyBindings.MeleeKill), "Melee Kill", settings.KeyBindings.MeleeKill, leftX, ref leftY, colWidth);

            DrawSection(renderer, "TERRAIN", leftX, ref leftY);
            DrawKeyBindingSetting(renderer, nameof(settings.KeyBindings.DestroyTerrain), "Destroy Terrain", settings.KeyBindings.DestroyTerrain, leftX, ref leftY, colWidth);
            DrawKeyBindingSetting(renderer, nameof(settings.KeyBindings.DropBomb), "Drop Bomb", settings.KeyBindings.DropBomb, leftX, ref leftY, colWidth);

            DrawSection(renderer, "INTERFACE", rightX, ref rightY);
            DrawKeyBindingSetting(renderer, nameof(settings.KeyBindings.ToggleHUD), "Toggle HUD", settings.KeyBindings.ToggleHUD, rightX, ref rightY, colWidth);
            DrawKeyBindingSetting(renderer, nameof(settings.KeyBindings.ToggleMapEditor), "Toggle Map Editor", settings.KeyBindings.ToggleMapEditor, rightX, ref rightY, colWidth);
            DrawKeyBindingSetting(renderer, nameof(settings.KeyBindings.ToggleFPS), "Toggle FPS", settings.KeyBindings.ToggleFPS, rightX, ref rightY, colWidth);
            DrawKeyBindingSetting(renderer, nameof(settings.KeyBindings.PauseGame), "Pause Game", settings.KeyBindings.PauseGame, rightX, ref rightY, colWidth);

            DrawSection(renderer, "CAMERA & FOG", rightX, ref rightY);
            DrawKeyBindingSetting(renderer, nameof(settings.KeyBindings.CameraModeCentered), "Diablo Centered Camera", settings.KeyBindings.CameraModeCentered, rightX, ref rightY, colWidth);
            DrawKeyBindingSetting(renderer, nameof(settings.KeyBindings.CameraModeFreeRoam), "RTS Free-Roam Camera", settings.KeyBindings.CameraModeFreeRoam, rightX, ref rightY, colWidth);
            DrawKeyBindingSetting(renderer, nameof(settings.KeyBindings.FogCycle), "Cycle Fog Mode", settings.KeyBindings.FogCycle, rightX, ref rightY, colWidth);
            DrawKeyBindingSetting(renderer, nameof(settings.KeyBindings.FogToggle), "Toggle Fog On / Off", settings.KeyBindings.FogToggle, rightX, ref rightY, colWidth);
        }

        /// <summary>
        /// Draws nothing unless ThemedTooltip has a description for this exact label text. The
        /// marker goes 8 px past the estimated label width (8 px per character, at least 8), but no
        /// closer than 18 px to the control's left edge. For "Fog Mode" with controlX = x + 300,
        /// the width is 64 and markerX = min(x+282, x+72) = x+72. The hover area then runs from x
        /// with width 72 + 24 = 96 and height 23, covering both the label and the marker.
        /// </summary>
        private static void DrawSettingInformation(IRenderer renderer, string label, int x, int y, int controlX)
        {
            if (!ThemedTooltip.HasSettingDescription(label))
            {
                return;
            }

            var width = System.Math.Max(8, label.Length * 8);
            var markerX = System.Math.Min(controlX - 18, x + width + 8);

            renderer.DrawText("(i)", markerX, y, SectionColor);

            var infoRect = new IntRect(x, y - 4, System.Math.Max(24, markerX - x + 24), 23);
            ThemedTooltip.OfferSetting(infoRect, label);
        }

        /// <summary>
        /// Adds 8 px above the title and 30 px below it, so each section heading takes 38 px of the
        /// column.
        /// </summary>
        private static void DrawSection(IRenderer renderer, string title, int x, ref int y)
        {
            y += 8;
            renderer.DrawText(title, x, y, SectionColor);
            y += 30;
        }

        /// <summary>
        /// The box is half the column width clamped to 170–220 px and right-aligned to the column:
        /// width 458 gives 229, so 220; width 300 gives 150, so 170. While this key is being
        /// captured, the box shows a prompt and a highlighted border instead of the bound key. No
        /// info marker is drawn for key bindings.
        /// </summary>
        private static void DrawKeyBindingSetting(IRenderer renderer, string key, string label, string value, int x, ref int y, int width)
        {
            var boxWidth = System.Math.Min(220, System.Math.Max(170, width / 2));
            var box = new IntRect(x + width - boxWidth, y - 4, boxWidth, 23);
            var isEditing = SettingsMenuSystem.IsCapturingKeyBindingSetting(key);
            var displayValue = isEditing ? "Press a key..." : value;
            renderer.DrawText(label, x, y, SecondaryTextColor);
            DrawPanel(renderer, box, isEditing ? TextboxFocusedBorderColor : PanelBorderColor, ButtonColor, borderThickness: isEditing ? 2 : 1);
            renderer.DrawTextCentered(displayValue, box.X + box.Width / 2, box.Y + 8, isEditing ? EditableValueColor : TextColor);
            // 27 px is the standard row step shared by every single-line row helper.
            y += 27;
        }

        /// <summary>
        /// The value is right-aligned using 8 px per character, with at least 80 px reserved:
        /// "Unavailable" is 11 characters, so it starts 88 px before the column's right edge. A
        /// longer value starts further left, toward its label.
        /// </summary>
        private static void DrawSetting(IRenderer renderer, string label, string value, int x, ref int y, int width)
        {
            var valueX = x + width - System.Math.Max(80, value.Length * 8);
            renderer.DrawText(label, x, y, SecondaryTextColor);
            DrawSettingInformation(renderer, label, x, y, valueX);
            renderer.DrawText(value, valueX, y, ValueColor);
            y += 27;
        }

        /// <summary>
        /// Uses the same box size and position as the numeric and key rows, with a fixed 1 px
        /// border and arrows around the value; there is no editing or focus styling here.
        /// </summary>
        private static void DrawSelectorSetting(IRenderer renderer, string label, string value, int x, ref int y, int width)
        {
            var boxWidth = System.Math.Min(220, System.Math.Max(170, width / 2));
            var box = new IntRect(x + width - boxWidth, y - 4, boxWidth, 23);
            renderer.DrawText(label, x, y, SecondaryTextColor);
            DrawSettingInformation(renderer, label, x, y, box.X);
            DrawPanel(renderer, box, PanelBorderColor, ButtonColor, borderThickness: 1);
            renderer.DrawTextCentered("<  " + value + "  >", box.X + box.Width / 2, box.Y + 8, TextColor);
            y += 27;
        }

        /// <summary>
        /// Border and text color follow a set priority: invalid, then editing, then normal. Because
        /// isInvalid requires isEditing, only the row currently being edited can ever show the
        /// error colors. The stored value is passed to GetDisplayText, which decides what text to
        /// show for this section and key.
        /// </summary>
        private static void DrawNumericSetting(IRenderer renderer, string section, string key, string label, string value, int x, ref int y, int width)
        {
            var boxWidth = System.Math.Min(220, System.Math.Max(170, width / 2));
            var box = new IntRect(x + width - boxWidth, y - 4, boxWidth, 23);
            var isEditing = SettingsNumericEditor.IsEditingSetting(section, key);
            var isInvalid = isEditing && SettingsNumericEditor.IsInvalid;
            var displayValue = SettingsNumericEditor.GetDisplayText(section, key, value);

            var borderColor = isInvalid
                ? TextboxInvalidBorderColor
                : isEditing
                    ? TextboxFocusedBorderColor
                    : PanelBorderColor;

            // While editing, the text uses the accent color; a validation failure overrides it
            // with the fixed light red.
            var valueColor = isInvalid
                ? TextboxInvalidTextColor
                : isEditing
                    ? EditableValueColor
                    : TextColor;

            renderer.DrawText(label, x, y, SecondaryTextColor);
            DrawSettingInformation(renderer, label, x, y, box.X);
            DrawPanel(
                renderer,
                box,
                borderColor,
                ButtonColor,
                borderThickness: isEditing ? 2 : 1);

            // The minus and plus signs sit at fixed offsets, 18 px from the box's left edge and 25
            // px from its right edge, with the value centered between them.
            renderer.DrawText("-", box.X + 18, box.Y + 1, TextColor);
            renderer.DrawTextCentered(displayValue, box.X + box.Width / 2, box.Y + 8, valueColor);
            renderer.DrawText("+", box.X + box.Width - 25, box.Y + 1, TextColor);
            y += 27;
        }


        /// <summary>
        /// The box comes entirely from controlBounds, not from x or y; only the label and info
        /// marker use the cursor, which still moves by 27 px whatever the box height is.
        /// </summary>
        private static void DrawInteractiveSetting(IRenderer renderer, string label, string value, IntRect controlBounds, int x, ref int y)
        {
            renderer.DrawText(label, x, y, SecondaryTextColor);
            DrawSettingInformation(renderer, label, x, y, controlBounds.X);
            DrawPanel(renderer, controlBounds, PanelBorderColor, ButtonColor, borderThickness: 1);
            renderer.DrawTextCentered("<  " + value + "  >", controlBounds.X + controlBounds.Width / 2, controlBounds.Y + 8, TextColor);
            y += 27;
        }

        /// <summary>
        /// Values outside 0–1 are clamped first, so they show as 0% or 100% with the track empty or
        /// full. The track starts 190 px right of the label and is width − 260 px long, but at
        /// least 120 px: width 560 gives 300, and a value of 0.5 fills 150. The 10 px knob is
        /// centered on the end of the fill, and the percentage is rounded, so 0.456 shows as "46%",
        /// 18 px past the track.
        /// </summary>
        private static void DrawAudioSlider(IRenderer renderer, string label, float value, int x, ref int y, int width)
        {
            var clamped = System.Math.Clamp(value, 0f, 1f);
            var sliderX = x + 190;
            var sliderY = y + 7;
            var sliderWidth = System.Math.Max(120, width - 260);
            var sliderHeight = 6;
            var fillWidth = (int)(sliderWidth * clamped);
            var knobX = sliderX + fillWidth - 5;
            renderer.DrawText(label, x, y, SecondaryTextColor);
            renderer.FillRectangle(SliderTrackColor, new RenderRect(sliderX, sliderY, sliderWidth, sliderHeight));
            renderer.FillRectangle(SliderFillColor, new RenderRect(sliderX, sliderY, fillWidth, sliderHeight));
            renderer.FillRectangle(SliderKnobColor, new RenderRect(knobX, sliderY - 5, 10, 16));
            renderer.DrawText($"{(int)MathF.Round(clamped * 100f)}%", sliderX + sliderWidth + 18, y, ValueColor);
            y += 64;
        }


        /// <summary>
        /// Shared by every boolean row, so the on/off wording changes in one place.
        /// </summary>
        private static string OnOff(bool value) => value ? "On" : "Off";

        /// <summary>
        /// Theme values with no mapping fall back to their enum name, unformatted.
        /// </summary>
        private static string FormatMenuTheme(MenuTheme theme) => theme switch
        {
            MenuTheme.SilverNeonBlue => "Silver & Neon Blue",
            MenuTheme.GreenGold => "Green & Gold",
            MenuTheme.GunmetalCrimson => "Gunmetal & Crimson",
            _ => theme.ToString()
        };

        private static string FormatFullscreenMode(FullscreenMode mode) => mode switch
        {
            FullscreenMode.Exclusive => "Exclusive",
            FullscreenMode.Borderless => "Borderless",
            _ => mode.ToString()
        };

        /// <summary>
        /// Takes any object and matches on its ToString name, so value must not be null. "Disabled"
        /// shows as "Off", and any other name is split into words by FormatName.
        /// </summary>
        private static string FormatFogMode(object value)
        {
            var name = value.ToString();

            return name switch
            {
                "Disabled" => "Off",
                "EnabledSelfHealing" => "Enabled Self-Healing",
                "Enabled" => "Enabled",
                "Shroud" => "Shroud",
                _ => FormatName(name)
            };
        }

        /// <summary>
        /// Both spellings of the free-roam name map to the same label; any other name is split into
        /// words by FormatName.
        /// </summary>
        private static string FormatCameraFollow(string value) => value switch
        {
            "DiabloCentered" => "Diablo Centered",
            "RTSFree" or "RtsFree" => "RTS Free Roam",
            _ => FormatName(value)
        };

        /// <summary>
        /// Inserts a space before each uppercase letter that follows a non-uppercase character:
        /// "EnabledSelfHealing" becomes "Enabled Self Healing". A run of capitals stays together,
        /// so "RTSFree" is unchanged, because "F" follows an uppercase "S". A null or empty value
        /// returns an empty string.
        /// </summary>
        private static string FormatName(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            var result = new System.Text.StringBuilder(value.Length + 8);
            result.Append(value[0]);
            for (var i = 1; i < value.Length; i++)
            {
                if (char.IsUpper(value[i]) && !char.IsUpper(value[i - 1])) result.Append(' ');
                result.Append(value[i]);
            }
            return result.ToString();
        }

        /// <summary>
        /// Layout bounds use the math IntRect while FillRectangle takes the rendering IntRect, so
        /// the fields are copied across one by one.
        /// </summary>
        private static RenderRect ToRenderRect(IntRect bounds)
        {
            return new RenderRect(bounds.X, bounds.Y, bounds.Width, bounds.Height);
        }
    }
}
