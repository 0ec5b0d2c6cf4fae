namespace MyFourthGame.Game.GameObjects
{
    /// <summary>
    /// Kinds of collectible stars.
    /// </summary>
    public enum StarType
    {
        Generic,      // basic reward
        Mineral,      // crafting resource
        Coin,         // currency
        Rupee,        // currency
        XPOrb,        // experience
        Health,       // restore HP
        Mana,         // restore MP/energy
        ClusterStar   // visual cluster
    }
}
