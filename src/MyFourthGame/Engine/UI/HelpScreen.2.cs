/*
 * Builds the multi-line help text for the pause menu's Help page from the current key bindings and
 * player settings. The string is assembled fresh on each call, so edits to Settings.Current appear
 * on the next call. PauseMenuRenderer.RenderHelp calls it on every frame it draws that page.
 */
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Configuration;

namespace MyFourthGame.Engine.UI
{
    public static class HelpScreen
    {
        public static string GetPauseText()
        {
            // Read once, so every binding in the text comes from the same KeyBindings object.
            var k = Settings.Current.KeyBindings;

            // Convert "MouseLeft" → "LMB" for readability
            string destroy = k.DestroyTerrain.Replace("MouseLeft", "LMB").Replace("MouseRight", "RMB");
            // Replace works on substrings, so any binding that contains MouseLeft or MouseRight is
            // rewritten; for example MouseRight becomes RMB. The movement and SpeedBoost bindings
            // go in as stored, without this rewrite.
            string bomb = k.DropBomb.Replace("MouseLeft", "LMB").Replace("MouseRight", "RMB");

            // Combine modifier + mouse: Shift + RMB
            string biome = k.SpeedBoost + "+" + bomb;

            // Sections are split by blank lines. The speed multiplier is interpolated with default
            // formatting, so 1.5 shows as 1.5x, or 1,5x under a culture that uses a decimal comma.
            return
                "Ai COMMAND - GAME PAUSED\n\n" +
                "MOVEMENT:\n" +
                $"- Move the player with {k.MoveUp},{k.MoveLeft},{k.MoveDown},{k.MoveRight}, or LMB left mouse click\n" +
                $"- Add a {Settings.Current.Player.PlayerSpeedBoostMultiplier}x player-speed boost by holding {k.SpeedBoost}\n" +
                $"- Freeze all bots with {k.FreezeBots} (a cooldown timer applies)\n" +
                $"- Melee kill bots with {k.MeleeKill} (must be in close proximity)\n\n" +

                "WORLD TERRAIN:\n" +
                $"- Destroy the terrain to reveal 7 sublayers with {destroy}, these will self heal in normal gameplay mode\n" +
                $"- Drop a bomb on the terrain to create a crater with {bomb}, these will self heal in normal gameplay mode\n" +
                $"(Deeper terrain layers have increased slowdown effect on all units)\n" +
                $"- Create Mountain Biomes with {biome}, these will self heal in normal gameplay mode\n" +
                "- Switch to Map Editor Mode to keep unhealed terrain layers permanently\n\n" +

                "MAP EDITOR MODE:\n" +
                $"- Permanently destroy the terrain to reveal 7 subterrain layers from ground level with {destroy}\n" +
                $"- Create permanent craters, rivers, and lakes, with {bomb}\n" +
                $"- Create permanent Mountain Biomes with {biome}\n\n" +

                "STRUCTURES:\n" +
                "- Deploy buildings and walls from the HUD with a click, right click to cancel\n" +
                $"- Hold {k.SpeedBoost} to force tilemap grid snap during deployment and dragging\n\n" +

                "HUD SYSTEM & PLAY MODES:\n" +
                $"- {k.ToggleHUD} toggles Game HUD visibility\n" +
                $"- {k.ToggleMapEditor} toggles between Game Play and Map Editor Modes\n\n" +

                "CAMERA MODES:\n" +
                $"- {k.CameraModeCentered} is Centered Diablo style\n" +
                $"- {k.CameraModeFreeRoam} is Classic RTS FreeRoam (default)\n\n" +

                "FOG OF WAR MODES:\n" +
                $"- {k.FogCycle} cycles Shroud, Enabled, Enabled with Self Healing\n" +
                $"- {k.FogToggle} toggles FOW ON/OFF\n\n" +

                "NAVIGATION:\n" +
                "- Zoom in and out using the mousewheel\n" +
                "- Move the screen with Edge and Corner mouse scrolling\n" +
                "- Pan the screen by holding down the middle mouse button\n" +
                "- Click or drag the mini map to view the world (camera modes affect behaviour)\n\n" +

                "MISC:\n" +
                $"- {k.ToggleFPS} toggles the FPS counter\n\n" +
                "HELP:\n" +
                $"- Pause game with '{k.PauseGame}'";
        }
    }
}
