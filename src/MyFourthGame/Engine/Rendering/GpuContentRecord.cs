/*
 * Internal record tying an id, a content type and an active flag to one sprite instance.
 */
namespace MyFourthGame.Engine.Rendering
{
    internal struct GpuContentRecord
    {
        public int Id;

        public GpuContentType Type;

        public bool Active;

        public GpuSpriteInstance Instance;
    }
}
