// Stand-in for UnityEngine's value types: Mathf, Vector2/3/4, Color, Color32, Gradient, Rect.
using System;

namespace UnityEngine;

public static class Mathf
{
    public static float Min(float a, float b) => a < b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
    public static float Clamp01(float v) => Clamp(v, 0, 1);
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static float Sin(float f) => MathF.Sin(f);
    public static int RoundToInt(float f) => (int)MathF.Round(f);
    public static int FloorToInt(float f) => (int)MathF.Floor(f);
    public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
}

/// <summary>
/// As a record struct, == compares the fields exactly and ToString prints the record form. Unity's
/// Vector2, Vector3 and Vector4 count vectors within a tiny distance as equal and print as "(x,
/// y)".
/// </summary>
public record struct Vector2(float x, float y)
{
    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
    public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
    public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0);
    public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
}

public record struct Vector3(float x, float y, float z = 0)
{
    public static Vector3 zero => default;
    public static Vector3 one => new(1, 1, 1);
    public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
}

public record struct Vector4(float x, float y, float z, float w)
{
    public static Vector4 operator +(Vector4 a, Vector4 b) => new(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
    public static Vector4 operator -(Vector4 a, Vector4 b) => new(a.x - b.x, a.y - b.y, a.z - b.z, a.w - b.w);
    public static Vector4 operator *(Vector4 a, float d) => new(a.x * d, a.y * d, a.z * d, a.w * d);
}

/// <summary>
/// Equality here is exact per field, while Unity's Color == counts nearly equal colours as equal.
/// </summary>
public record struct Color(float r, float g, float b, float a = 1)
{
    public static Color white => new(1, 1, 1);
    public static Color black => new(0, 0, 0);
    public static Color clear => default;
    public static Color Lerp(Color x, Color y, float t) => x + (y - x) * Mathf.Clamp01(t);
    public static Color operator +(Color x, Color y) => new(x.r + y.r, x.g + y.g, x.b + y.b, x.a + y.a);
    public static Color operator -(Color x, Color y) => new(x.r - y.r, x.g - y.g, x.b - y.b, x.a - y.a);
    public static Color operator *(Color x, float d) => new(x.r * d, x.g * d, x.b * d, x.a * d);
    public static implicit operator Color(Color32 c) => new(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    public static implicit operator Color32(Color c) => new(B(c.r), B(c.g), B(c.b), B(c.a));
    static byte B(float v) => (byte)MathF.Round(Mathf.Clamp01(v) * 255);
}

public record struct Color32(byte r, byte g, byte b, byte a);

public record struct GradientColorKey(Color color, float time);
public record struct GradientAlphaKey(float alpha, float time);

// Blends linearly between keys (sorted by time).
public class Gradient
{
    GradientColorKey[] colorKeys = { new(Color.white, 0) };
    GradientAlphaKey[] alphaKeys = { new(1, 0) };
    public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }

    public Color Evaluate(float time)
    {
        var (i, j, f) = Find(Array.ConvertAll(colorKeys, k => k.time), time);
        var (p, q, g) = Find(Array.ConvertAll(alphaKeys, k => k.time), time);
        return Color.Lerp(colorKeys[i].color, colorKeys[j].color, f) with { a = Mathf.Lerp(alphaKeys[p].alpha, alphaKeys[q].alpha, g) };
    }

    static (int, int, float) Find(float[] ts, float t)
    {
        int i = Array.FindIndex(ts, x => t <= x);
        return i < 0 ? (ts.Length - 1, ts.Length - 1, 0) : i == 0 ? (0, 0, 0) : (i - 1, i, (t - ts[i - 1]) / (ts[i] - ts[i - 1]));
    }
}

public record struct Rect(float x, float y, float width, float height);
