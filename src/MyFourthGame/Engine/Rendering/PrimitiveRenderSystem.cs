/*
 * Draws colored lines, rectangles and textured quads with one screen shader. For each shape it
 * sets uniforms, fills a shared model matrix through a renderer-supplied delegate, and draws the
 * six-vertex quad from the screen vertex array. The setters must all run before any drawing,
 * because the draw methods dereference the shader system, the delegates and the matrix arrays
 * without checks. The view and model arrays belong to the renderer and are shared by reference, so
 * the delegates and this class change the same memory.
 */
using OpenTK.Graphics.OpenGL4;
using MyFourthGame.Engine.Math;
using Vector3 = MyFourthGame.Engine.Math.Vector3;

namespace MyFourthGame.Engine.Rendering
{
    /// <summary>Quad vertex used for batched quad drawing.</summary>
    public struct QuadVertex
    {
        public Vector3 Position;
        public EngineColor Color;
        public uint TextureId;
        public float U0, V0, U1, V1;

        /// <summary>
        /// With this constructor a vertex uses texture id 0 and the full 0 to 1 UV range.
        /// </summary>
        public QuadVertex(Vector3 pos, EngineColor color)
        {
            Position = pos;
            Color = color;
            TextureId = 0;
            U0 = V0 = 0f;
            U1 = V1 = 1f;
        }
    }

    /// <summary>
    /// Draws simple colored primitives: lines, rectangles, circles.
    /// All shapes are drawn using the shared screen-space shader.
    /// </summary>
    public class PrimitiveRenderSystem
    {
        private global::Engine.Rendering.ShaderSystem? _shaderSystem;
        private TextureSystem? _textureSystem;

        // Screen shader handles
        private uint _screenProgram;
        private int _uColorLocation;
        private int _uUseTextureLocation;
        private int _uUVRectLocation;
        private int _uModelLocation;
        private int _uViewLocation;
        private uint _screenVao;
        private uint _whiteTextureId;

        // These are provided by the renderer
        private float[] _view = null!;
        /// <summary>
        /// Rewritten by the model-building delegates before every draw and then uploaded. Its
        /// contents last only until the next draw call.
        /// </summary>
        private float[] _model = null!;

        // Delegates provided by renderer
        private Action<float[], float, float, float, float> _buildModelRect = null!;
        private Action<float[], float, float, float, float, float, float> _buildLineModel = null!;
        private Action _setViewIdentity = null!;
        /// <summary>
        /// Given an axis-aligned box as minX, minY, maxX, maxY; DrawQuads skips a quad when this
        /// returns false.
        /// </summary>
        private Func<float, float, float, float, bool> _isVisible = null!;

        #region Setup

        /// <summary>Provides the shader system reference.</summary>
        public void SetShaderSystem(global::Engine.Rendering.ShaderSystem shaderSystem)
        {
            _shaderSystem = shaderSystem;
        }

        public void SetTextureSystem(TextureSystem textureSystem)
        {
            _textureSystem = textureSystem;
        }

        /// <summary>Provides raw shader handles used by the screen shader.</summary>
        public void SetShaderHandles(
            uint screenProgram,
            int uColor,
            int uUseTexture,
            int uUVRect,
            int uModel,
            int uView)
        {
            _screenProgram = screenProgram;
            _uColorLocation = uColor;
            _uUseTextureLocation = uUseTexture;
            _uUVRectLocation = uUVRect;
            _uModelLocation = uModel;
            _uViewLocation = uView;
        }

        /// <summary>Provides the screen VAO and the white texture.</summary>
        public void SetVaoAndWhiteTexture(uint screenVao, uint whiteTextureId)
        {
            _screenVao = screenVao;
            _whiteTextureId = whiteTextureId;
        }

        /// <summary>Provides the renderer matrices.</summary>
        public void SetMatrices(float[] view, float[] model)
        {
            _view = view;
            _model = model;
        }

        /// <summary>Provides renderer helper functions.</summary>
        public void SetHelpers(
            Action<float[], float, float, float, float> buildModelRect,
            Action<float[], float, float, float, float, float, float> buildLineModel,
            Action setViewIdentity,
            Func<float, float, float, float, bool> isVisible)
        {
            _buildModelRect = buildModelRect;
            _buildLineModel = buildLineModel;
            _setViewIdentity = setViewIdentity;
            _isVisible = isVisible;
        }

        #endregion

        #region Drawing

        // Draws a simple line between two world points using the screen shader.
        public void DrawLine(EngineColor color, Vector3 start, Vector3 end)
        {
            // Thickness is fixed at 2 units whatever the caller passes.
            float thickness = 2f;
            float dx = end.X - start.X;
            float dy = end.Y - start.Y;
            float len = MathF.Sqrt(dx * dx + dy * dy);
            // Endpoints closer than 0.001 draw nothing, which avoids dividing by a near-zero
            // length.
            if (len < 0.001f) return;

            // Unit direction; for example, start (0,0) and end (3,4) give length 5 and direction
            // (0.6, 0.8).
            float dirX = dx / len;
            float dirY = dy / len;

            GL.UseProgram((int)_screenProgram);
            GL.BindVertexArray((int)_screenVao);
            GL.Uniform4(_uColorLocation, color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f);
            GL.Uniform1(_uUseTextureLocation, 0);
            // The untextured shapes still bind the white texture so the sampler always has a valid
            // texture.
            GL.BindTexture(TextureTarget.Texture2D, (int)_whiteTextureId);

            // The view uniform is not uploaded here, so the line uses whatever view the program
            // already holds.
            _buildLineModel(_model, start.X, start.Y, dirX, dirY, len, thickness);
            _shaderSystem!.UploadMatrix4(_uModelLocation, _model);
            _shaderSystem!.SetUVRectUniforms(_uUVRectLocation, 0f, 0f, 1f, 1f);
            GL.DrawArrays(PrimitiveType.Triangles, 0, 6);
        }

        /// <summary>Draws a solid rectangle.</summary>
        public void DrawRectangle(EngineColor color, Vector3 worldPos, int width, int height)
        {
            GL.UseProgram((int)_screenProgram);
            GL.BindVertexArray((int)_screenVao);
            GL.Uniform4(_uColorLocation, color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f);
            GL.Uniform1(_uUseTextureLocation, 0);
            GL.BindTexture(TextureTarget.Texture2D, (int)_whiteTextureId);

            _buildModelRect(_model, worldPos.X, worldPos.Y, width, height);
            _shaderSystem!.UploadMatrix4(_uModelLocation, _model);
            _shaderSystem!.SetUVRectUniforms(_uUVRectLocation, 0f, 0f, 1f, 1f);
            GL.DrawArrays(PrimitiveType.Triangles, 0, 6);
        }

        // Approximates a circle with its bounding rectangle.
        public void DrawCircle(EngineColor color, Vector3 worldPos, float radius)
        {
            // The square has side 2r with its top-left corner at the center minus r. For example,
            // radius 10 at (50,50) gives a 20 by 20 square at (40,40). The cast truncates, so
            // radius 2.7 gives side 5.
            DrawRectangle(color,
                new Vector3(worldPos.X - radius, worldPos.Y - radius, worldPos.Z),
                (int)(radius * 2f), (int)(radius * 2f));
        }

        /// <summary>Draws textured quads.</summary>
        /// <param name="vertices">Sprite-vertex data with four vertices per quad.</param>
        /// <param name="quadCount">Number of source quads to draw.</param>
        public void DrawQuads(QuadVertex[]? vertices, int quadCount)
        {
            if (vertices == null || quadCount <= 0)
                return;

            GL.UseProgram((int)_screenProgram);
            GL.BindVertexArray((int)_screenVao);

            int vi = 0;
            for (int q = 0; q < quadCount; q++)
            {
                QuadVertex v0 = vertices[vi];
                QuadVertex v1 = vertices[vi + 1];
                QuadVertex v2 = vertices[vi + 2];
                QuadVertex v3 = vertices[vi + 3];

                // Axis-aligned bounding box cull.
                float minX = MathF.Min(MathF.Min(v0.Position.X, v1.Position.X), MathF.Min(v2.Position.X, v3.Position.X));
                float maxX = MathF.Max(MathF.Max(v0.Position.X, v1.Position.X), MathF.Max(v2.Position.X, v3.Position.X));
                float minY = MathF.Min(MathF.Min(v0.Position.Y, v1.Position.Y), MathF.Min(v2.Position.Y, v3.Position.Y));
                float maxY = MathF.Max(MathF.Max(v0.Position.Y, v1.Position.Y), MathF.Max(v2.Position.Y, v3.Position.Y));
                if (!_isVisible(minX, minY, maxX, maxY))
                {
                    // A culled quad still advances the index by four so the next quad starts at
                    // the right vertex.
                    vi += 4;
                    continue;
                }

                // Only v0 supplies the color, the texture and the UV rectangle; the other three
                // vertices serve only for culling and size.
                GL.Uniform4(_uColorLocation, v0.Color.R / 255f, v0.Color.G / 255f, v0.Color.B / 255f, v0.Color.A / 255f);
                GL.Uniform1(_uUseTextureLocation, 1);
                GL.BindTexture(TextureTarget.Texture2D, (int)v0.TextureId);

                // Width comes from v0 to v1 and height from v0 to v3, so vertices must run v0
                // origin, v1 along X and v3 along Y. For example, v0 (10,20), v1 (42,20) and v3
                // (10,52) give 32 by 32.
                float w = v1.Position.X - v0.Position.X;
                float h = v3.Position.Y - v0.Position.Y;

                _buildModelRect(_model, v0.Position.X, v0.Position.Y, w, h);
                _shaderSystem!.UploadMatrix4(_uModelLocation, _model);
                _shaderSystem!.SetUVRectUniforms(_uUVRectLocation, v0.U0, v0.V0, v0.U1, v0.V1);
                GL.DrawArrays(PrimitiveType.Triangles, 0, 6);
                vi += 4;
            }
        }

        /// <summary>Draws a colored filled rectangle in pixel coordinates using an identity view.</summary>
        public void FillRectangle(EngineColor color, IntRect rect)
        {
            GL.UseProgram((int)_screenProgram);
            GL.BindVertexArray((int)_screenVao);
            GL.Uniform4(_uColorLocation, color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f);
            GL.Uniform1(_uUseTextureLocation, 0);
            GL.BindTexture(TextureTarget.Texture2D, (int)_whiteTextureId);

            // A copy of the camera view is kept so it can be restored after the pixel-space draw.
            float[] savedView = new float[16];
            Array.Copy(_view, savedView, 16);

            // This relies on the delegate overwriting the same array that _view references; the
            // changed contents are uploaded next.
            _setViewIdentity();
            _shaderSystem!.UploadMatrix4(_uViewLocation, _view);
            _buildModelRect(_model, rect.X, rect.Y, rect.Width, rect.Height);
            _shaderSystem!.UploadMatrix4(_uModelLocation, _model);
            _shaderSystem!.SetUVRectUniforms(_uUVRectLocation, 0f, 0f, 1f, 1f);
            GL.DrawArrays(PrimitiveType.Triangles, 0, 6);

            // Restoring and uploading the saved view again means later draws use the camera view,
            // not identity.
            Array.Copy(savedView, _view, 16);
            _shaderSystem!.UploadMatrix4(_uViewLocation, _view);
        }

        #endregion
    }
}
