// Runs the real window host frame by frame on the test thread: its own OnLoad, OnUpdateFrame and
// OnRenderFrame, in the order GameWindow.Run calls them, and input raised as the window's own
// events, so it passes through OpenTKInputBridge and the host's mouse handlers. One window serves
// every test in the "Game" collection; the game's state is static, so those tests run one by one.
using System.Reflection;
using MyFourthGame.Engine.Main;
using MyFourthGame.Platform;
using OpenTK.Windowing.Common;
using OpenTK.Windowing.Desktop;
using OpenTK.Windowing.GraphicsLibraryFramework;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MyFourthGame.Tests;

[CollectionDefinition("Game")]
public class GameCollection : ICollectionFixture<GameHarness> { }

public sealed class GameHarness : IDisposable
{
    private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.NonPublic;

    public OpenTKWindowHost Host { get; }

    public GameHarness()
    {
        Core.LoadSettings();
        Host = new OpenTKWindowHost();
        Call("OnLoad");
        StepUntil(() => Core.Phase == Core.GamePhase.Running);
    }

    /// <summary>
    /// A fresh match, started the way the pause menu's New Game starts one.
    /// </summary>
    public void NewMatch()
    {
        Core.NewGameRequested = true;
        StepUntil(() => !Core.NewGameRequested && Core.Phase == Core.GamePhase.Running);
        Step();
    }

    public void Step(int frames = 1)
    {
        for (int i = 0; i < frames; i++)
        {
            Call("OnUpdateFrame", new FrameEventArgs(1.0 / 60.0));
            Call("OnRenderFrame", new FrameEventArgs(1.0 / 60.0));
        }
    }

    public void StepUntil(Func<bool> condition, int maxFrames = 2000)
    {
        for (int i = 0; i < maxFrames && !condition(); i++)
            Step();
        Assert.True(condition(), "the game did not reach the expected state");
    }

    public void KeyDown(Keys key) => Raise("KeyDown", new KeyboardKeyEventArgs(key, 0, 0, false));

    public void KeyUp(Keys key) => Raise("KeyUp", new KeyboardKeyEventArgs(key, 0, 0, false));

    /// <summary>
    /// A key held for one frame and released on the next, like a short tap.
    /// </summary>
    public void Press(Keys key)
    {
        KeyDown(key);
        Step();
        KeyUp(key);
        Step();
    }

    public void MoveMouse(float x, float y) => Raise("MouseMove", new MouseMoveEventArgs(x, y, 0f, 0f));

    public void Click(MouseButton button, float x, float y)
    {
        MoveMouse(x, y);
        Raise("MouseDown", new MouseButtonEventArgs(button, true, 0));
        Step();
        Raise("MouseUp", new MouseButtonEventArgs(button, false, 0));
        Step();
    }

    public void Wheel(float offsetY) => Raise("MouseWheel", new MouseWheelEventArgs(0f, offsetY));

    private void Call(string method, params object[] args) =>
        typeof(OpenTKWindowHost).GetMethod(method, Instance)!.Invoke(Host, args);

    private void Raise(string eventName, object args) =>
        ((Delegate?)typeof(GameWindow).GetField(eventName, Instance)!.GetValue(Host))?.DynamicInvoke(args);

    public void Dispose()
    {
        Call("OnUnload");
        Host.Dispose();
    }
}
