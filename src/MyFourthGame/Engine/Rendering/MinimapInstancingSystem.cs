/*
 * Draws minimap markers with one instanced call per batch. Each marker becomes a 48-byte record in
 * a reused array; the array is copied into an instance buffer and drawn as six vertices of a
 * shared quad per record. DrawInstances takes prepared sprite instances. DrawBotInstances builds
 * fixed-size red and blue dots from the two bot pools, places them using the minimap origin and
 * scale, and drops any dot the fog-of-war mode hides. Program, uniform locations, shader system,
 * atlas texture and matrices are all set from outside, and InitializeGL must run before either
 * draw.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using MyFourthGame.Engine.Rendering.OpenGL;
using Engine.Rendering;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;
using global::Engine.Rendering;
using MyFourthGame.Engine.Configuration;

namespace MyFourthGame.Engine.Rendering
{
    public class MinimapInstancingSystem
    {
        // Shader handles
        private uint _program;
        private int _projLoc;
        private int _viewLoc;
        private int _textureLoc;

        // GL resources
        private uint _vao;
        private uint _vbo;
        /// <summary>
        /// SetMatrices copies values in, and every draw uploads them unchanged, so new matrices
        /// take effect only after SetMatrices is called again.
        /// </summary>
        private float[] _projection = new float[16];
        private float[] _view = new float[16];
        private uint _atlasTextureId;

        // Preallocated GPU buffer
        private OpenGLRenderer.SpriteInstanceGpu[] _gpuBuffer = Array.Empty<OpenGLRenderer.SpriteInstanceGpu>();

        // Shader system used to upload matrices (not a singleton)
        private global::Engine.Rendering.ShaderSystem _shaderSystem;
        
        /// <summary>
        /// Twelve four-byte floats: position 2, size 2, color 4 and UV rectangle 4. The attribute
        /// offsets in InitializeGL and the upload sizes rely on SpriteInstanceGpu having exactly
        /// this layout.
        /// </summary>
        private const int InstanceStride = 48;
        
        public uint MinimapVao => _vao;
        
        public void SetShaderSystem(global::Engine.Rendering.ShaderSystem shaderSystem)
        {
            _shaderSystem = shaderSystem;
        }

        public void SetShaderHandles(uint program, int projLoc, int viewLoc, int texLoc)
        {
            _program = program;
            _projLoc = projLoc;
            _viewLoc = viewLoc;
            _textureLoc = texLoc;
        }
        
        public void SetAtlasTexture(uint textureId)
        {
            _atlasTextureId = textureId;
        }
        
        /// <summary>
        /// Both arrays need at least 16 elements; the values are copied, so callers may reuse their
        /// arrays afterwards.
        /// </summary>
        public void SetMatrices(float[] projection, float[] view)
        {
            Array.Copy(projection, _projection, 16);
            Array.Copy(view, _view, 16);
        }

        /// <summary>
        /// The buffer only grows; a new array drops the old contents, which costs nothing because
        /// every draw rewrites the entries it uploads.
        /// </summary>
        private void EnsureCapacity(int count)
        {
            if (_gpuBuffer.Length < count)
                _gpuBuffer = new OpenGLRenderer.SpriteInstanceGpu[count];
        }

        /// <summary>
        /// Records both the shared quad layout and the per-instance layout in the new vertex array,
        /// so a later draw only has to bind _vao. The quad buffer holds x, y, u and v floats per
        /// vertex, 16 bytes each.
        /// </summary>
        public void InitializeGL(uint screenVbo)
        {
            _vao = (uint)GL.GenVertexArray();
            _vbo = (uint)GL.GenBuffer();

            GL.BindVertexArray((int)_vao);

            // Quad VBO (shared screen quad)
            GL.BindBuffer(BufferTarget.ArrayBuffer, (int)screenVbo);

            GL.EnableVertexAttribArray(0);
            GL.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, 16, 0);

            GL.EnableVertexAttribArray(1);
            GL.VertexAttribPointer(1, 2, VertexAttribPointerType.Float, false, 16, 8);

            // Instance VBO
            GL.BindBuffer(BufferTarget.ArrayBuffer, (int)_vbo);

            // Attribute 2: instancePos (2 floats, offset 0)
            GL.EnableVertexAttribArray(2);
            GL.VertexAttribPointer(2, 2, VertexAttribPointerType.Float, false, InstanceStride, 0);
            // Divisor 1 advances this attribute once per instance instead of once per vertex;
            // attributes 3 to 5 work the same way.
            GL.VertexAttribDivisor(2, 1);

            // Attribute 3: instanceSize (2 floats, offset 8)
            GL.EnableVertexAttribArray(3);
            GL.VertexAttribPointer(3, 2, VertexAttribPointerType.Float, false, InstanceStride, 8);
            GL.VertexAttribDivisor(3, 1);

            // Attribute 4: instanceColor (4 floats, offset 16)
            GL.EnableVertexAttribArray(4);
            GL.VertexAttribPointer(4, 4, VertexAttribPointerType.Float, false, InstanceStride, 16);
            GL.VertexAttribDivisor(4, 1);

            // Attribute 5: instanceUV0 (4 floats, offset 32)
            GL.EnableVertexAttribArray(5);
            GL.VertexAttribPointer(5, 4, VertexAttribPointerType.Float, false, InstanceStride, 32);
            GL.VertexAttribDivisor(5, 1);

            GL.BindVertexArray(0);
        }

        // --------------------------------------------------------------------
        // Draw minimap instances (world items)
        // --------------------------------------------------------------------
        public void DrawInstances(List<SpriteBatchSystem.SpriteInstance> instances)
        {
            int count = instances.Count;
            if (count == 0)
                return;

            EnsureCapacity(count);

            for (int i = 0; i < count; i++)
            {
                var s = instances[i];

                float worldX = s.WorldPos.X;
                float worldY = s.WorldPos.Y;

                // Atlas coordinates replace the sprite's own UVs when UsesAtlas is set; either
                // way, every instance samples the one texture bound from _atlasTextureId.
                _gpuBuffer[i] = new OpenGLRenderer.SpriteInstanceGpu
                {
                    WorldX = worldX,
                    WorldY = worldY,
                    Width = s.Size.X,
                    Height = s.Size.Y,
                    ColorR = s.Color.R,
                    ColorG = s.Color.G,
                    ColorB = s.Color.B,
                    ColorA = s.Color.A,
                    U0 = s.UsesAtlas ? s.AtlasU0 : s.U0,
                    V0 = s.UsesAtlas ? s.AtlasV0 : s.V0,
                    U1 = s.UsesAtlas ? s.AtlasU1 : s.U1,
                    V1 = s.UsesAtlas ? s.AtlasV1 : s.V1
                };
            }

            // Upload to VBO
            GL.BindBuffer(BufferTarget.ArrayBuffer, (int)_vbo);
            // BufferData reallocates the buffer on each call to exactly count times 48 bytes and
            // copies only the first count records, even when the array is larger; the finally
            // block unpins the array even if the upload throws.
            var handle = GCHandle.Alloc(_gpuBuffer, GCHandleType.Pinned);
            try
            {
                GL.BufferData(
                    BufferTarget.ArrayBuffer,
                    count * InstanceStride,
                    handle.AddrOfPinnedObject(),
                    BufferUsageHint.DynamicDraw
                );
            }
            finally
            {
                handle.Free();
            }

            // Shader + texture
            GL.UseProgram((int)_program);

            // _shaderSystem must have been set through SetShaderSystem before any draw.
            _shaderSystem.UploadMatrix4(_projLoc, _projection);
            _shaderSystem.UploadMatrix4(_viewLoc, _view);
            
            GL.ActiveTexture(TextureUnit.Texture0);
            GL.BindTexture(TextureTarget.Texture2D, (int)_atlasTextureId);

            // Draw
            GL.BindVertexArray((int)_vao);
            // Six vertices form the quad as two triangles, and each of the count instances reuses
            // them with its own attributes.
            GL.DrawArraysInstanced(PrimitiveType.Triangles, 0, 6, count);
            GL.BindVertexArray(0);
        }
        
        // ------------------------------------------------------------
        // Bot dots (dynamic)
        // ------------------------------------------------------------
        public void DrawBotInstances(float miniX, float miniY, float scale, FogOfWarSystem fog)
        {
            int rc = BotCollectorPool.Count;
            int fc = FriendlyBotCollectorPool.Count;
            int total = rc + fc;
            if (total == 0) return;

            // Sized for every bot in both pools, so skipped bots leave spare entries and used
            // never exceeds total.
            EnsureCapacity(total);

            // The mode is read on every call, so a settings change applies on the next draw; when
            // it is Disabled, fog is never consulted.
            FogOfWarMode fogMode = Settings.Current.FogOfWar.FogMode;
            bool fogActive = fogMode != FogOfWarMode.Disabled;

            int used = 0;

            // RED BOTS
            for (int i = 0; i < rc; i++)
            {
                if (!BotCollectorPool.Visible[i]) continue;

                float wx = BotCollectorPool.X[i];
                float wy = BotCollectorPool.Y[i];

                if (fogActive)
                {
                    var st = fog.GetStateAtWorld(wx, wy);
                    // Enabled and EnabledSelfHealing show a bot only on a currently Visible tile,
                    // while Shroud hides a bot only on an Unexplored tile, so under Shroud an
                    // explored but unseen bot still gets a dot; any other mode shows every bot.
                    if ((fogMode == FogOfWarMode.Enabled || fogMode == FogOfWarMode.EnabledSelfHealing) && st != FogTileState.Visible)
                        continue;
                    if (fogMode == FogOfWarMode.Shroud && st == FogTileState.Unexplored)
                        continue;
                }

                // The world position is scaled and rounded to whole minimap pixels before the
                // origin is added. With miniX 10, scale 0.05 and wx 1234, 61.7 rounds to 62 and
                // the dot lands at 72. Dots are 6 by 6, opaque red, and use the full 0 to 1
                // texture range.
                _gpuBuffer[used++] = new OpenGLRenderer.SpriteInstanceGpu
                {
                    WorldX = miniX + MathF.Round(wx * scale),
                    WorldY = miniY + MathF.Round(wy * scale),
                    Width = 6f,
                    Height = 6f,
                    ColorR = 1f,
                    ColorG = 0f,
                    ColorB = 0f,
                    ColorA = 1f,
                    U0 = 0f,
                    V0 = 0f,
                    U1 = 1f,
                    V1 = 1f
                };
            }

            // BLUE BOTS
            for (int i = 0; i < fc; i++)
            {
                if (!FriendlyBotCollectorPool.Visible[i]) continue;

                float wx = FriendlyBotCollectorPool.X[i];
                float wy = FriendlyBotCollectorPool.Y[i];

                if (fogActive)
                {
                    var st = fog.GetStateAtWorld(wx, wy);
                    if ((fogMode == FogOfWarMode.Enabled || fogMode == FogOfWarMode.EnabledSelfHealing) && st != FogTileState.Visible)
                        continue;
                    if (fogMode == FogOfWarMode.Shroud && st == FogTileState.Unexplored)
                        continue;
                }

                // Same placement and size as the red dots but opaque blue, and written after all
                // the red entries in the buffer.
                _gpuBuffer[used++] = new OpenGLRenderer.SpriteInstanceGpu
                {
                    WorldX = miniX + MathF.Round(wx * scale),
                    WorldY = miniY + MathF.Round(wy * scale),
                    Width = 6f,
                    Height = 6f,
                    ColorR = 0f,
                    ColorG = 0f,
                    ColorB = 1f,
                    ColorA = 1f,
                    U0 = 0f,
                    V0 = 0f,
                    U1 = 1f,
                    V1 = 1f
                };
            }

            // Visibility or fog may have skipped every bot, and returning here avoids uploading
            // and drawing zero instances.
            if (used == 0) return;

            // Upload
            GL.BindBuffer(BufferTarget.ArrayBuffer, (int)_vbo);
            var handle = GCHandle.Alloc(_gpuBuffer, GCHandleType.Pinned);
            try
            {
                GL.BufferData(
                    BufferTarget.ArrayBuffer,
                    used * InstanceStride,
                    handle.AddrOfPinnedObject(),
                    BufferUsageHint.DynamicDraw
                );
            }
            finally { handle.Free(); }

            // Shader
            GL.UseProgram((int)_program);
            
            _shaderSystem.UploadMatrix4(_projLoc, _projection);
            _shaderSystem.UploadMatrix4(_viewLoc, _view);
            
            GL.ActiveTexture(TextureUnit.Texture0);
            GL.BindTexture(TextureTarget.Texture2D, (int)_atlasTextureId);

            // Draw
            GL.BindVertexArray((int)_vao);
            // Draws only the used entries, not the total the buffer was sized for.
            GL.DrawArraysInstanced(PrimitiveType.Triangles, 0, 6, used);
            GL.BindVertexArray(0);
        }
    }
}
