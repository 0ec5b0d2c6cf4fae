/*
 * Byte-backed values Cliff, Mountain and Tree, with None as zero and so the default.
 */
namespace MyFourthGame.Engine.Terrain
{
    public enum AboveTileType : byte
    {
        None,
        Cliff,
        Mountain,
        Tree
    }
}
