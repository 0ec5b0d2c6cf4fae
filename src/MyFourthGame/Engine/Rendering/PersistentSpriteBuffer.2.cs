/*
 * Uploads sprite instance records to an OpenGL buffer and draws them all with one instanced call,
 * on top of a shared screen quad. Initialize must run first; it builds the vertex array layout.
 * Then either Build uploads a fixed list once, or BuildDynamic allocates a zero-filled store that
 * the slot, clear and dense-range methods later overwrite. Each record is 48 bytes (12 floats),
 * and slot offsets, upload sizes and the attribute stride all rely on that size. _instanceCount
 * links the upload methods to Draw, because it decides how many records the draw call reads.
 */
using MyFourthGame.Engine.Rendering.OpenGL;
using OpenTK.Graphics.OpenGL4;

namespace MyFourthGame.Engine.Rendering
{
    public sealed class PersistentSpriteBuffer : IDisposable
    {
        /// <summary>
        /// Vertex array that records the per-vertex quad attributes and the per-instance
        /// attributes. Initialize creates it, Draw binds it, and Dispose deletes it.
        /// </summary>
        private uint _vao;
        private uint _instanceVbo;
        private global::Engine.Rendering.ShaderSystem? _shaderSystem;

        private uint _program;
        private uint _screenVbo;
        private uint _atlasTextureId;
        private int _projectionLocation;
        private int _viewLocation;
        private int _textureLocation;

        /// <summary>
        /// Number of records Draw submits. Build sets it to the list length. BuildDynamic and
        /// growth set it to the full capacity. The dense-range uploads narrow it to the uploaded
        /// prefix.
        /// </summary>
        private int _instanceCount;
        private bool _initialized;
        private bool _built;
        /// <summary>
        /// Set only by BuildDynamic. Every slot, grow and dense-range method checks it, so those
        /// methods refuse to work on a buffer made by the static Build.
        /// </summary>
        private bool _dynamicMode;
        private int _dynamicCapacity;
        public int DynamicCapacity => _dynamicCapacity;

        public void Initialize(
            global::Engine.Rendering.ShaderSystem shaderSystem,
            uint program,
            uint screenVbo,
            uint atlasTextureId,
            int projectionLocation,
            int viewLocation,
            int textureLocation)
        {
            _shaderSystem = shaderSystem;
            _program = program;
            _screenVbo = screenVbo;
            _atlasTextureId = atlasTextureId;
            _projectionLocation = projectionLocation;
            _viewLocation = viewLocation;
            _textureLocation = textureLocation;

            // Only the vertex array and the instance buffer are created here. The program, the
            // screen buffer and the atlas texture come from the caller.
            _vao = (uint)GL.GenVertexArray();
            _instanceVbo = (uint)GL.GenBuffer();

            GL.BindVertexArray((int)_vao);

            // Attributes 0 and 1 read the screen buffer as 4 floats per vertex: 2 floats at offset
            // 0 and 2 floats at byte offset 8. A divisor is never set for them, so they advance
            // once per vertex.
            GL.BindBuffer(BufferTarget.ArrayBuffer, (int)_screenVbo);
            GL.EnableVertexAttribArray(0);
            GL.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, 4 * sizeof(float), 0);
            GL.EnableVertexAttribArray(1);
            GL.VertexAttribPointer(1, 2, VertexAttribPointerType.Float, false, 4 * sizeof(float), 2 * sizeof(float));

            GL.BindBuffer(BufferTarget.ArrayBuffer, (int)_instanceVbo);

            // 12 floats times 4 bytes gives 48 bytes per instance record, the same figure
            // hard-coded in every upload and offset calculation below.
            int stride = 12 * sizeof(float);

            GL.EnableVertexAttribArray(2);
            GL.VertexAttribPointer(2, 2, VertexAttribPointerType.Float, false, stride, 0);
            // A divisor of 1 makes the attribute advance once per instance instead of once per
            // vertex. Attributes 2 to 5 split each record into 2, 2, 4 and 4 floats at byte
            // offsets 0, 8, 16 and 32.
            GL.VertexAttribDivisor(2, 1);

            GL.EnableVertexAttribArray(3);
            GL.VertexAttribPointer(3, 2, VertexAttribPointerType.Float, false, stride, 2 * sizeof(float));
            GL.VertexAttribDivisor(3, 1);

            GL.EnableVertexAttribArray(4);
            GL.VertexAttribPointer(4, 4, VertexAttribPointerType.Float, false, stride, 4 * sizeof(float));
            GL.VertexAttribDivisor(4, 1);

            GL.EnableVertexAttribArray(5);
            GL.VertexAttribPointer(5, 4, VertexAttribPointerType.Float, false, stride, 8 * sizeof(float));
            GL.VertexAttribDivisor(5, 1);

            // Unbinding the vertex array here keeps later buffer binds elsewhere from changing the
            // layout recorded above.
            GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
            GL.BindVertexArray(0);

            _initialized = true;
        }

        /// <summary>
        /// Uploads a fixed list once as static data. Each call replaces the whole store, sized to
        /// exactly the given count.
        /// </summary>
        public void Build(IReadOnlyList<GpuSpriteInstance> instances)
        {
            if (!_initialized)
                throw new InvalidOperationException("PersistentSpriteBuffer must be initialized before Build().");

            // A null or empty list still counts as built, with zero instances, so Draw returns
            // early instead of throwing.
            _instanceCount = instances?.Count ?? 0;
            if (_instanceCount == 0)
            {
                _built = true;
                return;
            }

            OpenGLRenderer.SpriteInstanceGpu[] gpuInstances = new OpenGLRenderer.SpriteInstanceGpu[_instanceCount];

            for (int i = 0; i < _instanceCount; i++)
            {
                GpuSpriteInstance instance = instances![i];
                Sprite sprite = instance.Sprite!;

                // Every instance must point to a sprite placed in the atlas, because its atlas UV
                // rectangle is copied into the record. The first one that fails aborts the whole
                // build before anything is uploaded.
                if (sprite == null || !sprite.UsesAtlas)
                    throw new InvalidOperationException($"Persistent sprite instance {i} does not reference an atlas-ready sprite.");

                // Tint bytes are scaled to the range 0 to 1: 255 becomes 1.0 and 128 becomes about
                // 0.502.
                gpuInstances[i] = new OpenGLRenderer.SpriteInstanceGpu
                {
                    WorldX = instance.WorldPosition.X,
                    WorldY = instance.WorldPosition.Y,
                    Width = instance.Width,
                    Height = instance.Height,
                    ColorR = instance.Tint.R / 255f,
                    ColorG = instance.Tint.G / 255f,
                    ColorB = instance.Tint.B / 255f,
                    ColorA = instance.Tint.A / 255f,
                    U0 = sprite.AtlasU0,
                    V0 = sprite.AtlasV0,
                    U1 = sprite.AtlasU1,
                    V1 = sprite.AtlasV1
                };
            }

            GL.BindBuffer(BufferTarget.ArrayBuffer, (int)_instanceVbo);

            // The array is pinned so the garbage collector cannot move it while OpenGL reads from
            // its raw address. The finally block frees the pin even if the upload throws.
            System.Runtime.InteropServices.GCHandle handle =
                System.Runtime.InteropServices.GCHandle.Alloc(gpuInstances, System.Runtime.InteropServices.GCHandleType.Pinned);

            try
            {
                // Byte size is count times 48; for example, 100 instances take 4800 bytes.
                GL.BufferData(
                    BufferTarget.ArrayBuffer,
                    _instanceCount * 48,
                    handle.AddrOfPinnedObject(),
                    BufferUsageHint.StaticDraw);
            }
            finally
            {
                handle.Free();
            }

            GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
            _built = true;
        }

        /// <summary>
        /// Allocates a zero-filled store for a given number of slots, meant for frequent partial
        /// rewrites. Draw then covers every slot until a dense-range upload narrows the count.
        /// </summary>
        public void BuildDynamic(int capacity)
        {
            if (!_initialized)
                throw new InvalidOperationException("PersistentSpriteBuffer must be initialized before BuildDynamic().");

            if (capacity <= 0)
                throw new ArgumentOutOfRangeException(nameof(capacity));

            _dynamicMode = true;
            _dynamicCapacity = capacity;
            _instanceCount = capacity;

            OpenGLRenderer.SpriteInstanceGpu[] emptyInstances = new OpenGLRenderer.SpriteInstanceGpu[capacity];

            GL.BindBuffer(BufferTarget.ArrayBuffer, (int)_instanceVbo);
            GL.BufferData(
                BufferTarget.ArrayBuffer,
                capacity * 48,
                emptyInstances,
                BufferUsageHint.DynamicDraw);

            GL.BindBuffer(BufferTarget.ArrayBuffer, 0);

            _built = true;
        }

        /// <summary>
        /// Returns false when the current store is already large enough. Returns true after
        /// reallocating, and BufferData then replaces the store with zeros, so the caller must
        /// upload all slot data again.
        /// </summary>
        public bool EnsureDynamicCapacity(int requiredCapacity)
        {
            if (!_initialized || !_built || !_dynamicMode)
                throw new InvalidOperationException("Dynamic GPU storage must be built before it can grow.");

            if (requiredCapacity <= _dynamicCapacity)
                return false;

            // Capacity doubles from the current size until it covers the request. For example, 100
            // with 300 required goes to 200, then 400. Max(1, …) keeps a capacity of 0 from
            // looping forever.
            int newCapacity = System.Math.Max(1, _dynamicCapacity);
            while (newCapacity < requiredCapacity)
                newCapacity *= 2;

            OpenGLRenderer.SpriteInstanceGpu[] emptyInstances = new OpenGLRenderer.SpriteInstanceGpu[newCapacity];

            GL.BindBuffer(BufferTarget.ArrayBuffer, (int)_instanceVbo);
            GL.BufferData(
                BufferTarget.ArrayBuffer,
                newCapacity * 48,
                emptyInstances,
                BufferUsageHint.DynamicDraw);
            GL.BindBuffer(BufferTarget.ArrayBuffer, 0);

            _dynamicCapacity = newCapacity;
            // After growth Draw covers all the new slots, including the zero-filled ones, until a
            // dense-range upload sets a smaller count.
            _instanceCount = newCapacity;
            return true;
        }

        public void Draw(float[] projection, float[] view)
        {
            // Returns early, without touching GL state, before Initialize, before any build, or
            // when the count is zero.
            if (!_initialized || !_built || _instanceCount == 0)
                return;

            GL.UseProgram((int)_program);
            _shaderSystem!.UploadMatrix4(_projectionLocation, projection);
            _shaderSystem!.UploadMatrix4(_viewLocation, view);

            GL.ActiveTexture(TextureUnit.Texture0);
            GL.BindTexture(TextureTarget.Texture2D, (int)_atlasTextureId);

            // A location of -1 means the program has no such sampler uniform, so it is skipped.
            // When present, it is pointed at unit 0 to match the texture bound just above.
            if (_textureLocation >= 0)
                GL.Uniform1(_textureLocation, 0);

            GL.BindVertexArray((int)_vao);
            // Six vertices per instance form two triangles from the screen quad, repeated once per
            // record.
            GL.DrawArraysInstanced(PrimitiveType.Triangles, 0, 6, _instanceCount);
            GL.BindVertexArray(0);
        }

        /// <summary>
        /// Only the stored id changes; the new texture is used from the next Draw.
        /// </summary>
        public void SetAtlasTexture(uint atlasTextureId)
        {
            _atlasTextureId = atlasTextureId;
        }

        public void Dispose()
        {
            // The zero checks make a second Dispose call a no-op for the GL objects.
            if (_instanceVbo != 0)
            {
                GL.DeleteBuffer((int)_instanceVbo);
                _instanceVbo = 0;
            }

            if (_vao != 0)
            {
                GL.DeleteVertexArray((int)_vao);
                _vao = 0;
            }

            // Resetting the flags means the object needs Initialize again before any build or
            // draw.
            _instanceCount = 0;
            _initialized = false;
            _built = false;
            _dynamicMode = false;
            _dynamicCapacity = 0;
            _denseGpuInstances = Array.Empty<OpenGLRenderer.SpriteInstanceGpu>();
        }

        /// <summary>
        /// Rewrites one record in place without changing _instanceCount. It throws on a wrong mode,
        /// an out-of-range slot or a sprite not in the atlas.
        /// </summary>
        public void UpdateDynamicSlot(int slot, GpuSpriteInstance instance)
        {
            if (!_initialized || !_built || !_dynamicMode)
                throw new InvalidOperationException("Dynamic GPU storage must be built before updating slots.");

            if (slot < 0 || slot >= _dynamicCapacity)
                throw new ArgumentOutOfRangeException(nameof(slot));

            Sprite sprite = instance.Sprite!;
            if (sprite == null || !sprite.UsesAtlas)
                throw new InvalidOperationException($"Dynamic sprite slot {slot} does not reference an atlas-ready sprite.");

            OpenGLRenderer.SpriteInstanceGpu gpuInstance = new OpenGLRenderer.SpriteInstanceGpu
            {
                WorldX = instance.WorldPosition.X,
                WorldY = instance.WorldPosition.Y,
                Width = instance.Width,
                Height = instance.Height,
                ColorR = instance.Tint.R / 255f,
                ColorG = instance.Tint.G / 255f,
                ColorB = instance.Tint.B / 255f,
                ColorA = instance.Tint.A / 255f,
                U0 = sprite.AtlasU0,
                V0 = sprite.AtlasV0,
                U1 = sprite.AtlasU1,
                V1 = sprite.AtlasV1
            };

            // Slot 3, for example, occupies bytes 144 to 191 of the instance buffer.
            int offset = slot * 48;

            GL.BindBuffer(BufferTarget.ArrayBuffer, (int)_instanceVbo);
            GL.BufferSubData(BufferTarget.ArrayBuffer, (nint)offset, 48, ref gpuInstance);
            GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
        }


        /// <summary>
        /// Same as UpdateDynamicSlot, but takes a record already in GPU layout, so no sprite check
        /// or tint scaling is done.
        /// </summary>
        public void UpdateDynamicGpuSlot(int slot, OpenGLRenderer.SpriteInstanceGpu gpuInstance)
        {
            if (!_initialized || !_built || !_dynamicMode)
                throw new InvalidOperationException("Dynamic GPU storage must be built before updating slots.");

            if (slot < 0 || slot >= _dynamicCapacity)
                throw new ArgumentOutOfRangeException(nameof(slot));

            int offset = slot * 48;

            GL.BindBuffer(BufferTarget.ArrayBuffer, (int)_instanceVbo);
            GL.BufferSubData(BufferTarget.ArrayBuffer, (nint)offset, 48, ref gpuInstance);
            GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
        }

        /// <summary>
        /// Unlike the update methods, this one quietly returns on a wrong state or an out-of-range
        /// slot instead of throwing.
        /// </summary>
        public void ClearDynamicSlot(int slot)
        {
            if (!_initialized || !_built || !_dynamicMode)
                return;

            if (slot < 0 || slot >= _dynamicCapacity)
                return;

            // A default record has every field at zero, including width, height and alpha.
            OpenGLRenderer.SpriteInstanceGpu empty = default;
            int offset = slot * 48;

            GL.BindBuffer(BufferTarget.ArrayBuffer, (int)_instanceVbo);
            GL.BufferSubData(BufferTarget.ArrayBuffer, (nint)offset, 48, ref empty);
            GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
        }

        /// <summary>
        /// Zeroes every slot but leaves _instanceCount unchanged, so Draw still submits the same
        /// number of records.
        /// </summary>
        public void ClearDynamicSlots()
        {
            if (!_initialized || !_built || !_dynamicMode || _dynamicCapacity <= 0)
                return;

            // Clear the full dynamic buffer with a single upload instead of clearing slot by slot.
            OpenGLRenderer.SpriteInstanceGpu[] empty = new OpenGLRenderer.SpriteInstanceGpu[_dynamicCapacity];

            GL.BindBuffer(BufferTarget.ArrayBuffer, (int)_instanceVbo);
            // Uploads capacity times 48 bytes starting at offset 0.
            GL.BufferSubData(BufferTarget.ArrayBuffer, IntPtr.Zero, _dynamicCapacity * 48, empty);
            GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
        }

        /// <summary>
        /// Converts the first count instances and writes them to the start of the buffer, then sets
        /// the draw count to that prefix. Slots past the count keep old data but are not drawn.
        /// </summary>
        public void UpdateDenseDynamicRange(GpuSpriteInstance[] instances, int count)
        {
            if (!_initialized || !_built || !_dynamicMode)
                throw new InvalidOperationException("Dynamic GPU storage must be built before updating a dense range.");

            if (instances == null)
                throw new ArgumentNullException(nameof(instances));

            if (count < 0 || count > instances.Length || count > _dynamicCapacity)
                throw new ArgumentOutOfRangeException(nameof(count));

            // A count of zero makes Draw skip entirely; no upload happens.
            if (count == 0)
            {
                _instanceCount = 0;
                return;
            }

            // The scratch array grows in powers of two and is reused between calls to avoid a new
            // allocation each frame. For example, length 0 and count 50 grow 1, 2, 4 and so on up
            // to 64.
            if (_denseGpuInstances.Length < count)
            {
                int grown = System.Math.Max(1, _denseGpuInstances.Length);
                while (grown < count)
                    grown *= 2;

                Array.Resize(ref _denseGpuInstances, grown);
            }

            for (int i = 0; i < count; i++)
            {
                GpuSpriteInstance instance = instances[i];
                Sprite sprite = instance.Sprite!;
                // The exception message includes the file name, the atlas flag and the size to
                // help identify which instance was rejected.
                if (sprite == null || !sprite.UsesAtlas)
                {
                    string spriteFileName = sprite?.FileName ?? "NULL";
                    bool usesAtlas = sprite?.UsesAtlas ?? false;
                    throw new InvalidOperationException(
                        $"Dense dynamic sprite instance {i} is invalid. " +
                        $"FileName={spriteFileName}, UsesAtlas={usesAtlas}, Width={instance.Width}, Height={instance.Height}");
                }

                _denseGpuInstances[i] = new OpenGLRenderer.SpriteInstanceGpu
                {
                    WorldX = instance.WorldPosition.X,
                    WorldY = instance.WorldPosition.Y,
                    Width = instance.Width,
                    Height = instance.Height,
                    ColorR = instance.Tint.R / 255f,
                    ColorG = instance.Tint.G / 255f,
                    ColorB = instance.Tint.B / 255f,
                    ColorA = instance.Tint.A / 255f,
                    U0 = sprite.AtlasU0,
                    V0 = sprite.AtlasV0,
                    U1 = sprite.AtlasU1,
                    V1 = sprite.AtlasV1
                };
            }

            // count times 48 bytes, taken only from the start of the scratch array even when that
            // array is larger.
            int uploadByteCount = count * 48;

            GL.BindBuffer(BufferTarget.ArrayBuffer, (int)_instanceVbo);

            // Upload only the visible prefix as one array-upload call.
            GL.BufferSubData(
                BufferTarget.ArrayBuffer,
                IntPtr.Zero,
                uploadByteCount,
                _denseGpuInstances);

            GL.BindBuffer(BufferTarget.ArrayBuffer, 0);

            _instanceCount = count;
        }

        /// <summary>
        /// Dense upload of records already in GPU layout. The caller's array is sent directly,
        /// without the scratch copy or sprite checks.
        /// </summary>
        public void UpdateDenseGpuRange(OpenGLRenderer.SpriteInstanceGpu[] instances, int count)
        {
            if (!_initialized || !_built || !_dynamicMode)
                throw new InvalidOperationException("Dynamic GPU storage must be built before updating a dense range.");

            if (instances == null)
                throw new ArgumentNullException(nameof(instances));

            // The count may not exceed the array length or the allocated slot count, so the upload
            // never reads past either one.
            if (count < 0 || count > instances.Length || count > _dynamicCapacity)
                throw new ArgumentOutOfRangeException(nameof(count));

            if (count == 0)
            {
                _instanceCount = 0;
                return;
            }

            int uploadByteCount = count * 48;

            GL.BindBuffer(BufferTarget.ArrayBuffer, (int)_instanceVbo);
            GL.BufferSubData(
                BufferTarget.ArrayBuffer,
                IntPtr.Zero,
                uploadByteCount,
                instances);
            GL.BindBuffer(BufferTarget.ArrayBuffer, 0);

            _instanceCount = count;
        }

        /// <summary>
        /// Scratch array reused by UpdateDenseDynamicRange. Dispose resets it to empty.
        /// </summary>
        private OpenGLRenderer.SpriteInstanceGpu[] _denseGpuInstances = Array.Empty<OpenGLRenderer.SpriteInstanceGpu>();
    }
}
