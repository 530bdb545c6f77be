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
		/// </summary>
		public static bool CreateTileMapContact(ref TileMapContact contact, CollisionTileMap map, RigidbodyComp body,
			ColliderComp col)
		{
			var tilePos = map.LocalToWorld(map.CellToLocal(contact.cell));
			var halfSize = (0.5f - map.GetTileInset(contact.cell)) * map.tileSize;
			var overlap = GetBoxNormalSeparation(body, col, tilePos, new float2(halfSize, halfSize),
				map.normalRight, map.normalUp, out var normal, out var separation);

			contact.normal = normal;
			contact.separation = separation;
			return overlap;
		}

		private static int GetShapeOrder(ColliderType type)
		{
			return type == ColliderType.Circle ? 0 : type == ColliderType.Capsule ? 1 : 2;
		}

		/// <summary>
		/// The shape of col1 is not a box unless the shape of col2 is a box.
		/// </summary>
		private static bool GetNormalSeparation(RigidbodyComp body1, ColliderComp col1, RigidbodyComp body2,
			ColliderComp col2, out float2 normal, out float separation)
		{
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
