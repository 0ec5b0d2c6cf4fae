/*
 * Checks and tidies numeric settings text typed by the player. A fixed table maps each exact,
 * case-sensitive section and key pair to an inclusive range and an integer-only flag, and every
 * other step consults it. Keystrokes are filtered one at a time, a finished entry is rounded into
 * display text, and full validation parses it, checks the range, then compares the cluster
 * settings with the values currently held in Settings.Current. Validation reports only the first
 * failing check, as a reason meant for the player.
 */
using System;
using System.Globalization;

namespace MyFourthGame.Engine.Configuration;

public static class SettingsValidation
{
    /// <summary>
    /// Inclusive bounds for one setting. Record-struct equality compares all three fields, and the
    /// default value stands for no rule; every table entry has a Maximum above zero, so none of
    /// them equals it.
    /// </summary>
    public readonly record struct NumericRule(float Minimum, float Maximum, bool IntegerOnly);

    /// <summary>
    /// String patterns in the switch match exactly and case-sensitively, so Display with
    /// logicalwidth finds no rule; on a miss the rule is the default value and the result is false.
    /// </summary>
    public static bool TryGetNumericRule(string section, string key, out NumericRule rule)
    {
        rule = (section, key) switch
        {
            ("Display", "LogicalWidth") => new NumericRule(640, 7680, true),
            ("Display", "LogicalHeight") => new NumericRule(480, 4320, true),
            ("Graphics", "PostFxBrightness") => new NumericRule(0.1f, 3f, false),
            ("Graphics", "MinimapBrightnessBoost") => new NumericRule(0.1f, 3f, false),
            ("Graphics", "MinimapUpdateRate") => new NumericRule(1, 60, true),
            ("Graphics", "MinHealthBarZoom") => new NumericRule(0.3f, 4f, false),
            ("Audio", "MasterVolume") => new NumericRule(0f, 1f, false),
            ("Audio", "MusicVolume") => new NumericRule(0f, 1f, false),
            ("Audio", "SfxVolume") => new NumericRule(0f, 1f, false),
            ("Audio", "UnitVoiceVolume") => new NumericRule(0f, 1f, false),
            ("Camera", "EdgeScrollSpeed") => new NumericRule(1, 100, false),
            ("Camera", "CameraSnapThreshold") => new NumericRule(0.5f, 20f, false),
            ("Gameplay", "GameSpeedMultiplier") => new NumericRule(0.1f, 20f, false),
            ("Gameplay", "MaxBots") => new NumericRule(0, 10000, true),
            ("Gameplay", "PlayerStartingStarCredits") => new NumericRule(0, 100000, true),
            ("Gameplay", "AiStartingStarCredits") => new NumericRule(0, 100000, true),
            ("Gameplay", "RefineryBotSpawnCount") => new NumericRule(0, 100, true),
            ("Gameplay", "MaxStars") => new NumericRule(1, 10000, true),
            ("Gameplay", "BotSpawnIntervalSeconds") => new NumericRule(0.01f, 60f, false),
            ("Gameplay", "StarSpawnIntervalSeconds") => new NumericRule(0.01f, 10f, false),
            ("Gameplay", "StarSpawnerDeadZoneTiles") => new NumericRule(1, 50, true),
            ("Gameplay", "MinClusterStars") => new NumericRule(0, 99, true),
            ("Gameplay", "MaxClusterStarsExclusive") => new NumericRule(1, 100, true),
            ("Gameplay", "ClusterInnerRadius") => new NumericRule(0f, 2000f, false),
            ("Gameplay", "ClusterOuterRadius") => new NumericRule(0f, 4000f, false),
            ("Units", "BaseMovementSpeed") => new NumericRule(20, 5000, true),
            ("Player", "PlayerSpeedBoostMultiplier") => new NumericRule(1f, 10f, true),
            ("Player", "PlayerVisionRadius") => new NumericRule(50, 1000, true),
            ("Combat", "ArcherTowerRange") => new NumericRule(50, 2000, true),
            ("FogOfWar", "FogSelfHealSeconds") => new NumericRule(0.1f, 600f, false),
            ("Terrain", "WorldWidthInTiles") => new NumericRule(20, 4000, true),
            ("Terrain", "WorldHeightInTiles") => new NumericRule(20, 4000, true),
            ("Terrain", "HealSecondsPerLayer") => new NumericRule(0.01f, 600f, false),
            ("Terrain", "AboveGroundMovementSlowdownMultiplier") => new NumericRule(0f, 1f, false),
            ("Terrain", "BelowGroundMovementSlowdownMultiplier") => new NumericRule(0f, 1f, false),
            ("Terrain", "CraterBiomeSize") => new NumericRule(16, 2000, true),
            ("Terrain", "CraterBiomeIntensity") => new NumericRule(1, 7, true),
            _ => default
        };
        return rule != default;
    }

    public static bool TryValidateNumericText(string section, string key, string text, out float value, out string reason)
    {
        // Outputs start at zero and empty so every early return leaves them defined; after a range
        // or cross-field failure, value still holds the parsed number.
        value = 0f;
        reason = "";

        // Unknown keys fail before the text is looked at.
        if (!TryGetNumericRule(section, key, out NumericRule rule))
        {
            reason = $"No numeric validation rule exists for [{section}] {key}";
            return false;
        }

        if (string.IsNullOrWhiteSpace(text))
        {
            reason = "A value is required";
            return false;
        }

        // Float parsing accepts exponents, so "1e2" reads as 100. NaN and infinity are turned away
        // because any comparison with NaN is false, so NaN would slip past the range test below.
        if (rule.IntegerOnly)
        {
            // NumberStyles.Integer accepts surrounding spaces and a leading sign but no decimal
            // point or exponent, so "12.0" and "1e3" fail for integer-only rules.
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int intValue))
            {
                reason = "Enter a whole number";
                return false;
            }

            // No integer maximum is above 100000, so the conversion to float is exact.
            value = intValue;
        }
        else if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) || float.IsNaN(value) || float.IsInfinity(value))
        {
            reason = "Enter a valid number";
            return false;
        }

        // Both bounds are inclusive: for LogicalWidth, 640 passes and 639 fails with "Valid range:
        // 640 to 7680".
        if (value < rule.Minimum || value > rule.Maximum)
        {
            reason = $"Valid range: {FormatNumber(rule.Minimum)} to {FormatNumber(rule.Maximum)}";
            return false;
        }

        // The cluster checks compare against the values saved in Settings.Current, not against
        // other pending text; with a saved maximum of 10, a minimum of 10 fails and 9 passes.
        if (section == "Gameplay" && key == "MinClusterStars" && value >= Settings.Current.Gameplay.MaxClusterStarsExclusive)
        {
            reason = $"Must be below Maximum Cluster Stars ({Settings.Current.Gameplay.MaxClusterStarsExclusive})";
            return false;
        }

        if (section == "Gameplay" && key == "MaxClusterStarsExclusive" && value <= Settings.Current.Gameplay.MinClusterStars)
        {
            reason = $"Must be above Minimum Cluster Stars ({Settings.Current.Gameplay.MinClusterStars})";
            return false;
        }

        // Equal inner and outer radii are allowed; only a strict overshoot fails.
        if (section == "Gameplay" && key == "ClusterInnerRadius" && value > Settings.Current.Gameplay.ClusterOuterRadius)
        {
            reason = $"Must not exceed Cluster Outer Radius ({Settings.Current.Gameplay.ClusterOuterRadius})";
            return false;
        }

        if (section == "Gameplay" && key == "ClusterOuterRadius" && value < Settings.Current.Gameplay.ClusterInnerRadius)
        {
            reason = $"Must not be below Cluster Inner Radius ({Settings.Current.Gameplay.ClusterInnerRadius})";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Only digits and, for decimal rules, a first '.' are accepted, so signs, exponents and commas
    /// can never be typed even though the parser would take some of them. Unknown keys accept
    /// nothing, and currentText is read only when a '.' is typed for a decimal rule.
    /// </summary>
    public static bool IsAllowedNumericCharacter(string section, string key, char character, string currentText)
    {
        if (!TryGetNumericRule(section, key, out NumericRule rule))
        {
            return false;
        }

        if (character is >= '0' and <= '9')
        {
            return true;
        }

        return !rule.IntegerOnly && character == '.' && !currentText.Contains('.');
    }

    /// <summary>
    /// Rounds parseable text into display form without checking the range; text that does not
    /// parse, and settings outside the four groups below, come back exactly as typed so that
    /// validation can judge them.
    /// </summary>
    public static string NormalizeNumericText(string section, string key, string text)
    {
        if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ||
            float.IsNaN(value) || float.IsInfinity(value))
        {
            return text;
        }

        // A value below the 0.3 minimum is left alone so that rounding cannot lift it into range:
        // 0.25 would otherwise round to 0.3 and pass.
        if (section == "Graphics" && key == "MinHealthBarZoom" && value < 0.3f)
        {
            return text;
        }

        bool isTimerSetting = section == "Gameplay" && key == "BotSpawnIntervalSeconds" ||
                              section == "Gameplay" && key == "StarSpawnIntervalSeconds";
        bool isPercentageSetting = section == "Gameplay" && key == "GameSpeedMultiplier" ||
                                   section == "Camera" && key == "CameraSnapThreshold";
        bool isDecimalSetting = section == "Graphics" && key == "PostFxBrightness" ||
                                section == "Graphics" && key == "MinimapBrightnessBoost" ||
                                section == "Graphics" && key == "MinHealthBarZoom" ||
                                section == "Terrain" && key == "HealSecondsPerLayer" ||
                                section == "Terrain" && key == "AboveGroundMovementSlowdownMultiplier" ||
                                section == "Terrain" && key == "BelowGroundMovementSlowdownMultiplier" ||
                                section == "FogOfWar" && key == "FogSelfHealSeconds";
        bool isIntegerSetting = section == "Units" && key == "BaseMovementSpeed" ||
                                section == "Player" && key == "PlayerSpeedBoostMultiplier" ||
                                section == "Player" && key == "PlayerVisionRadius" ||
                                section == "Combat" && key == "ArcherTowerRange" ||
                                section == "Terrain" && key == "CraterBiomeSize";

        if (isTimerSetting)
        {
            // Values between zero and 0.01 are lifted to the 0.01 minimum, so 0.004 becomes
            // "0.01"; zero and negative values stay below it and then fail validation.
            if (value > 0f && value < 0.01f)
            {
                value = 0.01f;
            }

            if (value < 1f)
            {
                // Every value below one second keeps two decimal places.
                value = MathF.Round(value, 2, MidpointRounding.AwayFromZero);
                // Rounding can reach one, as 0.999 does, and that case is written "1" to match the
                // whole-second format.
                return value >= 1f
                    ? "1"
                    : value.ToString("0.##", CultureInfo.InvariantCulture);
            }

            // Every value of one second and above uses whole seconds only.
            value = MathF.Ceiling(value - 0.5f);
            return value.ToString("0", CultureInfo.InvariantCulture);
        }

        if (isPercentageSetting)
        {
            // Same scheme at one decimal: 0.05 becomes 0.1, 0.34 gives "0.3", 0.96 rounds to 1 and
            // is written "1", and 2.5 gives "2".
            if (value > 0f && value < 0.1f)
            {
                value = 0.1f;
            }

            if (value < 1f)
            {
                value = MathF.Round(value, 1, MidpointRounding.AwayFromZero);
                return value >= 1f
                    ? "1"
                    : value.ToString("0.#", CultureInfo.InvariantCulture);
            }

            value = MathF.Ceiling(value - 0.5f);
            return value.ToString("0", CultureInfo.InvariantCulture);
        }

        if (isDecimalSetting)
        {
            // One decimal with halves rounded away from zero, and the format drops a trailing
            // zero: 1.25 gives "1.3" and 2.0 gives "2".
            // A value in range that one decimal would push below the minimum keeps two decimals.
            float rounded = MathF.Round(value, 1, MidpointRounding.AwayFromZero);
            if (TryGetNumericRule(section, key, out NumericRule rule) && value >= rule.Minimum && rounded < rule.Minimum)
            {
                value = MathF.Round(value, 2, MidpointRounding.AwayFromZero);
                return value.ToString("0.##", CultureInfo.InvariantCulture);
            }

            value = rounded;
            return value.ToString("0.#", CultureInfo.InvariantCulture);
        }

        if (isIntegerSetting)
        {
            // Halves round down here, so 54.5 gives "54".
            value = MathF.Ceiling(value - 0.5f);
            return value.ToString("0", CultureInfo.InvariantCulture);
        }

        return text;
    }

    public static string FormatNumber(float value)
    {
        // Up to four decimals with trailing zeros dropped: 0.01 prints as "0.01" and 7680 as
        // "7680".
        return value.ToString("0.####", CultureInfo.InvariantCulture);
    }
}
