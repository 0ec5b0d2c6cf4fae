/*
 * Packs minimap markers into one reusable array of per-instance records, uploads them to its own
 * vertex buffer and draws them all with a single instanced call of six vertices per quad.
 * DrawInstances converts a prepared sprite list, while DrawBotInstances reads the enemy and
 * friendly bot pools directly, filters them by fog-of-war mode and places fixed 6x6 markers in
 * minimap pixels. Both paths share the same buffer, program, matrices and texture, so the setters
 * and InitializeGL must run, on the thread that owns the GL context, before any draw. Quad corners
 * and UVs come from a vertex buffer passed to InitializeGL; only per-instance data lives here.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using OpenTK.Graphics.OpenGL4;
using Engine.Rendering;
using MyFourthGame.Engine.Rendering.OpenGL;

namespace MyFourthGame.Engine.Rendering
{
    /// <summary>
    /// Manages instanced rendering for minimap game entities (grunts/bots).
    /// Built using existing ShaderSystem and SpriteInstanceGpu.
    /// </summary>
    public class MinimapInstancingSystem
    {
        /// <summary>
        /// Handed in by SetShaderHandles; both draw methods bind this program and upload both
        /// matrices to these locations on every call.
        /// </summary>
        private uint _program;
        private int _projLoc;
        private int _viewLoc;
        private int _textureLoc;
        /// <summary>
        /// The VAO records the attribute layout built in InitializeGL; the VBO holds only
        /// per-instance records and is refilled on each draw.
        /// </summary>
        private uint _vao;
        private uint _vbo;
        private uint _atlasTextureId;
        private ShaderSystem _shaderSystem;

        /// <summary>
        /// Private copies filled by SetMatrices, so later changes to the caller's arrays don't
        /// reach the shader until SetMatrices runs again.
        /// </summary>
        private float[] _projection = new float[16];
        private float[] _view = new float[16];

        /// <summary>
        /// Scratch array reused across frames; it only grows, and entries past the current count
        /// hold stale data that is never uploaded.
        /// </summary>
        private OpenGLRenderer.SpriteInstanceGpu[] _gpuBuffer = Array.Empty<OpenGLRenderer.SpriteInstanceGpu>();
        /// <summary>
        /// 12 floats of 4 bytes each; the attribute offsets in InitializeGL (0, 2, 4 and 8 floats)
        /// and the upload sizes in both draw methods assume this layout.
        /// </summary>
        private const int InstanceStride = 48; // 48 bytes per instance (pos 2 + size 2 + color 4 + uv 4 floats)

        public uint MinimapVao => _vao;

        public void SetShaderSystem(ShaderSystem shaderSystem) => _shaderSystem = shaderSystem;

        public void SetShaderHandles(uint program, int projLoc, int viewLoc, int texLoc)
        {
            _program = program;
            _projLoc = projLoc;
            _viewLoc = viewLoc;
            _textureLoc = texLoc;
        }

        public void SetAtlasTexture(uint textureId) => _atlasTextureId = textureId;

        public void SetMatrices(float[] projection, float[] view)
        {
            // Array.Copy throws if either source has fewer than 16 elements.
            Array.Copy(projection, _projection, 16);
            Array.Copy(view, _view, 16);
        }

        private void EnsureCapacity(int count)
        {
            // Replaces rather than resizes, so old contents are lost; harmless because each draw
            // rewrites entries from index 0 before uploading.
            if (_gpuBuffer.Length < count)
                _gpuBuffer = new OpenGLRenderer.SpriteInstanceGpu[count];
        }

        public void InitializeGL(uint screenVbo)
        {
            _vao = (uint)GL.GenVertexArray();
            _vbo = (uint)GL.GenBuffer();
            // Each VertexAttribPointer call captures the buffer bound at that moment, which is why
            // screenVbo is bound before attributes 0 and 1 and the instance buffer before
            // attributes 2 to 5.
            GL.BindVertexArray((int)_vao);

            // Location 0: quad corners (static per-vertex from screenVbo)
            GL.BindBuffer(BufferTarget.ArrayBuffer, (int)screenVbo);
            GL.EnableVertexAttribArray(0);
            // screenVbo is read as interleaved position and UV pairs, 16 bytes per vertex.
            GL.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, 4 * sizeof(float), 0);

            // Location 1: quad UV (static per-vertex from screenVbo)
            GL.EnableVertexAttribArray(1);
            GL.VertexAttribPointer(1, 2, VertexAttribPointerType.Float, false, 4 * sizeof(float), 2 * sizeof(float));

            // Location 2: instance world position
            GL.BindBuffer(BufferTarget.ArrayBuffer, (int)_vbo);
            GL.EnableVertexAttribArray(2);
            GL.VertexAttribPointer(2, 2, VertexAttribPointerType.Float, false, InstanceStride, 0);
            // A divisor of 1 advances this attribute once per instance instead of once per vertex;
            // attributes 3 to 5 get the same.
            GL.VertexAttribDivisor(2, 1);

            // Location 3: instance size
            GL.EnableVertexAttribArray(3);
            GL.VertexAttribPointer(3, 2, VertexAttribPointerType.Float, false, InstanceStride, 2 * sizeof(float));
            GL.VertexAttribDivisor(3, 1);

            // Location 4: instance color
            GL.EnableVertexAttribArray(4);
            GL.VertexAttribPointer(4, 4, VertexAttribPointerType.Float, false, InstanceStride, 4 * sizeof(float));
            GL.VertexAttribDivisor(4, 1);

            // Location 5: instance uv0, uv1
            GL.EnableVertexAttribArray(5);
            GL.VertexAttribPointer(5, 4, VertexAttribPointerType.Float, false, InstanceStride, 8 * sizeof(float));
            GL.VertexAttribDivisor(5, 1);

            // Unbinding keeps later attribute setup elsewhere from altering this VAO.
            GL.BindVertexArray(0);
        }

        public void DrawInstances(List<SpriteBatchSystem.SpriteInstance> instances)
        {
            int count = instances.Count;
            // An empty list returns before any GL state is touched.
            if (count == 0) return;

            EnsureCapacity(count);
            for (int i = 0; i < count; i++)
            {
                var inst = instances[i];
                // Atlas UVs replace the sprite's own UVs when UsesAtlas is set, so an atlas-packed
                // sprite samples its sub-rectangle of the bound atlas texture.
                _gpuBuffer[i] = new OpenGLRenderer.SpriteInstanceGpu
                {
                    WorldX = inst.WorldPos.X,
                    WorldY = inst.WorldPos.Y,
                    Width = inst.Size.X,
                    Height = inst.Size.Y,
                    ColorR = inst.Color.R,
                    ColorG = inst.Color.G,
                    ColorB = inst.Color.B,
                    ColorA = inst.Color.A,
                    U0 = inst.UsesAtlas ? inst.AtlasU0 : inst.U0,
                    V0 = inst.UsesAtlas ? inst.AtlasV0 : inst.V0,
                    U1 = inst.UsesAtlas ? inst.AtlasU1 : inst.U1,
                    V1 = inst.UsesAtlas ? inst.AtlasV1 : inst.V1
                };
            }

            GL.BindBuffer(BufferTarget.ArrayBuffer, (int)_vbo);
            // Pinned so the GC can't move the array while GL reads from its address; only count *
            // 48 bytes are copied, and BufferData reallocates the buffer store each time.
            var handle = GCHandle.Alloc(_gpuBuffer, GCHandleType.Pinned);
            try
            {
                GL.BufferData(BufferTarget.ArrayBuffer, count * InstanceStride, handle.AddrOfPinnedObject(), BufferUsageHint.DynamicDraw);
            }
            finally
            {
                handle.Free();
            }

            GL.UseProgram((int)_program);
            _shaderSystem.UploadMatrix4(_projLoc, _projection);
            _shaderSystem.UploadMatrix4(_viewLoc, _view);

            GL.ActiveTexture(TextureUnit.Texture0);
            GL.BindTexture(TextureTarget.Texture2D, (int)_atlasTextureId);

            GL.BindVertexArray((int)_vao);
            // Six vertices form the two triangles of one quad, repeated count times.
            GL.DrawArraysInstanced(PrimitiveType.Triangles, 0, 6, count);
            GL.BindVertexArray(0);
        }

        /// <summary>
        /// miniX and miniY are the minimap's top-left in screen pixels and scale converts world
        /// units to minimap pixels; marker size stays 6x6 whatever the scale.
        /// </summary>
        public void DrawBotInstances(float miniX, float miniY, float scale, MyFourthGame.Engine.Rendering.FogOfWarSystem fog)
        {
            int botCount = MyFourthGame.Game.GameObjects.BotCollectorPool.Count;
            int friendlyBotCount = MyFourthGame.Game.GameObjects.FriendlyBotCollectorPool.Count;
            int total = botCount + friendlyBotCount;
            if (total == 0) return;

            // Capacity covers every bot in both pools, the most visibleCount can reach after
            // filtering.
            EnsureCapacity(total);

            var fogMode = MyFourthGame.Engine.Configuration.Settings.Current.FogOfWar.FogMode;
            bool hasFog = fogMode != MyFourthGame.Engine.Configuration.FogOfWarMode.Disabled;

            int visibleCount = 0;

            // Enemy bots (red 6x6 rectangles)
            for (int i = 0; i < botCount; i++)
            {
                // Slots not flagged Visible in the pool are skipped before any fog lookup.
                if (!MyFourthGame.Game.GameObjects.BotCollectorPool.Visible[i]) continue;
                float wx = MyFourthGame.Game.GameObjects.BotCollectorPool.X[i];
                float wy = MyFourthGame.Game.GameObjects.BotCollectorPool.Y[i];
                if (hasFog)
                {
                    // Enabled and EnabledSelfHealing show a bot only on a currently Visible tile;
                    // Shroud also shows it on Explored tiles and hides it only on Hidden ones.
                    var fogState = fog.GetStateAtWorld(wx, wy);
                    if ((fogMode == MyFourthGame.Engine.Configuration.FogOfWarMode.Enabled || fogMode == MyFourthGame.Engine.Configuration.FogOfWarMode.EnabledSelfHealing) && fogState != MyFourthGame.Engine.Rendering.FogTileState.Visible)
                        continue;
                    if (fogMode == MyFourthGame.Engine.Configuration.FogOfWarMode.Shroud && fogState == MyFourthGame.Engine.Rendering.FogTileState.Hidden)
                        continue;
                }

                // Math.Round rounds halves to even: wx 330 at scale 0.25 gives 82.5, which becomes
                // 82 before miniX is added.
                float sx = miniX + (float)System.Math.Round(wx * scale);
                float sy = miniY + (float)System.Math.Round(wy * scale);
                // UVs span 0 to 1, so each marker samples the whole bound atlas texture, tinted by
                // its colour.
                _gpuBuffer[visibleCount++] = new OpenGLRenderer.SpriteInstanceGpu
                {
                    WorldX = sx, WorldY = sy, Width = 6f, Height = 6f,
                    ColorR = 1f, ColorG = 0f, ColorB = 0f, ColorA = 1f,
                    U0 = 0f, V0 = 0f, U1 = 1f, V1 = 1f
                };
            }

            // Friendly bots (blue 6x6 rectangles)
            for (int i = 0; i < friendlyBotCount; i++)
            {
                // Friendly bots are appended after the enemy ones in the same buffer, so one draw
                // covers both colours and friendly markers are drawn later.
                if (!MyFourthGame.Game.GameObjects.FriendlyBotCollectorPool.Visible[i]) continue;
                float wx = MyFourthGame.Game.GameObjects.FriendlyBotCollectorPool.X[i];
                float wy = MyFourthGame.Game.GameObjects.FriendlyBotCollectorPool.Y[i];
                if (hasFog)
                {
                    var fogState = fog.GetStateAtWorld(wx, wy);
                    if ((fogMode == MyFourthGame.Engine.Configuration.FogOfWarMode.Enabled || fogMode == MyFourthGame.Engine.Configuration.FogOfWarMode.EnabledSelfHealing) && fogState != MyFourthGame.Engine.Rendering.FogTileState.Visible)
                        continue;
                    if (fogMode == MyFourthGame.Engine.Configuration.FogOfWarMode.Shroud && fogState == MyFourthGame.Engine.Rendering.FogTileState.Hidden)
                        continue;
                }

                float sx = miniX + (float)System.Math.Round(wx * scale);
                float sy = miniY + (float)System.Math.Round(wy * scale);
                _gpuBuffer[visibleCount++] = new OpenGLRenderer.SpriteInstanceGpu
                {
                    WorldX = sx, WorldY = sy, Width = 6f, Height = 6f,
                    ColorR = 0f, ColorG = 0f, ColorB = 1f, ColorA = 1f,
                    U0 = 0f, V0 = 0f, U1 = 1f, V1 = 1f
                };
            }

            // Fog can filter out every bot, in which case nothing is uploaded or drawn.
            if (visibleCount == 0) return;

            GL.BindBuffer(BufferTarget.ArrayBuffer, (int)_vbo);
            var handle = GCHandle.Alloc(_gpuBuffer, GCHandleType.Pinned);
            try
            {
                GL.BufferData(BufferTarget.ArrayBuffer, visibleCount * InstanceStride, handle.AddrOfPinnedObject(), BufferUsageHint.DynamicDraw);
            }
            finally
            {
                handle.Free();
            }

            GL.UseProgram((int)_program);
            _shaderSystem.UploadMatrix4(_projLoc, _projection);
            _shaderSystem.UploadMatrix4(_viewLoc, _view);

            GL.ActiveTexture(TextureUnit.Texture0);
            GL.BindTexture(TextureTarget.Texture2D, (int)_atlasTextureId);

            GL.BindVertexArray((int)_vao);
            // Draws only the visibleCount instances that passed filtering, not the pool total.
            GL.DrawArraysInstanced(PrimitiveType.Triangles, 0, 6, visibleCount);
            GL.BindVertexArray(0);
        }
    }
}
