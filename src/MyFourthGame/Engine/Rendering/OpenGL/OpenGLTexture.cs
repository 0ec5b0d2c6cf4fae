/*
 * Holds the size and GL texture name of an already created texture, and NativeHandle returns that
 * id boxed as object.
 */
namespace MyFourthGame.Engine.Rendering.OpenGL
{
    public class OpenGLTexture : ITexture
    {
        public int Width { get; }
        public int Height { get; }

        public object NativeHandle => TextureId;

        public uint TextureId { get; }

        public OpenGLTexture(int width, int height, uint textureId)
        {
            Width = width;
            Height = height;
            TextureId = textureId;
        }
    }
}
