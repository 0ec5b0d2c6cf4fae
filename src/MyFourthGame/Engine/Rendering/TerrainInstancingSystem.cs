/*
 * Renders terrain tiles as instanced quads that sample one texture atlas. BuildTerrainAtlas packs
 * equal-sized tile sprites into a square grid and records each tile's UV rectangle. InitializeGL
 * defines the shared quad and a 64-byte per-instance layout. The instance buffer is used in two
 * ways. InitializeChunkStorage reserves a fixed 1024-slot region per render chunk, which
 * UpdateTerrainChunk fills and DrawTerrainChunk draws through a base-instance offset.
 * DrawTerrainInstances instead uploads a whole list at the start of the buffer and draws it.
 * SetShaderHandles, SetShaderSystem and SetMatrices must supply the program, uniform locations and
 * matrices before any draw.
 */
using OpenTK.Graphics.OpenGL4;
using System;
using System.Runtime.InteropServices;

namespace MyFourthGame.Engine.Rendering
{
    public class TerrainInstancingSystem
    {
        public uint _terrainAtlasTextureId;
        public int _terrainAtlasWidth;
        public int _terrainAtlasHeight;


        /// <summary>
        /// Bytes per instance: 16 floats, matching the TerrainInstanceGpu layout and the attribute
        /// offsets set in InitializeGL.
        /// </summary>
        private const int TerrainInstanceStride = 64;
        private uint _terrainInstanceVao;
        private uint _terrainInstanceVbo;
        private uint _terrainQuadVbo;
        private uint _terrainInstancedProgram;
        private int _terrainInstancedProjLoc;
        private int _terrainInstancedViewLoc;
        private int _terrainInstancedTextureLoc;
        private int _terrainInstanceCapacity;

        /// <summary>
        /// Fixed slot count reserved per chunk; UpdateTerrainChunk rejects larger counts, so one
        /// chunk never spills into the next chunk's slots.
        /// </summary>
        private const int MaxTerrainInstancesPerChunk = 1024;
        /// <summary>
        /// Reusable CPU staging array. Both upload paths convert into it from index 0, and it only
        /// ever grows.
        /// </summary>
        private TerrainInstanceGpu[] _terrainInstancesGpu = Array.Empty<TerrainInstanceGpu>();
        private bool _chunkStorageInitialized;
        private int _terrainRenderChunksX;
        private int _terrainRenderChunksY;
        private float[] _projection = new float[16];
        private float[] _view = new float[16];
        private global::Engine.Rendering.ShaderSystem _shaderSystem;

        public AtlasUV[] _terrainAtlasUVs;

        public uint TerrainAtlasTextureId => _terrainAtlasTextureId;
        public AtlasUV[] TerrainAtlasUVs => _terrainAtlasUVs;
        public int TerrainAtlasWidth => _terrainAtlasWidth;
        public int TerrainAtlasHeight => _terrainAtlasHeight;

        /// <summary>
        /// Sets up the VAO with a shared quad and a per-instance attribute layout. The quad VBO is
        /// created on the first call and reused afterwards.
        /// </summary>
        public void InitializeGL()
        {
            if (_terrainInstanceVao == 0)
                _terrainInstanceVao = (uint)GL.GenVertexArray();
            if (_terrainInstanceVbo == 0)
                _terrainInstanceVbo = (uint)GL.GenBuffer();

            GL.BindVertexArray((int)_terrainInstanceVao);

            // Quad geometry: unit quad (0..1, 0..1)
            if (_terrainQuadVbo == 0)
                _terrainQuadVbo = (uint)GL.GenBuffer();
            uint quadVbo = _terrainQuadVbo;
            GL.BindBuffer(BufferTarget.ArrayBuffer, (int)quadVbo);
            // Each vertex holds a position (x, y) followed by a texture coordinate (u, v), and the
            // two triangles cover the unit square.
            float[] quadVertices = new float[]
            {
                0f, 0f, 0f, 0f,
                1f, 0f, 1f, 0f,
                1f, 1f, 1f, 1f,
                0f, 0f, 0f, 0f,
                1f, 1f, 1f, 1f,
                0f, 1f, 0f, 1f,
            };
            GL.BufferData(BufferTarget.ArrayBuffer, quadVertices.Length * sizeof(float), quadVertices, BufferUsageHint.StaticDraw);
            GL.EnableVertexAttribArray(0);
            // Vertex stride is 16 bytes: attribute 0 reads the position at offset 0 and attribute
            // 1 reads the UV at offset 8.
            GL.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, sizeof(float) * 4, 0);
            GL.EnableVertexAttribArray(1);
            GL.VertexAttribPointer(1, 2, VertexAttribPointerType.Float, false, sizeof(float) * 4, sizeof(float) * 2);

            // Instance buffer layout
            GL.BindBuffer(BufferTarget.ArrayBuffer, (int)_terrainInstanceVbo);
            const int stride = TerrainInstanceStride;
            GL.EnableVertexAttribArray(2);
            // Divisor 1 makes these attributes advance once per instance rather than per vertex.
            // Byte offsets are position 0, size 12, color 20, UV rect 36, depth mask 52, raised
            // mask 56 and elevation 60, which ends at 64.
            GL.VertexAttribPointer(2, 3, VertexAttribPointerType.Float, false, stride, 0);
            GL.VertexAttribDivisor(2, 1);
            GL.EnableVertexAttribArray(3);
            GL.VertexAttribPointer(3, 2, VertexAttribPointerType.Float, false, stride, sizeof(float) * 3);
            GL.VertexAttribDivisor(3, 1);

            int colorOffset = sizeof(float) * (3 + 2);
            GL.EnableVertexAttribArray(4);
            GL.VertexAttribPointer(4, 4, VertexAttribPointerType.Float, false, stride, colorOffset);
            GL.VertexAttribDivisor(4, 1);

            int uvOffset = colorOffset + sizeof(float) * 4;
            GL.EnableVertexAttribArray(5);
            GL.VertexAttribPointer(5, 4, VertexAttribPointerType.Float, false, stride, uvOffset);
            GL.VertexAttribDivisor(5, 1);

            int depthEdgeOffset = uvOffset + sizeof(float) * 4;
            GL.EnableVertexAttribArray(6);
            GL.VertexAttribPointer(6, 1, VertexAttribPointerType.Float, false, stride, depthEdgeOffset);
            GL.VertexAttribDivisor(6, 1);

            int raisedEdgeOffset = depthEdgeOffset + sizeof(float);
            GL.EnableVertexAttribArray(7);
            GL.VertexAttribPointer(7, 1, VertexAttribPointerType.Float, false, stride, raisedEdgeOffset);
            GL.VertexAttribDivisor(7, 1);
            int elevationOffset = raisedEdgeOffset + sizeof(float);
            GL.EnableVertexAttribArray(8);
            GL.VertexAttribPointer(8, 1, VertexAttribPointerType.Float, false, stride, elevationOffset);
            GL.VertexAttribDivisor(8, 1);

            GL.BindVertexArray(0);
            GL.BindVertexArray(0);
        }

        /// <summary>
        /// Needs InitializeGL to have created the instance VBO first. Example: 4×3 chunks gives 12
        /// × 1024 = 12,288 slots × 64 = 786,432 bytes. BufferData with a null pointer allocates
        /// new, uninitialised storage, replacing any earlier contents.
        /// </summary>
        public void InitializeChunkStorage(int renderChunksX, int renderChunksY)
        {
            if (renderChunksX <= 0 || renderChunksY <= 0)
                throw new ArgumentOutOfRangeException(nameof(renderChunksX));

            _terrainRenderChunksX = renderChunksX;
            _terrainRenderChunksY = renderChunksY;

            int chunkCount = renderChunksX * renderChunksY;
            int totalInstances = chunkCount * MaxTerrainInstancesPerChunk;
            int bytes = totalInstances * TerrainInstanceStride;

            GL.BindBuffer(BufferTarget.ArrayBuffer, (int)_terrainInstanceVbo);
            GL.BufferData(BufferTarget.ArrayBuffer, bytes, IntPtr.Zero, BufferUsageHint.DynamicDraw);
            GL.BindBuffer(BufferTarget.ArrayBuffer, 0);

            _terrainInstanceCapacity = totalInstances;
            _chunkStorageInitialized = true;
        }

        public void BuildTerrainAtlas(Sprite[] terrainSprites, int tileSize)
        {
            if (terrainSprites == null || terrainSprites.Length == 0) 
                return;

            int count = terrainSprites.Length;
            // Tiles form a square grid. For example, 10 sprites give ceil(√10) = 4 tiles per row,
            // so with tileSize 16 the atlas is 64×64 and sprite 5 sits at tile (1, 1), pixel (16,
            // 16).
            int tilesPerRow = (int)System.Math.Ceiling(System.Math.Sqrt(count));

            _terrainAtlasWidth = tilesPerRow * tileSize;
            _terrainAtlasHeight = tilesPerRow * tileSize;
            _terrainAtlasUVs = new AtlasUV[count];

            byte[] atlasPixels = new byte[_terrainAtlasWidth * _terrainAtlasHeight * 4];
            for (int i = 0; i < count; i++)
            {
                var sprite = terrainSprites[i];
                // A null sprite or null pixel data leaves its tile zeroed and its AtlasUV at the
                // default of all zeros.
                if (sprite == null) continue;
                var pixels = sprite.PixelData;
                if (pixels == null) continue;

                int tx = i % tilesPerRow;
                int ty = i / tilesPerRow;
                int px = tx * tileSize;
                int py = ty * tileSize;

                for (int y = 0; y < tileSize; y++)
                {
                    // Each source sprite must be tightly packed RGBA of at least tileSize ×
                    // tileSize pixels; the sprite's own Width and stride are not consulted.
                    int srcIdx = y * tileSize * 4;
                    int dstIdx = ((py + y) * _terrainAtlasWidth + px) * 4;
                    Buffer.BlockCopy(pixels, srcIdx, atlasPixels, dstIdx, tileSize * 4);
                }

                // UVs span the whole tile with no border. For sprite 5 in the 64×64 example this
                // gives u0 = v0 = 0.25 and u1 = v1 = 0.5.
                float u0 = (float)px / _terrainAtlasWidth;
                float v0 = (float)py / _terrainAtlasHeight;
                float u1 = (float)(px + tileSize) / _terrainAtlasWidth;
                float v1 = (float)(py + tileSize) / _terrainAtlasHeight;
                _terrainAtlasUVs[i] = new AtlasUV { U0 = u0, V0 = v0, U1 = u1, V1 = v1 };
            }

            // Each call creates a new texture and overwrites the stored id. Calling
            // DeleteTerrainAtlasTexture beforehand releases the previous one.
            int tex = GL.GenTexture();
            _terrainAtlasTextureId = (uint)tex;
            GL.BindTexture(TextureTarget.Texture2D, tex);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Nearest);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMinFilter.Nearest);

            var handle = GCHandle.Alloc(atlasPixels, GCHandleType.Pinned);
            try
            {
                GL.TexImage2D(
                    TextureTarget.Texture2D,
                    0,
                    PixelInternalFormat.Rgba,
                    _terrainAtlasWidth,
                    _terrainAtlasHeight,
                    0,
                    PixelFormat.Rgba,
                    PixelType.UnsignedByte,
                    handle.AddrOfPinnedObject());
            }
            finally
            {
                handle.Free();
            }
            GL.BindTexture(TextureTarget.Texture2D, 0);
        }

        public void DeleteTerrainAtlasTexture()
        {
            if (_terrainAtlasTextureId != 0)
            {
                GL.DeleteTexture((int)_terrainAtlasTextureId);
                _terrainAtlasTextureId = 0;
            }
        }

        /// <summary>
        /// Uploads all count instances into the start of the instance buffer and draws them from
        /// instance 0. WorldZ is forced to 0, and byte colours become 0–1 floats, so 128 becomes
        /// about 0.502.
        /// </summary>
        public void DrawTerrainInstances(TerrainInstance[] instancesCpu, int count)
        {
            if (count <= 0) 
                return;

            GL.UseProgram((int)_terrainInstancedProgram);
            GL.ActiveTexture(TextureUnit.Texture0);
            GL.BindTexture(TextureTarget.Texture2D, (int)_terrainAtlasTextureId);
            _shaderSystem.UploadMatrix4(_terrainInstancedProjLoc, _projection);
            _shaderSystem.UploadMatrix4(_terrainInstancedViewLoc, _view);

            // Only upload what we need
            EnsureTerrainInstanceBufferCapacity(count);
            // The GL buffer and the staging array grow separately, each by doubling, so each can
            // hold count instances before the copy loop writes into the staging array.
            EnsureTerrainGpuArrayCapacity(count);

            for (int i = 0; i < count; i++)
            {
                ref var src = ref instancesCpu[i];
                ref var dst = ref _terrainInstancesGpu[i];
                dst.WorldX = src.WorldPos.X;
                dst.WorldY = src.WorldPos.Y;
                dst.WorldZ = 0f;
                dst.Width = src.Width;
                dst.Height = src.Height;
                dst.ColorR = src.Color.R / 255.0f;
                dst.ColorG = src.Color.G / 255.0f;
                dst.ColorB = src.Color.B / 255.0f;
                dst.ColorA = src.Color.A / 255.0f;
                dst.U0 = src.U0;
                dst.V0 = src.V0;
                dst.U1 = src.U1;
                dst.V1 = src.V1;
                dst.DepthEdgeMask = src.DepthEdgeMask;
                dst.RaisedEdgeMask = src.RaisedEdgeMask;
                dst.Elevation = src.Elevation;
            }

            // update buffer
            int instanceDataSize = TerrainInstanceStride * count;
            GL.BindBuffer(BufferTarget.ArrayBuffer, (int)_terrainInstanceVbo);
            // The write goes to byte offset 0, which is the same region UpdateTerrainChunk uses
            // for chunk (0, 0).
            GL.BufferSubData(BufferTarget.ArrayBuffer, IntPtr.Zero, instanceDataSize, _terrainInstancesGpu);
            GL.BindVertexArray((int)_terrainInstanceVao);
            GL.DrawArraysInstanced(PrimitiveType.Triangles, 0, 6, count);
            GL.BindVertexArray(0);
        }

        public void SetShaderHandles(uint program, int projLoc, int viewLoc, int texLoc)
        {
            _terrainInstancedProgram = program;
            _terrainInstancedProjLoc = projLoc;
            _terrainInstancedViewLoc = viewLoc;
            _terrainInstancedTextureLoc = texLoc;
        }

        /// <summary>
        /// Doubling example: with capacity 1024 and 3000 required, capacity grows 2048 then 4096.
        /// BufferData reallocates the store, so earlier contents, including chunk regions, are not
        /// kept.
        /// </summary>
        private void EnsureTerrainInstanceBufferCapacity(int requiredCount)
        {
            if (requiredCount <= _terrainInstanceCapacity)
                return;

            int newCapacity = System.Math.Max(1, _terrainInstanceCapacity);
            // Double until it fits
            while (newCapacity < requiredCount) newCapacity *= 2;

            int bytes = TerrainInstanceStride * newCapacity;

            if (_terrainInstanceVbo == 0)
                _terrainInstanceVbo = (uint)GL.GenBuffer();

            GL.BindBuffer(BufferTarget.ArrayBuffer, (int)_terrainInstanceVbo);
            GL.BufferData(BufferTarget.ArrayBuffer, bytes, IntPtr.Zero, BufferUsageHint.DynamicDraw);
            GL.BindBuffer(BufferTarget.ArrayBuffer, 0);

            _terrainInstanceCapacity = newCapacity;
        }

        public void SetShaderSystem(global::Engine.Rendering.ShaderSystem shaderSystem)
        {
            _shaderSystem = shaderSystem;
        }
        /// <summary>
        /// Copies only the first 16 floats of each matrix. A null or shorter array leaves the
        /// previously stored matrix in place; both draw methods upload these stored copies.
        /// </summary>
        public void SetMatrices(float[] projection, float[] view)
        {
            if (projection != null && projection.Length >= 16)
                Array.Copy(projection, _projection, 16);
            if (view != null && view.Length >= 16)
                Array.Copy(view, _view, 16);
        }

        /// <summary>
        /// Returns false with all four outputs at zero when no atlas has been built or the index is
        /// past the last tile.
        /// </summary>
        public bool TryGetTerrainAtlasUV(ushort spriteIndex, out float u0, out float v0, out float u1, out float v1)
        {
            u0 = v0 = u1 = v1 = 0f;
            if (_terrainAtlasUVs == null)
                return false;

            if (spriteIndex < 0 || spriteIndex >= _terrainAtlasUVs.Length)
                return false;

            AtlasUV uv = _terrainAtlasUVs[spriteIndex];
            u0 = uv.U0;
            v0 = uv.V0;
            u1 = uv.U1;
            v1 = uv.V1;
            return true;
        }

        public struct AtlasUV
        {
            public float U0, V0, U1, V1;
        }
        /// <summary>
        /// Field order and the all-float layout must match the attribute offsets in InitializeGL,
        /// because the array is uploaded byte for byte.
        /// </summary>
        private struct TerrainInstanceGpu
        {
            public float WorldX;
            public float WorldY;
            public float WorldZ;
            public float Width;
            public float Height;
            public float ColorR;
            public float ColorG;
            public float ColorB;
            public float ColorA;
            public float U0;
            public float V0;
            public float U1;
            public float V1;
            public float DepthEdgeMask;
            public float RaisedEdgeMask;
            public float Elevation;
        }
        /// <summary>
        /// Array.Resize keeps existing elements, and the loop doubles from at least 1, so a
        /// required count of 5 from an empty array gives 8.
        /// </summary>
        private void EnsureTerrainGpuArrayCapacity(int requiredCount)
        {
            if (requiredCount <= _terrainInstancesGpu.Length)
                return;

            int newCapacity = System.Math.Max(1, _terrainInstancesGpu.Length);
            while (newCapacity < requiredCount)
                newCapacity *= 2;

            Array.Resize(ref _terrainInstancesGpu, newCapacity);
        }

        /// <summary>
        /// Chunks are numbered row by row. With 4 chunks per row, chunk (1, 2) has index 9 and
        /// first slot 9 × 1024 = 9216. Coordinates are not range-checked.
        /// </summary>
        private int GetChunkBaseInstance(int chunkX, int chunkY)
        {
            int chunkIndex = chunkY * _terrainRenderChunksX + chunkX;
            return chunkIndex * MaxTerrainInstancesPerChunk;
        }
        /// <summary>
        /// Writes count instances into the chunk's own slot region, keeping each instance's WorldZ;
        /// slots beyond count keep whatever they held before.
        /// </summary>
        public void UpdateTerrainChunk(int chunkX, int chunkY, TerrainInstance[] instancesCpu, int count)
        {
            if (!_chunkStorageInitialized)
                throw new InvalidOperationException("Terrain chunk GPU storage must be initialized before chunk updates.");

            if (instancesCpu == null)
                throw new ArgumentNullException(nameof(instancesCpu));

            if (count < 0 || count > MaxTerrainInstancesPerChunk || count > instancesCpu.Length)
                throw new ArgumentOutOfRangeException(nameof(count));

            if (count == 0)
                return;

            EnsureTerrainGpuArrayCapacity(count);

            for (int i = 0; i < count; i++)
            {
                ref var src = ref instancesCpu[i];
                ref var dst = ref _terrainInstancesGpu[i];

                dst.WorldX = src.WorldPos.X;
                dst.WorldY = src.WorldPos.Y;
                dst.WorldZ = src.WorldPos.Z;
                dst.Width = src.Width;
                dst.Height = src.Height;
                dst.ColorR = src.Color.R / 255.0f;
                dst.ColorG = src.Color.G / 255.0f;
                dst.ColorB = src.Color.B / 255.0f;
                dst.ColorA = src.Color.A / 255.0f;
                dst.U0 = src.U0;
                dst.V0 = src.V0;
                dst.U1 = src.U1;
                dst.V1 = src.V1;
                dst.DepthEdgeMask = src.DepthEdgeMask;
                dst.RaisedEdgeMask = src.RaisedEdgeMask;
                dst.Elevation = src.Elevation;
            }

            // For chunk (1, 2) in the 4-wide example, the write starts at byte 9216 × 64 =
            // 589,824.
            int baseInstance = GetChunkBaseInstance(chunkX, chunkY);
            int byteOffset = baseInstance * TerrainInstanceStride;
            int byteLength = count * TerrainInstanceStride;

            GL.BindBuffer(BufferTarget.ArrayBuffer, (int)_terrainInstanceVbo);
            GL.BufferSubData(
     BufferTarget.ArrayBuffer,
     byteOffset,
     byteLength,
     _terrainInstancesGpu);
            GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
        }

        /// <summary>
        /// The base instance shifts where divisor-1 attributes start reading, so only this chunk's
        /// slots are drawn. instanceCount should match the count last uploaded for the chunk, since
        /// it is not clamped to 1024.
        /// </summary>
        public void DrawTerrainChunk(int chunkX, int chunkY, int instanceCount)
        {
            if (!_chunkStorageInitialized || instanceCount <= 0)
                return;

            int baseInstance = GetChunkBaseInstance(chunkX, chunkY);

            GL.UseProgram((int)_terrainInstancedProgram);
            GL.ActiveTexture(TextureUnit.Texture0);
            GL.BindTexture(TextureTarget.Texture2D, (int)_terrainAtlasTextureId);

            _shaderSystem.UploadMatrix4(_terrainInstancedProjLoc, _projection);
            _shaderSystem.UploadMatrix4(_terrainInstancedViewLoc, _view);

            GL.BindVertexArray((int)_terrainInstanceVao);
            GL.DrawArraysInstancedBaseInstance(
                PrimitiveType.Triangles,
                0,
                6,
                instanceCount,
             (uint)baseInstance
            );

            GL.BindVertexArray(0);
        }
    }
}
