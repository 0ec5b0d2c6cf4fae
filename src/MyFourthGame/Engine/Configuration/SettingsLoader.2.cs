/*
 * Turns a settings INI file into a GameSettings object in two passes. ValidateIni first checks,
 * fail-fast, that every required section and key exists, numbers parse and sit in range, flags
 * read true or false, enum names parse, each key binding names a KeyCode or one of five mouse
 * buttons, and no two bindings repeat. Any failure goes through Fail, which logs a reason, stores
 * it in ValidationReason and raises SettingsPopupPending, and Load then returns factory defaults.
 * Only a file that passes is read field by field with range clamps, after which the star dead zone
 * is capped by world size and the result is logged.
 */
using MyFourthGame.Engine;
using MyFourthGame.Engine.Cameras;
using MyFourthGame.Engine.Input;
using MyFourthGame.Engine.UI;
using OpenTK.Windowing.Desktop;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace MyFourthGame.Engine.Configuration
{
    public static class SettingsLoader
    {
        private const string DefaultIniTemplate =
            "\r\n" +
            "[Camera]\r\n" +
            "CameraMode = SlowReturn\r\n" +
            "CameraPriority = PlayerMovement\r\n" +
            "CameraFollow = DiabloCentered\r\n" +
            "PreventCameraReturnWhileMinimapHeld = true\r\n" +
            "CameraSnapThreshold = 3.0\r\n" +
            "\r\n" +
            "[Gameplay]\r\n" +
            "MaxBots = 40\r\n" +
            "MaxStars = 120\r\n" +
            "BotSpawnIntervalSeconds = 1.0\r\n" +
            "StarSpawnIntervalSeconds = 0.06\r\n" +
            "StarSpawnerDeadZoneTiles = 2\r\n" +
            "\r\n" +
            "[Units]\r\n" +
            "BaseMovementSpeed = 100.0\r\n" +
            "\r\n" +
            "[Player]\r\n" +
            "PlayerSpeedBoostMultiplier = 3.0\r\n" +
            "PlayerVisionRadius = 200.0\r\n" +
            "\r\n" +
            "[BotBehaviour]\r\n" +
            "BasicBehaviourList = normal,speedy,slow,big,small,crazy,behaved,jumpy,diggy\r\n" +
            "\r\n" +
            "[Combat]\r\n" +
            "ArcherTowerRange = 500.0\r\n" +
            "FriendlyFireEnabled = false\r\n" +
            "\r\n" +
            "[FogOfWar]\r\n" +
            "FogMode = Shroud\r\n" +
            "LastEnabledFogMode = Shroud\r\n" +
            "FogSelfHealSeconds = 10.0\r\n" +
            "\r\n" +
            "[Terrain]\r\n" +
            "WorldWidthInTiles = 700\r\n" +
            "WorldHeightInTiles = 700\r\n" +
            "HealSecondsPerLayer = 30.0\r\n" +
            "\r\n" +
            "[Debug]\r\n" +
            "DebugDrawChunks = true\r\n" +
            "DebugDrawLOS = true\r\n" +
            "\r\n" +
            "[KeyBindings]\r\n" +
            "MoveUp = W\r\n" +
            "MoveDown = S\r\n" +
            "MoveLeft = A\r\n" +
            "MoveRight = D\r\n" +
            "SpeedBoost = LeftShift\r\n" +
            "FreezeBots = Space\r\n" +
            "MeleeKill = K\r\n" +
            "DestroyTerrain = MouseLeft\r\n" +
            "DropBomb = MouseRight\r\n" +
            "ToggleHUD = F4\r\n" +
            "ToggleMapEditor = F12\r\n" +
            "CameraModeCentered = F5\r\n" +
            "CameraModeFreeRoam = F6\r\n" +
            "FogCycle = F7\r\n" +
            "FogToggle = F8\r\n" +
            "ToggleFPS = F11\r\n" +
            "PauseGame = Escape\r\n";

        /// <summary>
        /// Holds the message from the most recent Fail call; each failure overwrites it, so only
        /// one reason survives.
        /// </summary>
        public static string ValidationReason { get; set; } = "";
        /// <summary>
        /// Raised by Fail and by ShowInvalidSettingsPopup; no code here lowers it again, so it
        /// stays true for the rest of the run.
        /// </summary>
        public static bool SettingsPopupPending { get; private set; } = false;    // Loads settings.ini
        public static GameSettings Load(string path)
        {
            // A missing file loads as an empty IniFile, which fails the very first section check
            // ("Camera") and so leads to defaults.
            IniFile ini = IniFile.Load(path);

            // Validation has to run before reading, because the IniFile getters quietly substitute
            // defaults and would otherwise hide missing or malformed entries.
            if (!ValidateIni(ini))
            {
                ShowInvalidSettingsPopup();
                // File invalid → return defaults
                return GameSettingsFactory.CreateDefaults();
            }

            // A fresh object whose fields are all assigned below from the file; the defaults
            // passed to each getter only matter if a key were absent, which ValidateIni has
            // already ruled out.
            GameSettings settings = new GameSettings();

            // ---------------- CAMERA ----------------
            settings.Camera.CameraMode = ini.GetEnum("Camera", "CameraMode", CameraMode.SlowReturn);
            settings.Camera.CameraPriority = ini.GetEnum("Camera", "CameraPriority", CameraControlPriority.PlayerMovement);
            // GetEnum ignores case here, matching TryParseEnum in validation, so any name that
            // passed validation reads back as the same member.
            settings.Camera.CameraFollow = ini.GetEnum("Camera", "CameraFollow", CameraFollowStyle.DiabloCentered);

            settings.Camera.PreventCameraReturnWhileMinimapHeld =
                ini.GetBool("Camera", "PreventCameraReturnWhileMinimapHeld", true);

            // The clamp range repeats the one ParseAndValidateFloat enforced, so for a validated
            // file the value passes through unchanged; 25 would already have been rejected as
            // outside 0.5 to 20.
            settings.Camera.CameraSnapThreshold = ValidateFloat(
                "Camera", "CameraSnapThreshold",
                ini.GetFloat("Camera", "CameraSnapThreshold", 3f),
                0.5f, 20f
            );

            // ---------------- GAMEPLAY ----------------
            settings.Gameplay.MaxBots = ValidateInt(
                "Gameplay", "MaxBots",
                ini.GetInt("Gameplay", "MaxBots", 40),
                1, 10000
            );

            // Same bounds as the MaxBots check in ValidateIni, so a validated value such as 120 is
            // returned as is.
            settings.Gameplay.MaxStars = ValidateInt(
                "Gameplay", "MaxStars",
                ini.GetInt("Gameplay", "MaxStars", 120),
                1, 10000
            );

            settings.Gameplay.BotSpawnIntervalSeconds = ValidateFloat(
                "Gameplay", "BotSpawnIntervalSeconds",
                ini.GetFloat("Gameplay", "BotSpawnIntervalSeconds", 1f),
                0.01f, 60f
            );

            settings.Gameplay.StarSpawnIntervalSeconds = ValidateFloat(
                "Gameplay", "StarSpawnIntervalSeconds",
                ini.GetFloat("Gameplay", "StarSpawnIntervalSeconds", 0.06f),
                0.01f, 10f
            );
            // The 1 to 50 range is only a first limit; further down the value is also capped at
            // half the smaller world side.
            settings.Gameplay.StarSpawnerDeadZoneTiles = ValidateInt(
                "Gameplay", "StarSpawnerDeadZoneTiles",
                ini.GetInt("Gameplay", "StarSpawnerDeadZoneTiles", 2),
                1, 50
            );
            // ---------------- UNITS ----------------
            settings.Units.BaseMovementSpeed = ValidateFloat(
                "Units", "BaseMovementSpeed",
                ini.GetFloat("Units", "BaseMovementSpeed", 100f),
                20f, 1000f
            );

            // ---------------- PLAYER ----------------
            settings.Player.PlayerSpeedBoostMultiplier = ValidateFloat(
                "Player", "PlayerSpeedBoostMultiplier",
                ini.GetFloat("Player", "PlayerSpeedBoostMultiplier", 3f),
                1f, 10f
            );

            settings.Player.PlayerVisionRadius = ValidateFloat(
                "Player", "PlayerVisionRadius",
                ini.GetFloat("Player", "PlayerVisionRadius", 200f),
                50f, 1000f
            );

            // ---------------- BOT BEHAVIOUR ----------------
            string rawList = ini.Get("BotBehaviour", "BasicBehaviourList", "");
            // Splitting drops empty pieces and trims each one, so "normal, speedy,,slow " becomes
            // the three names normal, speedy and slow.
            settings.BotBehaviour.BasicBehaviourList =
                rawList.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

            // ---------------- COMBAT ----------------
            settings.Combat.ArcherTowerRange = ValidateFloat(
                "Combat", "ArcherTowerRange",
                ini.GetFloat("Combat", "ArcherTowerRange", 500f),
                50f, 2000f
            );

            // Validation has already required this to be true or false, so the fallback is not
            // reached for a file that gets here.
            settings.Combat.FriendlyFireEnabled =
                ini.GetBool("Combat", "FriendlyFireEnabled", true);

            // ---------------- FOG OF WAR ----------------
            settings.FogOfWar.FogMode = ini.GetEnum(
                "FogOfWar", "FogMode", FogOfWarMode.Shroud
            );
            // Stored apart from FogMode and validated against the same enum.
            settings.FogOfWar.LastEnabledFogMode = ini.GetEnum(
                "FogOfWar",
                "LastEnabledFogMode",
                FogOfWarMode.Shroud
            );
            // Range 0.1 to 600 seconds, matching the FogSelfHealSeconds check in ValidateIni.
            settings.FogOfWar.FogSelfHealSeconds = ValidateFloat(
                "FogOfWar", "FogSelfHealSeconds",
                ini.GetFloat("FogOfWar", "FogSelfHealSeconds", 10f),
                0.1f, 600f
            );

            // ---------------- TERRAIN ----------------
            settings.Terrain.WorldWidthInTiles = ValidateInt(
                "Terrain", "WorldWidthInTiles",
                ini.GetInt("Terrain", "WorldWidthInTiles", 700),
                20, 4000
            );

            // Width and height share the 20 to 4000 range; both feed the dead-zone cap computed
            // below.
            settings.Terrain.WorldHeightInTiles = ValidateInt(
                "Terrain", "WorldHeightInTiles",
                ini.GetInt("Terrain", "WorldHeightInTiles", 700),
                20, 4000
            );

            // Range 0.01 to 600 seconds, the same bounds ValidateIni applied.
            settings.Terrain.HealSecondsPerLayer = ValidateFloat(
                "Terrain", "HealSecondsPerLayer",
                ini.GetFloat("Terrain", "HealSecondsPerLayer", 30f),
                0.01f, 600f
            );

            // ---------------- DEBUG ----------------
            settings.Debug.DebugDrawChunks = ini.GetBool("Debug", "DebugDrawChunks", true);
            settings.Debug.DebugDrawLOS = ini.GetBool("Debug", "DebugDrawLOS", true);

            // ---------------- KEYBINDINGS ----------------
            KeyBindingSettings k = settings.KeyBindings;

            // Bindings are kept as the text from the file, not converted to key codes here;
            // IsValidKey in validation has already confirmed each names a KeyCode or a mouse
            // button.
            k.MoveUp = ini.Get("KeyBindings", "MoveUp", "W");
            k.MoveDown = ini.Get("KeyBindings", "MoveDown", "S");
            k.MoveLeft = ini.Get("KeyBindings", "MoveLeft", "A");
            k.MoveRight = ini.Get("KeyBindings", "MoveRight", "D");

            k.SpeedBoost = ini.Get("KeyBindings", "SpeedBoost", "LeftShift");
            k.FreezeBots = ini.Get("KeyBindings", "FreezeBots", "Space");

            k.MeleeKill = ini.Get("KeyBindings", "MeleeKill", "K");
            k.DestroyTerrain = ini.Get("KeyBindings", "DestroyTerrain", "MouseLeft");

            k.DropBomb = ini.Get("KeyBindings", "DropBomb", "MouseRight");

            k.ToggleHUD = ini.Get("KeyBindings", "ToggleHUD", "F4");
            k.ToggleMapEditor = ini.Get("KeyBindings", "ToggleMapEditor", "F12");

            k.CameraModeCentered = ini.Get("KeyBindings", "CameraModeCentered", "F5");
            k.CameraModeFreeRoam = ini.Get("KeyBindings", "CameraModeFreeRoam", "F6");

            k.FogCycle = ini.Get("KeyBindings", "FogCycle", "F7");
            k.FogToggle = ini.Get("KeyBindings", "FogToggle", "F8");

            k.ToggleFPS = ini.Get("KeyBindings", "ToggleFPS", "F11");
            k.PauseGame = ini.Get("KeyBindings", "PauseGame", "Escape");
            // ---------------- ENFORCE DEAD ZONE LIMIT (SAFE) ----------------
            int deadZone = settings.Gameplay.StarSpawnerDeadZoneTiles;

            // Integer division gives half the shorter world side, floored at 1. For a 700×700
            // world the cap is 350, so the default 2 passes; for a 20×40 world the cap is
            // min(20,40)/2 = 10, so a dead zone of 50 becomes 10.
            int maxAllowedDeadZone = System.Math.Max(
                1,
                System.Math.Min(
                    settings.Terrain.WorldWidthInTiles,
                    settings.Terrain.WorldHeightInTiles
                ) / 2
            );

            // Only lowers the value; a dead zone already under the cap is left alone.
            if (deadZone > maxAllowedDeadZone)
            {
                deadZone = maxAllowedDeadZone;
            }

            // The capped value is written back, overwriting the number read from the file.
            settings.Gameplay.StarSpawnerDeadZoneTiles = deadZone;

            // Logging only; nothing below changes the settings.
            Console.WriteLine($"[SettingsLoader] Loading...");
            Console.WriteLine($"[SettingsLoader] Successfully loaded settings.ini");
            Console.WriteLine($"[SettingsLoader] CameraMode={settings.Camera.CameraMode}");
            Console.WriteLine($"[SettingsLoader] CameraPriority={settings.Camera.CameraPriority}");
            Console.WriteLine($"[SettingsLoader] CameraFollow={settings.Camera.CameraFollow}");
            Console.WriteLine($"[SettingsLoader] FogMode={settings.FogOfWar.FogMode}");
            Console.WriteLine($"[SettingsLoader] LastEnabledFogMode={settings.FogOfWar.LastEnabledFogMode}");
            Console.WriteLine($"[SettingsLoader] MaxBots={settings.Gameplay.MaxBots}");
            Console.WriteLine($"[SettingsLoader] MaxStars={settings.Gameplay.MaxStars}");
            // Width times height is computed in long; at the 4000×4000 maximum this is 16,000,000
            // tiles.
            long totalTiles = (long)settings.Terrain.WorldWidthInTiles
                * (long)settings.Terrain.WorldHeightInTiles;

            Console.WriteLine($"[SettingsLoader] WorldSize={settings.Terrain.WorldWidthInTiles}x{settings.Terrain.WorldHeightInTiles}");
            // "N0" prints with the current culture's digit grouping and no decimals, e.g. 490,000
            // for a 700×700 world.
            Console.WriteLine($"[SettingsLoader] WorldTiles={totalTiles:N0}");
            Console.WriteLine($"[SettingsLoader] HealSecondsPerLayer={settings.Terrain.HealSecondsPerLayer}");
            Console.WriteLine($"[SettingsLoader] FriendlyFireEnabled={settings.Combat.FriendlyFireEnabled}");


            Console.WriteLine("[SettingsLoader] Loaded key bindings:");

            Console.WriteLine("[KEYBIND] Loading...");
            Console.WriteLine("[KEYBIND] MoveUp=" + k.MoveUp);
            Console.WriteLine("[KEYBIND] MoveDown=" + k.MoveDown);
            Console.WriteLine("[KEYBIND] MoveLeft=" + k.MoveLeft);
            Console.WriteLine("[KEYBIND] MoveRight=" + k.MoveRight);
            // This line and the CancelBuildingPlacement and DraggingSnapToGrid lines print fixed
            // text, not values taken from the settings.
            Console.WriteLine("[KEYBIND] Click to move=MouseLeft");
            Console.WriteLine("[KEYBIND] SpeedBoost=" + k.SpeedBoost);
            Console.WriteLine("[KEYBIND] FreezeBots=" + k.FreezeBots);
            Console.WriteLine("[KEYBIND] MeleeKill=" + k.MeleeKill);
            Console.WriteLine("[KEYBIND] DestroyTerrain=" + k.DestroyTerrain);
            Console.WriteLine("[KEYBIND] DropBomb=" + k.DropBomb);
            Console.WriteLine("[KEYBIND] CancelBuildingPlacement=MouseRight");
            Console.WriteLine("[KEYBIND] DraggingSnapToGrid=LeftShift");
            Console.WriteLine("[KEYBIND] ToggleHUD=" + k.ToggleHUD);
            Console.WriteLine("[KEYBIND] ToggleMapEditor=" + k.ToggleMapEditor);
            Console.WriteLine("[KEYBIND] CameraModeCentered=" + k.CameraModeCentered);
            Console.WriteLine("[KEYBIND] CameraModeFreeRoam=" + k.CameraModeFreeRoam);
            Console.WriteLine("[KEYBIND] FogCycle=" + k.FogCycle);
            Console.WriteLine("[KEYBIND] FogToggle=" + k.FogToggle);
            Console.WriteLine("[KEYBIND] ToggleFPS=" + k.ToggleFPS);
            Console.WriteLine("[KEYBIND] PauseGame=" + k.PauseGame);

            Console.WriteLine($"[SettingsLoader] Finished loading settings.ini");

            return settings;
        }

        // ---------------------- HELPERS ----------------------

        private static bool HasSection(IniFile ini, string section)
        {
            // Thin wrapper so every validation step reads the file through these helpers.
            return ini.HasSection(section);
        }

        private static bool HasKey(IniFile ini, string section, string key)
        {
            // Passing null as the default lets an absent key be told apart from one present but
            // empty: "Key =" stores "" and counts as present.
            return ini.Get(section, key, null) != null;
        }

        private static string GetRaw(IniFile ini, string section, string key)
        {
            // Returns null when the section or key is absent; callers after the presence checks
            // can rely on a non-null string.
            return ini.Get(section, key, null);
        }

        /// <summary>
        /// Out-of-range values are reported through Fail and then clamped rather than rejected,
        /// e.g. MaxBots 0 with range 1 to 10000 becomes 1, and Load carries on. Because Fail raises
        /// SettingsPopupPending, a clamp still flags the settings for the popup.
        /// </summary>
        private static int ValidateInt(string section, string key, int value, int min, int max)
        {
            if (value < min || value > max)
            {
                Fail($"Invalid value: [{section}] {key} must be between {min} and {max}");
                return System.Math.Clamp(value, min, max);
            }
            return value;
        }

        /// <summary>
        /// Float counterpart of ValidateInt; the check and the clamp use the same inclusive bounds,
        /// so 0.01 passes and 0.009 becomes 0.01.
        /// </summary>
        private static float ValidateFloat(string section, string key, float value, float min, float max)
        {
            if (value < min || value > max)
            {
                Fail($"Invalid value: [{section}] {key} must be between {min} and {max}");
                return System.Math.Clamp(value, min, max);
            }
            return value;
        }

        /// <summary>
        /// Shared failure sink: writes to the console, raises the popup flag and replaces
        /// ValidationReason with this message.
        /// </summary>
        private static void Fail(string reason)
        {
            Console.WriteLine("[SettingsLoader] INI validation failed: " + reason);

            SettingsPopupPending = true;
            ValidationReason = reason;
        }
        /// <summary>
        /// Checks run in a fixed order and return on the first failure, so the reason recorded is
        /// always the earliest problem: sections, then keys, then the behaviour list, numbers,
        /// flags, enums, binding names and finally duplicate bindings.
        /// </summary>
        private static bool ValidateIni(IniFile ini)
        {
            // Checking sections first means a missing section is reported as such rather than as
            // its first missing key.
            foreach (string sectionName in new[]
            {
                "Camera", "Gameplay", "Player", "Units", "BotBehaviour",
                "Combat", "FogOfWar", "Terrain", "Debug", "KeyBindings"
            })
            {
                if (!HasSection(ini, sectionName))
                {
                    Fail("Missing section: " + sectionName);
                    return false;
                }
            }

            // ---------------- REQUIRED KEYS ----------------
            var requiredKeys = new Dictionary<string, string[]>()
            {
                ["Camera"] = new[]
                {
                    "CameraMode","CameraPriority","CameraFollow",
                    "PreventCameraReturnWhileMinimapHeld","CameraSnapThreshold"
                },
                ["Gameplay"] = new[]
                {
                    "MaxBots","MaxStars","BotSpawnIntervalSeconds","StarSpawnIntervalSeconds","StarSpawnerDeadZoneTiles"
                },
                ["Units"] = new[]
                {
                    "BaseMovementSpeed"
                },
                ["Player"] = new[]
                {
                    "PlayerSpeedBoostMultiplier","PlayerVisionRadius"
                },
                ["BotBehaviour"] = new[]
                {
                    "BasicBehaviourList"
                },
                ["Combat"] = new[]
                {
                    "ArcherTowerRange","FriendlyFireEnabled"
                },
                ["FogOfWar"] = new[]
                {
                    "FogMode","LastEnabledFogMode","FogSelfHealSeconds"
                },
                ["Terrain"] = new[]
                {
                    "WorldWidthInTiles","WorldHeightInTiles","HealSecondsPerLayer"
                },
                ["Debug"] = new[]
                {
                    "DebugDrawChunks","DebugDrawLOS"
                },
                ["KeyBindings"] = new[]
                {
                    "MoveUp","MoveDown","MoveLeft","MoveRight",
                    "SpeedBoost","FreezeBots","MeleeKill","DestroyTerrain","DropBomb",
                    "ToggleHUD","ToggleMapEditor",
                    "CameraModeCentered","CameraModeFreeRoam",
                    "FogCycle","FogToggle",
                    "ToggleFPS","PauseGame"
                }
            };

            // Presence of every required key is confirmed here, which is what lets the later
            // range, enum and binding checks assume GetRaw returns a value.
            foreach (var section in requiredKeys)
            {
                foreach (var key in section.Value)
                {
                    if (!HasKey(ini, section.Key, key))
                    {
                        Fail($"Missing key: [{section.Key}] {key}");
                        return false;
                    }
                }
            }

            // ---------------- LIST VALIDATION ----------------
            if (string.IsNullOrWhiteSpace(GetRaw(ini, "BotBehaviour", "BasicBehaviourList")))
            {
                Fail("Invalid list: [BotBehaviour] BasicBehaviourList cannot be empty");
                return false;
            }

            // ---------------- NUMERIC VALIDATION ----------------
            if (!ParseAndValidateInt(ini, "Gameplay", "MaxBots", 1, 10000)) return false;
            if (!ParseAndValidateInt(ini, "Gameplay", "MaxStars", 1, 10000)) return false;

            if (!ParseAndValidateFloat(ini, "Gameplay", "BotSpawnIntervalSeconds", 0.01f, 60f)) return false;
            if (!ParseAndValidateFloat(ini, "Gameplay", "StarSpawnIntervalSeconds", 0.01f, 10f)) return false;
            if (!ParseAndValidateInt(ini, "Gameplay", "StarSpawnerDeadZoneTiles", 1, 50)) return false;
            if (!ParseAndValidateFloat(ini, "Units", "BaseMovementSpeed", 20f, 1000f)) return false;

            if (!ParseAndValidateFloat(ini, "Player", "PlayerSpeedBoostMultiplier", 1f, 10f)) return false;
            if (!ParseAndValidateFloat(ini, "Player", "PlayerVisionRadius", 50f, 1000f)) return false;

            if (!ParseAndValidateFloat(ini, "Combat", "ArcherTowerRange", 50f, 2000f)) return false;

            if (!ParseAndValidateFloat(ini, "FogOfWar", "FogSelfHealSeconds", 0.1f, 600f)) return false;

            if (!ParseAndValidateInt(ini, "Terrain", "WorldWidthInTiles", 20, 4000)) return false;
            if (!ParseAndValidateInt(ini, "Terrain", "WorldHeightInTiles", 20, 4000)) return false;
            if (!ParseAndValidateFloat(ini, "Terrain", "HealSecondsPerLayer", 0.01f, 600f)) return false;

            // The camera snap range is checked last among numbers but with the same 0.5 to 20
            // bounds Load clamps to.
            if (!ParseAndValidateFloat(ini, "Camera", "CameraSnapThreshold", 0.5f, 20f)) return false;

            // ---------------- BOOL VALIDATION ----------------
            if (!ValidateBool(GetRaw(ini, "Camera", "PreventCameraReturnWhileMinimapHeld")))
            {
                Fail("Invalid bool: [Camera] PreventCameraReturnWhileMinimapHeld");
                return false;
            }

            if (!ValidateBool(GetRaw(ini, "Combat", "FriendlyFireEnabled")))
            {
                Fail("Invalid bool: [Combat] FriendlyFireEnabled");
                return false;
            }

            if (!ValidateBool(GetRaw(ini, "Debug", "DebugDrawChunks")))
            {
                Fail("Invalid bool: [Debug] DebugDrawChunks");
                return false;
            }

            if (!ValidateBool(GetRaw(ini, "Debug", "DebugDrawLOS")))
            {
                Fail("Invalid bool: [Debug] DebugDrawLOS");
                return false;
            }

            // ---------------- ENUM VALIDATION ----------------
            if (!TryParseEnum<CameraMode>(ini, "Camera", "CameraMode"))
            {
                Fail("Invalid enum: [Camera] CameraMode");
                return false;
            }

            if (!TryParseEnum<CameraControlPriority>(ini, "Camera", "CameraPriority"))
            {
                Fail("Invalid enum: [Camera] CameraPriority");
                return false;
            }

            if (!TryParseEnum<CameraFollowStyle>(ini, "Camera", "CameraFollow"))
            {
                Fail("Invalid enum: [Camera] CameraFollow");
                return false;
            }

            if (!TryParseEnum<FogOfWarMode>(ini, "FogOfWar", "FogMode"))
            {
                Fail("Invalid enum: [FogOfWar] FogMode");
                return false;
            }

            // LastEnabledFogMode must parse on its own; nothing here requires it to differ from or
            // equal FogMode.
            if (!TryParseEnum<FogOfWarMode>(ini, "FogOfWar", "LastEnabledFogMode"))
            {
                Fail("Invalid enum: [FogOfWar] LastEnabledFogMode");
                return false;
            }

            // ---------------- KEYBINDINGS ----------------
            var keySet = requiredKeys["KeyBindings"];

            foreach (var key in keySet)
            {
                string value = GetRaw(ini, "KeyBindings", key);

                // value is non-null here because the key loop above already required every
                // binding.
                if (!IsValidKey(value))
                {
                    Fail($"Invalid keybinding: [KeyBindings] {key} = {value}");
                    return false;
                }
            }

            // ---------------- DUPLICATE KEYBINDINGS ----------------
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var key in keySet)
            {
                string value = GetRaw(ini, "KeyBindings", key);

                // The binding values, not the action names, are compared; the first action to
                // claim a value wins and the second triggers the failure.
                if (seen.Contains(value))
                {
                    Fail($"Duplicate keybinding: {value}");
                    return false;
                }

                seen.Add(value);
            }

            return true;
        }

        /// <summary>
        /// Null counts as invalid, so an absent key fails this check too.
        /// </summary>
        private static bool ValidateBool(string? value)
        {
            return value != null &&
                   (value.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                    value.Equals("false", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Accepts any name or numeric text that Enum.TryParse maps to a KeyCode, ignoring case, or
        /// one of five mouse-button names such as "MouseLeft" or "mousex2".
        /// </summary>
        private static bool IsValidKey(string key)
        {
            // Engine key code
            if (Enum.TryParse(typeof(KeyCode), key, true, out _))
                return true;

            // Mouse buttons
            var lower = key.ToLowerInvariant();
            // Compared after lowercasing with the invariant culture, so "MOUSELEFT" and
            // "MouseLeft" both match.
            if (lower == "mouseleft" || lower == "mouseright" ||
                lower == "mousemiddle" || lower == "mousex1" || lower == "mousex2")
                return true;

            return false;
        }
        /// <summary>
        /// Only raises the flag; Fail has already set it and the reason by the time Load calls
        /// this.
        /// </summary>
        private static void ShowInvalidSettingsPopup()
        {
            SettingsPopupPending = true;
        }
        /// <summary>
        /// Copies the embedded resource "MyFourthGame.Resources.Defaults.settings.ini" to path,
        /// replacing any existing file there. The resource must be embedded under exactly that
        /// name, otherwise GetManifestResourceStream yields null and the StreamReader constructor
        /// throws.
        /// </summary>
        public static void WriteFactoryDefaults(string path)
        {
            using Stream stream = typeof(SettingsLoader).Assembly
                .GetManifestResourceStream("MyFourthGame.Resources.Defaults.settings.ini");

            using StreamReader reader = new StreamReader(stream);
            // The whole resource is read as text with StreamReader's default encoding detection.
            string content = reader.ReadToEnd();

            // File.WriteAllText creates or overwrites the file but does not create missing
            // directories.
            File.WriteAllText(path, content);
        }
        #region TryParsers
        /// <summary>
        /// Separates the two failure kinds in the recorded reason: text that does not parse, versus
        /// a number outside the inclusive min and max.
        /// </summary>
        private static bool ParseAndValidateInt(IniFile ini, string section, string key, int min, int max)
        {
            string raw = GetRaw(ini, section, key);

            // int.TryParse uses the current culture here, the same as IniFile.GetInt, so both
            // agree on what counts as an integer.
            if (!int.TryParse(raw, out int value))
            {
                Fail($"Invalid integer: [{section}] {key} = {raw}");
                return false;
            }

            if (value < min || value > max)
            {
                Fail($"Invalid value: [{section}] {key} must be between {min} and {max}");
                return false;
            }

            return true;
        }
        private static bool ParseAndValidateFloat(IniFile ini, string section, string key, float min, float max)
        {
            string raw = GetRaw(ini, section, key);

            // Uses invariant culture and NumberStyles.Float exactly as IniFile.GetFloat does, so
            // any value that passes here reads back identically in Load.
            if (!float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
            {
                Fail($"Invalid float: [{section}] {key} = {raw}");
                return false;
            }

            if (value < min || value > max)
            {
                Fail($"Invalid value: [{section}] {key} must be between {min} and {max}");
                return false;
            }

            return true;
        }
        /// <summary>
        /// Only reports whether the text parses, ignoring case; the parsed value is thrown away and
        /// read again later by GetEnum.
        /// </summary>
        private static bool TryParseEnum<T>(IniFile ini, string section, string key) where T : struct
        {
            string raw = GetRaw(ini, section, key);
            return Enum.TryParse(typeof(T), raw, true, out _);
        }
        #endregion
    }

}
