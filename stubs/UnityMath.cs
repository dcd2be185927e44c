/*
 * Stand-in for the engine's value types (UnityEngine): vectors, rotations, bounds, colours and
 * rectangles with the engine's arithmetic, done through System.Numerics. Written for this
 * project; not the engine.
 */
using System;
using System.Globalization;
using System.Linq;
using SN = System.Numerics;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero => new(0, 0);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 right => new(1, 0, 0);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 forward => new(0, 0, 1);

        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;

        internal SN.Vector3 N => new(x, y, z);
        internal static Vector3 From(SN.Vector3 v) => new(v.X, v.Y, v.Z);

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new(0, 0, 0, 1);

        /// <summary>Degrees about z, then x, then y, as the engine turns.</summary>
        public static Quaternion Euler(float x, float y, float z) =>
            From(SN.Quaternion.CreateFromYawPitchRoll(y * Deg2Rad, x * Deg2Rad, z * Deg2Rad));

        /// <summary>The rotation whose forward axis is the given direction and whose up axis stays up.</summary>
        public static Quaternion LookRotation(Vector3 forward)
        {
            // A zero direction normalises to NaN here, so the rotation comes out as NaN, unlike
            // Unity, which returns the identity rotation for a zero forward vector.
            var f = SN.Vector3.Normalize(forward.N);
            var r = SN.Vector3.Normalize(SN.Vector3.Cross(SN.Vector3.UnitY, f));
            var u = SN.Vector3.Cross(f, r);
            return From(SN.Quaternion.CreateFromRotationMatrix(new SN.Matrix4x4(
                r.X, r.Y, r.Z, 0, u.X, u.Y, u.Z, 0, f.X, f.Y, f.Z, 0, 0, 0, 0, 1)));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => From(a.N * b.N);
        public static Vector3 operator *(Quaternion q, Vector3 v) => Vector3.From(SN.Vector3.Transform(v.N, q.N));

        internal static Quaternion Inverse(Quaternion q) => From(SN.Quaternion.Inverse(q.N));

        /// <summary>The z, x, y angles in degrees from 0 to 360.</summary>
        internal Vector3 eulerAngles
        {
            get
            {
                var ax = MathF.Asin(Math.Clamp(-2 * (y * z - w * x), -1f, 1f));
                var ay = MathF.Atan2(2 * (x * z + w * y), 1 - 2 * (x * x + y * y));
                var az = MathF.Atan2(2 * (x * y + w * z), 1 - 2 * (x * x + z * z));
                return new Vector3(Mathf.Repeat(ax / Deg2Rad, 360), Mathf.Repeat(ay / Deg2Rad, 360), Mathf.Repeat(az / Deg2Rad, 360));
            }
        }

        private const float Deg2Rad = MathF.PI / 180f;
        internal SN.Quaternion N => new(x, y, z, w);
        internal static Quaternion From(SN.Quaternion q) => new(q.X, q.Y, q.Z, q.W);
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size * 0.5f;
        }

        public Vector3 center { get; set; }
        public Vector3 extents { get; set; }
        public Vector3 size => extents * 2;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public void Encapsulate(Vector3 point)
        {
            var low = Vector3.From(SN.Vector3.Min(min.N, point.N));
            var high = Vector3.From(SN.Vector3.Max(max.N, point.N));
            center = (low + high) * 0.5f;
            extents = (high - low) * 0.5f;
        }

        public override string ToString() => $"Center: {center}, Extents: {extents}";
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static int FloorToInt(float f) => (int)MathF.Floor(f);
        public static float Repeat(float t, float length) => Math.Clamp(t - MathF.Floor(t / length) * length, 0, length);
        public static float Sign(float f) => f >= 0 ? 1 : -1;
        /// <summary>
        /// With no values this stub throws InvalidOperationException from LINQ's Min, unlike Unity,
        /// which returns 0 for an empty list.
        /// </summary>
        public static float Min(params float[] values) => values.Min();
        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }
}
