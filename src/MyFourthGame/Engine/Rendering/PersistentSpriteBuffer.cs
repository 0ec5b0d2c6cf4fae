/*
 * Keeps a set of atlas-textured sprite instances in one GPU buffer and draws them as instanced
 * six-vertex quads. Initialize must run first. It stores the shader program, shared quad buffer,
 * atlas texture and uniform locations, and records the vertex layout in a VAO. After that, either
 * Build uploads a fixed list once, or BuildDynamic allocates zeroed slots that
 * EnsureDynamicCapacity, the slot setters and the dense-range setters rewrite. Every path converts
 * sprites the same way: tint bytes become 0..1 floats and UVs are copied from the sprite. Draw
 * renders whatever instance count the last of these calls left.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Engine.Rendering;
using MyFourthGame.Engine.Rendering.OpenGL;
using OpenTK.Graphics.OpenGL4;

namespace MyFourthGame.Engine.Rendering;

/// <summary>
/// Owns instanced quad geometry and a persistent world-space GPU instance array.
///
/// The same instance buffer can be rebuilt or patched only when invalidated.
/// The camera projection/view offset is supplied separately at draw time.
/// </summary>
public sealed class PersistentSpriteBuffer : IDisposable
{
    private uint _vao;
    private uint _instanceVbo;
    private ShaderSystem _shaderSystem = null!;
    private uint _program;
    private uint _screenVbo;
    private uint _atlasTextureId;
    private int _projectionLocation;
    private int _viewLocation;
    private int _textureLocation;
    /// <summary>
    /// Number of instances Draw renders. Build sets it to the list length, BuildDynamic and
    /// EnsureDynamicCapacity set it to the full capacity, and the dense-range setters set it to the
    /// uploaded count. The single-slot setters leave it unchanged.
    /// </summary>
    private int _instanceCount;
    private bool _initialized;
    private bool _built;
    /// <summary>
    /// Set only by BuildDynamic and cleared only by Dispose. Every dynamic setter and
    /// EnsureDynamicCapacity require it.
    /// </summary>
    private bool _dynamicMode;
    /// <summary>
    /// Number of instance slots allocated in the GPU buffer; slot indices and dense counts must not
    /// exceed it.
    /// </summary>
    private int _dynamicCapacity;
    public int DynamicCapacity => _dynamicCapacity;

    /// <summary>
    /// Must be called before any build or draw. The program, quad buffer, texture and uniform
    /// locations are only stored here, not created. The VAO and instance buffer are created here,
    /// and they are the only objects Dispose deletes.
    /// </summary>
    public void Initialize(
        ShaderSystem shaderSystem,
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

        _vao = (uint)GL.GenVertexArray();
        _instanceVbo = (uint)GL.GenBuffer();

        // The attribute setup below is recorded in this VAO, so Draw only has to bind it.
        GL.BindVertexArray((int)_vao);

        // Attributes 0 and 1 read the shared quad buffer once per vertex. Each vertex is 4 floats:
        // a 2-float position at offset 0 and a 2-float UV at offset 2 floats.
        GL.BindBuffer(BufferTarget.ArrayBuffer, (int)_screenVbo);
        GL.EnableVertexAttribArray(0);
        GL.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, 4 * sizeof(float), 0);

        GL.EnableVertexAttribArray(1);
        GL.VertexAttribPointer(1, 2, VertexAttribPointerType.Float, false, 4 * sizeof(float), 2 * sizeof(float));

        // Each VertexAttribPointer call captures the buffer bound at that moment, so the instance
        // buffer must be bound before attributes 2 to 5 are described.
        GL.BindBuffer(BufferTarget.ArrayBuffer, (int)_instanceVbo);
        // Each instance record is 12 floats (48 bytes): two at offset 0, two at 2, four at 4 and
        // four at 8. Upload sizes come from Unsafe.SizeOf of SpriteInstanceGpu, so that struct's
        // size must match this stride.
        int instanceStride = 12 * sizeof(float);

        GL.EnableVertexAttribArray(2);
        GL.VertexAttribPointer(2, 2, VertexAttribPointerType.Float, false, instanceStride, 0);
        // A divisor of 1 advances this attribute once per instance instead of once per vertex;
        // attributes 3 to 5 use the same setting.
        GL.VertexAttribDivisor(2, 1);

        GL.EnableVertexAttribArray(3);
        GL.VertexAttribPointer(3, 2, VertexAttribPointerType.Float, false, instanceStride, 2 * sizeof(float));
        GL.VertexAttribDivisor(3, 1);

        GL.EnableVertexAttribArray(4);
        GL.VertexAttribPointer(4, 4, VertexAttribPointerType.Float, false, instanceStride, 4 * sizeof(float));
        GL.VertexAttribDivisor(4, 1);

        GL.EnableVertexAttribArray(5);
        GL.VertexAttribPointer(5, 4, VertexAttribPointerType.Float, false, instanceStride, 8 * sizeof(float));
        GL.VertexAttribDivisor(5, 1);

        // Unbinding the array buffer while the VAO is still bound does not detach it from the
        // attributes already recorded.
        GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
        GL.BindVertexArray(0);

        _initialized = true;
    }

    /// <summary>
    /// Uploads a fixed instance list as static data, replacing the whole buffer. A null or empty
    /// list marks the buffer built with zero instances, so Draw does nothing. Any sprite that is
    /// null or not atlas-backed throws before the GPU buffer is touched.
    /// </summary>
    public void Build(IReadOnlyList<GpuSpriteInstance> instances)
    {
        if (!_initialized)
        {
            throw new InvalidOperationException(
                "PersistentSpriteBuffer must be initialized before Build().");
        }

        _instanceCount = instances != null ? instances.Count : 0;

        if (_instanceCount == 0)
        {
            _built = true;
            return;
        }

        var gpuInstances =
            new OpenGLRenderer.SpriteInstanceGpu[_instanceCount];

        for (int i = 0; i < _instanceCount; i++)
        {
            GpuSpriteInstance instance = instances![i];
            Sprite sprite = instance.Sprite;

            if (sprite == null || !sprite.UsesAtlas)
            {
                throw new InvalidOperationException(
                    $"Persistent sprite instance {i} does not reference an atlas-ready sprite.");
            }

            // Tint channels are bytes scaled to 0..1; for example, R = 128 becomes 128 / 255 ≈
            // 0.502. UVs are copied from the sprite's atlas coordinates.
            gpuInstances[i] = new OpenGLRenderer.SpriteInstanceGpu
            {
                WorldX = instance.WorldPosition.X,
                WorldY = instance.WorldPosition.Y,
                Width = instance.Width,
                Height = instance.Height,
                ColorR = instance.Tint.R / 255.0f,
                ColorG = instance.Tint.G / 255.0f,
                ColorB = instance.Tint.B / 255.0f,
                ColorA = instance.Tint.A / 255.0f,
                U0 = sprite.AtlasU0,
                V0 = sprite.AtlasV0,
                U1 = sprite.AtlasU1,
                V1 = sprite.AtlasV1
            };
        }

        GL.BindBuffer(BufferTarget.ArrayBuffer, (int)_instanceVbo);

        // Pinning stops the garbage collector from moving the array while GL reads from its
        // address. The finally block releases the pin even if BufferData throws.
        var handle = GCHandle.Alloc(
            gpuInstances,
            GCHandleType.Pinned);

        try
        {
            // The byte size is the count times the record size; for example, 100 instances at the
            // 48-byte stride set in Initialize give 4800 bytes.
            GL.BufferData(
                BufferTarget.ArrayBuffer,
                _instanceCount *
                System.Runtime.CompilerServices.Unsafe.SizeOf<
                    OpenGLRenderer.SpriteInstanceGpu>(),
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
    /// Switches to resizable mode. It allocates capacity zero-filled slots with a dynamic usage
    /// hint and makes Draw cover all of them. Capacity must be positive.
    /// </summary>
    public void BuildDynamic(int capacity)
    {
        if (!_initialized)
        {
            throw new InvalidOperationException(
                "PersistentSpriteBuffer must be initialized before BuildDynamic().");
        }

        if (capacity <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity));
        }

        _dynamicMode = true;
        _dynamicCapacity = capacity;
        // Draw renders every slot, including ones never written. Those slots stay all zero, alpha
        // included, until a setter fills them.
        _instanceCount = capacity;

        var emptyInstances = new OpenGLRenderer.SpriteInstanceGpu[capacity];

        GL.BindBuffer(BufferTarget.ArrayBuffer, (int)_instanceVbo);
        GL.BufferData(
            BufferTarget.ArrayBuffer,
            capacity * System.Runtime.CompilerServices.Unsafe.SizeOf<OpenGLRenderer.SpriteInstanceGpu>(),
            emptyInstances,
            BufferUsageHint.DynamicDraw);
        GL.BindBuffer(BufferTarget.ArrayBuffer, 0);

        _built = true;
    }

    /// <summary>
    /// Grows the dynamic buffer by doubling until it holds requiredCapacity and returns true, or
    /// returns false when it already fits. Growing reallocates zero-filled storage, so every
    /// previously written slot is lost and the caller must upload it again. For example, capacity
    /// 100 with requiredCapacity 300 becomes 200, then 400.
    /// </summary>
    public bool EnsureDynamicCapacity(int requiredCapacity)
    {
        if (!_initialized || !_built || !_dynamicMode)
        {
            throw new InvalidOperationException("Dynamic GPU storage must be built before it can grow.");
        }

        if (requiredCapacity <= _dynamicCapacity)
        {
            return false;
        }

        int newCapacity = System.Math.Max(1, _dynamicCapacity);
        while (newCapacity < requiredCapacity)
        {
            newCapacity *= 2;
        }

        var emptyInstances = new OpenGLRenderer.SpriteInstanceGpu[newCapacity];

        GL.BindBuffer(BufferTarget.ArrayBuffer, (int)_instanceVbo);
        GL.BufferData(
            BufferTarget.ArrayBuffer,
            newCapacity * System.Runtime.CompilerServices.Unsafe.SizeOf<OpenGLRenderer.SpriteInstanceGpu>(),
            emptyInstances,
            BufferUsageHint.DynamicDraw);
        GL.BindBuffer(BufferTarget.ArrayBuffer, 0);

        _dynamicCapacity = newCapacity;
        // Draw again covers all slots, replacing any smaller count left by a dense-range upload.
        _instanceCount = newCapacity;
        return true;
    }

    /// <summary>
    /// Renders _instanceCount quads in one instanced call with the given projection and view
    /// matrices. It returns early when not initialized, not built, or with no instances. It leaves
    /// the program and atlas texture bound but unbinds the VAO.
    /// </summary>
    public void Draw(float[] projection, float[] view)
    {
        if (!_initialized || !_built || _instanceCount == 0)
        {
            return;
        }

        GL.UseProgram((int)_program);

        _shaderSystem.UploadMatrix4(_projectionLocation, projection);
        _shaderSystem.UploadMatrix4(_viewLocation, view);

        GL.ActiveTexture(TextureUnit.Texture0);

        GL.BindTexture(
            TextureTarget.Texture2D,
            (int)_atlasTextureId);

        // A location of -1 means the shader has no such uniform, so the sampler is pointed at unit
        // 0 only when the uniform exists.
        if (_textureLocation >= 0)
        {
            GL.Uniform1(_textureLocation, 0);
        }

        GL.BindVertexArray((int)_vao);

        // Six vertices per instance, read from the shared quad buffer and drawn as two triangles.
        GL.DrawArraysInstanced(
            PrimitiveType.Triangles,
            0,
            6,
            _instanceCount);

        GL.BindVertexArray(0);
    }

    /// <summary>
    /// Only changes which texture Draw binds. The uploaded UVs are not recomputed, so they must
    /// still fit the new texture.
    /// </summary>
    public void SetAtlasTexture(uint atlasTextureId)
    {
        _atlasTextureId = atlasTextureId;
    }

    /// <summary>
    /// Deletes only the VAO and instance buffer made in Initialize. The program, quad buffer and
    /// atlas texture passed in are left to their owner. All flags are reset, so Initialize must run
    /// again before reuse.
    /// </summary>
    public void Dispose()
    {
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

        _instanceCount = 0;
        _initialized = false;
        _built = false;
        _dynamicMode = false;
        _dynamicCapacity = 0;
        _denseGpuInstances = Array.Empty<OpenGLRenderer.SpriteInstanceGpu>();
    }

    /// <summary>
    /// Converts one sprite and overwrites a single slot in place. The buffer must be in dynamic
    /// mode and the slot must be below the current capacity. The drawn count does not change, so a
    /// slot at or beyond the last dense-range count is uploaded but not drawn.
    /// </summary>
    public void UpdateDynamicSlot(int slot, GpuSpriteInstance instance)
    {
        if (!_initialized || !_built || !_dynamicMode)
        {
            throw new InvalidOperationException("Dynamic GPU storage must be built before updating slots.");
        }

        if (slot < 0 || slot >= _dynamicCapacity)
        {
            throw new ArgumentOutOfRangeException(nameof(slot));
        }

        Sprite sprite = instance.Sprite;

        if (sprite == null || !sprite.UsesAtlas)
        {
            throw new InvalidOperationException(
                $"Dynamic sprite slot {slot} does not reference an atlas-ready sprite.");
        }

        var gpu = new OpenGLRenderer.SpriteInstanceGpu
        {
            WorldX = instance.WorldPosition.X,
            WorldY = instance.WorldPosition.Y,
            Width = instance.Width,
            Height = instance.Height,
            ColorR = instance.Tint.R / 255.0f,
            ColorG = instance.Tint.G / 255.0f,
            ColorB = instance.Tint.B / 255.0f,
            ColorA = instance.Tint.A / 255.0f,
            U0 = sprite.AtlasU0,
            V0 = sprite.AtlasV0,
            U1 = sprite.AtlasU1,
            V1 = sprite.AtlasV1
        };

        // Byte offset of the slot; for example, slot 3 at the 48-byte stride starts at byte 144.
        int offset = slot *
                     System.Runtime.CompilerServices.Unsafe.SizeOf<OpenGLRenderer.SpriteInstanceGpu>();

        GL.BindBuffer(BufferTarget.ArrayBuffer, (int)_instanceVbo);
        GL.BufferSubData(
            BufferTarget.ArrayBuffer,
            offset,
            System.Runtime.CompilerServices.Unsafe.SizeOf<OpenGLRenderer.SpriteInstanceGpu>(),
            ref gpu);
        GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
    }


    /// <summary>
    /// Works like UpdateDynamicSlot but takes an already converted record, so no atlas check is
    /// made.
    /// </summary>
    public void UpdateDynamicGpuSlot(int slot, OpenGLRenderer.SpriteInstanceGpu gpuInstance)
    {
        if (!_initialized || !_built || !_dynamicMode)
        {
            throw new InvalidOperationException("Dynamic GPU storage must be built before updating slots.");
        }

        if (slot < 0 || slot >= _dynamicCapacity)
        {
            throw new ArgumentOutOfRangeException(nameof(slot));
        }

        int offset = slot *
                     System.Runtime.CompilerServices.Unsafe.SizeOf<OpenGLRenderer.SpriteInstanceGpu>();

        GL.BindBuffer(BufferTarget.ArrayBuffer, (int)_instanceVbo);
        GL.BufferSubData(
            BufferTarget.ArrayBuffer,
            offset,
            System.Runtime.CompilerServices.Unsafe.SizeOf<OpenGLRenderer.SpriteInstanceGpu>(),
            ref gpuInstance);
        GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
    }

    /// <summary>
    /// Writes an all-zero record into one slot. Unlike the other slot setters, it silently does
    /// nothing when not in dynamic mode or when the slot is out of range.
    /// </summary>
    public void ClearDynamicSlot(int slot)
    {
        if (!_initialized || !_built || !_dynamicMode)
        {
            return;
        }

        if (slot < 0 || slot >= _dynamicCapacity)
        {
            return;
        }

        var empty = default(OpenGLRenderer.SpriteInstanceGpu);

        int offset = slot *
                     System.Runtime.CompilerServices.Unsafe.SizeOf<OpenGLRenderer.SpriteInstanceGpu>();

        GL.BindBuffer(BufferTarget.ArrayBuffer, (int)_instanceVbo);
        GL.BufferSubData(
            BufferTarget.ArrayBuffer,
            offset,
            System.Runtime.CompilerServices.Unsafe.SizeOf<OpenGLRenderer.SpriteInstanceGpu>(),
            ref empty);
        GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
    }

    /// <summary>
    /// Zeroes every allocated slot in one upload, using a fresh capacity-sized array on each call;
    /// the drawn count is unchanged.
    /// </summary>
    public void ClearDynamicSlots()
    {
        if (!_initialized || !_built || !_dynamicMode || _dynamicCapacity <= 0)
        {
            return;
        }

        var emptyInstances = new OpenGLRenderer.SpriteInstanceGpu[_dynamicCapacity];

        GL.BindBuffer(BufferTarget.ArrayBuffer, (int)_instanceVbo);
        GL.BufferSubData(
            BufferTarget.ArrayBuffer,
            IntPtr.Zero,
            _dynamicCapacity *
            System.Runtime.CompilerServices.Unsafe.SizeOf<OpenGLRenderer.SpriteInstanceGpu>(),
            emptyInstances);
        GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
    }

    /// <summary>
    /// Converts the first count sprites, writes them packed from slot 0, and makes Draw render
    /// exactly those count instances. Count must not exceed the array length or the dynamic
    /// capacity. A count of zero only sets the drawn count to zero, without uploading anything.
    /// </summary>
    public void UpdateDenseDynamicRange(GpuSpriteInstance[] instances, int count)
    {
        if (!_initialized || !_built || !_dynamicMode)
        {
            throw new InvalidOperationException("Dynamic GPU storage must be built before updating a dense range.");
        }

        if (instances == null)
        {
            throw new ArgumentNullException(nameof(instances));
        }

        if (count < 0 || count > instances.Length || count > _dynamicCapacity)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }

        if (count == 0)
        {
            _instanceCount = 0;
            return;
        }

        // The conversion array is kept between calls and grows by doubling; for example, length 0
        // with count 5 goes 1, 2, 4, 8. It does not shrink until Dispose empties it.
        if (_denseGpuInstances.Length < count)
        {
            int newCapacity = System.Math.Max(1, _denseGpuInstances.Length);
            while (newCapacity < count)
            {
                newCapacity *= 2;
            }

            Array.Resize(ref _denseGpuInstances, newCapacity);
        }

        for (int i = 0; i < count; i++)
        {
            GpuSpriteInstance instance = instances[i];
            Sprite sprite = instance.Sprite;

            // An invalid sprite throws before any upload, with its file name, atlas flag and size
            // in the message. Entries already converted in this call are not sent.
            if (sprite == null || !sprite.UsesAtlas)
            {
                string spriteFile =
                    sprite?.FileName ?? "NULL";

                bool usesAtlas =
                    sprite?.UsesAtlas ?? false;

                throw new InvalidOperationException(
                    $"Dense dynamic sprite instance {i} is invalid. " +
                    $"FileName={spriteFile}, UsesAtlas={usesAtlas}, Width={instance.Width}, Height={instance.Height}");
            }

            _denseGpuInstances[i] = new OpenGLRenderer.SpriteInstanceGpu
            {
                WorldX = instance.WorldPosition.X,
                WorldY = instance.WorldPosition.Y,
                Width = instance.Width,
                Height = instance.Height,
                ColorR = instance.Tint.R / 255.0f,
                ColorG = instance.Tint.G / 255.0f,
                ColorB = instance.Tint.B / 255.0f,
                ColorA = instance.Tint.A / 255.0f,
                U0 = sprite.AtlasU0,
                V0 = sprite.AtlasV0,
                U1 = sprite.AtlasU1,
                V1 = sprite.AtlasV1
            };
        }

        int byteSize = count *
                       System.Runtime.CompilerServices.Unsafe.SizeOf<OpenGLRenderer.SpriteInstanceGpu>();

        GL.BindBuffer(BufferTarget.ArrayBuffer, (int)_instanceVbo);
        GL.BufferSubData(
            BufferTarget.ArrayBuffer,
            IntPtr.Zero,
            byteSize,
            _denseGpuInstances);
        GL.BindBuffer(BufferTarget.ArrayBuffer, 0);

        // Slots beyond count keep their old data on the GPU but are no longer drawn.
        _instanceCount = count;
    }

    /// <summary>
    /// Reusable conversion array for UpdateDenseDynamicRange; only the first count entries written
    /// by the last call are current.
    /// </summary>
    private OpenGLRenderer.SpriteInstanceGpu[] _denseGpuInstances =
        Array.Empty<OpenGLRenderer.SpriteInstanceGpu>();


    /// <summary>
    /// Uploads caller-converted records packed from slot 0 and sets the drawn count. It follows the
    /// same argument rules as UpdateDenseDynamicRange but makes no atlas check and no intermediate
    /// copy.
    /// </summary>
    public void UpdateDenseGpuRange(
        OpenGLRenderer.SpriteInstanceGpu[] instances,
        int count)
    {
        if (!_initialized || !_built || !_dynamicMode)
        {
            throw new InvalidOperationException(
                "Dynamic GPU storage must be built before updating a dense range.");
        }

        if (instances == null)
        {
            throw new ArgumentNullException(nameof(instances));
        }

        if (count < 0 || count > instances.Length || count > _dynamicCapacity)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }

        if (count == 0)
        {
            _instanceCount = 0;
            return;
        }

        int byteSize = count *
                       System.Runtime.CompilerServices.Unsafe.SizeOf<OpenGLRenderer.SpriteInstanceGpu>();

        GL.BindBuffer(BufferTarget.ArrayBuffer, (int)_instanceVbo);
        GL.BufferSubData(
            BufferTarget.ArrayBuffer,
            IntPtr.Zero,
            byteSize,
            instances);
        GL.BindBuffer(BufferTarget.ArrayBuffer, 0);

        _instanceCount = count;
    }

}
