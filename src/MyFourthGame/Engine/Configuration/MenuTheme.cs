namespace MyFourthGame.Engine.Configuration
{
    /// <summary>
    /// Colour theme of the menus, in the order the settings menu cycles them; GreenGold is the
    /// default.
    /// </summary>
    public enum MenuTheme
    {
        GreenGold,
        SilverNeonBlue,
        GunmetalCrimson
    }
}
