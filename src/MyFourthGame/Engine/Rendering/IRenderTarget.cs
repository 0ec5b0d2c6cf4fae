/*
 * Surface that exposes only its size; IRenderer creates, binds, clears and draws these.
 */
namespace MyFourthGame.Engine.Rendering
{
    public interface IRenderTarget
    {
        int Width { get; }
        int Height { get; }
    }
}
