// Replaces the maker's utility library GGUtil (namespace GGUtil.Math): MathUtil, the geometry helpers the engine
// calls (grid walk for ray casts, overlap tests, ray intersections, direction constants). Written from the callers
// in src/, chiefly src/AldeTec/RayCastUtil.cs.
//
// Rotation convention: a spinor passed with a box is the box's local-to-world rotation (world = rot * local), as the
// engine stores it in ColliderComp.rotation, EXCEPT for DoesBoxCircleOverlap (see there).
using System;
using GGUtil.Hash;
using Unity.Mathematics;

namespace GGUtil.Math
{
    public static class MathUtil
    {
        private const float EPSILON = 1e-5f;
        private const float INV_SQRT2 = 0.70710678118654752f;

        public static readonly float2 LEFT = new float2(-1f, 0f);
        public static readonly float2 RIGHT = new float2(1f, 0f);
        public static readonly float2 UP = new float2(0f, 1f);
        public static readonly float2 DOWN = new float2(0f, -1f);
        public static readonly float2 UP_LEFT = new float2(-INV_SQRT2, INV_SQRT2);
        public static readonly float2 UP_RIGHT = new float2(INV_SQRT2, INV_SQRT2);
        public static readonly float2 DOWN_LEFT = new float2(-INV_SQRT2, -INV_SQRT2);
        public static readonly float2 DOWN_RIGHT = new float2(INV_SQRT2, -INV_SQRT2);

        // ---------------------------------------------------------------- scalars

        /// <summary>|a - b| within 1e-5, relative to the magnitude when that is above 1.</summary>
        public static bool Approximate(float a, float b)
        {
            float scale = MathF.Max(1f, MathF.Max(MathF.Abs(a), MathF.Abs(b)));
            return MathF.Abs(a - b) <= EPSILON * scale;
        }

        public static bool Approximate(float2 a, float2 b)
        {
            return Approximate(a.x, b.x) && Approximate(a.y, b.y);
        }

        /// <summary>Compares the (cos, sin) of both rotations (default(spinor) counts as the identity).</summary>
        public static bool Approximate(spinor a, spinor b)
        {
            return Approximate(a.AsFloat2(), b.AsFloat2());
        }

        public static int FloorToInt(float v)
        {
            return (int)MathF.Floor(v);
        }

        /// <summary>1 for v &gt; 0, -1 for v &lt; 0, 0 for 0 (the grid walk relies on 0 for an axis it never moves along).</summary>
        public static int SignI(float v)
        {
            return v > 0f ? 1 : v < 0f ? -1 : 0;
        }

        /// <summary>Deterministic hash of the arguments (order matters).</summary>
        public static int GetRandomSeed(int a, int b)
        {
            return (int)GGHash.Combine(GGHash.Combine(0x2545F491u, (uint)a), (uint)b);
        }

        public static int GetRandomSeed(int a, int b, int c)
        {
            return (int)GGHash.Combine(GGHash.Combine(GGHash.Combine(0x2545F491u, (uint)a), (uint)b), (uint)c);
        }

        // ---------------------------------------------------------------- grid walk

        /// <summary>
        /// Grid walk stop test (RayCastUtil.RayCast/RayCastAll): true once <paramref name="current"/> lies beyond
        /// <paramref name="target"/> along either axis in the direction of travel (xSign/ySign from SignI, 0 = the
        /// ray does not move on that axis). Cells are floor(position / cellSize), as PartitionGrid.ConvertPositionToCell.
        /// With no direction at all, any cell other than the target counts as passed.
        /// </summary>
        public static bool IsTilePassedOther(int2 current, int2 target, int xSign, int ySign)
        {
            if (xSign == 0 && ySign == 0)
                return current.x != target.x || current.y != target.y;
            return (xSign > 0 && current.x > target.x) || (xSign < 0 && current.x < target.x)
                || (ySign > 0 && current.y > target.y) || (ySign < 0 && current.y < target.y);
        }

        /// <summary>
        /// Grid walk step: the next cell of side <paramref name="cellSize"/> that the line y = slope * x + intercept
        /// (through <paramref name="origin"/>) enters after leaving <paramref name="current"/>, moving by xSign/ySign.
        /// It steps across whichever cell edge the line reaches first (both when it passes exactly through the corner).
        /// The crossing is measured from the origin (point-slope form, same line as slope/intercept but without the
        /// precision loss of a large intercept). Always moves at least one cell, so the walk ends.
        /// </summary>
        public static int2 GetNextTileInLine(float2 origin, int2 current, int xSign, int ySign, float slope, float intercept, float cellSize)
        {
            if (xSign == 0 && ySign == 0)
                return new int2(current.x + 1, current.y);
            if (xSign == 0)
                return new int2(current.x, current.y + ySign);
            if (ySign == 0)
                return new int2(current.x + xSign, current.y);

            float edgeX = (xSign > 0 ? current.x + 1 : current.x) * cellSize;
            float edgeY = (ySign > 0 ? current.y + 1 : current.y) * cellSize;

            // Distances along x from the origin to where the line meets the vertical and the horizontal edge
            // (negative when the origin is already past that edge; |slope| keeps a signed zero slope harmless).
            float toEdgeX = (edgeX - origin.x) * xSign;
            float toEdgeY = (edgeY - origin.y) * ySign / MathF.Abs(slope);

            if (float.IsNaN(toEdgeY) || toEdgeX < toEdgeY)
                return new int2(current.x + xSign, current.y);
            if (toEdgeY < toEdgeX)
                return new int2(current.x, current.y + ySign);
            return new int2(current.x + xSign, current.y + ySign);
        }

        // ---------------------------------------------------------------- boxes

        /// <summary>AABB of a box of full size <paramref name="size"/> centred at <paramref name="center"/>, rotated by
        /// <paramref name="rotation"/> (either direction gives the same AABB).</summary>
        public static bounds GetBoundsOfBox(float2 center, float2 size, spinor rotation)
        {
            float2 cs = rotation.AsFloat2();
            float c = MathF.Abs(cs.x), s = MathF.Abs(cs.y);
            float ex = size.x * 0.5f, ey = size.y * 0.5f;
            float2 extents = new float2(c * ex + s * ey, s * ex + c * ey);
            return new bounds(center, extents * 2f);
        }

        /// <summary>World corners and face normals of a box (full size, local-to-world rotation).</summary>
        public static CornersNormals GetBoxCornersAndNormals(float2 center, float2 size, spinor rotation)
        {
            float2 right = rotation * RIGHT;
            float2 up = rotation * UP;
            float2 hx = right * (size.x * 0.5f);
            float2 hy = up * (size.y * 0.5f);

            CornersNormals result;
            result.corners.corner1 = center - hx - hy;
            result.corners.corner2 = center - hx + hy;
            result.corners.corner3 = center + hx + hy;
            result.corners.corner4 = center + hx - hy;
            result.normalRight = right;
            result.normalUp = up;
            return result;
        }

        /// <summary>
        /// Separating-axis test of an AABB against a rotated box. normal: unit axis of least penetration (or of
        /// largest gap), pointing from the AABB towards the box; separation: signed distance along it, negative when
        /// they overlap. True when they overlap or touch (separation &lt;= 0).
        /// </summary>
        public static bool DoesAABBBoxOverlap(bounds aabb, CornersNormals box, out float2 normal, out float separation)
        {
            BoxCorners a = AabbCorners(aabb);
            float2 delta = BoxCenter(box.corners) - aabb.center;

            separation = float.NegativeInfinity;
            normal = RIGHT;
            TestAxis(RIGHT, a, box.corners, delta, ref separation, ref normal);
            TestAxis(UP, a, box.corners, delta, ref separation, ref normal);
            TestAxis(box.normalRight, a, box.corners, delta, ref separation, ref normal);
            TestAxis(box.normalUp, a, box.corners, delta, ref separation, ref normal);
            return separation <= 0f;
        }

        /// <summary>As the CornersNormals overload; the box is given by centre, full size and local-to-world rotation.</summary>
        public static bool DoesAABBBoxOverlap(bounds aabb, float2 boxCenter, float2 boxSize, spinor boxRotation, out float2 normal, out float separation)
        {
            return DoesAABBBoxOverlap(aabb, GetBoxCornersAndNormals(boxCenter, boxSize, boxRotation), out normal, out separation);
        }

        /// <summary>
        /// Separating-axis test of two rotated boxes (full sizes, local-to-world rotations, both passed the same way
        /// as the one caller, RayCastUtil.OverlapBoxWithCollider, does). normal points from A to B; separation as
        /// DoesAABBBoxOverlap.
        /// </summary>
        public static bool DoesBoxBoxOverlap(float2 centerA, float2 sizeA, spinor rotA, float2 centerB, float2 sizeB, spinor rotB, out float2 normal, out float separation)
        {
            CornersNormals a = GetBoxCornersAndNormals(centerA, sizeA, rotA);
            CornersNormals b = GetBoxCornersAndNormals(centerB, sizeB, rotB);
            float2 delta = centerB - centerA;

            separation = float.NegativeInfinity;
            normal = a.normalRight;
            TestAxis(a.normalRight, a.corners, b.corners, delta, ref separation, ref normal);
            TestAxis(a.normalUp, a.corners, b.corners, delta, ref separation, ref normal);
            TestAxis(b.normalRight, a.corners, b.corners, delta, ref separation, ref normal);
            TestAxis(b.normalUp, a.corners, b.corners, delta, ref separation, ref normal);
            return separation <= 0f;
        }

        /// <summary>
        /// Box against circle. CONVENTION: <paramref name="boxRotation"/> is the box's WORLD-TO-LOCAL rotation (the
        /// inverse of its orientation): the circle centre is taken into box space as
        /// boxRotation * (circleCenter - boxCenter). Its callers (RayCastUtil.OverlapBoxWithCollider and
        /// OverlapCircleWithCollider) pass rotation.inverse of a box whose rotation is local-to-world.
        /// True when they overlap or touch.
        /// </summary>
        public static bool DoesBoxCircleOverlap(float2 boxCenter, float2 boxSize, spinor boxRotation, float2 circleCenter, float radius)
        {
            float2 local = boxRotation * (circleCenter - boxCenter);
            float ex = boxSize.x * 0.5f, ey = boxSize.y * 0.5f;
            float dx = local.x - System.Math.Clamp(local.x, -ex, ex);
            float dy = local.y - System.Math.Clamp(local.y, -ey, ey);
            return dx * dx + dy * dy <= radius * radius;
        }

        /// <summary>True when the circle overlaps or touches the AABB.</summary>
        public static bool DoesAABBCircleOverlap(bounds aabb, float2 center, float radius)
        {
            float2 mn = aabb.min, mx = aabb.max;
            float dx = center.x - System.Math.Clamp(center.x, mn.x, mx.x);
            float dy = center.y - System.Math.Clamp(center.y, mn.y, mx.y);
            return dx * dx + dy * dy <= radius * radius;
        }

        // ---------------------------------------------------------------- circles and points

        public static bool DoesCirclePointOverlap(float2 point, float2 center, float radius)
        {
            float2 d = point - center;
            return d.x * d.x + d.y * d.y <= radius * radius;
        }

        public static bool DoesCircleCircleOverlap(float2 centerA, float radiusA, float2 centerB, float radiusB)
        {
            float2 d = centerB - centerA;
            float r = radiusA + radiusB;
            return d.x * d.x + d.y * d.y <= r * r;
        }

        // ---------------------------------------------------------------- rays

        /// <summary>
        /// First point where the ray meets the circle. hitDistance = ray parameter t (the distance when the direction
        /// is unit length); 0 when the origin is inside the circle. False when the circle is missed, lies behind the
        /// origin, or is first met beyond <paramref name="maxDistance"/>.
        /// </summary>
        public static bool RayCircleIntersection(ray r, float maxDistance, float2 center, float radius, out float hitDistance)
        {
            hitDistance = 0f;
            float2 m = r.origin - center;
            float c = m.x * m.x + m.y * m.y - radius * radius;
            if (c <= 0f)
                return true;

            float2 d = r.direction;
            float a = d.x * d.x + d.y * d.y;
            float b = m.x * d.x + m.y * d.y;
            if (a == 0f || b >= 0f)
                return false;
            float disc = b * b - a * c;
            if (disc < 0f)
                return false;
            float t = (-b - MathF.Sqrt(disc)) / a;
            if (t > maxDistance)
                return false;
            hitDistance = MathF.Max(t, 0f);
            return true;
        }

        /// <summary>
        /// Where the ray crosses the segment lineStart-lineEnd (ends included). hitDistance = ray parameter t, in
        /// [0, maxDistance]; false when the ray misses, is parallel, or crosses beyond maxDistance.
        /// </summary>
        public static bool RayLineIntersection(ray r, float maxDistance, float2 lineStart, float2 lineEnd, out float hitDistance)
        {
            hitDistance = 0f;
            float2 d = r.direction;
            float2 e = lineEnd - lineStart;
            float denom = Cross(d, e);
            if (denom == 0f)
                return false;
            float2 w = lineStart - r.origin;
            float t = Cross(w, e) / denom;
            float u = Cross(w, d) / denom;
            if (u < 0f || u > 1f || t < 0f || t > maxDistance)
                return false;
            hitDistance = t;
            return true;
        }

        // ---------------------------------------------------------------- helpers

        private static float Cross(float2 a, float2 b) => a.x * b.y - a.y * b.x;

        private static float Dot(float2 a, float2 b) => a.x * b.x + a.y * b.y;

        private static BoxCorners AabbCorners(bounds b)
        {
            float2 mn = b.min, mx = b.max;
            BoxCorners c;
            c.corner1 = mn;
            c.corner2 = new float2(mn.x, mx.y);
            c.corner3 = mx;
            c.corner4 = new float2(mx.x, mn.y);
            return c;
        }

        private static float2 BoxCenter(BoxCorners c) => (c.corner1 + c.corner3) * 0.5f;

        private static void Project(float2 axis, BoxCorners c, out float min, out float max)
        {
            float p1 = Dot(axis, c.corner1), p2 = Dot(axis, c.corner2), p3 = Dot(axis, c.corner3), p4 = Dot(axis, c.corner4);
            min = MathF.Min(MathF.Min(p1, p2), MathF.Min(p3, p4));
            max = MathF.Max(MathF.Max(p1, p2), MathF.Max(p3, p4));
        }

        // Keeps the axis with the largest separation (least penetration), oriented from A to B.
        private static void TestAxis(float2 axis, BoxCorners a, BoxCorners b, float2 delta, ref float bestSeparation, ref float2 bestNormal)
        {
            Project(axis, a, out float minA, out float maxA);
            Project(axis, b, out float minB, out float maxB);
            float sep = MathF.Max(minB - maxA, minA - maxB);
            if (sep > bestSeparation)
            {
                bestSeparation = sep;
                bestNormal = Dot(delta, axis) < 0f ? -axis : axis;
            }
        }
    }
}
