/*
 * Serves the colours for the menu and settings screens from one of three fixed colour sets. Each
 * public property looks up the set chosen by Settings.Current.Display.MenuTheme and returns one
 * slot from it. Nothing is cached, so a theme change shows up on the next property read.
 * Settings.Current must be available whenever any property is read.
 */
using MyFourthGame.Engine.Configuration;
using MyFourthGame.Engine.Rendering;

namespace MyFourthGame.Engine.UI
{
    /// <summary>
    /// Central palette for menu colors.
    ///
    /// Keeping menu colors here prevents the main menu, pause menu, options menu,
    /// and settings screen from drifting apart visually.
    ///
    /// The active theme is read from Settings.Current on demand, so switching
    /// themes can update every menu/settings screen immediately.
    /// </summary>
    public static class MenuThemePalette
    {
        /// <summary>
        /// The fields are positional, so each theme below must list its fourteen colours in exactly
        /// this order. Adding or reordering a field means editing every theme in step with it, or
        /// colours silently land in the wrong slot.
        /// </summary>
        private readonly record struct ThemeColors(
            EngineColor PanelBorderColor,
            EngineColor PanelColor,
            EngineColor ContentColor,
            EngineColor TabColor,
            EngineColor SelectedTabColor,
            EngineColor ButtonColor,
            EngineColor AccentColor,
            EngineColor DisabledTextColor,
            EngineColor TextColor,
            EngineColor SecondaryTextColor,
            EngineColor ValueColor,
            EngineColor SliderTrackColor,
            EngineColor SliderFillColor,
            EngineColor FocusedBorderColor);

        /// <summary>
        /// Besides being a selectable theme, this set is the fallback for any MenuTheme value that
        /// GetColors does not match.
        /// </summary>
        private static readonly ThemeColors GreenGold = new
        (
            new EngineColor(90, 120, 90, 255),
            new EngineColor(24, 28, 24, 245),
            new EngineColor(18, 23, 18, 235),
            new EngineColor(31, 39, 31, 245),
            new EngineColor(62, 78, 48, 255),
            new EngineColor(31, 39, 31, 245),
            new EngineColor(255, 220, 90, 255),
            new EngineColor(145, 155, 135, 255),
            new EngineColor(235, 240, 235, 255),
            new EngineColor(185, 198, 180, 255),
            new EngineColor(220, 225, 205, 255),
            new EngineColor(45, 58, 45, 255),
            new EngineColor(90, 120, 90, 255),
            new EngineColor(170, 145, 60, 255)
        );

        /// <summary>
        /// AccentColor, SliderFillColor and FocusedBorderColor share one value here, so these three
        /// elements look identical in this theme.
        /// </summary>
        private static readonly ThemeColors SilverNeonBlue = new
        (
            new EngineColor(105, 135, 155, 255),
            new EngineColor(22, 26, 31, 245),
            new EngineColor(16, 21, 27, 235),
            new EngineColor(29, 38, 46, 245),
            new EngineColor(35, 67, 88, 255),
            new EngineColor(29, 38, 46, 245),
            new EngineColor(70, 205, 255, 255),
            new EngineColor(125, 145, 155, 255),
            new EngineColor(235, 242, 248, 255),
            new EngineColor(185, 200, 210, 255),
            new EngineColor(215, 228, 235, 255),
            new EngineColor(38, 52, 62, 255),
            new EngineColor(70, 205, 255, 255),
            new EngineColor(70, 205, 255, 255)
        );

        private static readonly ThemeColors GunmetalCrimson = new
        (
            new EngineColor(105, 105, 112, 255),
            new EngineColor(27, 27, 30, 245),
            new EngineColor(20, 20, 23, 235),
            new EngineColor(38, 38, 42, 245),
            new EngineColor(76, 38, 42, 255),
            new EngineColor(38, 38, 42, 245),
            new EngineColor(225, 55, 70, 255),
            new EngineColor(145, 140, 142, 255),
            new EngineColor(240, 238, 238, 255),
            new EngineColor(195, 190, 192, 255),
            new EngineColor(225, 220, 220, 255),
            new EngineColor(55, 50, 52, 255),
            new EngineColor(190, 45, 58, 255),
            new EngineColor(225, 55, 70, 255)
        );

        /// <summary>
        /// Runs on every property access and reads the setting fresh each time. Two reads in one
        /// frame can therefore come from different themes if the setting changes between them.
        /// </summary>
        private static ThemeColors GetColors()
        {
            // Values not listed, including any theme added to MenuTheme later without a case here,
            // fall through to GreenGold and raise no error.
            return Settings.Current.Display.MenuTheme switch
            {
                MenuTheme.SilverNeonBlue => SilverNeonBlue,
                MenuTheme.GunmetalCrimson => GunmetalCrimson,
                _ => GreenGold
            };
        }

        /// <summary>
        /// Each property does its own settings lookup and returns one slot of the returned struct.
        /// </summary>
        public static EngineColor PanelBorderColor => GetColors().PanelBorderColor;
        public static EngineColor PanelColor => GetColors().PanelColor;
        public static EngineColor ContentColor => GetColors().ContentColor;
        public static EngineColor TabColor => GetColors().TabColor;
        public static EngineColor SelectedTabColor => GetColors().SelectedTabColor;
        public static EngineColor ButtonColor => GetColors().ButtonColor;
        public static EngineColor AccentColor => GetColors().AccentColor;

        public static EngineColor DisabledTextColor => GetColors().DisabledTextColor;
        public static EngineColor TextColor => GetColors().TextColor;
        public static EngineColor SecondaryTextColor => GetColors().SecondaryTextColor;
        public static EngineColor ValueColor => GetColors().ValueColor;

        public static EngineColor SliderTrackColor => GetColors().SliderTrackColor;
        public static EngineColor SliderFillColor => GetColors().SliderFillColor;
        public static EngineColor FocusedBorderColor => GetColors().FocusedBorderColor;
        /// <summary>
        /// Has no slot of its own and always matches ContentColor, so changing ContentColor in a
        /// theme changes fields too.
        /// </summary>
        public static EngineColor FieldColor => GetColors().ContentColor;
    }
}
