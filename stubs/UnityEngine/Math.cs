// Stand-in for the Unity engine (UnityEngine.dll): the value types and maths the callers use. No
// engine source was used.
using System;

namespace UnityEngine
{
    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f);
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public bool Contains(Vector2 point)
        {
            return point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
        }
    }

    public struct Bounds
    {
        private Vector3 _min;
        private Vector3 _max;

        public Bounds(Vector3 center, Vector3 size)
        {
            _min = new Vector3(center.x - size.x / 2f, center.y - size.y / 2f, center.z - size.z / 2f);
            _max = new Vector3(center.x + size.x / 2f, center.y + size.y / 2f, center.z + size.z / 2f);
        }

        public Vector3 center => new Vector3((_min.x + _max.x) / 2f, (_min.y + _max.y) / 2f, (_min.z + _max.z) / 2f);
        public Vector3 max => _max;

        public void Encapsulate(Bounds bounds)
        {
            _min = new Vector3(Math.Min(_min.x, bounds._min.x), Math.Min(_min.y, bounds._min.y), Math.Min(_min.z, bounds._min.z));
            _max = new Vector3(Math.Max(_max.x, bounds._max.x), Math.Max(_max.y, bounds._max.y), Math.Max(_max.z, bounds._max.z));
        }
    }

    /// <summary>Only scaling is used by the callers, so only the diagonal is kept.</summary>
    public struct Matrix4x4
    {
        public float m00;
        public float m11;

        public static Matrix4x4 identity => Scale(new Vector3(1f, 1f, 1f));

        public static Matrix4x4 Scale(Vector3 vector)
        {
            return new Matrix4x4 { m00 = vector.x, m11 = vector.y };
        }
    }

    public static class Mathf
    {
        public static float Abs(float value) => Math.Abs(value);
        public static int CeilToInt(float value) => (int)Math.Ceiling(value);
        public static int FloorToInt(float value) => (int)Math.Floor(value);
        public static int RoundToInt(float value) => (int)Math.Round(value);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float InverseLerp(float a, float b, float value) => a != b ? Clamp01((value - a) / (b - a)) : 0f;
        public static float Min(float a, float b) => a < b ? a : b;
        /// <summary>
        /// An empty list throws here through Enumerable.Min; Unity's Mathf.Min returns 0 for it.
        /// </summary>
        public static float Min(params float[] values) => System.Linq.Enumerable.Min(values);
        public static float Max(float a, float b) => a > b ? a : b;
    }
}
