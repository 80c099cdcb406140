// Stand-in for the XNA framework's maths types.
namespace Microsoft.Xna.Framework;

public record struct Vector2(float X, float Y) {
    public static Vector2 Zero => new(0, 0);
    public static Vector2 One => new(1, 1);
    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2 operator *(Vector2 a, float s) => new(a.X * s, a.Y * s);
    public static Vector2 operator /(Vector2 a, float s) => new(a.X / s, a.Y / s);
    public static Vector2 operator /(Vector2 a, Vector2 b) => new(a.X / b.X, a.Y / b.Y);
}

/// <summary>
/// Color here has no multiplication by a float, which XNA's Color has.
/// </summary>
public record struct Color(byte R, byte G, byte B, byte A) {
    public static Color White => new(255, 255, 255, 255);
    public static Color Black => new(0, 0, 0, 255);
    public static Color Transparent => new(0, 0, 0, 0);
}

public record struct Rectangle(int X, int Y, int Width, int Height);

public record struct Matrix(System.Numerics.Matrix4x4 Value) {
    public static Matrix CreateOrthographicOffCenter(float left, float right, float bottom, float top, float near, float far) =>
        new(System.Numerics.Matrix4x4.CreateOrthographicOffCenter(left, right, bottom, top, near, far));
}
