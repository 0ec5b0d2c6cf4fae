/*
 * Byte-backed sides; Player is an alias of Friendly, so both share value zero and compare equal.
 */
namespace MyFourthGame.Game.GameObjects
{
    public enum Faction : byte
    {
        Friendly,
        Hostile,
        Player = Friendly
    }
}
