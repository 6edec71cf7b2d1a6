// Stands in for the game engine: vectors, rotations, Mathf, Rect, Random and Time.
using System;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>2D vector; converts to and from Vector3 implicitly (z dropped or 0).</summary>
    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0, 0);

        public float magnitude => MathF.Sqrt(x * x + y * y);

        public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;

        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);

        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);

        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);

        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);

        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);

        public static bool operator ==(Vector2 a, Vector2 b) => (a - b).magnitude < 1e-5f;

        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);

        /// <summary>
        /// Equals goes through the tolerant == here, so vectors whose components differ slightly
        /// still count as equal; Unity's Vector2.Equals compares each component exactly.
        /// </summary>
        public override bool Equals(object o) => o is Vector2 v && this == v;

        public override int GetHashCode() => HashCode.Combine(x, y);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F1}, {1:F1})", x, y);
    }

    /// <summary>3D vector.</summary>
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

        public Vector3(float x, float y) : this(x, y, 0)
        {
        }

        public static Vector3 zero => new Vector3(0, 0, 0);

        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);

        public void Set(float newX, float newY, float newZ)
        {
            x = newX;
            y = newY;
            z = newZ;
        }

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).magnitude < 1e-5f;

        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        /// <summary>
        /// As with Vector2, Equals uses the tolerant == here, while Unity's Vector3.Equals requires
        /// every component to match exactly.
        /// </summary>
        public override bool Equals(object o) => o is Vector3 v && this == v;

        public override int GetHashCode() => HashCode.Combine(x, y, z);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F1}, {1:F1}, {2:F1})", x, y, z);
    }

    /// <summary>Rotation; Euler angles in degrees applied z, then x, then y, like the engine.</summary>
    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        public static Quaternion Euler(float x, float y, float z)
        {
            float h = Mathf.Deg2Rad * 0.5f;
            Quaternion qx = new Quaternion(MathF.Sin(x * h), 0, 0, MathF.Cos(x * h));
            Quaternion qy = new Quaternion(0, MathF.Sin(y * h), 0, MathF.Cos(y * h));
            Quaternion qz = new Quaternion(0, 0, MathF.Sin(z * h), MathF.Cos(z * h));
            return qy * qx * qz;
        }

        /// <summary>Angles in degrees, each in [0, 360).</summary>
        public Vector3 eulerAngles
        {
            get
            {
                float ax = MathF.Asin(Math.Clamp(-2 * (y * z - w * x), -1f, 1f));
                float ay = MathF.Atan2(2 * (x * z + w * y), 1 - 2 * (x * x + y * y));
                float az = MathF.Atan2(2 * (x * y + w * z), 1 - 2 * (x * x + z * z));
                return new Vector3(Wrap(ax), Wrap(ay), Wrap(az));
            }
            set { this = Euler(value.x, value.y, value.z); }
        }

        private static float Wrap(float radians)
        {
            float d = radians * Mathf.Rad2Deg % 360f;
            return d < 0 ? d + 360f : d + 0f;
        }

        internal static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        /// <summary>Spherical interpolation along the shorter arc, t clamped to [0, 1].</summary>
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            float dot = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
            if (dot < 0)
            {
                dot = -dot;
                b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
            }
            float wa = 1 - t, wb = t;
            if (dot < 0.9995f)
            {
                float angle = MathF.Acos(dot), sin = MathF.Sin(angle);
                wa = MathF.Sin((1 - t) * angle) / sin;
                wb = MathF.Sin(t * angle) / sin;
            }
            Quaternion q = new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb);
            float n = MathF.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n);
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0) * Inverse(q);
            return new Vector3(r.x, r.y, r.z);
        }
    }

    /// <summary>Float maths helpers.</summary>
    public static class Mathf
    {
        internal const float Deg2Rad = MathF.PI / 180f;
        internal const float Rad2Deg = 180f / MathF.PI;

        public static float Abs(float f) => Math.Abs(f);

        internal static float Clamp01(float v) => Math.Clamp(v, 0f, 1f);

        /// <summary>a + (b - a) * t with t clamped to [0, 1].</summary>
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    }

    /// <summary>Screen rectangle of a GUI control.</summary>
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
    }

    /// <summary>Seedable random numbers.</summary>
    public static class Random
    {
        /// <summary>
        /// Numbers come from System.Random, so a seed given to InitState yields a different
        /// sequence here than Unity's own generator gives for the same seed.
        /// </summary>
        private static System.Random _rng = new System.Random();

        public static void InitState(int seed) => _rng = new System.Random(seed);

        /// <summary>Integer in [min, max), or min when max &lt;= min.</summary>
        public static int Range(int min, int max) => max <= min ? min : _rng.Next(min, max);

        /// <summary>Float between min and max, both included.</summary>
        public static float Range(float min, float max) => min + (max - min) * (_rng.Next(16777217) / 16777216f);
    }

    /// <summary>Game time; advanced by <see cref="Engine.Step(float)"/>. timeScale 0 stops it.</summary>
    public static class Time
    {
        public static float time { get; internal set; }

        public static float deltaTime { get; internal set; }

        public static float fixedDeltaTime { get; set; } = 0.02f;

        public static float timeScale { get; set; } = 1f;
    }
}
