using GGUtil.Math;
using Unity.Mathematics;

namespace AldeTec.Collision
{
	/// <summary>
	/// Normal and signed separation between two shapes.
	/// The normal is unit length and points from the first shape to the second, the separation is the
	/// signed distance between them along it (negative when they overlap). Every method returns true
	/// only when the shapes overlap.
	/// Round shapes (circles, capsules) are a segment and a radius, a circle being a segment of length 0.
	/// A box is a centre, half extents and its two unit axes (its local x and y in world space).
	/// </summary>
	internal static class SeparationUtil
	{
		/// <summary>
		/// Squared lengths below this, that is lengths under 1e-6, count as zero.
		/// </summary>
		private const float EPSILON_SQ = 1e-12f;

		/// <summary>
		/// Fallback normal of coincident shapes.
		/// </summary>
		private static readonly float2 FALLBACK_NORMAL = new float2(0f, 1f);

		/// <summary>
		/// Circle against a box whose rotation is local to world.  The normal points from the circle to the box.
		/// </summary>
		public static bool GetCircleBoxNormalSeparation(float2 circlePos, float radius, float2 boxPos,
			float2 boxSize, spinor boxRotation, out float2 normal, out float separation)
		{
			return GetSegmentBoxNormalSeparation(circlePos, circlePos, radius, boxPos, boxSize * 0.5f,
				boxRotation * MathUtil.RIGHT, boxRotation * MathUtil.UP, out normal, out separation);
		}

		/// <summary>
		/// Circle against a horizontal capsule centred on capsulePos, given by its middle box
		/// (ColliderComp.GetCapsuleBoxSize()): its end circles have a radius of half the box height and
		/// their centres on the box's left and right sides.  The normal points from the circle to the capsule.
		/// </summary>
		public static bool GetCircleCapsuleNormalSeparation(float2 circlePos, float radius, float2 capsulePos,
			float2 capsuleBoxSize, out float2 normal, out float separation)
		{
			var halfLength = new float2(capsuleBoxSize.x * 0.5f, 0f);
			return GetSegmentSegmentNormalSeparation(circlePos, circlePos, radius,
				capsulePos - halfLength, capsulePos + halfLength, capsuleBoxSize.y * 0.5f,
				out normal, out separation);
		}

		/// <summary>
		/// Round shape against round shape.  Capsules of the engine are horizontal, so two segments are
		/// parallel or a point and the closest points are always at an end of one of them.
		/// </summary>
		public static bool GetSegmentSegmentNormalSeparation(float2 start1, float2 end1, float radius1,
			float2 start2, float2 end2, float radius2, out float2 normal, out float separation)
		{
			// Each candidate points from shape 1 to shape 2. With parallel or degenerate segments,
			// the shortest of the four end-to-segment distances is the true closest pair.
			var delta = GetClosestPointOnSegment(start1, start2, end2) - start1;
			var deltaSq = math.lengthsq(delta);
			KeepShorter(GetClosestPointOnSegment(end1, start2, end2) - end1, ref delta, ref deltaSq);
			KeepShorter(start2 - GetClosestPointOnSegment(start2, start1, end1), ref delta, ref deltaSq);
			KeepShorter(end2 - GetClosestPointOnSegment(end2, start1, end1), ref delta, ref deltaSq);

			var distance = math.sqrt(deltaSq);
			// For coincident centres the fallback normal is used, and separation becomes -(radius1
			// + radius2).
			normal = deltaSq > EPSILON_SQ ? delta / distance : FALLBACK_NORMAL;
			// For example, radii 1 and 0.5 with centres 1.2 apart give -0.3, an overlap.
			separation = distance - radius1 - radius2;
			return separation < 0f;
		}

		/// <summary>
		/// Round shape against box.  The normal points from the round shape to the box.
		/// </summary>
		public static bool GetSegmentBoxNormalSeparation(float2 start, float2 end, float radius,
			float2 boxPos, float2 boxExtents, float2 boxAxisX, float2 boxAxisY,
			out float2 normal, out float separation)
		{
			//  Separating axes of the segment and the box give the least penetration of the segment.
			separation = float.MinValue;
			// Separation starts at MinValue, so the first axis tested is always kept.
			normal = FALLBACK_NORMAL;
			TestSegmentBoxAxis(boxAxisX, start, end, boxPos, boxExtents, boxAxisX, boxAxisY, ref normal, ref separation);
			TestSegmentBoxAxis(boxAxisY, start, end, boxPos, boxExtents, boxAxisX, boxAxisY, ref normal, ref separation);
			var segment = end - start;
			var segmentSq = math.lengthsq(segment);
			// A circle's segment has no direction of its own, so only the box axes are tested.
			if (segmentSq > EPSILON_SQ)
			{
				var segmentNormal = new float2(-segment.y, segment.x) / math.sqrt(segmentSq);
				TestSegmentBoxAxis(segmentNormal, start, end, boxPos, boxExtents, boxAxisX, boxAxisY, ref normal, ref separation);
			}

			// A positive axis gap is only a lower bound on the distance; near a corner the real
			// gap is diagonal, so it is measured directly.
			if (separation > 0f)
			{
				//  Apart: the closest points are an end of the segment and the box, or a corner and the segment.
				var delta = GetClosestPointOnBox(start, boxPos, boxExtents, boxAxisX, boxAxisY) - start;
				var deltaSq = math.lengthsq(delta);
				KeepShorter(GetClosestPointOnBox(end, boxPos, boxExtents, boxAxisX, boxAxisY) - end, ref delta, ref deltaSq);
				var cornerX = boxAxisX * boxExtents.x;
				var cornerY = boxAxisY * boxExtents.y;
				KeepShorterCorner(boxPos + cornerX + cornerY, start, end, ref delta, ref deltaSq);
				KeepShorterCorner(boxPos + cornerX - cornerY, start, end, ref delta, ref deltaSq);
				KeepShorterCorner(boxPos - cornerX + cornerY, start, end, ref delta, ref deltaSq);
				KeepShorterCorner(boxPos - cornerX - cornerY, start, end, ref delta, ref deltaSq);

				if (deltaSq > EPSILON_SQ)
				{
					separation = math.sqrt(deltaSq);
					normal = delta / separation;
				}
			}

			// The radius is subtracted in both branches, so separation is from the round shape's
			// surface.
			separation -= radius;
			return separation < 0f;
		}

		/// <summary>
		/// Box against box by separating axes: the axis of least penetration, oriented from box 1 to box 2.
		/// </summary>
		public static bool GetBoxBoxNormalSeparation(float2 pos1, float2 extents1, float2 axisX1, float2 axisY1,
			float2 pos2, float2 extents2, float2 axisX2, float2 axisY2, out float2 normal, out float separation)
		{
			// In 2D, the two axes of each box are the only separating axes needed.
			separation = float.MinValue;
			normal = FALLBACK_NORMAL;
			TestBoxBoxAxis(axisX1, pos1, extents1, axisX1, axisY1, pos2, extents2, axisX2, axisY2, ref normal, ref separation);
			TestBoxBoxAxis(axisY1, pos1, extents1, axisX1, axisY1, pos2, extents2, axisX2, axisY2, ref normal, ref separation);
			TestBoxBoxAxis(axisX2, pos1, extents1, axisX1, axisY1, pos2, extents2, axisX2, axisY2, ref normal, ref separation);
			TestBoxBoxAxis(axisY2, pos1, extents1, axisX1, axisY1, pos2, extents2, axisX2, axisY2, ref normal, ref separation);
			return separation < 0f;
		}

		private static void TestSegmentBoxAxis(float2 axis, float2 start, float2 end,
			float2 boxPos, float2 boxExtents, float2 boxAxisX, float2 boxAxisY,
			ref float2 normal, ref float separation)
		{
			var startProj = math.dot(start, axis);
			var endProj = math.dot(end, axis);
			var boxProj = math.dot(boxPos, axis);
			var boxHalfWidth = GetBoxHalfWidth(axis, boxExtents, boxAxisX, boxAxisY);
			TestAxis(axis, math.min(startProj, endProj), math.max(startProj, endProj),
				boxProj - boxHalfWidth, boxProj + boxHalfWidth, ref normal, ref separation);
		}

		private static void TestBoxBoxAxis(float2 axis, float2 pos1, float2 extents1, float2 axisX1, float2 axisY1,
			float2 pos2, float2 extents2, float2 axisX2, float2 axisY2, ref float2 normal, ref float separation)
		{
			var proj1 = math.dot(pos1, axis);
			var halfWidth1 = GetBoxHalfWidth(axis, extents1, axisX1, axisY1);
			var proj2 = math.dot(pos2, axis);
			var halfWidth2 = GetBoxHalfWidth(axis, extents2, axisX2, axisY2);
			TestAxis(axis, proj1 - halfWidth1, proj1 + halfWidth1, proj2 - halfWidth2, proj2 + halfWidth2,
				ref normal, ref separation);
		}

		/// <summary>
		/// Keeps the axis if shape 2 is further from shape 1 along it than along the axes kept before.
		/// The axis is oriented towards the side of shape 1 where shape 2 is pushed out the least.
		/// </summary>
		private static void TestAxis(float2 axis, float min1, float max1, float min2, float max2,
			ref float2 normal, ref float separation)
		{
			// For example, intervals [0, 2] and [1, 4] give -1 along +axis and -4 along -axis, so
			// +axis with -1 is chosen.
			var separationPositive = min2 - max1;
			var separationNegative = min1 - max2;
			if (separationPositive >= separationNegative)
			{
				// The largest separation over all axes is kept: the least penetration when
				// overlapping, or a separating gap when positive.
				if (separationPositive > separation)
				{
					separation = separationPositive;
					normal = axis;
				}
			}
			else if (separationNegative > separation)
			{
				separation = separationNegative;
				normal = -axis;
			}
		}

		/// <summary>
		/// This is the box's projected half length on axis, in world units only if axis is unit.
		/// For example, extents (1, 2) on an axis at 45 degrees to both box axes give about 2.12.
		/// </summary>
		public static float GetBoxHalfWidth(float2 axis, float2 extents, float2 axisX, float2 axisY)
		{
			return math.abs(math.dot(axisX, axis)) * extents.x + math.abs(math.dot(axisY, axis)) * extents.y;
		}

		private static float2 GetClosestPointOnSegment(float2 point, float2 start, float2 end)
		{
			var segment = end - start;
			var segmentSq = math.lengthsq(segment);
			if (segmentSq <= EPSILON_SQ)
			{
				return start;
			}

			// Clamping the parameter to [0, 1] keeps the point on the segment, not on its infinite
			// line.
			return start + segment * math.clamp(math.dot(point - start, segment) / segmentSq, 0f, 1f);
		}

		private static float2 GetClosestPointOnBox(float2 point, float2 boxPos, float2 boxExtents,
			float2 boxAxisX, float2 boxAxisY)
		{
			// Clamping in the box frame; a point inside the box returns itself.
			var local = point - boxPos;
			return boxPos +
				boxAxisX * math.clamp(math.dot(local, boxAxisX), -boxExtents.x, boxExtents.x) +
				boxAxisY * math.clamp(math.dot(local, boxAxisY), -boxExtents.y, boxExtents.y);
		}

		private static void KeepShorterCorner(float2 corner, float2 start, float2 end, ref float2 delta, ref float deltaSq)
		{
			// The vector points from the segment to the corner, which keeps the shape-1-to-shape-2
			// direction.
			KeepShorter(corner - GetClosestPointOnSegment(corner, start, end), ref delta, ref deltaSq);
		}

		private static void KeepShorter(float2 candidate, ref float2 delta, ref float deltaSq)
		{
			var candidateSq = math.lengthsq(candidate);
			// Strictly less, so an earlier candidate wins a tie.
			if (candidateSq < deltaSq)
			{
				delta = candidate;
				deltaSq = candidateSq;
			}
		}
	}
}
