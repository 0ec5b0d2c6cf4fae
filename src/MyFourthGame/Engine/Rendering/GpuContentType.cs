/*
 * GPU content categories, with Static as zero and so the default of an unset field.
 */
namespace MyFourthGame.Engine.Rendering
{
    public enum GpuContentType
    {
        Static,
        Dynamic,
        Terrain,
        UI
    }
}
