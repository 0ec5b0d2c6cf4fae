namespace MyFourthGame.Engine.UI
{
    /// <summary>
    /// Tabs of the settings menu, numbered from 0 in the order Tab cycles them.
    /// </summary>
    public enum SettingsMenuTab
    {
        General = 0,
        Graphics = 1,
        Audio = 2,
        Controls = 3
    }
}
