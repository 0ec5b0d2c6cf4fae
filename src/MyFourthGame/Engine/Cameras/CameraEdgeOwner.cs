/*
 * Camera owner values, with None as zero and so the default of an unset field.
 */
namespace MyFourthGame.Engine.Cameras
{
    public enum CameraEdgeOwner
    {
        None,
        Player,
        Mouse,
        PlayerEdgeScroll,
        MouseEdgeScroll,
        Minimap,
        Script
    }
}
