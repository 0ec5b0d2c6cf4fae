/*
 * Defines the game's configuration as a tree of plain classes whose properties all carry their
 * defaults in initializers. A freshly constructed GameSettings is therefore already a complete
 * default set, and CreateDefaults only returns a new one. Dump walks the groups in a fixed order
 * that differs from the property order and writes INI-style text: a bracketed section header, one
 * "Name = value" line per setting and a blank line between sections. Values use default string
 * formatting, so enums print as their names, bools as True or False and floats in the invariant
 * culture, whatever the machine's culture.
 */
using System.Globalization;
using System.Text;

namespace MyFourthGame.Engine.Configuration
{
    public class GameSettings
    {
        /// <summary>
        /// The body adds nothing; every default comes from a property initializer, and those run
        /// before the constructor body.
        /// </summary>
        public GameSettings()
        {
        }

        /// <summary>
        /// Dump reads every group without null checks, so assigning null to any of these makes Dump
        /// throw a NullReferenceException.
        /// </summary>
        public DisplaySettings Display { get; set; } = new DisplaySettings();
        public GraphicsSettings Graphics { get; set; } = new GraphicsSettings();
        public AudioSettings Audio { get; set; } = new AudioSettings();
        public CameraSettings Camera { get; set; } = new CameraSettings();
        public PlayerSettings Player { get; set; } = new PlayerSettings();
        public CombatSettings Combat { get; set; } = new CombatSettings();
        public FogSettings FogOfWar { get; set; } = new FogSettings();
        public TerrainSettings Terrain { get; set; } = new TerrainSettings();
        public DebugSettings Debug { get; set; } = new DebugSettings();
        public KeyBindingSettings KeyBindings { get; set; } = new KeyBindingSettings();
        public GameplaySettings Gameplay { get; set; } = new GameplaySettings();
        public UnitsSettings Units { get; set; } = new UnitsSettings();

        /// <summary>
        /// Settings are listed by hand, so a property added to any group is missing from the output
        /// until a line for it is added here.
        /// </summary>
        public string Dump()
        {
            StringBuilder sb = new();
            CultureInfo callerCulture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

            sb.AppendLine("[Display]");
            sb.AppendLine($"MenuTheme = {Display.MenuTheme}");
            sb.AppendLine($"FullscreenMode = {Display.FullscreenMode}");
            sb.AppendLine($"StartFullscreen = {Display.StartFullscreen}");
            sb.AppendLine($"LogicalWidth = {Display.LogicalWidth}");
            sb.AppendLine($"LogicalHeight = {Display.LogicalHeight}");
            sb.AppendLine();

            sb.AppendLine("[Graphics]");
            sb.AppendLine($"PostFxBrightness = {Graphics.PostFxBrightness}");
            sb.AppendLine($"MinimapBrightnessBoost = {Graphics.MinimapBrightnessBoost}");
            sb.AppendLine($"MinimapUpdateRate = {Graphics.MinimapUpdateRate}");
            sb.AppendLine($"MinHealthBarZoom = {Graphics.MinHealthBarZoom}");
            sb.AppendLine();

            sb.AppendLine("[Audio]");
            sb.AppendLine($"MasterVolume = {Audio.MasterVolume}");
            sb.AppendLine($"MusicVolume = {Audio.MusicVolume}");
            sb.AppendLine($"SfxVolume = {Audio.SfxVolume}");
            sb.AppendLine($"UnitVoiceVolume = {Audio.UnitVoiceVolume}");
            sb.AppendLine();

            sb.AppendLine("[Camera]");
            sb.AppendLine($"CameraMode = {Camera.CameraMode}");
            sb.AppendLine($"CameraPriority = {Camera.CameraPriority}");
            sb.AppendLine($"CameraFollow = {Camera.CameraFollow}");
            sb.AppendLine($"PreventCameraReturnWhileMinimapHeld = {Camera.PreventCameraReturnWhileMinimapHeld}");
            sb.AppendLine($"EdgeScrollSpeed = {Camera.EdgeScrollSpeed}");
            sb.AppendLine($"CameraSnapThreshold = {Camera.CameraSnapThreshold}");
            sb.AppendLine();

            sb.AppendLine("[Gameplay]");
            sb.AppendLine($"GameSpeedMultiplier = {Gameplay.GameSpeedMultiplier}");
            sb.AppendLine($"MaxBots = {Gameplay.MaxBots}");
            sb.AppendLine($"PlayerStartingStarCredits = {Gameplay.PlayerStartingStarCredits}");
            sb.AppendLine($"AiStartingStarCredits = {Gameplay.AiStartingStarCredits}");
            sb.AppendLine($"MaxStars = {Gameplay.MaxStars}");
            sb.AppendLine($"BotSpawnIntervalSeconds = {Gameplay.BotSpawnIntervalSeconds}");
            sb.AppendLine($"RefineryBotSpawnCount = {Gameplay.RefineryBotSpawnCount}");
            sb.AppendLine($"StarSpawnIntervalSeconds = {Gameplay.StarSpawnIntervalSeconds}");
            sb.AppendLine($"StarSpawnerDeadZoneTiles = {Gameplay.StarSpawnerDeadZoneTiles}");

            // These lines still belong to the Gameplay section; no header or blank line separates
            // them from the spawn settings above.
            sb.AppendLine($"MinClusterStars = {Gameplay.MinClusterStars}");
            sb.AppendLine($"MaxClusterStarsExclusive = {Gameplay.MaxClusterStarsExclusive}");
            sb.AppendLine($"ClusterInnerRadius = {Gameplay.ClusterInnerRadius}");
            sb.AppendLine($"ClusterOuterRadius = {Gameplay.ClusterOuterRadius}");
            sb.AppendLine($"HarvestersReturnToPreviousField = {Gameplay.HarvestersReturnToPreviousField}");
            sb.AppendLine();

            sb.AppendLine("[Units]");
            sb.AppendLine($"BaseMovementSpeed = {Units.BaseMovementSpeed}");
            sb.AppendLine();

            sb.AppendLine("[Player]");
            sb.AppendLine($"PlayerSpeedBoostMultiplier = {Player.PlayerSpeedBoostMultiplier}");
            sb.AppendLine($"PlayerVisionRadius = {Player.PlayerVisionRadius}");
            sb.AppendLine();

            sb.AppendLine("[Combat]");
            sb.AppendLine($"ArcherTowerRange = {Combat.ArcherTowerRange}");
            sb.AppendLine($"FriendlyFireEnabled = {Combat.FriendlyFireEnabled}");
            sb.AppendLine();

            sb.AppendLine("[FogOfWar]");
            sb.AppendLine($"FogMode = {FogOfWar.FogMode}");
            sb.AppendLine($"FogSelfHealSeconds = {FogOfWar.FogSelfHealSeconds}");
            sb.AppendLine();

            sb.AppendLine("[Terrain]");
            sb.AppendLine($"WorldWidthInTiles = {Terrain.WorldWidthInTiles}");
            sb.AppendLine($"WorldHeightInTiles = {Terrain.WorldHeightInTiles}");
            sb.AppendLine($"HealSecondsPerLayer = {Terrain.HealSecondsPerLayer}");
            sb.AppendLine($"AboveGroundMovementSlowdownMultiplier = {Terrain.AboveGroundMovementSlowdownMultiplier}");
            sb.AppendLine($"BelowGroundMovementSlowdownMultiplier = {Terrain.BelowGroundMovementSlowdownMultiplier}");
            sb.AppendLine($"CraterBiomeSize = {Terrain.CraterBiomeSize}");
            sb.AppendLine($"CraterBiomeIntensity = {Terrain.CraterBiomeIntensity}");
            sb.AppendLine();

            sb.AppendLine("[Debug]");
            sb.AppendLine($"DebugDrawChunks = {Debug.DebugDrawChunks}");
            sb.AppendLine($"DebugDrawLOS = {Debug.DebugDrawLOS}");
            sb.AppendLine($"ShowCollisionBounds = {Debug.ShowCollisionBounds}");
            sb.AppendLine();

            // Bindings print as the raw stored strings; nothing here checks that
            // InputManager.ParseKey or ParseMouse can resolve them.
            sb.AppendLine("[KeyBindings]");
            sb.AppendLine($"MoveUp = {KeyBindings.MoveUp}");
            sb.AppendLine($"MoveDown = {KeyBindings.MoveDown}");
            sb.AppendLine($"MoveLeft = {KeyBindings.MoveLeft}");
            sb.AppendLine($"MoveRight = {KeyBindings.MoveRight}");
            sb.AppendLine($"SpeedBoost = {KeyBindings.SpeedBoost}");
            sb.AppendLine($"FreezeBots = {KeyBindings.FreezeBots}");
            sb.AppendLine($"MeleeKill = {KeyBindings.MeleeKill}");
            sb.AppendLine($"DestroyTerrain = {KeyBindings.DestroyTerrain}");
            sb.AppendLine($"DropBomb = {KeyBindings.DropBomb}");
            sb.AppendLine($"ToggleHUD = {KeyBindings.ToggleHUD}");
            sb.AppendLine($"ToggleMapEditor = {KeyBindings.ToggleMapEditor}");
            sb.AppendLine($"CameraModeCentered = {KeyBindings.CameraModeCentered}");
            sb.AppendLine($"CameraModeFreeRoam = {KeyBindings.CameraModeFreeRoam}");

            sb.AppendLine($"FogCycle = {KeyBindings.FogCycle}");
            sb.AppendLine($"FogToggle = {KeyBindings.FogToggle}");
            sb.AppendLine($"ToggleFPS = {KeyBindings.ToggleFPS}");
            sb.AppendLine($"PauseGame = {KeyBindings.PauseGame}");

            CultureInfo.CurrentCulture = callerCulture;
            return sb.ToString();
        }
    }

    public static class GameSettingsFactory
    {
        /// <summary>
        /// Each call returns a separate instance with its own group objects, so changing one set of
        /// defaults never changes another.
        /// </summary>
        public static GameSettings CreateDefaults()
        {
            return new GameSettings();
        }
    }

    /// <summary>
    /// Bindings are resolved by name at lookup time. Names in InputManager.ParseMouse's table, or
    /// MouseButton names in any case, mean mouse buttons; anything else must be spelt exactly as a
    /// KeyCode name, and an unknown or blank name never fires.
    /// </summary>
    public class KeyBindingSettings
    {
        public string MoveUp { get; set; } = "W";
        public string MoveDown { get; set; } = "S";
        public string MoveLeft { get; set; } = "A";
        public string MoveRight { get; set; } = "D";

        public string SpeedBoost { get; set; } = "LeftShift";
        public string FreezeBots { get; set; } = "Space";
        public string MeleeKill { get; set; } = "K";

        /// <summary>
        /// These two match ParseMouse's fixed table, so they resolve to the left and right mouse
        /// buttons rather than to keys.
        /// </summary>
        public string DestroyTerrain { get; set; } = "MouseLeft";
        public string DropBomb { get; set; } = "MouseRight";

        public string ToggleHUD { get; set; } = "F4";
        public string ToggleMapEditor { get; set; } = "F12";
        public string CameraModeCentered { get; set; } = "F5";
        public string CameraModeFreeRoam { get; set; } = "F6";

        public string FogCycle { get; set; } = "F7";
        public string FogToggle { get; set; } = "F8";
        public string ToggleFPS { get; set; } = "F11";
        public string PauseGame { get; set; } = "Escape";
    }

    public class DisplaySettings
    {
        /// <summary>
        /// With no initializer this holds the enum's zero value, and Dump prints that member's
        /// name, or the number 0 if no member has it.
        /// </summary>
        public MenuTheme MenuTheme { get; set; }

        public FullscreenMode FullscreenMode { get; set; } = FullscreenMode.Borderless;
        public bool StartFullscreen { get; set; } = true;

        /// <summary>
        /// These are plain integers with no validation; zero, negative or mismatched sizes are
        /// accepted as given.
        /// </summary>
        public int LogicalWidth { get; set; } = 1920;
        public int LogicalHeight { get; set; } = 1000;
    }

    public class AudioSettings
    {
        /// <summary>
        /// Volumes are stored exactly as set; nothing in this class clamps them to any range.
        /// </summary>
        public float MasterVolume { get; set; } = 0.8f;
        public float MusicVolume { get; set; } = 0.65f;
        public float SfxVolume { get; set; } = 0.8f;
        public float UnitVoiceVolume { get; set; } = 0.75f;
    }

    public class GraphicsSettings
    {
        public float PostFxBrightness { get; set; } = 1.4f;
        public float MinimapBrightnessBoost { get; set; } = 1.4f;
        public int MinimapUpdateRate { get; set; } = 5;
        public float MinHealthBarZoom { get; set; } = 0.7f;
    }

    public class CameraSettings
    {
        /// <summary>
        /// This is also left without an initializer, so it defaults to the enum's zero value,
        /// unlike CameraMode and CameraFollow below.
        /// </summary>
        public Cameras.CameraControlPriority CameraPriority { get; set; }

        public Cameras.CameraMode CameraMode { get; set; } =
            Cameras.CameraMode.SlowReturn;

        public Cameras.CameraFollowStyle CameraFollow { get; set; } =
            Cameras.CameraFollowStyle.RTSFree;

        public bool PreventCameraReturnWhileMinimapHeld { get; set; } = true;

        public float EdgeScrollSpeed { get; set; } = 30f;
        public float CameraSnapThreshold { get; set; } = 3f;
    }

    public class GameplaySettings
    {
        public float GameSpeedMultiplier { get; set; } = 1f;

        public int MaxBots { get; set; } = 20;

        public int PlayerStartingStarCredits { get; set; } = 100;
        public int AiStartingStarCredits { get; set; } = 100;

        public int MaxStars { get; set; } = 20;
        /// <summary>
        /// Interval values are stored as given; nothing here keeps them positive or nonzero.
        /// </summary>
        public float BotSpawnIntervalSeconds { get; set; } = 0.01f;
        public int RefineryBotSpawnCount { get; set; } = 3;
        public float StarSpawnIntervalSeconds { get; set; } = 0.01f;
        public int StarSpawnerDeadZoneTiles { get; set; } = 5;

        public int MinClusterStars { get; set; } = 6;
        /// <summary>
        /// Nothing here checks that MinClusterStars stays below MaxClusterStarsExclusive, or that
        /// ClusterInnerRadius stays at or below ClusterOuterRadius; each pair is two independent
        /// properties.
        /// </summary>
        public int MaxClusterStarsExclusive { get; set; } = 12;
        public float ClusterInnerRadius { get; set; } = 30f;
        public float ClusterOuterRadius { get; set; } = 150f;
        public bool HarvestersReturnToPreviousField { get; set; } = true;
    }

    public class UnitsSettings
    {
        /// <summary>
        /// This is the only setting in the Units section, and Dump writes that section right after
        /// the Gameplay block.
        /// </summary>
        public float BaseMovementSpeed { get; set; } = 100f;
    }
}
