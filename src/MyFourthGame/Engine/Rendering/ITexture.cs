/*
 * Texture handle exposing its size and GPU texture id; IRenderer creates textures and uploads
 * their byte data.
 */
namespace MyFourthGame.Engine.Rendering
{
    public interface ITexture
    {
        int Width { get; }
        int Height { get; }
        uint TextureId { get; }
    }
}
