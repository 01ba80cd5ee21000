// Engine stand-in: plain value types (Vector2, Color, Rect2) and math helpers.
namespace Godot;

public partial struct Vector2
{
    public float X;
    public float Y;

    public Vector2(float x, float y)
    {
        X = x;
        Y = y;
    }

    public static Vector2 One => new(1f, 1f);

    public static Vector2 operator +(Vector2 left, Vector2 right) => new(left.X + right.X, left.Y + right.Y);

    public static Vector2 operator -(Vector2 left, Vector2 right) => new(left.X - right.X, left.Y - right.Y);

    public static Vector2 operator *(Vector2 vec, float scale) => new(vec.X * scale, vec.Y * scale);

    public readonly float Length() => MathF.Sqrt(X * X + Y * Y);

    public override readonly string ToString() => $"({X}, {Y})";
}

public partial struct Color
{
    public float R;
    public float G;
    public float B;
    public float A;

    public Color(float r, float g, float b, float a = 1f)
    {
        R = r;
        G = g;
        B = b;
        A = a;
    }

    public Color(Color c, float a)
        : this(c.R, c.G, c.B, a)
    {
    }

    public static bool operator ==(Color left, Color right) => left.Equals(right);

    public static bool operator !=(Color left, Color right) => !left.Equals(right);

    public override readonly bool Equals(object? obj) =>
        obj is Color other && R == other.R && G == other.G && B == other.B && A == other.A;

    public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);
}

public static partial class Colors
{
    public static Color White => new(1f, 1f, 1f, 1f);
    public static Color Transparent => new(1f, 1f, 1f, 0f);
}

public partial struct Rect2
{
    public Vector2 Position;
    public Vector2 Size;

    public Rect2(float x, float y, float width, float height)
    {
        Position = new Vector2(x, y);
        Size = new Vector2(width, height);
    }
}

public static partial class Mathf
{
    public const float Tau = MathF.PI * 2f;

    public static float Cos(float s) => MathF.Cos(s);

    public static float Sin(float s) => MathF.Sin(s);

    /// <summary>
    /// Math.Clamp throws when min exceeds max; Godot's Mathf.Clamp does not throw.
    /// </summary>
    public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);

    public static float Max(float a, float b) => MathF.Max(a, b);
}
