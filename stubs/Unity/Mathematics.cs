// Stand-in for the Unity engine: Unity.Mathematics (float2, int2, math), only what GGPhysics calls.
using System;
using System.Globalization;

#pragma warning disable CS8981 // lower-case type names, as in Unity.Mathematics

namespace Unity.Mathematics
{
    [Serializable]
    public struct float2 : IEquatable<float2>
    {
        public float x;
        public float y;

        public static readonly float2 zero;

        public float2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static float2 operator +(float2 a, float2 b) => new float2(a.x + b.x, a.y + b.y);
        public static float2 operator -(float2 a, float2 b) => new float2(a.x - b.x, a.y - b.y);
        public static float2 operator -(float2 v) => new float2(-v.x, -v.y);
        public static float2 operator *(float2 v, float s) => new float2(v.x * s, v.y * s);
        public static float2 operator *(float s, float2 v) => new float2(s * v.x, s * v.y);
        public static float2 operator /(float2 v, float s) => new float2(v.x / s, v.y / s);

        public static implicit operator float2(float v) => new float2(v, v);
        public static implicit operator float2(UnityEngine.Vector2 v) => new float2(v.x, v.y);
        public static implicit operator UnityEngine.Vector2(float2 v) => new UnityEngine.Vector2(v.x, v.y);

        public bool Equals(float2 other) => x == other.x && y == other.y;
        public override bool Equals(object obj) => obj is float2 other && Equals(other);
        public override int GetHashCode() => unchecked((int)((uint)BitConverter.SingleToInt32Bits(x) * 0x6E624EB7u + (uint)BitConverter.SingleToInt32Bits(y) * 0x7198553Du + 0xE94ED95Fu));

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "float2({0}f, {1}f)", x, y);
    }

    [Serializable]
    public struct int2 : IEquatable<int2>
    {
        public int x;
        public int y;

        public int2(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        public bool Equals(int2 other) => x == other.x && y == other.y;
        public override bool Equals(object obj) => obj is int2 other && Equals(other);
        public override int GetHashCode() => unchecked((int)((uint)x * 0x83B58237u + (uint)y * 0xA9D919BFu + 0xB9B5ED3Fu));

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "int2({0}, {1})", x, y);
    }

    public static class math
    {
        public static float dot(float2 a, float2 b) => a.x * b.x + a.y * b.y;
        public static float lengthsq(float2 v) => dot(v, v);
        public static float2 normalize(float2 v) => 1.0f / sqrt(dot(v, v)) * v;
        public static float min(float a, float b) => float.IsNaN(b) || a < b ? a : b;
        public static float max(float a, float b) => float.IsNaN(b) || a > b ? a : b;
        public static float clamp(float v, float lo, float hi) => max(lo, min(hi, v));
        public static float sqrt(float v) => MathF.Sqrt(v);
        public static float abs(float v) => Math.Abs(v);
    }
}
