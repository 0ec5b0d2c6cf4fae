// Checks the OpenTK 4 stand-in in stubs/OpenTK: a real GLFW window with a GL 4.5 core context runs the
// loop, clears, draws a quad through a tiny shader and reads the pixels back. Needs an X display
// (run under xvfb-run with Mesa).
using OpenTK.Graphics.OpenGL4;
using OpenTK.Windowing.Common;
using OpenTK.Windowing.Desktop;
using Xunit;

namespace MyFourthGame.Tests;

public class OpenTKWindowTests
{
    [Fact]
    public void GameWindow_RendersQuadAndReadsBackPixels()
    {
        using var window = new ProbeWindow();
        window.Run();

        Assert.True(window.Unloaded);
        Assert.StartsWith("4.5", window.Version);
        Assert.Equal(new byte[] { 255, 0, 255, 255 }, window.Centre);   // quad colour
        Assert.Equal(new byte[] { 51, 102, 153, 255 }, window.Corner);  // clear colour
    }

    private sealed class ProbeWindow() : GameWindow(
        new GameWindowSettings { UpdateFrequency = 0 },
        new NativeWindowSettings
        {
            Title = "OpenTK stub test", Size = new(64, 64), StartVisible = false, StartFocused = false,
            APIVersion = new Version(4, 5), Profile = ContextProfile.Core, Flags = ContextFlags.ForwardCompatible,
        })
    {
        private int _program, _vao, _vbo, _frames;
        public string Version = "";
        public byte[] Centre = new byte[4], Corner = new byte[4];
        public bool Unloaded;

        protected override void OnLoad()
        {
            Version = GL.GetString(StringName.Version);
            int vs = GL.CreateShader(ShaderType.VertexShader);
            GL.ShaderSource(vs, "#version 330 core\nlayout(location = 0) in vec2 aPos;\nvoid main() { gl_Position = vec4(aPos, 0.0, 1.0); }");
            GL.CompileShader(vs);
            int fs = GL.CreateShader(ShaderType.FragmentShader);
            GL.ShaderSource(fs, "#version 330 core\nout vec4 color;\nvoid main() { color = vec4(1.0, 0.0, 1.0, 1.0); }");
            GL.CompileShader(fs);
            _program = GL.CreateProgram();
            GL.AttachShader(_program, vs);
            GL.AttachShader(_program, fs);
            GL.LinkProgram(_program);
            GL.DeleteShader(vs);
            GL.DeleteShader(fs);

            float[] quad = { -0.5f, -0.5f, 0.5f, -0.5f, 0.5f, 0.5f, -0.5f, -0.5f, 0.5f, 0.5f, -0.5f, 0.5f };
            _vao = GL.GenVertexArray();
            GL.BindVertexArray(_vao);
            _vbo = GL.GenBuffer();
            GL.BindBuffer(BufferTarget.ArrayBuffer, _vbo);
            GL.BufferData(BufferTarget.ArrayBuffer, quad.Length * sizeof(float), quad, BufferUsageHint.StaticDraw);
            GL.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, 2 * sizeof(float), 0);
            GL.EnableVertexAttribArray(0);
        }

        protected override void OnUpdateFrame(FrameEventArgs args)
        {
            if (++_frames > 100) Close(); // safety net: never loop forever
        }

        protected override void OnRenderFrame(FrameEventArgs args)
        {
            GL.Viewport(0, 0, ClientSize.X, ClientSize.Y);
            GL.ClearColor(0.2f, 0.4f, 0.6f, 1f);
            GL.Clear(ClearBufferMask.ColorBufferBit);
            GL.UseProgram(_program);
            GL.BindVertexArray(_vao);
            GL.DrawArrays(PrimitiveType.Triangles, 0, 6);
            GL.ReadPixels(32, 32, 1, 1, PixelFormat.Rgba, PixelType.UnsignedByte, Centre);
            GL.ReadPixels(2, 2, 1, 1, PixelFormat.Rgba, PixelType.UnsignedByte, Corner);
            SwapBuffers();
            Close();
        }

        protected override void OnUnload()
        {
            GL.DeleteBuffer(_vbo);
            GL.DeleteVertexArray(_vao);
            GL.DeleteProgram(_program);
            Unloaded = true;
        }
    }
}
