namespace MyFourthGame.Engine.Configuration
{
    /// <summary>
    /// How the window fills the screen when StartFullscreen is on.
    /// </summary>
    public enum FullscreenMode
    {
        Borderless,
        Exclusive
    }
}
