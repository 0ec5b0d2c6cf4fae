/*
 * Compile-time float constants for the placement halo: 75 for padding and 25 for spacing. As
 * consts, their values are copied into the code that uses them when it compiles, so a change needs
 * that code rebuilt.
 */
namespace MyFourthGame.Engine.UI
{
    public static class LayoutConstants
    {
        // ------------------------------------------------------------
        // PLACEMENT HALO (centered around active placement size)
        // ------------------------------------------------------------
        public const float PlacementHaloPadding = 75f;
        public const float PlacementHaloSpacing = 25f;
    }
}
