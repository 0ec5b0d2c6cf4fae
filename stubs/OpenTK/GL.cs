// Stand-in for OpenTK 4's OpenTK.Graphics.OpenGL4 (the GL class and its enums), written for this
// project; not the real OpenTK. Only the members the game calls exist. Calls go to Silk.NET.OpenGL,
// loaded from the current GLFW context when a GameWindow is created. Enum values are the Khronos ones.
using System.Runtime.InteropServices;
using GLEnum = Silk.NET.OpenGL.GLEnum;

namespace OpenTK.Graphics.OpenGL4;

/// <summary>
/// Each enum here has only a handful of members, unlike OpenTK's full enums, so a value the game
/// has not used before will not compile until it is added here; GL forwards every call to one
/// Silk.NET object, casting int handles and sizes to uint, and any call made before LoadBindings
/// throws InvalidOperationException.
/// </summary>
public enum All { Linear = 0x2601, ClampToEdge = 0x812F }
public enum BufferTarget { ArrayBuffer = 0x8892 }
public enum BufferUsageHint { StaticDraw = 0x88E4, DynamicDraw = 0x88E8 }
public enum BlendingFactor { SrcAlpha = 0x0302, OneMinusSrcAlpha = 0x0303 }
[Flags] public enum ClearBufferMask { DepthBufferBit = 0x0100, ColorBufferBit = 0x4000 }
public enum DepthFunction { Lequal = 0x0203 }
public enum EnableCap { DepthTest = 0x0B71, Blend = 0x0BE2 }
public enum FramebufferTarget { Framebuffer = 0x8D40 }
public enum FramebufferAttachment { ColorAttachment0 = 0x8CE0, DepthAttachment = 0x8D00 }
public enum FramebufferErrorCode { FramebufferComplete = 0x8CD5 }
public enum GetPName { Viewport = 0x0BA2, VertexArrayBinding = 0x85B5, CurrentProgram = 0x8B8D, FramebufferBinding = 0x8CA6 }
public enum PixelInternalFormat { Rgba = 0x1908, Rgba8 = 0x8058, R8 = 0x8229 }
public enum PixelFormat { Red = 0x1903, Rgba = 0x1908 }
public enum PixelType { UnsignedByte = 0x1401 }
public enum PixelStoreParameter { UnpackAlignment = 0x0CF5 }
public enum PrimitiveType { Triangles = 0x0004 }
public enum RenderbufferTarget { Renderbuffer = 0x8D41 }
public enum RenderbufferStorage { DepthComponent24 = 0x81A6 }
public enum ShaderParameter { CompileStatus = 0x8B81 }
public enum GetProgramParameterName { LinkStatus = 0x8B82 }
public enum ShaderType { FragmentShader = 0x8B30, VertexShader = 0x8B31 }
public enum StringName { Vendor = 0x1F00, Renderer = 0x1F01, Version = 0x1F02, ShadingLanguageVersion = 0x8B8C }
public enum TextureTarget { Texture2D = 0x0DE1 }
public enum TextureUnit { Texture0 = 0x84C0, Texture1 = 0x84C1 }
public enum TextureParameterName { TextureMagFilter = 0x2800, TextureMinFilter = 0x2801, TextureWrapS = 0x2802, TextureWrapT = 0x2803 }
public enum TextureMinFilter { Nearest = 0x2600, Linear = 0x2601 }
public enum TextureMagFilter { Nearest = 0x2600, Linear = 0x2601 }
public enum TextureWrapMode { ClampToEdge = 0x812F }
public enum VertexAttribPointerType { Float = 0x1406 }
// Only named in the signature of an (unused) debug callback in the game.
public enum DebugSource { DebugSourceApi = 0x8246 }
public enum DebugType { DebugTypeError = 0x824C }
public enum DebugSeverity { DebugSeverityHigh = 0x9146 }

public static unsafe class GL
{
    private static Silk.NET.OpenGL.GL? _api;

    private static Silk.NET.OpenGL.GL Api =>
        _api ?? throw new InvalidOperationException("No OpenGL context: create a GameWindow before calling GL.");

    // Called by GameWindow once its context is current.
    internal static void LoadBindings(Func<string, nint> getProcAddress)
    {
        _api?.Dispose();
        _api = Silk.NET.OpenGL.GL.GetApi(getProcAddress);
    }

    // State
    public static void ClearColor(float r, float g, float b, float a) => Api.ClearColor(r, g, b, a);
    public static void Clear(ClearBufferMask mask) => Api.Clear((uint)mask);
    public static void Enable(EnableCap cap) => Api.Enable((GLEnum)cap);
    public static void Disable(EnableCap cap) => Api.Disable((GLEnum)cap);
    public static void DepthFunc(DepthFunction func) => Api.DepthFunc((GLEnum)func);
    public static void DepthMask(bool flag) => Api.DepthMask(flag);
    public static void ColorMask(bool r, bool g, bool b, bool a) => Api.ColorMask(r, g, b, a);
    public static void BlendFunc(BlendingFactor src, BlendingFactor dst) => Api.BlendFunc((GLEnum)src, (GLEnum)dst);
    public static void Viewport(int x, int y, int width, int height) => Api.Viewport(x, y, (uint)width, (uint)height);
    public static void ActiveTexture(TextureUnit unit) => Api.ActiveTexture((GLEnum)unit);
    public static void PixelStore(PixelStoreParameter pname, int param) => Api.PixelStore((GLEnum)pname, param);

    // Queries
    public static int GetInteger(GetPName pname) => Api.GetInteger((GLEnum)pname);
    public static void GetInteger(GetPName pname, int[] data)
    {
        fixed (int* p = data) Api.GetInteger((GLEnum)pname, p);
    }
    public static string GetString(StringName name) => Api.GetStringS((GLEnum)name);
    public static FramebufferErrorCode CheckFramebufferStatus(FramebufferTarget target) =>
        (FramebufferErrorCode)Api.CheckFramebufferStatus((GLEnum)target);
    public static int GetUniformLocation(int program, string name) => Api.GetUniformLocation((uint)program, name);
    public static int GetUniformLocation(uint program, string name) => Api.GetUniformLocation(program, name);

    // Shaders and programs
    public static int CreateShader(ShaderType type) => (int)Api.CreateShader((GLEnum)type);
    public static void ShaderSource(int shader, string source) => Api.ShaderSource((uint)shader, source);
    public static void CompileShader(int shader) => Api.CompileShader((uint)shader);
    public static void GetShader(int shader, ShaderParameter pname, out int value) => Api.GetShader((uint)shader, (GLEnum)pname, out value);
    public static string GetShaderInfoLog(int shader) => Api.GetShaderInfoLog((uint)shader);
    public static void DeleteShader(int shader) => Api.DeleteShader((uint)shader);
    public static int CreateProgram() => (int)Api.CreateProgram();
    public static void AttachShader(int program, int shader) => Api.AttachShader((uint)program, (uint)shader);
    public static void DetachShader(int program, int shader) => Api.DetachShader((uint)program, (uint)shader);
    public static void LinkProgram(int program) => Api.LinkProgram((uint)program);
    public static void GetProgram(int program, GetProgramParameterName pname, out int value) => Api.GetProgram((uint)program, (GLEnum)pname, out value);
    public static string GetProgramInfoLog(int program) => Api.GetProgramInfoLog((uint)program);
    public static void ValidateProgram(int program) => Api.ValidateProgram((uint)program);
    public static void DeleteProgram(int program) => Api.DeleteProgram((uint)program);
    public static void UseProgram(int program) => Api.UseProgram((uint)program);
    public static void UseProgram(uint program) => Api.UseProgram(program);
    public static void Uniform1(int location, int value) => Api.Uniform1(location, value);
    public static void Uniform1(int location, float value) => Api.Uniform1(location, value);
    public static void Uniform2(int location, float x, float y) => Api.Uniform2(location, x, y);
    public static void Uniform4(int location, float x, float y, float z, float w) => Api.Uniform4(location, x, y, z, w);
    public static void UniformMatrix4(int location, int count, bool transpose, float[] value)
    {
        fixed (float* p = value) Api.UniformMatrix4(location, (uint)count, transpose, p);
    }

    // Buffers and vertex arrays
    public static int GenBuffer() => (int)Api.GenBuffer();
    public static int GenVertexArray() => (int)Api.GenVertexArray();
    public static void BindBuffer(BufferTarget target, int buffer) => Api.BindBuffer((GLEnum)target, (uint)buffer);
    public static void BindBuffer(BufferTarget target, uint buffer) => Api.BindBuffer((GLEnum)target, buffer);
    public static void BindVertexArray(int array) => Api.BindVertexArray((uint)array);
    public static void BindVertexArray(uint array) => Api.BindVertexArray(array);
    public static void DeleteBuffer(int buffer) => Api.DeleteBuffer((uint)buffer);
    public static void DeleteVertexArray(int array) => Api.DeleteVertexArray((uint)array);

    public static void BufferData(BufferTarget target, int size, IntPtr data, BufferUsageHint usage) =>
        Api.BufferData((GLEnum)target, (nuint)size, (void*)data, (GLEnum)usage);

    // size is in bytes, as in OpenTK; a null array allocates without uploading.
    public static void BufferData<T>(BufferTarget target, int size, T[]? data, BufferUsageHint usage) where T : struct
    {
        fixed (byte* p = MemoryMarshal.AsBytes(data.AsSpan()))
            Api.BufferData((GLEnum)target, (nuint)size, p, (GLEnum)usage);
    }

    public static void BufferSubData<T>(BufferTarget target, IntPtr offset, int size, T[] data) where T : struct
    {
        fixed (byte* p = MemoryMarshal.AsBytes(data.AsSpan()))
            Api.BufferSubData((GLEnum)target, offset, (nuint)size, p);
    }

    public static void BufferSubData<T>(BufferTarget target, IntPtr offset, int size, ref T data) where T : struct
    {
        fixed (byte* p = MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref data, 1)))
            Api.BufferSubData((GLEnum)target, offset, (nuint)size, p);
    }

    public static void VertexAttribPointer(int index, int size, VertexAttribPointerType type, bool normalized, int stride, int offset) =>
        Api.VertexAttribPointer((uint)index, size, (GLEnum)type, normalized, (uint)stride, (void*)offset);
    public static void EnableVertexAttribArray(int index) => Api.EnableVertexAttribArray((uint)index);
    public static void VertexAttribDivisor(int index, int divisor) => Api.VertexAttribDivisor((uint)index, (uint)divisor);
    public static void DrawArrays(PrimitiveType mode, int first, int count) => Api.DrawArrays((GLEnum)mode, first, (uint)count);
    public static void DrawArraysInstanced(PrimitiveType mode, int first, int count, int instanceCount) =>
        Api.DrawArraysInstanced((GLEnum)mode, first, (uint)count, (uint)instanceCount);
    public static void DrawArraysInstancedBaseInstance(PrimitiveType mode, int first, int count, int instanceCount, uint baseInstance) =>
        Api.DrawArraysInstancedBaseInstance((GLEnum)mode, first, (uint)count, (uint)instanceCount, baseInstance);

    // Textures
    public static int GenTexture() => (int)Api.GenTexture();
    public static void BindTexture(TextureTarget target, int texture) => Api.BindTexture((GLEnum)target, (uint)texture);
    public static void DeleteTexture(int texture) => Api.DeleteTexture((uint)texture);
    public static void TexParameter(TextureTarget target, TextureParameterName pname, int param) =>
        Api.TexParameter((GLEnum)target, (GLEnum)pname, param);

    public static void TexImage2D(TextureTarget target, int level, PixelInternalFormat internalFormat, int width, int height,
        int border, PixelFormat format, PixelType type, IntPtr pixels) =>
        Api.TexImage2D((GLEnum)target, level, (int)internalFormat, (uint)width, (uint)height, border,
            (GLEnum)format, (GLEnum)type, (void*)pixels);

    public static void TexSubImage2D(TextureTarget target, int level, int xOffset, int yOffset, int width, int height,
        PixelFormat format, PixelType type, IntPtr pixels) =>
        Api.TexSubImage2D((GLEnum)target, level, xOffset, yOffset, (uint)width, (uint)height,
            (GLEnum)format, (GLEnum)type, (void*)pixels);

    // Reads a block of the bound read framebuffer into data, rows bottom-up.
    public static void ReadPixels(int x, int y, int width, int height, PixelFormat format, PixelType type, byte[] data)
    {
        fixed (byte* p = data)
            Api.ReadPixels(x, y, (uint)width, (uint)height, (GLEnum)format, (GLEnum)type, p);
    }

    // Framebuffers and renderbuffers
    public static int GenFramebuffer() => (int)Api.GenFramebuffer();
    // The game asks for one framebuffer at a time.
    public static void GenFramebuffers(int n, out int framebuffers) => framebuffers = (int)Api.GenFramebuffer();
    public static void BindFramebuffer(FramebufferTarget target, int framebuffer) => Api.BindFramebuffer((GLEnum)target, (uint)framebuffer);
    public static void DeleteFramebuffer(int framebuffer) => Api.DeleteFramebuffer((uint)framebuffer);
    public static void FramebufferTexture2D(FramebufferTarget target, FramebufferAttachment attachment, TextureTarget texTarget, int texture, int level) =>
        Api.FramebufferTexture2D((GLEnum)target, (GLEnum)attachment, (GLEnum)texTarget, (uint)texture, level);
    public static int GenRenderbuffer() => (int)Api.GenRenderbuffer();
    public static void BindRenderbuffer(RenderbufferTarget target, int renderbuffer) => Api.BindRenderbuffer((GLEnum)target, (uint)renderbuffer);
    public static void RenderbufferStorage(RenderbufferTarget target, RenderbufferStorage format, int width, int height) =>
        Api.RenderbufferStorage((GLEnum)target, (GLEnum)format, (uint)width, (uint)height);
    public static void FramebufferRenderbuffer(FramebufferTarget target, FramebufferAttachment attachment, RenderbufferTarget rbTarget, int renderbuffer) =>
        Api.FramebufferRenderbuffer((GLEnum)target, (GLEnum)attachment, (GLEnum)rbTarget, (uint)renderbuffer);
    public static void DeleteRenderbuffer(int renderbuffer) => Api.DeleteRenderbuffer((uint)renderbuffer);
}
