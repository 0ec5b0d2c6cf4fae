/*
 * RTSFree and RtsFree are distinct members with different values despite their near-identical
 * names.
 */
namespace MyFourthGame.Engine.Cameras
{
    public enum CameraFollowStyle
    {
        None,
        DiabloCentered,
        RTSFree,
        RtsFree,
        LockToTarget,
        StarCraftOutOfBounds
    }
}
