// Stand-in for the Godot engine (stubs/Godot): vectors, rectangles, colours, math helpers, time and random numbers.
namespace Godot;

public struct Vector2 : IEquatable<Vector2>
{
    public float X, Y;

    public Vector2(float x, float y) { X = x; Y = y; }

    public static Vector2 Zero => new(0, 0);
    public static Vector2 One => new(1, 1);

    public readonly Vector2 Lerp(Vector2 to, float weight) => this + (to - this) * weight;
    public readonly Vector2 Max(Vector2 with) => new(MathF.Max(X, with.X), MathF.Max(Y, with.Y));

    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2 operator *(Vector2 a, Vector2 b) => new(a.X * b.X, a.Y * b.Y);
    public static Vector2 operator *(Vector2 v, float scale) => new(v.X * scale, v.Y * scale);
    public static Vector2 operator /(Vector2 v, float divisor) => new(v.X / divisor, v.Y / divisor);
    public static Vector2 operator /(Vector2 a, Vector2 b) => new(a.X / b.X, a.Y / b.Y);
    public static bool operator ==(Vector2 a, Vector2 b) => a.Equals(b);
    public static bool operator !=(Vector2 a, Vector2 b) => !a.Equals(b);

    public readonly bool Equals(Vector2 other) => X == other.X && Y == other.Y;
    public override readonly bool Equals(object obj) => obj is Vector2 other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
}

public struct Vector2I : IEquatable<Vector2I>
{
    public int X, Y;

    public Vector2I(int x, int y) { X = x; Y = y; }

    public static bool operator ==(Vector2I a, Vector2I b) => a.Equals(b);
    public static bool operator !=(Vector2I a, Vector2I b) => !a.Equals(b);
    public static implicit operator Vector2(Vector2I v) => new(v.X, v.Y);

    public readonly bool Equals(Vector2I other) => X == other.X && Y == other.Y;
    public override readonly bool Equals(object obj) => obj is Vector2I other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
}

public struct Rect2
{
    public Vector2 Position, Size;

    public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }

    public readonly Vector2 End => Position + Size;
    public readonly Vector2 GetCenter() => Position + Size * 0.5f;
}

public struct Color
{
    public float R, G, B, A;

    public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }

    public readonly Color Lerp(Color to, float weight) =>
        new(R + (to.R - R) * weight, G + (to.G - G) * weight, B + (to.B - B) * weight, A + (to.A - A) * weight);
}

public static class Colors
{
    public static Color White => new(1f, 1f, 1f);
    public static Color Gray => new(0.74509805f, 0.74509805f, 0.74509805f);
}

public static class Mathf
{
    public const float Pi = MathF.PI;
    public const float Tau = MathF.Tau;

    public static float Sin(float s) => MathF.Sin(s);
    public static float Floor(float s) => MathF.Floor(s);
    public static int FloorToInt(float s) => (int)MathF.Floor(s);
    public static int CeilToInt(float s) => (int)MathF.Ceiling(s);
    public static float Max(float a, float b) => MathF.Max(a, b);
    public static float LinearToDb(float linear) => MathF.Log(linear) * 8.685889638065037f;
}

public static class Time
{
    /// <summary>Milliseconds of frame time since the host's loop started.</summary>
    public static ulong GetTicksMsec() => (ulong)(StubHost.Seconds * 1000);
}

public partial class RandomNumberGenerator : RefCounted
{
    Random m_Random = new();
    ulong m_Seed;

    public ulong Seed
    {
        get => m_Seed;
        set
        {
            m_Seed = value;
            // The seed is folded into a 32-bit int for System.Random, so a given seed gives a
            // different sequence from Godot's, which uses a PCG32 generator.
            m_Random = new Random(unchecked((int)(value ^ (value >> 32))));
        }
    }

    public int RandiRange(int from, int to) => m_Random.Next(from, to + 1);
}
