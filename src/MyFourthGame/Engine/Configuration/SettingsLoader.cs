/*
 * Turns a settings INI file into a GameSettings object in two passes. ValidateIni first runs a
 * strict check that stops at the first problem: required sections, required keys, number formats
 * and ranges, cross-field ranges, booleans, enum names and key bindings. Every failure goes
 * through Fail, which records the reason and raises the pop-up flag, and Load then returns factory
 * defaults. Only if that pass succeeds does Load read each value, clamp numbers against the shared
 * SettingsValidation rules, fit the star dead zone to the world size and log the result.
 * SettingsPopupPending and ValidationReason are the shared state a caller reads afterwards, and
 * WriteFactoryDefaults copies the embedded default file to disk.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using MyFourthGame.Engine.Cameras;
using MyFourthGame.Engine.Input;
using MyFourthGame.Engine.Rendering;

namespace MyFourthGame.Engine.Configuration;

/// <summary>
/// Holds no instance state. The two static properties are its only state, and they carry over
/// between calls because no code here resets them.
/// </summary>
public static class SettingsLoader
{

    /// <summary>
    /// Set to true by Fail and by ShowInvalidSettingsPopup. It is raised both when validation
    /// rejects the file and when Load clamps an out-of-range value but still returns the loaded
    /// settings. Only this class can set it, and no code here clears it back to false.
    /// </summary>
    public static bool SettingsPopupPending { get; private set; }

    /// <summary>
    /// Holds the text of the most recent Fail call. Each failure overwrites the one before, so
    /// after several clamps in Load only the last reason remains. It starts empty and is publicly
    /// settable, so a caller can clear it after showing it.
    /// </summary>
    public static string ValidationReason { get; set; } = "";

    /// <summary>
    /// Validation must run before any value is read. The typed reads below rely on ValidateIni
    /// having already rejected missing keys, unparsable numbers, bad booleans, unknown enum names
    /// and invalid or duplicate bindings.
    /// </summary>
    public static GameSettings Load(string path)
    {
        IniFile ini = IniFile.Load(path);

        if (!ValidateIni(ini))
        {
            // The reason is already in ValidationReason, set by Fail inside ValidateIni, and this
            // call only raises the flag again. All of the file's values are dropped in favour of
            // the factory defaults, so good and bad entries are never mixed.
            ShowInvalidSettingsPopup();
            return GameSettingsFactory.CreateDefaults();
        }

        // A fresh GameSettings is filled field by field. Any field not assigned below keeps
        // whatever GameSettings itself initializes it to.
        var settings = new GameSettings();
        
        // Each read passes a literal that IniFile receives as its fallback. Enum reads take their
        // type from that literal, so MenuTheme.GreenGold makes the next line a MenuTheme read,
        // while the FullscreenMode read names its type argument explicitly to the same effect.
        settings.Display.StartFullscreen = ini.GetBool("Display", "StartFullscreen", false);
        settings.Display.MenuTheme = ini.GetEnum("Display", "MenuTheme", MenuTheme.GreenGold);
        settings.Display.FullscreenMode = ini.GetEnum<FullscreenMode>("Display", "FullscreenMode", FullscreenMode.Exclusive);
        // Numeric reads go through ValidateInt or ValidateFloat, which take their range from the
        // SettingsValidation rule for the same section and key. ValidateIni has already
        // range-checked this key with that same rule, so the clamp here normally changes nothing.
        settings.Display.LogicalWidth = ValidateInt("Display", "LogicalWidth", ini.GetInt("Display", "LogicalWidth", 1920), 640, 7680);
        settings.Display.LogicalHeight = ValidateInt("Display", "LogicalHeight", ini.GetInt("Display", "LogicalHeight", 1000), 480, 4320);

        settings.Graphics.PostFxBrightness = ValidateFloat("Graphics", "PostFxBrightness", ini.GetFloat("Graphics", "PostFxBrightness", 1f), 0.1f, 3.0f);
        settings.Graphics.MinimapBrightnessBoost = ValidateFloat("Graphics", "MinimapBrightnessBoost", ini.GetFloat("Graphics", "MinimapBrightnessBoost", 1.5f), 0.1f, 3.0f);
        settings.Graphics.MinimapUpdateRate = ValidateInt("Graphics", "MinimapUpdateRate", ini.GetInt("Graphics", "MinimapUpdateRate", 5), 1, 60);
        settings.Graphics.MinHealthBarZoom = ValidateFloat("Graphics", "MinHealthBarZoom", ini.GetFloat("Graphics", "MinHealthBarZoom", 0.7f), 0.3f, 4f);

        // The Audio keys get no range check in ValidateIni, so this is the first place they meet
        // their rule. For example, a MasterVolume of 1.4 under a 0 to 1 rule is clamped to 1, Fail
        // records the reason and raises the pop-up flag, and loading still continues with the
        // clamped value.
        settings.Audio.MasterVolume = ValidateFloat("Audio", "MasterVolume", ini.GetFloat("Audio", "MasterVolume", 0.8f), 0f, 1f);
        settings.Audio.MusicVolume = ValidateFloat("Audio", "MusicVolume", ini.GetFloat("Audio", "MusicVolume", 0.65f), 0f, 1f);
        settings.Audio.SfxVolume = ValidateFloat("Audio", "SfxVolume", ini.GetFloat("Audio", "SfxVolume", 0.8f), 0f, 1f);
        settings.Audio.UnitVoiceVolume = ValidateFloat("Audio", "UnitVoiceVolume", ini.GetFloat("Audio", "UnitVoiceVolume", 0.75f), 0f, 1f);
        
        settings.Camera.CameraMode = ini.GetEnum("Camera", "CameraMode", CameraMode.SlowReturn);
        settings.Camera.CameraPriority = ini.GetEnum("Camera", "CameraPriority", CameraControlPriority.PlayerMovement);
        settings.Camera.CameraFollow = ini.GetEnum("Camera", "CameraFollow", CameraFollowStyle.DiabloCentered);
        settings.Camera.PreventCameraReturnWhileMinimapHeld = ini.GetBool("Camera", "PreventCameraReturnWhileMinimapHeld", true);
        // EdgeScrollSpeed is not among the required Camera keys, so it is range-checked only here
        // and not in ValidateIni.
        settings.Camera.EdgeScrollSpeed = ValidateFloat("Camera", "EdgeScrollSpeed", ini.GetFloat("Camera", "EdgeScrollSpeed", 4f), 1f, 100f);
        settings.Camera.CameraSnapThreshold = ValidateFloat("Camera", "CameraSnapThreshold", ini.GetFloat("Camera", "CameraSnapThreshold", 3f), 0.5f, 20f);

        // GameSpeedMultiplier is also not a required key, so its only check is this clamp. The
        // clamped value is then rounded to one decimal place with midpoints away from zero: 1.25
        // becomes 1.3, and 10 stays 10.
        settings.Gameplay.GameSpeedMultiplier = MathF.Round(ValidateFloat("Gameplay", "GameSpeedMultiplier", ini.GetFloat("Gameplay", "GameSpeedMultiplier", 10f), 0.1f, 20f), 1, MidpointRounding.AwayFromZero);
        settings.Gameplay.MaxBots = ValidateInt("Gameplay", "MaxBots", ini.GetInt("Gameplay", "MaxBots", 40), 0, 10000);
        settings.Gameplay.PlayerStartingStarCredits = ValidateInt("Gameplay", "PlayerStartingStarCredits", ini.GetInt("Gameplay", "PlayerStartingStarCredits", 100), 0, 100000);
        settings.Gameplay.AiStartingStarCredits = ValidateInt("Gameplay", "AiStartingStarCredits", ini.GetInt("Gameplay", "AiStartingStarCredits", 100), 0, 100000);
        settings.Gameplay.MaxStars = ValidateInt("Gameplay", "MaxStars", ini.GetInt("Gameplay", "MaxStars", 120), 1, 10000);
        settings.Gameplay.BotSpawnIntervalSeconds = ValidateFloat("Gameplay", "BotSpawnIntervalSeconds", ini.GetFloat("Gameplay", "BotSpawnIntervalSeconds", 1f), .01f, 60f);
        settings.Gameplay.RefineryBotSpawnCount = ValidateInt("Gameplay", "RefineryBotSpawnCount", ini.GetInt("Gameplay", "RefineryBotSpawnCount", 0), 0, 100);
        settings.Gameplay.StarSpawnIntervalSeconds = ValidateFloat("Gameplay", "StarSpawnIntervalSeconds", ini.GetFloat("Gameplay", "StarSpawnIntervalSeconds", .06f), 0.01f, 10f);
        settings.Gameplay.StarSpawnerDeadZoneTiles = ValidateInt("Gameplay", "StarSpawnerDeadZoneTiles", ini.GetInt("Gameplay", "StarSpawnerDeadZoneTiles", 2), 1, 50);
        // The clamp cannot put these two counts out of order. ValidateIni has already refused any
        // file where MaxClusterStarsExclusive is not above MinClusterStars, and it makes the
        // matching check for the two radii below.
        settings.Gameplay.MinClusterStars = ValidateInt("Gameplay", "MinClusterStars", ini.GetInt("Gameplay", "MinClusterStars", 6), 0, 99);
        settings.Gameplay.MaxClusterStarsExclusive = ValidateInt("Gameplay", "MaxClusterStarsExclusive", ini.GetInt("Gameplay", "MaxClusterStarsExclusive", 12), 1, 100);
        settings.Gameplay.ClusterInnerRadius = ValidateFloat("Gameplay", "ClusterInnerRadius", ini.GetFloat("Gameplay", "ClusterInnerRadius", 30f), 0f, 2000f);
        settings.Gameplay.ClusterOuterRadius = ValidateFloat("Gameplay", "ClusterOuterRadius", ini.GetFloat("Gameplay", "ClusterOuterRadius", 150f), 0f, 4000f);
        settings.Gameplay.HarvestersReturnToPreviousField = ini.GetBool("Gameplay", "HarvestersReturnToPreviousField", true);
        
        settings.Units.BaseMovementSpeed = ValidateFloat("Units", "BaseMovementSpeed", ini.GetFloat("Units", "BaseMovementSpeed", 100f), 20, 5000f);

        settings.Player.PlayerSpeedBoostMultiplier = ValidateFloat("Player", "PlayerSpeedBoostMultiplier", ini.GetFloat("Player", "PlayerSpeedBoostMultiplier", 3f), 1f, 10f);
        settings.Player.PlayerVisionRadius = ValidateFloat("Player", "PlayerVisionRadius", ini.GetFloat("Player", "PlayerVisionRadius", 200f), 50f, 1000f);

        settings.Combat.ArcherTowerRange = ValidateFloat("Combat", "ArcherTowerRange", ini.GetFloat("Combat", "ArcherTowerRange", 500f), 50f, 2000f);
        settings.Combat.FriendlyFireEnabled = ini.GetBool("Combat", "FriendlyFireEnabled", true);

        settings.FogOfWar.FogMode = ini.GetEnum("FogOfWar", "FogMode", FogOfWarMode.Shroud);
        settings.FogOfWar.FogSelfHealSeconds = ValidateFloat("FogOfWar", "FogSelfHealSeconds", ini.GetFloat("FogOfWar", "FogSelfHealSeconds", 10f), 0.1f, 600f);

        settings.Terrain.WorldWidthInTiles = ValidateInt("Terrain", "WorldWidthInTiles", ini.GetInt("Terrain", "WorldWidthInTiles", 700), 20, 4000);
        settings.Terrain.WorldHeightInTiles = ValidateInt("Terrain", "WorldHeightInTiles", ini.GetInt("Terrain", "WorldHeightInTiles", 700), 20, 4000);
        settings.Terrain.HealSecondsPerLayer = ValidateFloat("Terrain", "HealSecondsPerLayer", ini.GetFloat("Terrain", "HealSecondsPerLayer", 30f), 0.01f, 600f);
        settings.Terrain.AboveGroundMovementSlowdownMultiplier = ValidateFloat("Terrain", "AboveGroundMovementSlowdownMultiplier", ini.GetFloat("Terrain", "AboveGroundMovementSlowdownMultiplier", 0.6f), 0f, 1f);
        settings.Terrain.BelowGroundMovementSlowdownMultiplier = ValidateFloat("Terrain", "BelowGroundMovementSlowdownMultiplier", ini.GetFloat("Terrain", "BelowGroundMovementSlowdownMultiplier", 0.8f), 0f, 1f);
        settings.Terrain.CraterBiomeSize = ValidateFloat("Terrain", "CraterBiomeSize", ini.GetFloat("Terrain", "CraterBiomeSize", 600f), 16f, 2000f);
        settings.Terrain.CraterBiomeIntensity = ValidateInt("Terrain", "CraterBiomeIntensity", ini.GetInt("Terrain", "CraterBiomeIntensity", 7), 1, 7);

        settings.Debug.DebugDrawChunks = ini.GetBool("Debug", "DebugDrawChunks", true);
        settings.Debug.DebugDrawLOS = ini.GetBool("Debug", "DebugDrawLOS", true);
        settings.Debug.ShowCollisionBounds = ini.GetBool("Debug", "ShowCollisionBounds", false);

        // Binding strings are copied exactly as written, and no parsing happens here. ValidateIni
        // has already checked that each one names a KeyCode member or one of the five mouse
        // buttons, and that no two bindings share a value.
        KeyBindingSettings kb = settings.KeyBindings;
        kb.MoveUp            = ini.Get("KeyBindings", "MoveUp", "W");
        kb.MoveDown          = ini.Get("KeyBindings", "MoveDown", "S");
        kb.MoveLeft          = ini.Get("KeyBindings", "MoveLeft", "A");
        kb.MoveRight         = ini.Get("KeyBindings", "MoveRight", "D");
        kb.SpeedBoost        = ini.Get("KeyBindings", "SpeedBoost", "LeftShift");
        kb.FreezeBots        = ini.Get("KeyBindings", "FreezeBots", "Space");
        kb.MeleeKill         = ini.Get("KeyBindings", "MeleeKill", "K");
        kb.DestroyTerrain = ini.Get("KeyBindings", "DestroyTerrain", "MouseLeft");
        kb.DropBomb          = ini.Get("KeyBindings", "DropBomb", "MouseRight");
        kb.ToggleHUD         = ini.Get("KeyBindings", "ToggleHUD", "F4");
        kb.ToggleMapEditor   = ini.Get("KeyBindings", "ToggleMapEditor", "F12");
        kb.CameraModeCentered = ini.Get("KeyBindings", "CameraModeCentered", "F5");
        kb.CameraModeFreeRoam = ini.Get("KeyBindings", "CameraModeFreeRoam", "F6");
        kb.FogCycle          = ini.Get("KeyBindings", "FogCycle", "F7");
        kb.FogToggle         = ini.Get("KeyBindings", "FogToggle", "F8");
        kb.ToggleFPS          = ini.Get("KeyBindings", "ToggleFPS", "F11");
        kb.PauseGame         = ini.Get("KeyBindings", "PauseGame", "Escape");

        // The star spawner dead zone is capped at half the shorter world side, with a floor of 1.
        // This step must come after both the gameplay and terrain values are loaded. For a 40 by
        // 700 world, the shorter side is 40 and half of it is 20, so a configured 30 becomes 20
        // while 2 stays 2. Unlike the numeric clamps, this cap is silent and does not call Fail.
        int safeDeadZone = settings.Gameplay.StarSpawnerDeadZoneTiles;
        int maxSafeDeadZone = System.Math.Max(1, System.Math.Min(settings.Terrain.WorldWidthInTiles, settings.Terrain.WorldHeightInTiles) / 2);
        if (safeDeadZone > maxSafeDeadZone)
            safeDeadZone = maxSafeDeadZone;
        settings.Gameplay.StarSpawnerDeadZoneTiles = safeDeadZone;

        // Logging runs only on the success path. It prints the values after clamping, rounding and
        // the dead-zone cap, so it shows what the game will use rather than the raw text of the
        // file.
        Console.WriteLine("[SettingsLoader] Loading...");
        Console.WriteLine($"[SettingsLoader] Successfully loaded settings.ini");
        
        Console.WriteLine("[SettingsLoader] [Display]");
        Console.WriteLine($"[SettingsLoader] MenuTheme={settings.Display.MenuTheme}");
        Console.WriteLine($"[SettingsLoader] FullscreenMode={settings.Display.FullscreenMode}");
        Console.WriteLine($"[SettingsLoader] StartFullscreen={settings.Display.StartFullscreen}");
        Console.WriteLine($"[SettingsLoader] LogicalWidth={settings.Display.LogicalWidth}");
        Console.WriteLine($"[SettingsLoader] LogicalHeight={settings.Display.LogicalHeight}");

        Console.WriteLine("[SettingsLoader] [Graphics]");
        Console.WriteLine($"[SettingsLoader] PostFxBrightness={settings.Graphics.PostFxBrightness}");
        Console.WriteLine($"[SettingsLoader] MinimapBrightnessBoost={settings.Graphics.MinimapBrightnessBoost}");
        Console.WriteLine($"[SettingsLoader] MinimapUpdateRate={settings.Graphics.MinimapUpdateRate}");
        Console.WriteLine($"[SettingsLoader] MinHealthBarZoom={settings.Graphics.MinHealthBarZoom}");
        
        Console.WriteLine("[SettingsLoader] [Camera]");
        Console.WriteLine($"[SettingsLoader] CameraMode={settings.Camera.CameraMode}");
        Console.WriteLine($"[SettingsLoader] CameraPriority={settings.Camera.CameraPriority}");
        Console.WriteLine($"[SettingsLoader] CameraFollow={settings.Camera.CameraFollow}");
        Console.WriteLine($"[SettingsLoader] PreventCameraReturnWhileMinimapHeld={settings.Camera.PreventCameraReturnWhileMinimapHeld}");
        Console.WriteLine($"[SettingsLoader] EdgeScrollSpeed={settings.Camera.EdgeScrollSpeed}");
        Console.WriteLine($"[SettingsLoader] CameraSnapThreshold={settings.Camera.CameraSnapThreshold}");

        Console.WriteLine("[SettingsLoader] [Gameplay]");
        Console.WriteLine($"[SettingsLoader] GameSpeedMultiplier={settings.Gameplay.GameSpeedMultiplier}");
        Console.WriteLine($"[SettingsLoader] MaxBots={settings.Gameplay.MaxBots}");
        Console.WriteLine($"[SettingsLoader] PlayerStartingStarCredits={settings.Gameplay.PlayerStartingStarCredits}");
        Console.WriteLine($"[SettingsLoader] AiStartingStarCredits={settings.Gameplay.AiStartingStarCredits}");
        Console.WriteLine($"[SettingsLoader] MaxStars={settings.Gameplay.MaxStars}");
        Console.WriteLine($"[SettingsLoader] BotSpawnIntervalSeconds={settings.Gameplay.BotSpawnIntervalSeconds}");
        Console.WriteLine($"[SettingsLoader] RefineryBotSpawnCount={settings.Gameplay.RefineryBotSpawnCount}");
        Console.WriteLine($"[SettingsLoader] StarSpawnIntervalSeconds={settings.Gameplay.StarSpawnIntervalSeconds}");
        Console.WriteLine($"[SettingsLoader] StarSpawnerDeadZoneTiles={settings.Gameplay.StarSpawnerDeadZoneTiles}");
        Console.WriteLine($"[SettingsLoader] MinClusterStars={settings.Gameplay.MinClusterStars}");
        Console.WriteLine($"[SettingsLoader] MaxClusterStarsExclusive={settings.Gameplay.MaxClusterStarsExclusive}");
        Console.WriteLine($"[SettingsLoader] ClusterInnerRadius={settings.Gameplay.ClusterInnerRadius}");
        Console.WriteLine($"[SettingsLoader] ClusterOuterRadius={settings.Gameplay.ClusterOuterRadius}");
        Console.WriteLine($"[SettingsLoader] HarvestersReturnToPreviousField={settings.Gameplay.HarvestersReturnToPreviousField}");
        
        Console.WriteLine("[SettingsLoader] [Terrain]");
        Console.WriteLine($"[SettingsLoader] WorldWidthInTiles={settings.Terrain.WorldWidthInTiles}");
        Console.WriteLine($"[SettingsLoader] WorldHeightInTiles={settings.Terrain.WorldHeightInTiles}");
        // Width is widened to long before the multiply. The default 700 by 700 gives 490,000, and
        // the N0 format adds group separators in the current culture's style.
        long terrainTiles = (long)settings.Terrain.WorldWidthInTiles * settings.Terrain.WorldHeightInTiles;
        Console.WriteLine($"[SettingsLoader] WorldTiles={terrainTiles:N0}");
        Console.WriteLine($"[SettingsLoader] HealSecondsPerLayer={settings.Terrain.HealSecondsPerLayer}");
        Console.WriteLine($"[SettingsLoader] AboveGroundMovementSlowdownMultiplier={settings.Terrain.AboveGroundMovementSlowdownMultiplier}");
        Console.WriteLine($"[SettingsLoader] BelowGroundMovementSlowdownMultiplier={settings.Terrain.BelowGroundMovementSlowdownMultiplier}");
        Console.WriteLine($"[SettingsLoader] CraterBiomeSize={settings.Terrain.CraterBiomeSize}");
        Console.WriteLine($"[SettingsLoader] CraterBiomeIntensity={settings.Terrain.CraterBiomeIntensity}");
        
        Console.WriteLine("[SettingsLoader] [Units]");
        Console.WriteLine($"[SettingsLoader] BaseMovementSpeed={settings.Units.BaseMovementSpeed}");
        
        Console.WriteLine("[SettingsLoader] [Player]");
        Console.WriteLine($"[SettingsLoader] PlayerSpeedBoostMultiplier={settings.Player.PlayerSpeedBoostMultiplier}");
        Console.WriteLine($"[SettingsLoader] PlayerVisionRadius={settings.Player.PlayerVisionRadius}");
        
        Console.WriteLine("[SettingsLoader] [Combat]");
        Console.WriteLine($"[SettingsLoader] ArcherTowerRange={settings.Combat.ArcherTowerRange}");
        Console.WriteLine($"[SettingsLoader] FriendlyFireEnabled={settings.Combat.FriendlyFireEnabled}");
        
        Console.WriteLine("[SettingsLoader] [FogOfWar]");
        Console.WriteLine($"[SettingsLoader] FogMode={settings.FogOfWar.FogMode}");
        Console.WriteLine($"[SettingsLoader] FogSelfHealSeconds={settings.FogOfWar.FogSelfHealSeconds}");
        
        Console.WriteLine("[SettingsLoader] [Debug]");
        Console.WriteLine($"[SettingsLoader] DebugDrawChunks={settings.Debug.DebugDrawChunks}");
        Console.WriteLine($"[SettingsLoader] DebugDrawLOS={settings.Debug.DebugDrawLOS}");
        Console.WriteLine($"[SettingsLoader] ShowCollisionBounds={settings.Debug.ShowCollisionBounds}");
        
        Console.WriteLine("[SettingsLoader] [KeyBindings]");
        Console.WriteLine("[KEYBIND] Loading...");
        Console.WriteLine("[KEYBIND] MoveUp=" + kb.MoveUp);
        Console.WriteLine("[KEYBIND] MoveDown=" + kb.MoveDown);
        Console.WriteLine("[KEYBIND] MoveLeft=" + kb.MoveLeft);
        Console.WriteLine("[KEYBIND] MoveRight=" + kb.MoveRight);
        // Click to move, building-placement cancel and drag snapping are printed as fixed strings
        // rather than read from KeyBindingSettings, and they are not among the required
        // KeyBindings keys.
        Console.WriteLine("[KEYBIND] Click to move=" + "MouseLeft");
        Console.WriteLine("[KEYBIND] SpeedBoost=" + kb.SpeedBoost);
        Console.WriteLine("[KEYBIND] FreezeBots=" + kb.FreezeBots);
        Console.WriteLine("[KEYBIND] MeleeKill=" + kb.MeleeKill);
        Console.WriteLine("[KEYBIND] DestroyTerrain=" + kb.DestroyTerrain);
        Console.WriteLine("[KEYBIND] DropBomb=" + kb.DropBomb);
        Console.WriteLine("[KEYBIND] CancelBuildingPlacement=" + "MouseRight");
        Console.WriteLine("[KEYBIND] DraggingSnapToGrid=" + "LeftShift");
        Console.WriteLine("[KEYBIND] ToggleHUD=" + kb.ToggleHUD);
        Console.WriteLine("[KEYBIND] ToggleMapEditor=" + kb.ToggleMapEditor);
        Console.WriteLine("[KEYBIND] CameraModeCentered=" + kb.CameraModeCentered);
        Console.WriteLine("[KEYBIND] CameraModeFreeRoam=" + kb.CameraModeFreeRoam);
        Console.WriteLine("[KEYBIND] FogCycle=" + kb.FogCycle);
        Console.WriteLine("[KEYBIND] FogToggle=" + kb.FogToggle);
        Console.WriteLine("[KEYBIND] ToggleFPS=" + kb.ToggleFPS);
        Console.WriteLine("[KEYBIND] PauseGame=" + kb.PauseGame);
        
        Console.WriteLine("[SettingsLoader] Finished loading settings.ini");
        
        // This path returns the loaded settings even when a clamp above called Fail. A set
        // SettingsPopupPending therefore does not by itself mean that defaults were used.
        return settings;
    }

    private static bool HasSection(IniFile ini, string section)
        => ini.HasSection(section);

    /// <summary>
    /// A key counts as present only when IniFile returns something other than the null fallback. If
    /// a blank value comes back as an empty string, the key counts as present and is left for the
    /// format checks to reject.
    /// </summary>
    private static bool HasKey(IniFile ini, string section, string key)
        => ini.Get(section, key, null) != null;
    /// <summary>
    /// Returns the unparsed text, or null when the key is absent. Inside ValidateIni it is called
    /// only after the required-key pass, so those callers receive strings that are not null.
    /// </summary>
    private static string GetRaw(IniFile ini, string section, string key)
        => ini.Get(section, key, null);

    /// <summary>
    /// The bounds come from SettingsValidation.TryGetNumericRule for this section and key, and when
    /// no rule exists the value passes through unchanged. When the value is out of range, Fail
    /// records a message with the rule's formatted limits, and the value is clamped to the rule's
    /// bounds cast to int. Under a 640 to 7680 rule, 500 returns 640 and 9000 returns 7680.
    /// </summary>
    private static int ValidateInt(string section, string key, int value, int min, int max)
    {
        if (!SettingsValidation.TryGetNumericRule(section, key, out SettingsValidation.NumericRule rule))
            return value;

        // Both tests are strict, so a value exactly on a bound passes without a message.
        if (value < rule.Minimum || value > rule.Maximum)
        {
            Fail($"Invalid value: [{section}] {key} must be between {SettingsValidation.FormatNumber(rule.Minimum)} and {SettingsValidation.FormatNumber(rule.Maximum)}");
            return System.Math.Clamp(value, (int)rule.Minimum, (int)rule.Maximum);
        }

        return value;
    }

    /// <summary>
    /// Works the same way as ValidateInt but for floats, with the rule's bounds cast to float
    /// before clamping. For example, 0.05 under a 0.1 to 3 rule returns 0.1 and records a failure
    /// reason.
    /// </summary>
    private static float ValidateFloat(string section, string key, float value, float min, float max)
    {
        if (!SettingsValidation.TryGetNumericRule(section, key, out SettingsValidation.NumericRule rule))
            return value;

        if (value < rule.Minimum || value > rule.Maximum)
        {
            Fail($"Invalid value: [{section}] {key} must be between {SettingsValidation.FormatNumber(rule.Minimum)} and {SettingsValidation.FormatNumber(rule.Maximum)}");
            return System.Math.Clamp(value, (float)rule.Minimum, (float)rule.Maximum);
        }

        return value;
    }

    /// <summary>
    /// Single failure sink for both passes: it logs, raises the pop-up flag and overwrites
    /// ValidationReason. It does not stop anything itself. ValidateIni returns false after each
    /// call, whereas Load's clamping helpers carry on.
    /// </summary>
    private static void Fail(string reason)
    {
        Console.WriteLine("[SettingsLoader] INI validation failed: " + reason);
        SettingsPopupPending = true;
        ValidationReason = reason;
    }

    // ─── STRICT VALIDATION ─────────────────────────────────────────
    private static bool ValidateIni(IniFile ini)
    {
        // Accepts only the words true and false, in any letter case, so values such as 1, yes or
        // on are rejected. It assumes a value that is not null, which holds because every boolean
        // key was confirmed present first.
        bool ValidateBool(string value)
            => value.Equals("true", StringComparison.OrdinalIgnoreCase)
            || value.Equals("false", StringComparison.OrdinalIgnoreCase);

        bool IsValidKey(string key)
        {
            // Matching ignores case. Enum.TryParse also accepts numeric text, so a digit string
            // passes as a key code.
            if (Enum.TryParse(typeof(KeyCode), key, true, out _))
                return true;

            // Lowercasing lets MouseLeft, mouseleft and MOUSELEFT all match the same mouse button
            // name.
            string lower = key.ToLowerInvariant();
            return lower == "mouseleft"
                || lower == "mouseright"
                || lower == "mousemiddle"
                || lower == "mousex1"
                || lower == "mousex2";
        }

        // Sections are checked before keys, so a section that is wholly absent is reported as a
        // missing section rather than as its first missing key.
        string[] requiredSections =
        {
            "Display", "Graphics", "Camera", "Gameplay",
            "Player", "Units", "Combat", "FogOfWar",
            "Terrain", "Debug", "KeyBindings"
        };

        // Stops at the first missing section. ValidationReason holds one message, so later
        // problems only surface once this one is corrected.
        foreach (var s in requiredSections)
        {
            if (!HasSection(ini, s))
            {
                Fail("Missing section: " + s);
                return false;
            }
        }

        // Required keys for each section. The KeyBindings list also serves as the set of bindings
        // that are validated and checked for duplicates at the end. Keys that Load reads but that
        // are not listed here, such as EdgeScrollSpeed and GameSpeedMultiplier, are not demanded
        // by this pass.
        var requiredKeys = new Dictionary<string, string[]>
        {
            ["Display"] =
            [
                "MenuTheme", "FullscreenMode", "StartFullscreen",
                "LogicalWidth", "LogicalHeight"
            ],

            ["Graphics"] =
            [
                "PostFxBrightness", "MinimapBrightnessBoost", "MinimapUpdateRate",
                "MinHealthBarZoom"
            ],

            ["Audio"] =
            [
                "MasterVolume", "MusicVolume", "SfxVolume", "UnitVoiceVolume"
            ],

            ["Camera"] =
            [
                "CameraMode", "CameraPriority", "CameraFollow",
                "PreventCameraReturnWhileMinimapHeld",
                "CameraSnapThreshold"
            ],

            ["Gameplay"] =
            [
                "MaxBots", "PlayerStartingStarCredits", "AiStartingStarCredits", "MaxStars",
                "BotSpawnIntervalSeconds", "RefineryBotSpawnCount", "StarSpawnIntervalSeconds", "StarSpawnerDeadZoneTiles",
                "MinClusterStars", "MaxClusterStarsExclusive", "ClusterInnerRadius", "ClusterOuterRadius",
                "HarvestersReturnToPreviousField"
            ],

            ["Units"] = ["BaseMovementSpeed"],

            ["Player"] = ["PlayerSpeedBoostMultiplier", "PlayerVisionRadius"],

            ["Combat"] = ["ArcherTowerRange", "FriendlyFireEnabled"],

            ["FogOfWar"] = ["FogMode", "FogSelfHealSeconds"],

            ["Terrain"] =
            [
                "WorldWidthInTiles", "WorldHeightInTiles", "HealSecondsPerLayer",
                "AboveGroundMovementSlowdownMultiplier",
                "BelowGroundMovementSlowdownMultiplier",
                "CraterBiomeSize", "CraterBiomeIntensity"
            ],

            ["Debug"] = ["DebugDrawChunks", "DebugDrawLOS", "ShowCollisionBounds"],

            ["KeyBindings"] =
            [
                "MoveUp", "MoveDown", "MoveLeft", "MoveRight",
                "SpeedBoost", "FreezeBots", "MeleeKill",
                "DestroyTerrain", "DropBomb",
                "ToggleHUD", "ToggleMapEditor",
                "CameraModeCentered", "CameraModeFreeRoam",
                "FogCycle", "FogToggle", "ToggleFPS", "PauseGame"
            ]
        };

        // Every listed key must be present before any value is parsed. The format checks below
        // call GetRaw and parse its result without checking for null.
        foreach (var pair in requiredKeys)
        {
            string section = pair.Key;
            foreach (var key in pair.Value)
            {
                if (!HasKey(ini, section, key))
                {
                    Fail("Missing key: [" + section + "] " + key);
                    return false;
                }
            }
        }

        // Integer/float validation
        if (!ValidateIniInt("Display", "LogicalWidth", 640, 7680, ref ini)) return false;
        // Each numeric check parses the raw text first, then applies the SettingsValidation rule
        // for that key, and the first failure ends validation. Floats use the invariant culture,
        // so 0.5 parses and 0,5 does not. The cross-field checks are placed after both of the
        // fields they involve have passed.
        if (!ValidateIniInt("Display", "LogicalHeight", 480, 4320, ref ini)) return false;
        if (!ValidateIniFloat("Graphics", "PostFxBrightness", 0.1f, 3f, ref ini)) return false;
        if (!ValidateIniFloat("Graphics", "MinimapBrightnessBoost", 0.1f, 3f, ref ini)) return false;
        if (!ValidateIniInt("Graphics", "MinimapUpdateRate", 1, 60, ref ini)) return false;
        if (!ValidateIniFloat("Graphics", "MinHealthBarZoom", 0.3f, 4f, ref ini)) return false;
        if (!ValidateIniFloat("Camera", "CameraSnapThreshold", .5f, 20f, ref ini)) return false;
        if (!ValidateIniInt("Gameplay", "MaxBots", 0, 10000, ref ini)) return false;
        if (!ValidateIniInt("Gameplay", "PlayerStartingStarCredits", 0, 100000, ref ini)) return false;
        if (!ValidateIniInt("Gameplay", "AiStartingStarCredits", 0, 100000, ref ini)) return false;
        if (!ValidateIniInt("Gameplay", "MaxStars", 1, 10000, ref ini)) return false;
        if (!ValidateIniFloat("Gameplay", "BotSpawnIntervalSeconds", 0.01f, 60f, ref ini)) return false;
        if (!ValidateIniInt("Gameplay", "RefineryBotSpawnCount", 0, 100, ref ini)) return false;
        if (!ValidateIniFloat("Gameplay", "StarSpawnIntervalSeconds", 0.01f, 10f, ref ini)) return false;
        if (!ValidateIniInt("Gameplay", "StarSpawnerDeadZoneTiles", 1, 50, ref ini)) return false;
        if (!ValidateIniInt("Gameplay", "MinClusterStars", 0, 99, ref ini)) return false;
        if (!ValidateIniInt("Gameplay", "MaxClusterStarsExclusive", 1, 100, ref ini)) return false;
        // int.Parse cannot throw here. Both keys just passed int.TryParse in ValidateIniInt with
        // the same culture handling, and the range rules kept them within int.
        int minClusterStars = int.Parse(GetRaw(ini, "Gameplay", "MinClusterStars"));
        int maxClusterStarsExclusive = int.Parse(GetRaw(ini, "Gameplay", "MaxClusterStarsExclusive"));
        // Equal values are rejected too: Min 6 with MaxExclusive 6 fails, while 6 with 12 passes.
        if (maxClusterStarsExclusive <= minClusterStars)
        {
            Fail($"Invalid cluster-star range: [Gameplay] MaxClusterStarsExclusive ({maxClusterStarsExclusive}) must be greater than MinClusterStars ({minClusterStars})");
            return false;
        }
        if (!ValidateIniFloat("Gameplay", "ClusterInnerRadius", 0f, 2000f, ref ini)) return false;
        if (!ValidateIniFloat("Gameplay", "ClusterOuterRadius", 0f, 4000f, ref ini)) return false;
        // Parsed with the invariant culture to match ValidateIniFloat, so these Parse calls see
        // text that has already passed the same TryParse.
        float innerRadius = float.Parse(GetRaw(ini, "Gameplay", "ClusterInnerRadius"), System.Globalization.CultureInfo.InvariantCulture);
        float outerRadius = float.Parse(GetRaw(ini, "Gameplay", "ClusterOuterRadius"), System.Globalization.CultureInfo.InvariantCulture);
        // Unlike the star counts, equal radii are allowed: inner 30 with outer 30 passes, while
        // inner 150 with outer 30 fails.
        if (outerRadius < innerRadius)
        {
            Fail($"Invalid cluster radius range: [Gameplay] ClusterOuterRadius ({outerRadius}) must be greater than or equal to ClusterInnerRadius ({innerRadius})");
            return false;
        }
        if (!ValidateIniFloat("Units", "BaseMovementSpeed", 20, 5000f, ref ini)) return false;
        if (!ValidateIniFloat("Player", "PlayerSpeedBoostMultiplier", 1f, 10f, ref ini)) return false;
        if (!ValidateIniFloat("Player", "PlayerVisionRadius", 50f, 1000f, ref ini)) return false;
        if (!ValidateIniFloat("Combat", "ArcherTowerRange", 50f, 2000f, ref ini)) return false;
        if (!ValidateIniFloat("FogOfWar", "FogSelfHealSeconds", 0.1f, 600f, ref ini)) return false;
        if (!ValidateIniInt("Terrain", "WorldWidthInTiles", 20, 4000, ref ini)) return false;
        if (!ValidateIniInt("Terrain", "WorldHeightInTiles", 20, 4000, ref ini)) return false;
        if (!ValidateIniFloat("Terrain", "HealSecondsPerLayer", 0.01f, 600f, ref ini)) return false;
        if (!ValidateIniFloat("Terrain", "AboveGroundMovementSlowdownMultiplier", 0f, 1f, ref ini)) return false;
        if (!ValidateIniFloat("Terrain", "BelowGroundMovementSlowdownMultiplier", 0f, 1f, ref ini)) return false;
        if (!ValidateIniFloat("Terrain", "CraterBiomeSize", 16f, 2000f, ref ini)) return false;
        if (!ValidateIniInt("Terrain", "CraterBiomeIntensity", 1, 7, ref ini)) return false;

        // Boolean validation
        if (!ValidateBool(GetRaw(ini, "Display", "StartFullscreen")))
        { Fail("Invalid bool: [Display] StartFullscreen"); return false; }
        // Boolean checks run after every numeric check. When a file has both a bad number and a
        // bad boolean, the number is the one reported.
        if (!ValidateBool(GetRaw(ini, "Camera", "PreventCameraReturnWhileMinimapHeld")))
        { Fail("Invalid bool: [Camera] PreventCameraReturnWhileMinimapHeld"); return false; }
        if (!ValidateBool(GetRaw(ini, "Combat", "FriendlyFireEnabled")))
        { Fail("Invalid bool: [Combat] FriendlyFireEnabled"); return false; }
        if (!ValidateBool(GetRaw(ini, "Debug", "DebugDrawChunks")))
        { Fail("Invalid bool: [Debug] DebugDrawChunks"); return false; }
        if (!ValidateBool(GetRaw(ini, "Debug", "DebugDrawLOS")))
        { Fail("Invalid bool: [Debug] DebugDrawLOS"); return false; }
        if (!ValidateBool(GetRaw(ini, "Gameplay", "HarvestersReturnToPreviousField")))
        { Fail("Invalid bool: [Gameplay] HarvestersReturnToPreviousField"); return false; }
        if (!ValidateBool(GetRaw(ini, "Debug", "ShowCollisionBounds")))
        { Fail("Invalid bool: [Debug] ShowCollisionBounds"); return false; }

        // Enum validation
        if (!ValidateIniEnum<MenuTheme>("Display", "MenuTheme", ref ini))
        { Fail("Invalid enum: [Display] MenuTheme"); return false; }
        // Enum names match ignoring case, and Enum.TryParse also accepts numeric text, so an
        // integer string passes these checks. Each message is written here, because
        // ValidateIniEnum only reports success or failure.
        if (!ValidateIniEnum<FullscreenMode>("Display", "FullscreenMode", ref ini))
        { Fail("Invalid enum: [Display] FullscreenMode"); return false; }
        if (!ValidateIniEnum<CameraMode>("Camera", "CameraMode", ref ini))
        { Fail("Invalid enum: [Camera] CameraMode"); return false; }
        if (!ValidateIniEnum<CameraControlPriority>("Camera", "CameraPriority", ref ini))
        { Fail("Invalid enum: [Camera] CameraPriority"); return false; }
        if (!ValidateIniEnum<CameraFollowStyle>("Camera", "CameraFollow", ref ini))
        { Fail("Invalid enum: [Camera] CameraFollow"); return false; }
        if (!ValidateIniEnum<FogOfWarMode>("FogOfWar", "FogMode", ref ini))
        { Fail("Invalid enum: [FogOfWar] FogMode"); return false; }

        // KeyBinding validation
        string[] kbKeys = requiredKeys["KeyBindings"];
        // Every configurable binding must be recognised, and the message includes the offending
        // text, for example Invalid keybinding: [KeyBindings] MoveUp = Foo.
        foreach (var k in kbKeys)
        {
            string val = GetRaw(ini, "KeyBindings", k);
            if (!IsValidKey(val))
            { Fail("Invalid keybinding: [KeyBindings] " + k + " = " + val); return false; }
        }

        // Duplicate keybind detection
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Duplicates are found with a case-insensitive set, walked in KeyBindings list order, so
        // the failure names the value of the later binding. For example, MoveUp=W with MeleeKill=w
        // fails as Duplicate keybinding: w. This loop runs only after every binding has proved
        // valid.
        foreach (var k in kbKeys)
        {
            string val = GetRaw(ini, "KeyBindings", k);
            if (seen.Contains(val))
            { Fail("Duplicate keybinding: " + val); return false; }
            seen.Add(val);
        }

        // Reaching this line means no check in this pass called Fail.
        return true;
    }
    // ────────────────────────────────────────────────────────────────

    private static void ShowInvalidSettingsPopup()
    {
        // Only raises the flag. The reason text was already stored by the Fail call that made
        // ValidateIni return false.
        SettingsPopupPending = true;
    }

    /// <summary>
    /// Copies the embedded default INI to path as text and replaces any file already there. It does
    /// not validate the embedded content and does not touch SettingsPopupPending or
    /// ValidationReason.
    /// </summary>
    public static void WriteFactoryDefaults(string path)
    {
        // GetManifestResourceStream returns null when no embedded resource has exactly this name,
        // and the StreamReader constructor then throws ArgumentNullException. The string must
        // therefore match the resource's manifest name.
        using (var stream = typeof(SettingsLoader).Assembly.GetManifestResourceStream("MyFourthGame.Resources.Defaults.settings.ini"))
        using (var reader = new StreamReader(stream))
        {
            string content = reader.ReadToEnd();
            File.WriteAllText(path, content);
        }
    }

    /// <summary>
    /// Strict counterpart of ValidateInt for the validation pass: it fails instead of clamping.
    /// Parsing is checked first, so text such as 12.5 is reported as an invalid integer before any
    /// range is considered. When no SettingsValidation rule exists, any parsable integer passes.
    /// </summary>
    private static bool ValidateIniInt(string section, string key, int min, int max, ref IniFile ini)
    {
        string raw = GetRaw(ini, section, key);
        if (!int.TryParse(raw, out int value))
        {
            Fail($"Invalid integer: [{section}] {key} = {raw}");
            return false;
        }

        if (!SettingsValidation.TryGetNumericRule(section, key, out SettingsValidation.NumericRule rule))
            return true;

        // A value exactly on a rule bound passes, because both comparisons are strict.
        if (value < rule.Minimum || value > rule.Maximum)
        {
            Fail($"Invalid value: [{section}] {key} must be between {SettingsValidation.FormatNumber(rule.Minimum)} and {SettingsValidation.FormatNumber(rule.Maximum)}");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Same flow for floats. Parsing uses NumberStyles.Float with the invariant culture, so a
    /// leading sign, surrounding spaces and exponents such as 1e2 are accepted, while thousands
    /// separators are not.
    /// </summary>
    private static bool ValidateIniFloat(string section, string key, float min, float max, ref IniFile ini)
    {
        string raw = GetRaw(ini, section, key);
        if (!float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
        {
            Fail($"Invalid float: [{section}] {key} = {raw}");
            return false;
        }

        if (!SettingsValidation.TryGetNumericRule(section, key, out SettingsValidation.NumericRule rule))
            return true;

        if (value < rule.Minimum || value > rule.Maximum)
        {
            Fail($"Invalid value: [{section}] {key} must be between {SettingsValidation.FormatNumber(rule.Minimum)} and {SettingsValidation.FormatNumber(rule.Maximum)}");
            return false;
        }

        return true;
    }

    private static bool ValidateIniEnum<T>(string section, string key, ref IniFile ini)
    {
        // Returns only whether the raw text names a member of T, ignoring case. It never calls
        // Fail, so each caller supplies its own message. The Type-based Enum.TryParse overload is
        // used, which lets T stay unconstrained.
        return Enum.TryParse(typeof(T), GetRaw(ini, section, key), true, out _);
    }
}
