/*
 * Draws single textured quads, either sprites or the color textures of render targets, using a
 * dedicated shader program and VAO. The shader system, texture system, matrix helpers, shared view
 * and model arrays, program, uniform locations and VAO all come from setters and must be set
 * before any draw. Each draw issues six vertices as two triangles, and BuildModelRect scales and
 * places them at the destination rectangle. The screen-space methods swap the shared view for
 * identity and restore both the array and the uniform afterward, so later camera-space drawing
 * keeps its view.
 */
using System;
using Engine.Rendering;
using MyFourthGame.Engine.Rendering.OpenGL;
using OpenTK.Graphics.OpenGL4;

namespace MyFourthGame.Engine.Rendering
{
    public class ScreenQuadRenderSystem
    {
        private ShaderSystem _shaderSystem;
        private TextureSystem _textureSystem;
        private RendererMatrixHelpers _matrixHelpers;

        private float[] _view;
        private float[] _model;

        private uint _screenProgram;
        private uint _screenVao;

        private int _uColorLocation;
        private int _uUseTextureLocation;
        private int _uUVRectLocation;
        private int _uModelLocation;
        private int _uViewLocation;

        public void SetShaderSystem(ShaderSystem shaderSystem)
        {
            _shaderSystem = shaderSystem;
        }

        public void SetTextureSystem(TextureSystem textureSystem)
        {
            _textureSystem = textureSystem;
        }

        public void SetMatrixHelpers(RendererMatrixHelpers helpers)
        {
            _matrixHelpers = helpers;
        }
        /// <summary>
        /// Both arrays are held by reference and overwritten in place, so they must have at least
        /// 16 elements and are shared with whoever passed them in.
        /// </summary>
        public void SetMatrices(float[] view, float[] model)
        {
            _view = view;
            _model = model;
        }

        public void SetShaderHandles(uint program, int uColor, int uUseTex, int uUVRect, int uModel, int uView)
        {
            _screenProgram = program;
            _uColorLocation = uColor;
            _uUseTextureLocation = uUseTex;
            _uUVRectLocation = uUVRect;
            _uModelLocation = uModel;
            _uViewLocation = uView;
        }
        
        public void SetVao(uint vao)
        {
            _screenVao = vao;
        }

        public void DrawSpriteScreenSpace(Sprite sprite, IntRect rect)
        {
            if (sprite == null) return;
            // The texture system is asked to make a GL texture for the sprite. If the sprite still
            // is not uploaded after that, the draw is skipped.
            _textureSystem.EnsureGLTexture(sprite);
            if (!sprite.GLUploaded) return;

            GL.UseProgram((int)_screenProgram);
            GL.BindVertexArray((int)_screenVao);

            // The color uniform is set to opaque white so that the texture shows without a tint.
            GL.Uniform4(_uColorLocation, 1f, 1f, 1f, 1f);
            GL.Uniform1(_uUseTextureLocation, 1);
            GL.BindTexture(TextureTarget.Texture2D, (int)sprite.GLTextureId);

            // A copy of the current view is taken here, so the camera matrix can be written back
            // after the identity override.
            float[] oldView = new float[16];
            Array.Copy(_view, oldView, 16);

            _matrixHelpers.SetViewIdentity(_view);
            _shaderSystem.UploadMatrix4(_uViewLocation, _view);

            _matrixHelpers.BuildModelRect(_model, rect.X, rect.Y, rect.Width, rect.Height);
            _shaderSystem.UploadMatrix4(_uModelLocation, _model);

            // A UV rect of 0, 0, 1, 1 samples the whole texture and ignores any atlas region the
            // sprite may have.
            _shaderSystem.SetUVRectUniforms(_uUVRectLocation, 0, 0, 1, 1);

            GL.DrawArrays(PrimitiveType.Triangles, 0, 6);

            Array.Copy(oldView, _view, 16);
            _shaderSystem.UploadMatrix4(_uViewLocation, _view);
        }

        /// <summary>
        /// Unlike DrawSpriteScreenSpace, this leaves the view uniform alone, so the quad goes
        /// through whichever view matrix is currently uploaded. The tint is passed as the color
        /// uniform in the 0–1 range.
        /// </summary>
        public void DrawSpriteToRenderTarget(Sprite sprite, int x, int y, int width, int height, EngineColor tint)
        {
            if (sprite == null) return;
            _textureSystem.EnsureGLTexture(sprite);
            if (!sprite.GLUploaded) return;
        
            GL.UseProgram((int)_screenProgram);
            GL.BindVertexArray((int)_screenVao);
        
            GL.Uniform4(_uColorLocation, tint.R / 255f, tint.G / 255f, tint.B / 255f, tint.A / 255f);
            GL.Uniform1(_uUseTextureLocation, 1);
            GL.BindTexture(TextureTarget.Texture2D, (int)sprite.GLTextureId);
        
            _matrixHelpers.BuildModelRect(_model, x, y, width, height);
            _shaderSystem.UploadMatrix4(_uModelLocation, _model);
        
            _shaderSystem.SetUVRectUniforms(_uUVRectLocation, 0, 0, 1, 1);
        
            GL.DrawArrays(PrimitiveType.Triangles, 0, 6);
        }

        public void DrawRenderTarget(IRenderTarget target, IntRect dest)
        {
            int texId;

            // OpenGLRenderTarget and RenderTargetAdapter both expose a color texture id. Any other
            // implementation returns before any GL state is touched.
            if (target is OpenGLRenderTarget gl)
                texId = gl.TextureId;
            else if (target is RenderTargetAdapter rta)
                texId = rta.TextureId;
            else
                return;

            GL.UseProgram((int)_screenProgram);
            GL.BindVertexArray((int)_screenVao);

            GL.Uniform4(_uColorLocation, 1f, 1f, 1f, 1f);
            GL.Uniform1(_uUseTextureLocation, 1);
            GL.BindTexture(TextureTarget.Texture2D, texId);

            float[] oldView = new float[16];
            Array.Copy(_view, oldView, 16);
        
            _matrixHelpers.SetViewIdentity(_view);
            _shaderSystem.UploadMatrix4(_uViewLocation, _view);

            _matrixHelpers.BuildModelRect(_model, dest.X, dest.Y, dest.Width, dest.Height);
            _shaderSystem.UploadMatrix4(_uModelLocation, _model);

            _shaderSystem.SetUVRectUniforms(_uUVRectLocation, 0, 0, 1, 1);

            GL.DrawArrays(PrimitiveType.Triangles, 0, 6);
            
            // Restoring after the draw keeps the shared view array and the shader's view uniform
            // in step with what the camera code expects.
            Array.Copy(oldView, _view, 16);
            _shaderSystem.UploadMatrix4(_uViewLocation, _view);
        }

        /// <summary>
        /// Works the same as the two-argument overload, except that the color uniform carries the
        /// tint instead of white.
        /// </summary>
        public void DrawRenderTarget(IRenderTarget target, IntRect dest, EngineColor tint)
        {
            int texId;

            if (target is OpenGLRenderTarget gl)
                texId = gl.TextureId;
            else if (target is RenderTargetAdapter rta)
                texId = rta.TextureId;
            else
                return;

            GL.UseProgram((int)_screenProgram);
            GL.BindVertexArray((int)_screenVao);

            GL.Uniform4(_uColorLocation, tint.R / 255f, tint.G / 255f, tint.B / 255f, tint.A / 255f);
            GL.Uniform1(_uUseTextureLocation, 1);
            GL.BindTexture(TextureTarget.Texture2D, texId);

            float[] oldView = new float[16];
            Array.Copy(_view, oldView, 16);
        
            _matrixHelpers.SetViewIdentity(_view);
            _shaderSystem.UploadMatrix4(_uViewLocation, _view);

            _matrixHelpers.BuildModelRect(_model, dest.X, dest.Y, dest.Width, dest.Height);
            _shaderSystem.UploadMatrix4(_uModelLocation, _model);

            _shaderSystem.SetUVRectUniforms(_uUVRectLocation, 0, 0, 1, 1);

            GL.DrawArrays(PrimitiveType.Triangles, 0, 6);
            
            Array.Copy(oldView, _view, 16);
            _shaderSystem.UploadMatrix4(_uViewLocation, _view);
        }
    }
}
