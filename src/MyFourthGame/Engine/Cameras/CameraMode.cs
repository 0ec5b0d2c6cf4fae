/*
 * Camera modes, with SnapReturn as zero and so the default value.
 */
namespace MyFourthGame.Engine.Cameras
{
    public enum CameraMode
    {
        SnapReturn,
        SlowReturn,
        FreeRoam
    }
}
