using System;
using OpenTK.Graphics.OpenGL4;
using MyFourthGame.Engine.Cameras;
using Engine.Rendering;

namespace MyFourthGame.Engine.Rendering
{
    /// <summary>
    /// Owns the fog-of-war shader handles and its draw pass, so that the code
    /// that generates the mask (FogOfWarSystem) is independent from the code
    /// that renders it.
    /// </summary>
    public class FogRenderSystem
    {
        // Fallback shader state, used only if no dedicated fog program is set
        // (see SetFogShaderHandles).
        private ShaderSystem _shaderSystem;
        private TextureSystem _textureSystem;
        /// <summary>
        /// Screen-shader program and uniform locations, used only when _fogProgram is 0.
        /// </summary>
        private uint _screenProgram;
        private int _uColorLocation;
        private int _uUseTextureLocation;
        private int _uUVRectLocation;
        private int _uModelLocation;

        // Dedicated fog shader (primary path). See SetFogShaderHandles.
        private uint _fogProgram;
        private int _uFogMaskInverts;
        private int _uFogTextureLocation;

        /// <summary>
        /// The VAO is bound for the draw and is expected to hold the 6-vertex quad drawn by
        /// DrawArrays.
        /// </summary>
        private uint _screenVao;
        private float[] _model;

        // Injected helper that builds a model matrix for a rectangle.
        private System.Action<float[], float, float, float, float> _buildModelRect;

        /// <summary>
        /// Set ShaderSystem reference.
        /// </summary>
        public void SetShaderSystem(ShaderSystem shaderSystem)
        {
            _shaderSystem = shaderSystem;
        }

        /// <summary>
        /// Set TextureSystem reference.
        /// </summary>
        public void SetTextureSystem(TextureSystem textureSystem)
        {
            _textureSystem = textureSystem;
        }

        /// <summary>
        /// Set OpenGL shader program.
        /// </summary>
        public void SetShaderHandles(uint screenProgram, int uColor, int uUseTexture, int uUVRect, int uModel)
        {
            _screenProgram = screenProgram;
            _uColorLocation = uColor;
            _uUseTextureLocation = uUseTexture;
            _uUVRectLocation = uUVRect;
            _uModelLocation = uModel;
        }

        /// <summary>
        /// Set VAO handle.
        /// </summary>
        public void SetVao(uint screenVao)
        {
            _screenVao = screenVao;
        }

        /// <summary>
        /// Set model matrix buffer.
        /// </summary>
        public void SetMatrices(float[] model)
        {
            _model = model;
        }

        /// <summary>
        /// Set helper method for fog calculations.
        /// </summary>
        public void SetHelpers(System.Action<float[], float, float, float, float> buildModelRect)
        {
            _buildModelRect = buildModelRect;
        }

        /// <summary>
        /// A non-zero fogProgram makes DrawFogMask use the dedicated fog shader path.
        /// </summary>
        public void SetFogShaderHandles(uint fogProgram, int uFogMaskInverts, int uFogTextureLocation)
        {
            _fogProgram = fogProgram;
            _uFogMaskInverts = uFogMaskInverts;
            _uFogTextureLocation = uFogTextureLocation;
        }

        // Fog is drawn with its own program and uniforms, and the previously
        // bound program, VAO and framebuffer are restored afterwards.
        public void DrawFogMask(ITexture mask, FogOfWarSystem fog, Camera camera, int viewportWidth, int viewportHeight)
        {
            if (mask == null) return;

            // draw the mask into the default framebuffer
            int previousFbo = GL.GetInteger(GetPName.FramebufferBinding);
            // The mask must go to the default framebuffer; the previous binding is saved so it can
            // be restored.
            if (previousFbo != 0)
                GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);

            // use dedicated fog shader if compiled; else reuse main shader via uniforms
            uint originalProgram = (uint)GL.GetInteger(GetPName.CurrentProgram);
            int originalVao = GL.GetInteger(GetPName.VertexArrayBinding);
            // Program 0 means the fog shader is not available, so the screen program is used with
            // its own uniform locations.
            uint program = _fogProgram != 0 ? _fogProgram : _screenProgram;
            GL.UseProgram((int)program);
            GL.BindVertexArray((int)_screenVao);

            // With the fog program, uniform locations come from ShaderSystem; uniforms the screen
            // shader lacks get -1 and are skipped.
            bool usingFogProgram = (program == _fogProgram);
            int uColor = usingFogProgram ? _shaderSystem.FogMaskColor : _uColorLocation;
            int uUseTex = usingFogProgram ? _shaderSystem.FogMaskUseTexture : _uUseTextureLocation;
            int uUV = usingFogProgram ? _shaderSystem.FogMaskUVRect : _uUVRectLocation;
            int uModel = usingFogProgram ? _shaderSystem.FogMaskModel : _uModelLocation;
            int uTexture = usingFogProgram ? _shaderSystem.FogMaskTexture : _shaderSystem.UTexture;
            int uInv = usingFogProgram ? _shaderSystem.UFogMaskInverts : -1;
            int uScaleX = usingFogProgram ? _shaderSystem.FogMaskScaleX : -1;
            int uScaleY = usingFogProgram ? _shaderSystem.FogMaskScaleY : -1;
            int uFlipY = usingFogProgram ? _shaderSystem.FogMaskFlipY : -1;

            // The mask is applied directly; inversion is disabled.
            if (_uFogMaskInverts >= 0) GL.Uniform1(_uFogMaskInverts, 0);
            // Inversion is set to 0 on both the stored and the ShaderSystem location, because they
            // may differ.
            if (uInv >= 0) GL.Uniform1(uInv, 0);

            // force black, textured
            if (uColor >= 0) GL.Uniform4(uColor, 0.0f, 0.0f, 0.0f, 1.0f);
            if (uUseTex >= 0) GL.Uniform1(uUseTex, 1);
            // bind the fog texture
            GL.ActiveTexture(TextureUnit.Texture0);
            // Texture unit 0 is both bound here and handed to the sampler, so the two must stay
            // the same.
            GL.BindTexture(TextureTarget.Texture2D, (int)mask.TextureId);
            if (uTexture >= 0) GL.Uniform1(uTexture, 0);

            // model - terrain-size quad, no parallax, stretched to fill the
            // whole terrain.
            int tileSize = 16;
            // One fog cell is drawn as 16 px here; a 100x80 fog grid gives a 1600x1280 quad.
            float terrainWidth = fog.Width * tileSize;
            float terrainHeight = fog.Height * tileSize;
            _buildModelRect(_model, 0, 0, terrainWidth, terrainHeight);
            if (uModel >= 0) _shaderSystem.UploadMatrix4(uModel, _model);

            // no UV offset; set full-quad UVs
            if (uUV >= 0)
                _shaderSystem.SetUVRectUniforms(uUV, 0, 0, 1, 1);

            // Scale the mask from fog cells to terrain tiles, no vertical flip.
            float scaleX = (float)TerrainSystem.WidthInTiles / fog.Width;
            // Terrain tiles per fog cell; 200 tiles over 100 fog cells gives a scale of 2.0.
            float scaleY = (float)TerrainSystem.HeightInTiles / fog.Height;
            if (uScaleX >= 0) GL.Uniform1(uScaleX, scaleX);
            if (uScaleY >= 0) GL.Uniform1(uScaleY, scaleY);
            if (uFlipY >= 0) GL.Uniform1(uFlipY, 0.0f);

            // blend mode: standard alpha blending
            GL.Enable(EnableCap.Blend);
            GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
            GL.Disable(EnableCap.DepthTest);
            // Depth testing and writes are off so the overlay covers everything; both are switched
            // back on afterwards without checking their earlier state.
            GL.DepthMask(false);

            GL.DrawArrays(PrimitiveType.Triangles, 0, 6);

            // unbind texture so subsequent regular sprites use their own texture
            GL.BindTexture(TextureTarget.Texture2D, 0);
            // restore framebuffer binding if we changed it earlier
            if (previousFbo != 0)
                GL.BindFramebuffer(FramebufferTarget.Framebuffer, previousFbo);

            // restore depth writes
            GL.DepthMask(true);
            // Blending is left enabled after the draw.
            GL.Enable(EnableCap.DepthTest);
            // Restore the previously bound program/VAO.
            GL.BindVertexArray(originalVao);
            GL.UseProgram((int)originalProgram);
        }
    }
}
