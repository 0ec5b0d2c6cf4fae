/*
 * Anything that draws itself by issuing calls on the IRenderer it is passed.
 */
namespace MyFourthGame.Engine.Rendering
{
    public interface IRenderable
    {
        void Render(IRenderer renderer);
    }
}
