/*
 * Members take implicit values from 0 (Low) to 8 (MouseClicks), so numeric comparison follows
 * declaration order.
 */
namespace MyFourthGame.Engine.Cameras
{
    public enum CameraControlPriority
    {
        Low,
        PlayerMovement,
        Minimap,
        Script,
        Debug,
        PlayerEdgeScroll,
        MouseEdgeScroll,
        CpuSelection,
        MouseClicks
    }
}
