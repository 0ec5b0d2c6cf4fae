/*
 * Turns world-space line segments into thin instanced quads and draws them in one call with this
 * class's own shader program. Initialize compiles the program and records the vertex layout.
 * Update drops zero-length or zero-thickness lines, packs the rest as start, unit direction,
 * length, thickness and color, and uploads them. Draw renders that packed count. The vertex shader
 * places each quad corner at start + direction * (x * length) + perpendicular * (y * thickness),
 * so the line geometry is computed on the GPU.
 */
using System;
using System.Runtime.InteropServices;
using Engine;
using Engine.Rendering;
using MyFourthGame.Engine.Rendering;
using OpenTK.Graphics.OpenGL4;

namespace MyFourthGame.Engine.Rendering;

/// <summary>
/// Renders stable authored world lines through one GPU instanced line-segment draw.
///
/// Coordinates remain world coordinates. The camera supplies
/// only a projection/view offset, so line vertices are never moved on the CPU.
/// </summary>
public sealed class PersistentWorldLineBuffer : IDisposable
{
    private uint _vao;
    private uint _instanceVbo;
    private uint _program;
    private uint _screenVbo;
    private uint _whiteTextureId;
    private int _projectionLocation;
    private int _viewLocation;
    private int _textureLocation;
    private int _instanceCount;
    private int _capacity;
    private bool _initialized;
    /// <summary>
    /// CPU staging copy, kept at the same length as the GPU buffer's capacity; only the first
    /// _instanceCount entries are current.
    /// </summary>
    private LineInstanceGpu[] _instances = Array.Empty<LineInstanceGpu>();

    /// <summary>
    /// 11 floats per line: start (2), direction (2), length and thickness (2), color (4), and one
    /// trailing float that no attribute reads. This must match LineInstanceGpu.
    /// </summary>
    private const int InstanceStride = 11 * sizeof(float);

    /// <summary>
    /// The perpendicular is the direction rotated 90 degrees. For example, a line from (0,0) to
    /// (3,4) has length 5, direction (0.6, 0.8) and perpendicular (-0.8, 0.6). A corner with aPos.x
    /// = 1 lands on (3,4), and aPos.y scales the offset along the perpendicular by the thickness.
    /// </summary>
    private const string VertexShaderSource =
        "\r\n#version 330 core\r\n" +
        "layout(location = 0) in vec2 aPos;\r\n" +
        "layout(location = 1) in vec2 aUV;\r\n" +
        "layout(location = 2) in vec2 iStart;\r\n" +
        "layout(location = 3) in vec2 iDirection;\r\n" +
        "layout(location = 4) in vec2 iSize;\r\n" +
        "layout(location = 5) in vec4 iColor;\r\n" +
        "uniform mat4 uProjection;\r\n" +
        "uniform mat4 uView;\r\n" +
        "out vec2 vUV;\r\n" +
        "out vec4 vColor;\r\n" +
        "void main()\r\n" +
        "{\r\n" +
        "vec2 perpendicular = vec2(-iDirection.y, iDirection.x);\r\n" +
        "vec2 worldPosition = iStart + iDirection * (aPos.x * iSize.x) + perpendicular * (aPos.y * iSize.y);\r\n" +
        "gl_Position = uProjection * uView * vec4(worldPosition, 0.0, 1.0);\r\n" +
        "vUV = aUV;\r\n" +
        "vColor = iColor;\r\n" +
        "}\r\n";

    /// <summary>
    /// The final color is the sampled texture multiplied by the instance color.
    /// </summary>
    private const string FragmentShaderSource =
        "\r\n#version 330 core\r\n" +
        "in vec2 vUV;\r\n" +
        "in vec4 vColor;\r\n" +
        "uniform sampler2D uTexture;\r\n" +
        "out vec4 FragColor;\r\n" +
        "void main()\r\n" +
        "{\r\n" +
        "FragColor = texture(uTexture, vUV) * vColor;\r\n" +
        "}\r\n";

    /// <summary>
    /// Does nothing when already initialized. Otherwise it compiles the program, fixes the sampler
    /// to texture unit 0 once (the setting stays in the program's state), and records the same
    /// per-vertex quad layout as the sprite buffer plus four per-instance attributes.
    /// </summary>
    public void Initialize(ShaderSystem shaderSystem, uint screenVbo, uint whiteTextureId)
    {
        if (_initialized)
        {
            return;
        }

        _screenVbo = screenVbo;
        _whiteTextureId = whiteTextureId;

        _program = shaderSystem.CreateProgram(VertexShaderSource, FragmentShaderSource);
        _projectionLocation = GL.GetUniformLocation((int)_program, "uProjection");
        _viewLocation = GL.GetUniformLocation((int)_program, "uView");
        _textureLocation = GL.GetUniformLocation((int)_program, "uTexture");
        // The program must be in use for Uniform1 to set its sampler, and it stays bound
        // afterwards.
        GL.UseProgram((int)_program);
        GL.Uniform1(_textureLocation, 0);

        _vao = (uint)GL.GenVertexArray();
        _instanceVbo = (uint)GL.GenBuffer();

        GL.BindVertexArray((int)_vao);

        GL.BindBuffer(BufferTarget.ArrayBuffer, (int)_screenVbo);
        GL.EnableVertexAttribArray(0);
        GL.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, 4 * sizeof(float), 0);
        GL.EnableVertexAttribArray(1);
        GL.VertexAttribPointer(1, 2, VertexAttribPointerType.Float, false, 4 * sizeof(float), 2 * sizeof(float));

        // Attributes 2 to 5 bind to the instance buffer, which has no storage until EnsureCapacity
        // allocates it on the first Update.
        GL.BindBuffer(BufferTarget.ArrayBuffer, (int)_instanceVbo);

        GL.EnableVertexAttribArray(2);
        GL.VertexAttribPointer(2, 2, VertexAttribPointerType.Float, false, InstanceStride, 0);
        GL.VertexAttribDivisor(2, 1);

        GL.EnableVertexAttribArray(3);
        GL.VertexAttribPointer(3, 2, VertexAttribPointerType.Float, false, InstanceStride, 2 * sizeof(float));
        GL.VertexAttribDivisor(3, 1);

        GL.EnableVertexAttribArray(4);
        // Attribute 4 carries length and thickness, which the shader reads as iSize.
        GL.VertexAttribPointer(4, 2, VertexAttribPointerType.Float, false, InstanceStride, 4 * sizeof(float));
        GL.VertexAttribDivisor(4, 1);

        GL.EnableVertexAttribArray(5);
        GL.VertexAttribPointer(5, 4, VertexAttribPointerType.Float, false, InstanceStride, 6 * sizeof(float));
        GL.VertexAttribDivisor(5, 1);

        GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
        GL.BindVertexArray(0);

        _initialized = true;
    }

    /// <summary>
    /// Grows by doubling from at least 1 and reallocates GPU storage without data; for example,
    /// capacity 0 needing 5 becomes 8. The staging array is resized to the same length, so writes
    /// into it always fit the GPU allocation.
    /// </summary>
    private void EnsureCapacity(int requiredCapacity)
    {
        if (requiredCapacity <= _capacity)
        {
            return;
        }

        int newCapacity = System.Math.Max(1, _capacity);

        while (newCapacity < requiredCapacity)
        {
            newCapacity *= 2;
        }

        GL.BindBuffer(BufferTarget.ArrayBuffer, (int)_instanceVbo);
        GL.BufferData(
            BufferTarget.ArrayBuffer,
            newCapacity * InstanceStride,
            IntPtr.Zero,
            BufferUsageHint.DynamicDraw);
        GL.BindBuffer(BufferTarget.ArrayBuffer, 0);

        Array.Resize(ref _instances, newCapacity);
        _capacity = newCapacity;
    }

    /// <summary>
    /// Replaces all drawn lines with the kept lines among the first count entries.
    /// </summary>
    public void Update(WorldLinePrimitive[] lines, int count)
    {
        if (!_initialized)
        {
            throw new InvalidOperationException(
                "Persistent world-line storage must be initialized before updates");
        }

        if (lines == null)
        {
            throw new ArgumentNullException(nameof(lines));
        }

        if (count < 0 || count > lines.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }

        // Math.Max(1, count) ensures the buffer has storage even when count is zero.
        EnsureCapacity(System.Math.Max(1, count));

        int writeIndex = 0;

        for (int i = 0; i < count; i++)
        {
            WorldLinePrimitive line = lines[i];
            float deltaX = line.EndX - line.StartX;
            float deltaY = line.EndY - line.StartY;
            float length = MathF.Sqrt(deltaX * deltaX + deltaY * deltaY);

            // Lines shorter than 0.001 are skipped because dividing by their length would give an
            // unusable direction. Skipped lines leave no gap, since writeIndex advances only for
            // kept lines.
            if (length < 0.001f || line.Thickness <= 0.0f)
            {
                continue;
            }

            float inverseLength = 1.0f / length;
            EngineColor color = line.Color;

            _instances[writeIndex++] = new LineInstanceGpu
            {
                StartX = line.StartX,
                StartY = line.StartY,
                DirectionX = deltaX * inverseLength,
                DirectionY = deltaY * inverseLength,
                Length = length,
                Thickness = line.Thickness,
                ColorR = color.R / 255.0f,
                ColorG = color.G / 255.0f,
                ColorB = color.B / 255.0f,
                ColorA = color.A / 255.0f,
                Reserved = 0.0f
            };
        }

        // When every line was skipped, nothing is uploaded and Draw returns early.
        _instanceCount = writeIndex;

        if (_instanceCount == 0)
        {
            return;
        }

        GL.BindBuffer(BufferTarget.ArrayBuffer, (int)_instanceVbo);
        GL.BufferSubData(
            BufferTarget.ArrayBuffer,
            IntPtr.Zero,
            _instanceCount * InstanceStride,
            _instances);
        GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
    }

    /// <summary>
    /// Takes the shader helper on each call because this class does not keep it. Binds the texture
    /// stored at Initialize to unit 0, matching the sampler set then.
    /// </summary>
    public void Draw(ShaderSystem shaderSystem, float[] projection, float[] view)
    {
        if (!_initialized || _instanceCount <= 0)
        {
            return;
        }

        GL.UseProgram((int)_program);
        shaderSystem.UploadMatrix4(_projectionLocation, projection);
        shaderSystem.UploadMatrix4(_viewLocation, view);

        GL.ActiveTexture(TextureUnit.Texture0);
        GL.BindTexture(TextureTarget.Texture2D, (int)_whiteTextureId);
        GL.BindVertexArray((int)_vao);

        GL.DrawArraysInstanced(
            PrimitiveType.Triangles,
            0,
            6,
            _instanceCount);

        GL.BindVertexArray(0);
    }

    /// <summary>
    /// Also deletes the program, since Initialize created it; the quad buffer and texture are left
    /// alone. Initialize may run again afterwards.
    /// </summary>
    public void Dispose()
    {
        if (_instanceVbo != 0)
        {
            GL.DeleteBuffer((int)_instanceVbo);
        }

        if (_vao != 0)
        {
            GL.DeleteVertexArray((int)_vao);
        }

        if (_program != 0)
        {
            GL.DeleteProgram((int)_program);
        }

        _instanceVbo = 0;
        _vao = 0;
        _program = 0;
        _instanceCount = 0;
        _capacity = 0;
        _instances = Array.Empty<LineInstanceGpu>();
        _initialized = false;
    }

    /// <summary>
    /// Sequential layout with Pack = 4 gives 11 contiguous floats, matching InstanceStride and the
    /// attribute offsets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct LineInstanceGpu
    {
        public float StartX;
        public float StartY;

        public float DirectionX;
        public float DirectionY;

        public float Length;
        public float Thickness;

        public float ColorR;
        public float ColorG;
        public float ColorB;
        public float ColorA;

        public float Reserved;
    }
}
