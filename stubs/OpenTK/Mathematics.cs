// Stand-in for OpenTK 4's OpenTK.Mathematics, reduced to Vector2i and Box2i (the only math types the
// game uses from it); written for this project, not the real OpenTK. Kept minimal on purpose so it does
// not clash with the game's own Vector2/Vector3/Color4.
namespace OpenTK.Mathematics;

public struct Vector2i : IEquatable<Vector2i>
{
    public int X;
    public int Y;

    public Vector2i(int x, int y) { X = x; Y = y; }

    public static readonly Vector2i Zero = default;
    public static Vector2i operator +(Vector2i a, Vector2i b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2i operator -(Vector2i a, Vector2i b) => new(a.X - b.X, a.Y - b.Y);
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public readonly bool Equals(Vector2i other) => X == other.X && Y == other.Y;
    public override readonly bool Equals(object? obj) => obj is Vector2i v && Equals(v);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => $"({X}, {Y})";
}

/// <summary>Axis-aligned integer rectangle from Min (inclusive) to Max (exclusive).</summary>
public struct Box2i
{
    public Vector2i Min;
    public Vector2i Max;

    public Box2i(Vector2i min, Vector2i max) { Min = min; Max = max; }
    public Box2i(int minX, int minY, int maxX, int maxY) : this(new Vector2i(minX, minY), new Vector2i(maxX, maxY)) { }

    public readonly Vector2i Size => Max - Min;
    public override readonly string ToString() => $"{Min} - {Max}";
}
