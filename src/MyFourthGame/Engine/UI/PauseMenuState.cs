/*
 * Pause menu screens, with Hidden as zero and so the default. None is an alias of Hidden, so the
 * two have the same value and compare equal, and a check against either matches the same state.
 */
using MyFourthGame.Engine.Debug;
using MyFourthGame.Engine.Input;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Game.GameSystems;
using System.Text.Json;

namespace MyFourthGame.Engine.UI
{
    public enum PauseMenuState
    {
        Hidden,
        Main,
        Settings,
        Help,
        SaveGame,
        LoadGame,
        ConfirmQuit,
        ConfirmOverwriteSave,
        ConfirmDeleteSave,
        None = Hidden
    }
}
