/*
 * Draws text as one textured quad per character, using a font sprite laid out as a 16 by 16 glyph
 * grid. The shader program, uniform locations, VAO, shared view and model arrays, texture system,
 * shader system and two helper delegates are all injected through Set* methods, and each is used
 * by the draw methods. Every draw first makes sure the font sprite has a GL texture, binds
 * program, texture and VAO once, then loops over the characters. For each character it builds a
 * 20×20 model rectangle, uploads the glyph's UVs and draws six vertices. The cursor advances 8
 * units per character and resets to x, 20 units lower, on each newline. DrawText switches the view
 * through the identity delegate for the duration and restores it afterwards; DrawWorldText keeps
 * whatever view is current.
 */
using System;
using OpenTK.Graphics.OpenGL4;

namespace MyFourthGame.Engine.Rendering
{
    /// <summary>
    /// Handles font texture lookup, glyph UV calculation, and text drawing
    /// (screen and world space).
    /// </summary>
    public class TextRenderingSystem
    {
        private global::Engine.Rendering.ShaderSystem _shaderSystem;
        private TextureSystem _textureSystem;

        // GL shader program and related state
        private uint _screenProgram;
        private int _uColorLocation;
        private int _uUseTextureLocation;
        private int _uUVRectLocation;
        private int _uModelLocation;
        private int _uViewLocation;
        private uint _screenVao;
        /// <summary>
        /// The view and model arrays are held by reference and written in place. The model array is
        /// overwritten for every glyph.
        /// </summary>
        private float[] _view;
        private float[] _model;

        // Font sprite
        private Sprite _fontSprite;

        // Delegate references (set by SetHelpers)
        private Action _setViewIdentity;
        /// <summary>
        /// This caller-supplied delegate fills a model matrix array from x, y, width and height.
        /// Both draw methods call it once per glyph.
        /// </summary>
        private Action<float[], float, float, float, float> _buildModelRect;

        public void SetShaderSystem(global::Engine.Rendering.ShaderSystem shaderSystem)
        {
            _shaderSystem = shaderSystem;
        }

        public void SetTextureSystem(TextureSystem textureSystem)
        {
            _textureSystem = textureSystem;
        }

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

        public void SetVao(uint screenVao) { _screenVao = screenVao; }

        public void SetMatrices(float[] view, float[] model)
        {
            _view = view;
            _model = model;
        }

        /// <summary>Store the font sprite for later texture upload.</summary>
        public void SetFontSprite(Sprite fontSprite)
        {
            _fontSprite = fontSprite;
        }

        /// <summary>Return the registered sprite's GL texture ID.</summary>
        public uint GetFontTextureId()
        {
            // Returns 0 when no font sprite is set, or when the texture system has not marked it
            // uploaded, for example because it has no pixel data.
            if (_fontSprite == null)
                return 0;

            _textureSystem.EnsureGLTexture(_fontSprite);
            if (!_fontSprite.GLUploaded)
                return 0;

            return _fontSprite.GLTextureId;
        }

        /// <summary>
        /// Calculate UV min/max for a glyph in a row-major grid.
        /// The sprite sheet uses 16 columns × 16 rows.
        /// </summary>
        public static void GetGlyphUV(char character, out float u0, out float v0, out float u1, out float v1)
        {
            // Row-major: glyph 0 at top-left, 16 across each row
            int col = character % 16;
            // Each grid cell is 1/16 = 0.0625 of the texture. For example, 'A' (65) is column 1,
            // row 4, which gives u 0.0625..0.125 and v 0.25..0.3125. Characters at 256 or above
            // land on rows past the bottom of the sheet.
            int row = character / 16;
            u0 = col * 0.0625f;
            v0 = row * 0.0625f;
            u1 = (col + 1) * 0.0625f;
            v1 = (row + 1) * 0.0625f;
        }

        /// <summary>
        /// Set delegates that the caller (OpenGLRenderer) provides.
        /// </summary>
        public void SetHelpers(
            Action setViewIdentity,
            Action<float[], float, float, float, float> buildModelRect)
        {
            _setViewIdentity = setViewIdentity;
            _buildModelRect = buildModelRect;
        }

        // -- Text drawing (immediate mode) --------------------------------

        /// <summary>
        /// Draw text on screen.
        /// </summary>
        public void DrawText(string text, float x, float y, EngineColor color)
        {
            // Drawing is skipped silently when there is no font sprite or it could not be
            // uploaded.
            if (_fontSprite == null) return;

            _textureSystem.EnsureGLTexture(_fontSprite);
            if (!_fontSprite.GLUploaded) return;

            GL.UseProgram(_screenProgram);
            GL.Uniform4(_uColorLocation,
                color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f);
            GL.Uniform1(_uUseTextureLocation, 1);
            GL.BindTexture(TextureTarget.Texture2D, (int)_fontSprite.GLTextureId);
            GL.BindVertexArray(_screenVao);

            float curX = x;
            float curY = y;

            float[] savedView = new float[16];
            Array.Copy(_view, savedView, 16);
            _setViewIdentity();
            _shaderSystem.UploadMatrix4(_uViewLocation, _view);

            foreach (char ch in text)
            {
                // A newline moves the cursor to the starting x, 20 units lower, and draws nothing.
                if (ch == '\n')
                {
                    curX = x;
                    curY += 20f;
                    continue;
                }
                GetGlyphUV(ch, out float u0, out float v0, out float u1, out float v1);

                // Glyph positions are truncated to whole units before the model rectangle is
                // built.
                int ix = (int)curX;
                int iy = (int)curY;

                _buildModelRect(_model, ix, iy, 20f, 20f);
                _shaderSystem.UploadMatrix4(_uModelLocation, _model);
                _shaderSystem.SetUVRectUniforms(_uUVRectLocation, u0, v0, u1, v1);
                GL.DrawArrays(PrimitiveType.Triangles, 0, 6);

                // The cursor advances 8 units while each quad is 20 wide, so neighbouring glyph
                // quads overlap horizontally.
                curX += 8f;
            }

            Array.Copy(savedView, _view, 16);
            _shaderSystem.UploadMatrix4(_uViewLocation, _view);
        }

        /// <summary>
        /// Draw text in world space (positions correspond with world coordinates).
        /// </summary>
        public void DrawWorldText(string text, float x, float y, EngineColor color)
        {
            // Same glyph loop as DrawText, but without saving, resetting or restoring the view.
            // The coordinates are therefore transformed by whatever view matrix is already
            // uploaded.
            if (_fontSprite == null) return;

            _textureSystem.EnsureGLTexture(_fontSprite);
            if (!_fontSprite.GLUploaded) return;

            GL.UseProgram(_screenProgram);
            GL.Uniform4(_uColorLocation,
                color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f);
            GL.Uniform1(_uUseTextureLocation, 1);
            GL.BindTexture(TextureTarget.Texture2D, (int)_fontSprite.GLTextureId);
            GL.BindVertexArray(_screenVao);

            float curX = x;
            float curY = y;

            foreach (char ch in text)
            {
                if (ch == '\n')
                {
                    curX = x;
                    curY += 20f;
                    continue;
                }
                GetGlyphUV(ch, out float u0, out float v0, out float u1, out float v1);

                int ix = (int)curX;
                int iy = (int)curY;

                _buildModelRect(_model, ix, iy, 20f, 20f);
                _shaderSystem.UploadMatrix4(_uModelLocation, _model);
                _shaderSystem.SetUVRectUniforms(_uUVRectLocation, u0, v0, u1, v1);
                GL.DrawArrays(PrimitiveType.Triangles, 0, 6);

                curX += 8f;
            }
        }
    }
}
