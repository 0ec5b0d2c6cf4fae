/*
 * Holds the game's tunable values as plain mutable objects grouped by area. Every property starts
 * at a hard-coded default, so a freshly constructed GameSettings is complete without any file.
 * GameSettings owns one instance of each group, and Dump walks most of them to write INI-style
 * text: a bracketed header per group followed by "Name = value" lines.
 * GameSettingsFactory.CreateDefaults simply constructs a new instance, so each call yields an
 * independent object whose groups and lists are shared with no other.
 */
using System.Collections.Generic;
using System.Text;
using MyFourthGame.Engine.Cameras;

namespace MyFourthGame.Engine.Configuration
{
    /// <summary>
    /// Root of the settings tree. Every group is initialised inline, so none of these properties is
    /// null unless a caller assigns null, in which case Dump throws a NullReferenceException when
    /// it reaches that group.
    /// </summary>
    public class GameSettings
    {
        public CameraSettings Camera { get; set; } = new();
        public PlayerSettings Player { get; set; } = new();
        public CombatSettings Combat { get; set; } = new();
        public FogSettings FogOfWar { get; set; } = new();
        public TerrainSettings Terrain { get; set; } = new();
        public DebugSettings Debug { get; set; } = new();
        public KeyBindingSettings KeyBindings { get; set; } = new();
        public GameplaySettings Gameplay { get; set; } = new();
        public UnitsSettings Units { get; set; } = new();

        public BotBehaviourSettings BotBehaviour { get; set; } = new();            
        public FriendlyBotBehaviourSettings FriendlyBotBehaviour { get; set; } = new();
        /// <summary>
        /// Builds the text in one pass with a StringBuilder. Groups appear in the order written
        /// here, not the order the properties are declared, and each group ends with a blank line
        /// except the last. Values go through string interpolation, so floats and doubles use the
        /// current culture's formatting: 0.01f may print as "0,01" where the decimal separator is a
        /// comma, and 3.0f prints as "3". Bools print as True or False.
        /// </summary>
        public string Dump()
        {
            var sb = new StringBuilder();

            // -------------------------------
            // Camera
            // -------------------------------
            sb.AppendLine("[Camera]");
            sb.AppendLine($"CameraMode = {Camera.CameraMode}");
            sb.AppendLine($"CameraPriority = {Camera.CameraPriority}");
            sb.AppendLine($"CameraFollow = {Camera.CameraFollow}");
            sb.AppendLine($"PreventCameraReturnWhileMinimapHeld = {Camera.PreventCameraReturnWhileMinimapHeld}");
            sb.AppendLine($"CameraSnapThreshold = {Camera.CameraSnapThreshold}");
            sb.AppendLine();

            // -------------------------------
            // Gameplay
            // -------------------------------
            sb.AppendLine("[Gameplay]");
            sb.AppendLine($"MaxBots = {Gameplay.MaxBots}");
            sb.AppendLine($"MaxStars = {Gameplay.MaxStars}");
            sb.AppendLine($"BotSpawnIntervalSeconds = {Gameplay.BotSpawnIntervalSeconds}");
            sb.AppendLine($"StarSpawnIntervalSeconds = {Gameplay.StarSpawnIntervalSeconds}");
            sb.AppendLine($"StarSpawnerDeadZoneTiles = {Gameplay.StarSpawnerDeadZoneTiles}");
            sb.AppendLine();

            // -------------------------------
            // Units
            // -------------------------------
            sb.AppendLine("[Units]");
            sb.AppendLine($"BaseMovementSpeed = {Units.BaseMovementSpeed}");
            sb.AppendLine();

            // -------------------------------
            // Player
            // -------------------------------
            sb.AppendLine("[Player]");
            sb.AppendLine($"PlayerSpeedBoostMultiplier = {Player.PlayerSpeedBoostMultiplier}");
            sb.AppendLine($"PlayerVisionRadius = {Player.PlayerVisionRadius}");
            sb.AppendLine();
            // -------------------------------
            // BotBehaviour
            // -------------------------------
            sb.AppendLine("[BotBehaviour]");
            // List<string> BasicBehaviourList
            sb.AppendLine($"BasicBehaviourList = {string.Join(",", BotBehaviour.BasicBehaviourList)}");
            sb.AppendLine();

            // -------------------------------
            // Combat
            // -------------------------------
            sb.AppendLine("[Combat]");
            sb.AppendLine($"ArcherTowerRange = {Combat.ArcherTowerRange}");
            sb.AppendLine($"FriendlyFireEnabled = {Combat.FriendlyFireEnabled}");
            sb.AppendLine();

            // -------------------------------
            // Fog Of War
            // -------------------------------
            sb.AppendLine("[FogOfWar]");
            sb.AppendLine($"FogMode = {FogOfWar.FogMode}");
            // Both fog mode fields are written even when they hold the same value, as they do by
            // default.
            sb.AppendLine($"LastEnabledFogMode = {FogOfWar.LastEnabledFogMode}");
            sb.AppendLine($"FogSelfHealSeconds = {FogOfWar.FogSelfHealSeconds}");
            sb.AppendLine();

            // -------------------------------
            // Terrain
            // -------------------------------
            sb.AppendLine("[Terrain]");
            sb.AppendLine($"WorldWidthInTiles = {Terrain.WorldWidthInTiles}");
            sb.AppendLine($"WorldHeightInTiles = {Terrain.WorldHeightInTiles}");
            sb.AppendLine($"HealSecondsPerLayer = {Terrain.HealSecondsPerLayer}");
            sb.AppendLine();

            // -------------------------------
            // Debug
            // -------------------------------
            sb.AppendLine("[Debug]");
            sb.AppendLine($"DebugDrawChunks = {Debug.DebugDrawChunks}");
            sb.AppendLine($"DebugDrawLOS = {Debug.DebugDrawLOS}");
            sb.AppendLine();

            // -------------------------------
            // Key Bindings
            // -------------------------------
            sb.AppendLine("[KeyBindings]");
            // Bindings are written as the raw strings stored in KeyBindingSettings, with no check
            // that they name a real key or mouse button.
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

            return sb.ToString();
        }

    }

    /// <summary>
    /// Adds nothing over the constructor, so changing a default means editing the property
    /// initialisers below, not this method.
    /// </summary>
    public static class GameSettingsFactory
    {
        public static GameSettings CreateDefaults()
        {
            return new GameSettings();
        }
    }

    /// <summary>
    /// Each binding is stored as a name string rather than an enum value, and nothing here
    /// validates it. InputManager.ParseKey and ParseMouse turn such a name into a KeyCode or
    /// MouseButton and return None when it matches no member exactly.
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
        /// Mouse actions use the same string form as keys. Which enum a name resolves to depends on
        /// whether it is passed to ParseKey or to ParseMouse.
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

    public class CameraSettings
    {
        public CameraMode CameraMode { get; set; } = CameraMode.SlowReturn;
        public CameraControlPriority CameraPriority { get; set; } = CameraControlPriority.PlayerMovement;
        public CameraFollowStyle CameraFollow { get; set; } = CameraFollowStyle.RTSFree;
        public bool PreventCameraReturnWhileMinimapHeld { get; set; } = true;  // previous behaviour kept as default
        public float CameraSnapThreshold { get; set; } = 3.0f;
    }

    /// <summary>
    /// MaxBots and MaxStars both default to 50, and both spawn intervals default to 0.01 seconds.
    /// None of these is clamped here, so zero or negative values pass through to whatever reads
    /// them.
    /// </summary>
    public class GameplaySettings
    {
        // --- Resource Spawner ---
        public int MaxBots { get; set; } = 50;
        public int MaxStars { get; set; } = 50;

        public float BotSpawnIntervalSeconds { get; set; } = 0.01f;

        public float StarSpawnIntervalSeconds { get; set; } = 0.01f;

        public int StarSpawnerDeadZoneTiles { get; set; } = 5; // AABB zone
    }

    public class UnitsSettings
    {
        public float BaseMovementSpeed { get; set; } = 100f;
    }
    public class PlayerSettings
    {
        /// <summary>
        /// The boost multiplier is a float initialised from an integer literal, so it holds 5.0.
        /// </summary>
        public float PlayerSpeedBoostMultiplier { get; set; } = 5;
        public float PlayerVisionRadius { get; set; } = 200f;
    }

    /// <summary>
    /// The initializer builds a new list for each instance, so editing one settings object's list
    /// never alters another's. Dump prints this list but not the one in
    /// FriendlyBotBehaviourSettings.
    /// </summary>
    public class BotBehaviourSettings
    {
        
                // Basic behaviour materials[ "name"]
        public List<string> BasicBehaviourList { get; set; } = new List<string>
        {
            "normal",
            "speedy",
            "slow",
            "big",
            "small",
            "crazy",
            "behaved",
            "jumpy",
            "diggy"
        };
                    
    }
    /// <summary>
    /// Starts with the same nine names as BotBehaviourSettings but as a separate list, so the two
    /// can be changed independently.
    /// </summary>
    public class FriendlyBotBehaviourSettings
    {
        public List<string> FriendlyBasicBehaviourList { get; set; } = new List<string>
        {
             "normal",
            "speedy",
            "slow",
            "big",
            "small",
            "crazy",
            "behaved",
            "jumpy",
            "diggy"
        };

    }




    public class CombatSettings
    {
        public float ArcherTowerRange { get; set; } = 600f;

        /// <summary>
        /// When true, friendly projectiles damage friendly faction targets.
        /// </summary>
        public bool FriendlyFireEnabled { get; set; } = true;
    }

    public class FogSettings
    {
        public FogOfWarMode FogMode { get; set; } = FogOfWarMode.Shroud;
        /// <summary>
        /// LastEnabledFogMode starts equal to FogMode, both Shroud. FogSelfHealSeconds is a float
        /// initialised from the integer 10.
        /// </summary>
        public FogOfWarMode LastEnabledFogMode { get; set; } = FogOfWarMode.Shroud;
        public float FogSelfHealSeconds { get; set; } = 10;
    }

    public class TerrainSettings
    {
        /// <summary>
        /// The world defaults to a 500 by 500 tile grid, 250,000 tiles in all. Neither dimension is
        /// checked for zero or negative values.
        /// </summary>
        public int WorldWidthInTiles { get; set; } = 500;
        public int WorldHeightInTiles { get; set; } = 500;
        /// <summary>
        /// Stored as a double, unlike the other time values in this file, which are floats.
        /// </summary>
        public double HealSecondsPerLayer { get; set; } = 10; // how much sec it takes to heal layers
    }

    public class DebugSettings
    {
        public bool DebugDrawChunks { get; set; } = true;
        public bool DebugDrawLOS { get; set; } = true;
    }

}
