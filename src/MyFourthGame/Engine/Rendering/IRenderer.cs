using MyFourthGame.Engine.Math;
using System;

namespace MyFourthGame.Engine.Rendering
{
    /// <summary>
    /// Backend-neutral drawing interface; disposing releases its resources.
    /// </summary>
    public interface IRenderer : IDisposable
    {
        void BeginFrame();
        void EndFrame();

        void DrawSprite(Sprite sprite, Vector3 worldPos, int width, int height);

        void DrawSpriteTinted(Sprite sprite, Vector3 worldPos, int width, int height, EngineColor tint);

        /// <summary>
        /// Takes integer pixel coordinates on the current render target rather than a world
        /// position.
        /// </summary>
        void DrawSpriteToRenderTarget(Sprite sprite, int x, int y, int width, int height, EngineColor tint);

        // For debugging or basic shapes if needed
        void DrawLine(EngineColor color, Vector3 start, Vector3 end);

        void DrawRectangle(EngineColor color, Vector3 worldPos, int width, int height);

        void DrawCircle(EngineColor color, Vector3 worldPos, float radius);

        /// <summary>
        /// Draws a batch of raw quads with arbitrary vertex positions/colors.
        /// </summary>
        void DrawQuads(QuadVertex[] vertices, int quadCount);

        /// <summary>
        /// Screen-space rectangle fill with integer bounds.
        /// </summary>
        void FillRectangle(EngineColor color, IntRect rect);

        void DrawSpriteScreenSpace(Sprite sprite, IntRect rect);

        /// <summary>
        /// Convenience method to draw a text string.
        /// Implementation will likely create temporary sprites/textures or use a primitive text renderer.
        /// </summary>
        void DrawText(string text, float x, float y, EngineColor color);

        /// <summary>
        /// Render target calls are stateful: SetRenderTarget redirects later draws until
        /// ResetRenderTarget.
        /// </summary>
        IRenderTarget CreateRenderTarget(int width, int height);
        void SetRenderTarget(IRenderTarget target);
        void ResetRenderTarget();
        void DrawRenderTarget(IRenderTarget target, IntRect dest);
        void ClearRenderTarget(IRenderTarget target, EngineColor color);
        void ClearCurrentRenderTarget(EngineColor color);

        ITexture CreateTexture(int width, int height, TextureFormat format);
        /// <summary>
        /// Byte layout must match the TextureFormat given at creation.
        /// </summary>
        void UpdateTexture(ITexture texture, byte[] data);

        /// <summary>
        /// Queued instances are drawn only when DrawSpriteBatchesInstanced is called.
        /// </summary>
        void QueueSpriteInstance(Sprite sprite, Vector3 worldPos, int width, int height, EngineColor tint);

        // Draw the batches
        void DrawSpriteBatchesInstanced();

        /// <summary>
        /// Persistent HUD batches stay on the GPU between frames; callers refill them only when
        /// their content changes.
        /// </summary>
        int CreatePersistentHudPrimitiveBatch(int initialCapacity);
        void UpdatePersistentHudPrimitiveBatch(int batchId, HudPrimitive[] primitives, int count);
        void DrawPersistentHudPrimitiveBatch(int batchId);
        int CreatePersistentHudTextBatch(int initialCapacity);
        void UpdatePersistentHudTextBatch(int batchId, HudTextRun[] textRuns, int runCount);
        void DrawPersistentHudTextBatch(int batchId);
        int CreatePersistentHudSpriteBatch(GpuSpriteInstance[] instances);
        void DrawPersistentHudSpriteBatch(int batchId);
        void RemovePersistentHudSpriteBatch(int batchId);
    }
}
