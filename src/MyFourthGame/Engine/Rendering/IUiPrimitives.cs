/*
 * Defines plain value types for drawing: a byte RGBA color, world-space lines and rectangles in
 * float coordinates, and HUD text runs and rectangles placed in integer pixels. They carry data
 * only, and each constructor copies its arguments into public fields that callers may also set
 * directly.
 */
using System.Drawing;
using MyFourthGame.Engine.Terrain;
using MyFourthGame.Engine;
using MyFourthGame.Engine.Rendering.OpenGL;
using OpenTK.Mathematics;

namespace MyFourthGame.Engine.Rendering
{
	public struct EngineColor
	{
	    public byte R;
	    public byte G;
	    public byte B;
	    public byte A;

	    /// <summary>
	    /// Each channel spans 0 to 255, and alpha defaults to 255 (fully opaque), so
	    /// EngineColor(255, 0, 0) is solid red.
	    /// </summary>
	    public EngineColor(byte r, byte g, byte b, byte a = 255)
	    {
	        R = r;
	        G = g;
	        B = b;
	        A = a;
	    }

	    public static EngineColor FromRGBA(byte r, byte g, byte b, byte a = 255)
	        => new EngineColor(r, g, b, a);
	
	    public static readonly EngineColor White = new EngineColor(255, 255, 255);
	    public static readonly EngineColor Black = new EngineColor(0, 0, 0);
	    /// <summary>
	    /// Every channel, alpha included, is zero, so this equals default(EngineColor).
	    /// </summary>
	    public static readonly EngineColor Transparent = new EngineColor(0, 0, 0, 0);
	}

	public struct WorldLinePrimitive
	{
	    public float StartX;
	    public float StartY;
	    public float EndX;
	    public float EndY;
	    public float Thickness;
	    public EngineColor Color;

	    public WorldLinePrimitive(float startX, float startY, float endX, float endY, float thickness, EngineColor color)
	    {
	        StartX = startX;
	        StartY = startY;
	        EndX = endX;
	        EndY = endY;
	        Thickness = thickness;
	        Color = color;
	    }
	}

	public struct WorldPrimitive
	{
	    public float X;
	    public float Y;
	    public float Width;
	    public float Height;
	    public EngineColor Color;

	    public WorldPrimitive(float x, float y, float width, float height, EngineColor color)
	    {
	        X = x;
	        Y = y;
	        Width = width;
	        Height = height;
	        Color = color;
	    }
	}

	public struct HudTextRun
	{
	    public string Text;
	    public float X;
	    public float Y;
	    public EngineColor Color;
	
	    public HudTextRun(string text, float x, float y, EngineColor color)
	    {
	        // A null text becomes the empty string, so a run built through this constructor never
	        // needs a null check on Text.
	        Text = text ?? "";
	        X = x;
	        Y = y;
	        Color = color;
	    }
	}

	public struct HudPrimitive
	{
	    /// <summary>
	    /// Integer coordinates, unlike the float world primitives, so HUD rectangles always land on
	    /// whole pixels.
	    /// </summary>
	    public IntRect Rect;
	    public EngineColor Color;

	    public HudPrimitive(IntRect rect, EngineColor color)
	    {
	        Rect = rect;
	        Color = color;
	    }
	}

	public struct IntRect
	{
	    public int X;
	    public int Y;
	    public int Width;
	    public int Height;
	
	    public IntRect(int x, int y, int width, int height)
	    {
	        X = x;
	        Y = y;
	        Width = width;
	        Height = height;
	    }
	}
}
