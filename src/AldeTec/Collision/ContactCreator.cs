using GGUtil.Math;
using Unity.Mathematics;

namespace AldeTec.Collision
{
	/// <summary>
	/// The narrow phase: fills the normal and the separation of a contact found by the broad phase.
	/// The normal is unit length and points from entity1 to entity2, or from the entity into the tile.
	/// The separation is the signed distance along it, negative when the shapes overlap.
	/// Shapes are centred on the body position.  Circle: diameter size.x.  Box: full size, rotation local
	/// to world.  Capsule: horizontal (rotation ignored), total length size.x, diameter size.y.
	/// </summary>
	internal static class ContactCreator
	{
		/// <summary>
		/// How little a tile contact's normal may point through a covered face of the tile (a normal along one
		/// face is not exactly square to the next).
		/// </summary>
		private const float COVERED_FACE_EPSILON = 1e-4f;

		/// <summary>
		/// Returns true when the colliders of the two entities overlap.
		/// </summary>
		public static bool CreateEntityContact(ref EntityContact contact, RigidbodyComp body1, ColliderComp col1,
			RigidbodyComp body2, ColliderComp col2)
		{
			bool overlap;
			float2 normal;
			float separation;
			//  Pairs are solved rounder shape first (circle, capsule, box), a reversed pair is negated.
			if (GetShapeOrder(col1.type) > GetShapeOrder(col2.type))
			{
				overlap = GetNormalSeparation(body2, col2, body1, col1, out normal, out separation);
				// Negating the normal restores the direction from entity1 to entity2; separation
				// does not depend on direction, so it is kept.
				normal = -normal;
			}
			else
			{
				overlap = GetNormalSeparation(body1, col1, body2, col2, out normal, out separation);
			}

			contact.normal = normal;
			contact.separation = separation;
			return overlap;
		}

		/// <summary>
		/// Returns true when the collider of the entity overlaps the tile of the contact cell.
		/// The tile is a square centred on the cell, along the map normals and shrunk by its inset.
		/// It only pushes out through its exposed faces, those whose neighbouring cell holds no collision for the
		/// contact's mask, so that the seams between solid tiles don't stop a body sliding along them: a normal
		/// through a covered face is replaced by the exposed face of least penetration that the body's position is
		/// in front of, a tile with no such face gives no contact (its neighbours' faces hold the body).
		/// </summary>
		public static bool CreateTileMapContact(ref TileMapContact contact, CollisionTileMap map, RigidbodyComp body,
			ColliderComp col)
		{
			var tilePos = map.LocalToWorld(map.CellToLocal(contact.cell));
			// For example, tileSize 1 and inset 0.1 give a half size of 0.4 world units.
			var halfSize = (0.5f - map.GetTileInset(contact.cell)) * map.tileSize;
			var overlap = GetBoxNormalSeparation(body, col, tilePos, new float2(halfSize, halfSize),
				map.normalRight, map.normalUp, out var normal, out var separation);

			var allowed = true;
			var faceNormal = normal;
			var faceSeparation = float.MinValue;
			// Runs only on overlap. i = 0..3 visits the +x, -x, +y and -y neighbours in map axes.
			for (var i = 0; overlap && i < 4; i++)
			{
				var x = i == 0 ? 1 : i == 1 ? -1 : 0;
				var y = i == 2 ? 1 : i == 3 ? -1 : 0;
				var outward = map.normalRight * x + map.normalUp * y;
				if (map.HasCollision(new int2(contact.cell.x + x, contact.cell.y + y), contact.collisionMask))
				{
					// The normal points into the tile, so a dot near -1 with a covered face's
					// outward direction means the push would come through that face.
					allowed &= math.dot(normal, outward) > -COVERED_FACE_EPSILON;
				}
				else
				{
					var facePos = tilePos + outward * halfSize;
					var separationFromFace = GetFaceSeparation(body, col, facePos, outward);
					// Of the exposed faces the body's centre lies in front of, the largest
					// separation is the least penetration.
					if (math.dot(body.position - facePos, outward) > 0f && separationFromFace > faceSeparation)
					{
						faceSeparation = separationFromFace;
						// The contact normal points from the entity into the tile, against the
						// face's outward direction.
						faceNormal = -outward;
					}
				}
			}

			if (overlap && !allowed)
			{
				// If no exposed face qualified, faceSeparation is still MinValue and the contact
				// is dropped.
				overlap = faceSeparation > float.MinValue;
				normal = faceNormal;
				separation = faceSeparation;
			}

			contact.normal = normal;
			contact.separation = separation;
			return overlap;
		}

		private static int GetShapeOrder(ColliderType type)
		{
			// Any type other than circle or capsule sorts last, as a box.
			return type == ColliderType.Circle ? 0 : type == ColliderType.Capsule ? 1 : 2;
		}

		/// <summary>
		/// The shape of col1 is not a box unless the shape of col2 is a box.
		/// </summary>
		private static bool GetNormalSeparation(RigidbodyComp body1, ColliderComp col1, RigidbodyComp body2,
			ColliderComp col2, out float2 normal, out float separation)
		{
			// col1 is a box only when col2 is, so testing col2 alone routes every pair with a box
			// to the box routine.
			if (col2.type == ColliderType.Box)
			{
				return GetBoxNormalSeparation(body1, col1, body2.position, col2.size * 0.5f,
					col2.rotation * MathUtil.RIGHT, col2.rotation * MathUtil.UP, out normal, out separation);
			}

			GetSegment(body1, col1, out var start1, out var end1, out var radius1);
			GetSegment(body2, col2, out var start2, out var end2, out var radius2);
			return SeparationUtil.GetSegmentSegmentNormalSeparation(start1, end1, radius1, start2, end2, radius2,
				out normal, out separation);
		}

		/// <summary>
		/// The shape of col against a box, the normal points from the shape to the box.
		/// </summary>
		private static bool GetBoxNormalSeparation(RigidbodyComp body, ColliderComp col, float2 boxPos,
			float2 boxExtents, float2 boxAxisX, float2 boxAxisY, out float2 normal, out float separation)
		{
			if (col.type == ColliderType.Box)
			{
				return SeparationUtil.GetBoxBoxNormalSeparation(body.position, col.size * 0.5f,
					col.rotation * MathUtil.RIGHT, col.rotation * MathUtil.UP,
					boxPos, boxExtents, boxAxisX, boxAxisY, out normal, out separation);
			}

			GetSegment(body, col, out var start, out var end, out var radius);
			return SeparationUtil.GetSegmentBoxNormalSeparation(start, end, radius, boxPos, boxExtents,
				boxAxisX, boxAxisY, out normal, out separation);
		}

		/// <summary>
		/// The signed distance of the shape of col from the plane of a face, along its outward normal.
		/// </summary>
		private static float GetFaceSeparation(RigidbodyComp body, ColliderComp col, float2 facePos, float2 faceNormal)
		{
			if (col.type == ColliderType.Box)
			{
				return math.dot(body.position - facePos, faceNormal) - SeparationUtil.GetBoxHalfWidth(faceNormal,
					col.size * 0.5f, col.rotation * MathUtil.RIGHT, col.rotation * MathUtil.UP);
			}

			GetSegment(body, col, out var start, out var end, out var radius);
			// The nearer end of the segment determines the distance; the radius then moves it to
			// the surface.
			return math.min(math.dot(start - facePos, faceNormal), math.dot(end - facePos, faceNormal)) - radius;
		}

		/// <summary>
		/// A circle is a segment of length 0, a capsule the segment between its end circles.
		/// </summary>
		private static void GetSegment(RigidbodyComp body, ColliderComp col, out float2 start, out float2 end,
			out float radius)
		{
			if (col.type == ColliderType.Capsule)
			{
				start = body.position + col.GetCapsuleLeftCircleOffset();
				end = body.position + col.GetCapsuleRightCircleOffset();
				radius = col.GetCapsuleRadius();
			}
			else
			{
				start = body.position;
				end = body.position;
				radius = col.GetCircleRadius();
			}
		}
	}
}
