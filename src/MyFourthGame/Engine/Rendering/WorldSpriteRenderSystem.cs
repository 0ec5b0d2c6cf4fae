/*
 * Draws sprites in world space in two ways. DrawSprite and DrawSpriteTinted each draw one textured
 * quad with the non-instanced program, full 0..1 UVs, and a white or tinted colour uniform.
 * DrawSpriteBatchesInstanced converts SpriteBatchSystem's pending instance list into GPU structs,
 * streams them into the instance VBO and draws them all in one instanced call against the sprite
 * atlas texture. All collaborators, program and VAO handles, uniform locations and matrix arrays
 * arrive through the Set* methods and must be set before any draw. RebuildSpriteAtlas delegates
 * atlas construction to the sprite instancing system.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using OpenTK.Graphics.OpenGL4;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering.OpenGL;

namespace MyFourthGame.Engine.Rendering
{
    /// <summary>
    /// Handles world-space sprite rendering, instanced sprite rendering,
    /// and sprite atlas construction and drawing.
    /// </summary>
    public class WorldSpriteRenderSystem
    {
        // -- Shared state (set via Set* methods) ----------------------------
        private global::Engine.Rendering.ShaderSystem _shaderSystem;
        private TextureSystem _textureSystem;
        private RendererMatrixHelpers _matrixHelpers;
        private SpriteInstancingSystem _spriteInstancingSystem;
        private SpriteBatchSystem _spriteBatchSystem;

        // -- Matrix storage ------------------------------------------------
        private float[] _view;
        /// <summary>
        /// The view, projection and model arrays are shared by reference with the caller. The model
        /// array is overwritten by each single-sprite draw.
        /// </summary>
        private float[] _projection;
        private float[] _model;

        // -- World shader state ---------------------------------------------
        private uint _screenProgram;
        private uint _screenVao;

        // -- Instanced shader state ------------------------------------------
        private uint _screenInstancedProgram;
        private uint _spriteInstanceVao;

        // -- Uniform locations -----------------------------------------------
        private int _uColorLocation;
        private int _uUseTextureLocation;
        private int _uUVRectLocation;
        private int _uModelLocation;
        private int _uViewLocation;
        private int _screenInstancedProjectionLoc;
        private int _screenInstancedViewLoc;

        // -- Instance buffer state ------------------------------------------
        private uint _spriteInstanceVbo;
        /// <summary>
        /// CPU staging array for instance data. Only the first count entries written in a frame are
        /// meaningful.
        /// </summary>
        private OpenGLRenderer.SpriteInstanceGpu[] _spriteInstanceGpuBuffer;

        // -- Atlas state ----------------------------------------------------
        private bool _spriteAtlasBuilt;

        // == Configuration ===================================================

        public void SetShaderSystem(global::Engine.Rendering.ShaderSystem shaderSystem)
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

        public void SetSpriteInstancingSystem(SpriteInstancingSystem instancing)
        {
            _spriteInstancingSystem = instancing;
        }

        public void SetSpriteBatchSystem(SpriteBatchSystem batchSystem)
        {
            _spriteBatchSystem = batchSystem;
        }

        public void SetMatrices(float[] view, float[] projection, float[] model)
        {
            _view = view;
            _projection = projection;
            _model = model;
        }

        // -- World shader setup ---------------------------------------------

        /// <summary>
        /// Configure the non-instanced world sprite shader program.
        /// </summary>
        public void SetWorldShader(uint program, uint vao)
        {
            _screenProgram = program;
            _screenVao = vao;
        }

        /// <summary>
        /// Configure the instanced sprite shader program.
        /// </summary>
        public void SetInstancedShader(uint program, uint vao)
        {
            _screenInstancedProgram = program;
            _spriteInstanceVao = vao;
        }

        /// <summary>
        /// Set uniform locations for the non-instanced world sprite shader.
        /// </summary>
        public void SetUniformLocations(int uColor, int uUseTex, int uUVRect, int uModel, int uView)
        {
            _uColorLocation = uColor;
            _uUseTextureLocation = uUseTex;
            _uUVRectLocation = uUVRect;
            _uModelLocation = uModel;
            _uViewLocation = uView;
        }

        /// <summary>
        /// Set uniform locations for the instanced sprite shader.
        /// </summary>
        public void SetInstancedUniformLocations(int projLoc, int viewLoc)
        {
            _screenInstancedProjectionLoc = projLoc;
            _screenInstancedViewLoc = viewLoc;
        }

        /// <summary>
        /// Set the instance VBO and CPU buffer.
        /// </summary>
        public void SetInstanceBuffer(uint vbo, int initialCapacity)
        {
            _spriteInstanceVbo = vbo;
            // The staging array starts at this capacity and grows when a frame needs more
            // instances.
            _spriteInstanceGpuBuffer = new OpenGLRenderer.SpriteInstanceGpu[initialCapacity];
        }

        // == World sprite drawing ==============================================

        /// <summary>
        /// Draw a sprite in world space (not screen space).
        /// </summary>
        public void DrawSprite(Sprite sprite, Vector3 worldPos, int width, int height)
        {
            // A null sprite, or one the texture system could not upload, is skipped without
            // drawing.
            if (sprite == null) return;
            _textureSystem.EnsureGLTexture(sprite);
            if (!sprite.GLUploaded) return;

            GL.UseProgram(_screenProgram);
            GL.BindVertexArray(_screenVao);

            // A white colour uniform is passed here, whereas DrawSpriteTinted passes its tint.
            GL.Uniform4(_uColorLocation, 1f, 1f, 1f, 1f);
            GL.Uniform1(_uUseTextureLocation, 1);
            GL.BindTexture(TextureTarget.Texture2D, (int)sprite.GLTextureId);

            // World model position — no screen offset
            _matrixHelpers.BuildModelRect(_model, worldPos.X, worldPos.Y, width, height);
            _shaderSystem.UploadMatrix4(_uModelLocation, _model);
            // The whole texture is mapped onto the quad.
            _shaderSystem.SetUVRectUniforms(_uUVRectLocation, 0, 0, 1, 1);

            GL.DrawArrays(PrimitiveType.Triangles, 0, 6);
        }

        /// <summary>
        /// Draw a sprite in world space with an explicit tint color.
        /// </summary>
        public void DrawSpriteTinted(Sprite sprite, Vector3 worldPos, int width, int height, EngineColor tint)
        {
            if (sprite == null) return;
            _textureSystem.EnsureGLTexture(sprite);
            if (!sprite.GLUploaded) return;

            GL.UseProgram(_screenProgram);
            GL.BindVertexArray(_screenVao);

            // Tint bytes are scaled to 0..1 for the shader. For example, 128 becomes about 0.502.
            GL.Uniform4(_uColorLocation, tint.R / 255f, tint.G / 255f, tint.B / 255f, tint.A / 255f);
            GL.Uniform1(_uUseTextureLocation, 1);
            GL.BindTexture(TextureTarget.Texture2D, (int)sprite.GLTextureId);

            _matrixHelpers.BuildModelRect(_model, worldPos.X, worldPos.Y, width, height);
            _shaderSystem.UploadMatrix4(_uModelLocation, _model);
            _shaderSystem.SetUVRectUniforms(_uUVRectLocation, 0, 0, 1, 1);

            GL.DrawArrays(PrimitiveType.Triangles, 0, 6);
        }

        // == Instanced sprite drawing -----------------------------------------

        private void EnsureSpriteInstanceCapacity(int requiredCount)
        {
            // The array is replaced at exactly the required size without copying. This is fine
            // because the caller refills it from index 0 right after.
            if (_spriteInstanceGpuBuffer.Length < requiredCount)
            {
                _spriteInstanceGpuBuffer = new OpenGLRenderer.SpriteInstanceGpu[requiredCount];
            }
        }

        private int BuildSpriteInstanceGpuBuffer(List<SpriteBatchSystem.SpriteInstance> sourceList)
        {
            int count = sourceList.Count;
            EnsureSpriteInstanceCapacity(count);

            for (int i = 0; i < count; i++)
            {
                SpriteBatchSystem.SpriteInstance src = sourceList[i];
                OpenGLRenderer.SpriteInstanceGpu gpu;
                gpu.WorldX = src.WorldPos.X;
                gpu.WorldY = src.WorldPos.Y;
                gpu.Width = src.Size.X;
                gpu.Height = src.Size.Y;
                gpu.ColorR = src.Color.R;
                gpu.ColorG = src.Color.G;
                gpu.ColorB = src.Color.B;
                gpu.ColorA = src.Color.A;
                // Atlas-backed instances take their atlas UVs; the others keep their own UV
                // rectangle.
                if (src.UsesAtlas)
                {
                    gpu.U0 = src.AtlasU0;
                    gpu.V0 = src.AtlasV0;
                    gpu.U1 = src.AtlasU1;
                    gpu.V1 = src.AtlasV1;
                }
                else
                {
                    gpu.U0 = src.U0;
                    gpu.V0 = src.V0;
                    gpu.U1 = src.U1;
                    gpu.V1 = src.V1;
                }
                _spriteInstanceGpuBuffer[i] = gpu;
            }

            return count;
        }

        /// <summary>
        /// Upload the buffered sprite instance data to its VBO.
        /// </summary>
        public int UploadSpriteInstances()
        {
            // The pending list is read straight from the batch system. An empty list returns 0
            // before any GL call.
            int instanceCount = BuildSpriteInstanceGpuBuffer(_spriteBatchSystem._spriteInstances);

            if (instanceCount == 0)
                return 0;

            GL.BindBuffer(BufferTarget.ArrayBuffer, _spriteInstanceVbo);
            // The upload assumes 48 bytes per instance, so this must match SpriteInstanceGpu's
            // layout and the VAO's attribute setup. For example, 100 instances upload 4800 bytes.
            int stride = 48;
            // Pinning keeps the array at a fixed address while BufferData copies from its pointer.
            // The handle is freed even if the call throws.
            GCHandle pin = GCHandle.Alloc(_spriteInstanceGpuBuffer, GCHandleType.Pinned);
            try
            {
                // Each call reallocates the VBO storage at the current instance count with a
                // dynamic-draw hint.
                GL.BufferData(BufferTarget.ArrayBuffer, instanceCount * stride,
                              pin.AddrOfPinnedObject(), BufferUsageHint.DynamicDraw);
            }
            finally
            {
                pin.Free();
            }

            return instanceCount;
        }

        /// <summary>
        /// Rebuild the sprite atlas immediately.
        /// </summary>
        public void RebuildSpriteAtlas()
        {
            _spriteAtlasBuilt = false;
            _spriteInstancingSystem.BuildSpriteAtlas();
        }

        /// <summary>
        /// Draw all buffered sprite instances using instanced rendering.
        /// </summary>
        public void DrawSpriteBatchesInstanced()
        {
            // Instances are uploaded first, and nothing else is bound when there are none.
            int instanceCount = UploadSpriteInstances();
            if (instanceCount == 0)
                return;

            GL.UseProgram(_screenInstancedProgram);
            _shaderSystem.UploadMatrix4(_screenInstancedProjectionLoc, _projection);
            _shaderSystem.UploadMatrix4(_screenInstancedViewLoc, _view);
            // Texture unit 0 is made active before the atlas texture is bound.
            GL.ActiveTexture(TextureUnit.Texture0);
            GL.BindTexture(TextureTarget.Texture2D, (int)_spriteInstancingSystem.SpriteAtlasTextureId);
            GL.BindVertexArray(_spriteInstanceVao);
            GL.DrawArraysInstanced(PrimitiveType.Triangles, 0, 6, instanceCount);
            // The VAO is unbound after the draw, so later vertex setup does not change the
            // instanced VAO.
            GL.BindVertexArray(0);
        }
    }
}
