/*
 * Draws the fog-of-war mask texture as one quad covering the whole map, using alpha blending. The
 * owner must inject the shader system, screen-shader handles, VAO, model matrix buffer and
 * rectangle-builder helper through the setters before DrawFogMask runs, because the draw
 * dereferences them without checks. Fog shader handles are optional: when the fog program is 0,
 * the generic screen program is used instead. Unless preserveCurrentTarget is set, the draw
 * switches to the default framebuffer and sets its own blend and depth state. Afterwards it
 * rebinds the previous framebuffer, program and VAO.
 */
using System;
using Engine.Rendering;
using OpenTK.Graphics.OpenGL4;
using System.Diagnostics.CodeAnalysis;
using MyFourthGame.Engine.Cameras;

namespace MyFourthGame.Engine.Rendering
{
    [SuppressMessage("Maintainability", "CA1515:Consider making public types internal", Justification = "Fog rendering is exposed through the public CoreSystems graph during the single-assembly migration.")]
    public class FogRenderSystem
    {
        private ShaderSystem? _shaderSystem;
        private TextureSystem? _textureSystem;
        private uint _screenProgram;
        private int _uColorLocation;
        private int _uUseTextureLocation;
        private int _uUVRectLocation;
        private int _uModelLocation;
        private uint _fogProgram;
        private int _uFogMaskInverts;
        private int _uFogTextureLocation;
        private uint _screenVao;
        /// <summary>
        /// Caller-supplied matrix buffer that _buildModelRect fills on every draw before it is
        /// uploaded.
        /// </summary>
        private float[] _model = null!;
        private Action<float[], float, float, float, float>? _buildModelRect;

        public long TempDebugFogQueryTicks { get; private set; }
        public long TempDebugFogTargetSwitchTicks { get; private set; }
        public long TempDebugFogSetupTicks { get; private set; }
        public long TempDebugFogSubmitTicks { get; private set; }
        public long TempDebugFogDrawRestoreTicks { get; private set; }

        public void SetShaderSystem(ShaderSystem shaderSystem) => _shaderSystem = shaderSystem;
        public void SetTextureSystem(TextureSystem textureSystem) => _textureSystem = textureSystem;
        public void SetShaderHandles(uint screenProgram, int uColor, int uUseTexture, int uUVRect, int uModel)
        {
            _screenProgram = screenProgram;
            _uColorLocation = uColor;
            _uUseTextureLocation = uUseTexture;
            _uUVRectLocation = uUVRect;
            _uModelLocation = uModel;
        }
        public void SetVao(uint screenVao) => _screenVao = screenVao;
        public void SetMatrices(float[] model) => _model = model;
        public void SetHelpers(Action<float[], float, float, float, float> buildModelRect) => _buildModelRect = buildModelRect;

        public void ResetTempDebugFogTimings()
        {
            TempDebugFogQueryTicks = 0;
            TempDebugFogTargetSwitchTicks = 0;
            TempDebugFogSetupTicks = 0;
            TempDebugFogSubmitTicks = 0;
            TempDebugFogDrawRestoreTicks = 0;
        }
        /// <summary>
        /// A fog program of 0 keeps DrawFogMask on the screen-program path; uFogMaskInverts is
        /// written as 0 on each draw whenever it is not negative.
        /// </summary>
        public void SetFogShaderHandles(uint fogProgram, int uFogMaskInverts, int uFogTextureLocation)
        {
            _fogProgram = fogProgram;
            _uFogMaskInverts = uFogMaskInverts;
            _uFogTextureLocation = uFogTextureLocation;
        }

        public void DrawFogMask(
            ITexture mask,
            FogOfWarSystem fog,
            Camera camera,
            int viewportWidth,
            int viewportHeight,
            bool preserveCurrentTarget = false)
        {
            // A null mask makes the call a no-op, with no GL state touched.
            if (mask == null)
                return;

            int oldFbo = 0;
            int oldProgram = 0;
            int oldVao = 0;
            // State is queried only when this call owns the target switch; with
            // preserveCurrentTarget the caller keeps its own bindings and nothing is restored.
            if (!preserveCurrentTarget)
            {
                oldFbo = GL.GetInteger(GetPName.FramebufferBinding);
                oldProgram = GL.GetInteger(GetPName.CurrentProgram);
                oldVao = GL.GetInteger(GetPName.VertexArrayBinding);
            }

            // The bind is skipped when the default framebuffer is already current, and the same
            // oldFbo test gates the rebind at the end.
            if (!preserveCurrentTarget && oldFbo != 0)
                GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);

            uint selectedProgram = _fogProgram != 0 ? _fogProgram : _screenProgram;
            GL.UseProgram((int)selectedProgram);
            GL.BindVertexArray((int)_screenVao);

            // On the fog path every location comes from the shader system; on the screen path they
            // come from SetShaderHandles. The screen path has no invert, scale or flip uniforms,
            // so those stay -1 and their uploads are skipped. The sampler location comes from the
            // shader system on both paths, so SetShaderSystem is required either way.
            bool usingFogProgram = selectedProgram == _fogProgram;
            int colorLocation = usingFogProgram ? _shaderSystem!.FogMaskColor : _uColorLocation;
            int useTextureLocation = usingFogProgram ? _shaderSystem!.FogMaskUseTexture : _uUseTextureLocation;
            int uvRectLocation = usingFogProgram ? _shaderSystem!.FogMaskUVRect : _uUVRectLocation;
            int modelLocation = usingFogProgram ? _shaderSystem!.FogMaskModel : _uModelLocation;
            int textureLocation = usingFogProgram ? _shaderSystem!.FogMaskTexture : _shaderSystem!.UTexture;
            int invertLocation = usingFogProgram ? _shaderSystem.UFogMaskInverts : -1;
            int textureScaleXLocation = usingFogProgram ? _shaderSystem.FogMaskScaleX : -1;
            int textureScaleYLocation = usingFogProgram ? _shaderSystem.FogMaskScaleY : -1;
            int textureFlipYLocation = usingFogProgram ? _shaderSystem.FogMaskFlipY : -1;

            // Both the injected invert location and the shader system's one receive 0 on every
            // draw.
            if (_uFogMaskInverts >= 0)
                GL.Uniform1(_uFogMaskInverts, 0);

            if (invertLocation >= 0)
                GL.Uniform1(invertLocation, 0);

            if (colorLocation >= 0)
                GL.Uniform4(colorLocation, 0f, 0f, 0f, 1f);

            if (useTextureLocation >= 0)
                GL.Uniform1(useTextureLocation, 1);

            GL.ActiveTexture(TextureUnit.Texture0);
            GL.BindTexture(TextureTarget.Texture2D, (int)mask.TextureId);

            if (textureLocation >= 0)
                GL.Uniform1(textureLocation, 0);

            // Each fog cell spans 16 pixels, so a 64 by 48 fog grid gives a 1024 by 768 quad
            // anchored at the origin.
            int tileSize = 16;
            float maskWidthPixels = fog.Width * tileSize;
            float maskHeightPixels = fog.Height * tileSize;

            _buildModelRect!(_model, 0f, 0f, maskWidthPixels, maskHeightPixels);

            if (modelLocation >= 0)
                _shaderSystem.UploadMatrix4(modelLocation, _model);

            if (uvRectLocation >= 0)
                _shaderSystem.SetUVRectUniforms(uvRectLocation, 0f, 0f, 1f, 1f);

            // The scale is terrain tiles per fog cell: 128 terrain tiles across with a 64-wide fog
            // grid gives textureScaleX = 2. Float division keeps ratios that are not whole
            // numbers, and a zero fog size yields an infinite or NaN scale instead of throwing.
            float textureScaleX = (float)TerrainSystem.WidthInTiles / fog.Width;
            float textureScaleY = (float)TerrainSystem.HeightInTiles / fog.Height;

            if (textureScaleXLocation >= 0)
                GL.Uniform1(textureScaleXLocation, textureScaleX);

            if (textureScaleYLocation >= 0)
                GL.Uniform1(textureScaleYLocation, textureScaleY);

            if (textureFlipYLocation >= 0)
                GL.Uniform1(textureFlipYLocation, 0f);

            // Blend and depth setup runs only on the owning path; with preserveCurrentTarget the
            // caller's blend and depth state apply.
            if (!preserveCurrentTarget)
            {
                GL.Enable(EnableCap.Blend);
                GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
                GL.Disable(EnableCap.DepthTest);
                GL.DepthMask(false);
            }

            // Six vertices from the screen VAO, drawn as two triangles.
            GL.DrawArrays(PrimitiveType.Triangles, 0, 6);

            GL.BindTexture(TextureTarget.Texture2D, 0);

            // Depth writes and depth testing are switched back on unconditionally and the old
            // program and VAO are rebound, while blending is left enabled.
            if (!preserveCurrentTarget)
            {
                if (oldFbo != 0)
                    GL.BindFramebuffer(FramebufferTarget.Framebuffer, oldFbo);
                GL.DepthMask(true);
                GL.Enable(EnableCap.DepthTest);
                GL.BindVertexArray(oldVao);
                GL.UseProgram(oldProgram);
            }
        }
    }

}
