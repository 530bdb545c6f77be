// Replaces the maker's utility library GGUtil (namespace GGUtil.Math): the 2-D value types bounds (AABB),
// spinor (rotation), ray and CornersNormals. Written from the callers in src/. All are blittable (they are saved
// raw with WriteValue and stored in native containers).
using System;
using Unity.Mathematics;

#pragma warning disable CS8981 // lower-case type names, as the callers spell them

namespace GGUtil.Math
{
    /// <summary>Axis-aligned 2-D box: centre and half size (extents). Edges count as inside (Contains, Intersects).</summary>
    public struct bounds
    {
        public float2 center;
        public float2 extents;

        /// <summary>size is the full size (a circle passes its diameter).</summary>
        public bounds(float2 center, float2 size)
        {
            this.center = center;
            extents = size * 0.5f;
        }

        public float2 min => center - extents;
        public float2 max => center + extents;
        public float2 size => extents * 2f;

        public void SetMinMax(float2 min, float2 max)
        {
            extents = (max - min) * 0.5f;
            center = min + extents;
        }

        public void Encapsulate(float2 point)
        {
            float2 mn = min, mx = max;
            SetMinMax(new float2(MathF.Min(mn.x, point.x), MathF.Min(mn.y, point.y)),
                new float2(MathF.Max(mx.x, point.x), MathF.Max(mx.y, point.y)));
        }

        public void Encapsulate(bounds other)
        {
            float2 mn = min, mx = max, omn = other.min, omx = other.max;
            SetMinMax(new float2(MathF.Min(mn.x, omn.x), MathF.Min(mn.y, omn.y)),
                new float2(MathF.Max(mx.x, omx.x), MathF.Max(mx.y, omx.y)));
        }

        public bool Intersects(bounds other)
        {
            float2 mn = min, mx = max, omn = other.min, omx = other.max;
            return mn.x <= omx.x && mx.x >= omn.x && mn.y <= omx.y && mx.y >= omn.y;
        }

        public bool Contains(float2 point)
        {
            float2 mn = min, mx = max;
            return point.x >= mn.x && point.x <= mx.x && point.y >= mn.y && point.y <= mx.y;
        }

        /// <summary>
        /// Slab test. distance = ray parameter t of the entry point (the distance along the ray when its direction
        /// is unit length, as the callers pass it); 0 when the origin is inside. False when the box is missed or
        /// lies behind the origin.
        /// </summary>
        public bool IntersectRay(ray r, out float distance)
        {
            float2 mn = min, mx = max;
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            if (!Slab(r.origin.x, r.direction.x, mn.x, mx.x, ref tMin, ref tMax)
                || !Slab(r.origin.y, r.direction.y, mn.y, mx.y, ref tMin, ref tMax)
                || tMax < 0f)
            {
                distance = 0f;
                return false;
            }
            distance = MathF.Max(tMin, 0f);
            return true;
        }

        private static bool Slab(float origin, float direction, float min, float max, ref float tMin, ref float tMax)
        {
            if (direction == 0f)
                return origin >= min && origin <= max;
            float t1 = (min - origin) / direction;
            float t2 = (max - origin) / direction;
            if (t1 > t2)
                (t1, t2) = (t2, t1);
            tMin = MathF.Max(tMin, t1);
            tMax = MathF.Min(tMax, t2);
            return tMin <= tMax;
        }
    }

    /// <summary>
    /// 2-D rotation stored as (cos, sin) of its angle. <c>spinor * v</c> rotates v counter-clockwise by the angle;
    /// <c>inverse</c> rotates back. The engine treats a collider's rotation as local-to-world (world = rot * local).
    /// default(spinor) (both zero) is read as the identity, so zero-initialised components stay usable.
    /// </summary>
    public struct spinor : IEquatable<spinor>
    {
        private float _cos;
        private float _sin;

        private spinor(float cos, float sin)
        {
            _cos = cos;
            _sin = sin;
        }

        private float cos => _cos == 0f && _sin == 0f ? 1f : _cos;
        private float sin => _sin;

        public static spinor identity => new spinor(1f, 0f);

        public spinor inverse => new spinor(cos, -sin);

        /// <summary>Counter-clockwise rotation by the angle; multiples of 90 degrees are exact.</summary>
        public static spinor FromDegrees(float degrees)
        {
            double d = degrees % 360.0;
            if (d < 0)
                d += 360.0;
            if (d == 0.0) return new spinor(1f, 0f);
            if (d == 90.0) return new spinor(0f, 1f);
            if (d == 180.0) return new spinor(-1f, 0f);
            if (d == 270.0) return new spinor(0f, -1f);
            double rad = d * (System.Math.PI / 180.0);
            return new spinor((float)System.Math.Cos(rad), (float)System.Math.Sin(rad));
        }

        /// <summary>The rotation that turns the direction of <paramref name="from"/> into that of <paramref name="to"/>
        /// (identity when either is zero).</summary>
        public static spinor FromVectors(float2 from, float2 to)
        {
            double c = (double)from.x * to.x + (double)from.y * to.y;
            double s = (double)from.x * to.y - (double)from.y * to.x;
            double len = System.Math.Sqrt(c * c + s * s);
            if (len == 0.0 || double.IsNaN(len))
                return identity;
            return new spinor((float)(c / len), (float)(s / len));
        }

        /// <summary>Angle in degrees, counter-clockwise, in (-180, 180].</summary>
        public float GetDegrees()
        {
            return (float)(System.Math.Atan2(sin, cos) * (180.0 / System.Math.PI));
        }

        public static float2 operator *(spinor r, float2 v)
        {
            float c = r.cos, s = r.sin;
            return new float2(c * v.x - s * v.y, s * v.x + c * v.y);
        }

        public bool Equals(spinor other)
        {
            return cos == other.cos && sin == other.sin;
        }

        public override bool Equals(object obj)
        {
            return obj is spinor other && Equals(other);
        }

        public override int GetHashCode()
        {
            return cos.GetHashCode() * 397 ^ sin.GetHashCode();
        }

        internal float2 AsFloat2() => new float2(cos, sin);
    }

    public struct ray
    {
        public float2 origin;
        /// <summary>Unit length in every caller; distances along the ray are measured in units of it.</summary>
        public float2 direction;

        public ray(float2 origin, float2 direction)
        {
            this.origin = origin;
            this.direction = direction;
        }
    }

    /// <summary>The four corners of a box: corner1 bottom-left, corner2 top-left, corner3 top-right,
    /// corner4 bottom-right (in the box's own frame, then rotated and moved into the world).</summary>
    public struct BoxCorners
    {
        public float2 corner1;
        public float2 corner2;
        public float2 corner3;
        public float2 corner4;
    }

    /// <summary>A rotated box in world space, as made by MathUtil.GetBoxCornersAndNormals: its corners and its
    /// two face normals (normalRight = rotation * RIGHT, normalUp = rotation * UP; the other two are their
    /// negatives).</summary>
    public struct CornersNormals
    {
        public BoxCorners corners;
        public float2 normalRight;
        public float2 normalUp;
    }
}
