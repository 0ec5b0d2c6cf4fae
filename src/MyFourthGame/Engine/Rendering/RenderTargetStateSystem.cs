/*
 * Switches drawing between an offscreen OpenGL target and the backbuffer, and keeps the projection
 * uniform matched to whichever one is active. SetHelpers, SetShaderSystem, SetProjection and
 * SetBackbufferSize supply the fields that SetRenderTarget and ResetRenderTarget use, so they must
 * be called first. The shared projection array is rewritten in place and uploaded to the stored
 * uniform location on each switch.
 */
using Engine.Rendering;

namespace MyFourthGame.Engine.Rendering
{
    public class RenderTargetStateSystem
    {
        private RendererMatrixHelpers _matrixHelpers;
        private ShaderSystem _shaderSystem;

        private float[] _projection;

        private int _uProjectionLocation;
        private int _backbufferWidth;
        private int _backbufferHeight;

        public void SetHelpers(RendererMatrixHelpers matrixHelpers)
        {
            _matrixHelpers = matrixHelpers;
        }

        public void SetShaderSystem(ShaderSystem shaderSystem)
        {
            _shaderSystem = shaderSystem;
        }

        public void SetProjection(float[] projection, int uProjectionLocation)
        {
            _projection = projection;
            _uProjectionLocation = uProjectionLocation;
        }

        public void SetBackbufferSize(int width, int height)
        {
            _backbufferWidth = width;
            _backbufferHeight = height;
        }

        public void SetRenderTarget(IRenderTarget target)
        {
            // Only OpenGLRenderTarget is handled. Any other IRenderTarget, RenderTargetAdapter
            // included, leaves the bound framebuffer, the viewport and the projection unchanged.
            if (target is OpenGL.OpenGLRenderTarget rt)
            {
                OpenTK.Graphics.OpenGL4.GL.BindFramebuffer(
                    OpenTK.Graphics.OpenGL4.FramebufferTarget.Framebuffer,
                    rt.FboId
                );

                OpenTK.Graphics.OpenGL4.GL.Viewport(0, 0, rt.Width, rt.Height);

                // With top = Height and bottom = 0, the Y scale is -2/Height and the offset is 1.
                // Pixel y = 0 therefore lands at clip y = 1 and y = Height at -1, giving a
                // top-left origin with Y growing downward.
                _matrixHelpers.BuildOrthographicProjection(_projection, 0, rt.Width, rt.Height, 0);
                _shaderSystem.UploadMatrix4(_uProjectionLocation, _projection);
            }
        }

        public void ResetRenderTarget()
        {
            OpenTK.Graphics.OpenGL4.GL.BindFramebuffer(
                OpenTK.Graphics.OpenGL4.FramebufferTarget.Framebuffer,
                0
            );

            OpenTK.Graphics.OpenGL4.GL.Viewport(0, 0, _backbufferWidth, _backbufferHeight);

            // Builds the same y-down mapping, sized to the dimensions last passed to
            // SetBackbufferSize.
            _matrixHelpers.BuildOrthographicProjection(_projection, 0, _backbufferWidth, _backbufferHeight, 0);
            _shaderSystem.UploadMatrix4(_uProjectionLocation, _projection);
        }
    }
}
