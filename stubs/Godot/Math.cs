/*
 * Stand-in for the Godot 4 engine's C# API (GodotSharp): vectors, rectangles, bounds, colours and
 * the math helpers the project calls. Equality compares the components; Vector2 prints as the
 * engine prints it, "(x, y)".
 */
using System;
using System.Globalization;

namespace Godot;

/// <summary>A 2D vector of floats.</summary>
public record struct Vector2
{
    /// <summary>The X component.</summary>
    public float X;

    /// <summary>The Y component.</summary>
    public float Y;

    /// <summary>Makes a vector from its components.</summary>
    public Vector2(float x, float y)
    {
        X = x;
        Y = y;
    }

    /// <summary>(0, 0).</summary>
    public static Vector2 Zero => new(0, 0);

    /// <summary>(1, 1).</summary>
    public static Vector2 One => new(1, 1);

    /// <summary>Subtracts component-wise.</summary>
    public static Vector2 operator -(Vector2 left, Vector2 right) => new(left.X - right.X, left.Y - right.Y);

    /// <summary>Multiplies each component.</summary>
    public static Vector2 operator *(Vector2 vec, float scale) => new(vec.X * scale, vec.Y * scale);

    /// <summary>Divides each component.</summary>
    public static Vector2 operator /(Vector2 vec, float divisor) => new(vec.X / divisor, vec.Y / divisor);

    /// <summary>"(x, y)".</summary>
    public override readonly string ToString() =>
        $"({X.ToString(CultureInfo.InvariantCulture)}, {Y.ToString(CultureInfo.InvariantCulture)})";
}

/// <summary>A 2D vector of ints.</summary>
public record struct Vector2I
{
    /// <summary>The X component.</summary>
    public int X;

    /// <summary>The Y component.</summary>
    public int Y;

    /// <summary>Makes a vector from its components.</summary>
    public Vector2I(int x, int y)
    {
        X = x;
        Y = y;
    }
}

/// <summary>A 3D vector of floats.</summary>
public record struct Vector3
{
    /// <summary>The X component.</summary>
    public float X;

    /// <summary>The Y component.</summary>
    public float Y;

    /// <summary>The Z component.</summary>
    public float Z;

    /// <summary>Makes a vector from its components.</summary>
    public Vector3(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }
}

/// <summary>A 2D rectangle; only its size is kept.</summary>
public record struct Rect2
{
    /// <summary>Makes a rectangle of the given size.</summary>
    public Rect2(Vector2 size) => Size = size;

    /// <summary>The size.</summary>
    public Vector2 Size { get; set; }
}

/// <summary>An axis-aligned 3D box.</summary>
public record struct Aabb
{
    /// <summary>Makes a box from its corner and size.</summary>
    public Aabb(Vector3 position, Vector3 size)
    {
        Position = position;
        Size = size;
    }

    /// <summary>The corner with the smallest coordinates.</summary>
    public Vector3 Position { get; set; }

    /// <summary>The size.</summary>
    public Vector3 Size { get; set; }

    /// <summary>The box's centre.</summary>
    public readonly Vector3 GetCenter() =>
        new(Position.X + Size.X / 2, Position.Y + Size.Y / 2, Position.Z + Size.Z / 2);

    /// <summary>The smallest box holding this one and another.</summary>
    public readonly Aabb Merge(Aabb with)
    {
        var min = new Vector3(Math.Min(Position.X, with.Position.X), Math.Min(Position.Y, with.Position.Y),
            Math.Min(Position.Z, with.Position.Z));
        var max = new Vector3(Math.Max(Position.X + Size.X, with.Position.X + with.Size.X),
            Math.Max(Position.Y + Size.Y, with.Position.Y + with.Size.Y),
            Math.Max(Position.Z + Size.Z, with.Position.Z + with.Size.Z));
        return new Aabb(min, new Vector3(max.X - min.X, max.Y - min.Y, max.Z - min.Z));
    }
}

/// <summary>An RGBA colour of floats.</summary>
public record struct Color
{
    /// <summary>Red.</summary>
    public float R;

    /// <summary>Green.</summary>
    public float G;

    /// <summary>Blue.</summary>
    public float B;

    /// <summary>Alpha.</summary>
    public float A;

    /// <summary>Makes a colour from its components.</summary>
    public Color(float r, float g, float b, float a)
    {
        R = r;
        G = g;
        B = b;
        A = a;
    }
}

/// <summary>Math helpers.</summary>
public static class Mathf
{
    /// <summary>The smaller of two values.</summary>
    public static float Min(float a, float b) => Math.Min(a, b);

    /// <summary>The value rounded up.</summary>
    public static float Ceil(float s) => MathF.Ceiling(s);
}
