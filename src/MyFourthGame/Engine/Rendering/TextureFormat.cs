/*
 * Pixel formats for IRenderer.CreateTexture, with Alpha8 as zero and so the default.
 */
namespace MyFourthGame.Engine.Rendering
{
    public enum TextureFormat
    {
        Alpha8,
        Rgba8,
        R8
    }
}
