/*
 * Runs the per-entity steps of collision detection. Broad-phase checks collect candidate pairs,
 * either from the partition grid cells the entity's grid entry covers or from the tile-map cells
 * under its collider bounds. Narrow-phase checks then turn each candidate into a real contact, or
 * mark it invalid in place. Candidates are written through generic struct collection interfaces,
 * so the caller decides the storage and the cache of earlier impulses. The bounds-and-layer
 * helpers compute the box, layer mask and layer used to place an entity into the grid.
 */
namespace AldeTec {
	using GGECS;
	using GGUtil;
	using GGUtil.Containers;
	using GGUtil.Math;
	using Unity.Burst;
	using Collision;
	using Misc;
	using Unity.Collections;
	using Unity.Jobs;
	using Unity.Mathematics;

	static class CollisionUtil {
		/// <summary>
		/// Collects grid candidates for one entity. For each cell in its grid entry, a target
		/// becomes a contact tagged with index when all of these hold: it is another entity, it has
		/// its collision flag set, the collision map allows this collider's layer against the
		/// target's layer, and the target's stored bounds overlap this collider's current bounds. A
		/// target that shares two cells with the entity is added once per shared cell, which
		/// RemoveContactDuplicates later collapses.
		/// </summary>
		public static void BroadPhaseEntitiesCheck<T>(ECSEntity entity, EntityManagerDatabase database, PartitionGrid grid,
			CollisionMap collisionMap,
			RigidbodyComp body, ColliderComp col, GridEntryComp entry,
			bool isPredicting, T contacts, int index)
			where T : struct, IEntityContactCollection {
			var bounds = col.CalculateBounds(body.position);
			var entryCount = entry.entry.entries.Count;
			for (int i = 0; i < entryCount; i++) {
				var cellIndex = entry.entry.GetCellIndex(i);
				UnsafeNativeList<PartitionGridEntity> entityList;
				if (isPredicting) {
					// Skip the cell if we are predicting and it isn't in the grid
					if(!grid.TryGetEntitiesUnsafe(cellIndex, out entityList))
						continue;
				} else {
					// Outside prediction no existence check is made before reading the cell's
					// entity list.
					entityList = grid.GetEntitiesUnsafe(cellIndex);
				}

				var listCount = entityList.Length;
				for (int j = 0; j < listCount; j++) {
					var target = entityList[j];
					// Target bounds come from the grid entry, while this entity's bounds are
					// recomputed from its current position.
					if (target.entity != entity && target.HasCollision() && collisionMap.IsCollisionAllowed(col.layer, target.collisionLayer) && target.bounds.Intersects(bounds)) {
						var newContact = new EntityContact {
							index = index,
							entity1 = entity,
							entity2 = target.entity,
							seed = MathUtil.GetRandomSeed(database.GetEntitySeed(entity), database.GetEntitySeed(target.entity))
						};
						contacts.AddContact(newContact);
					}
				}
			}
		}

		/// <summary>
		/// Turns a candidate into a contact. When ContactCreator reports a contact, any impulses
		/// the collection has cached for the same entity pair are copied in. When it does not,
		/// entity1 is set to invalid, so the element stays in its list but later steps can tell it
		/// is not a contact.
		/// </summary>
		public static void NarrowPhaseEntitiesCheck<T>(ref EntityContact contact,
			RigidbodyComp body1, RigidbodyComp body2,
			ColliderComp col1, ColliderComp col2,
			T contacts) where T : struct, IEntityContactCollection {
			if (ContactCreator.CreateEntityContact(ref contact, body1, col1, body2, col2)) {
				// Load contact cache data
				if (contacts.TryGetContactData(contact.entity1, contact.entity2, out var cache)) {
					contact.accumulatedNormalImpulse = cache.accumulatedNormalImpulse;
					contact.accumulatedTangentImpulse = cache.accumulatedTangentImpulse;
				}
			} else {
				contact.entity1 = ECSEntity.invalid;
			}
		}

		/// <summary>
		/// Collects tile-map candidates. The collider bounds are moved into the map's local space,
		/// and both corners are turned into cell coordinates. Every cell in that inclusive
		/// rectangle is then tested against the collider layer's mask. Example: corners in cells
		/// (2,3) and (3,4) test the four cells (2,3), (2,4), (3,3) and (3,4).
		/// </summary>
		public static void BroadPhaseTileMapCheck<T>(ECSEntity entity, EntityManagerDatabase database,
			CollisionTileMap map, CollisionMap collisionMap,
			RigidbodyComp body, ColliderComp col, T contacts, int index)
			where T : struct, ITileMapContactCollection {
			var bounds = map.WorldToLocal(col.CalculateBounds(body.position));

			var min = map.LocalToCell(bounds.min);
			var max = map.LocalToCell(bounds.max);

			for (int x = min.x; x <= max.x; x++) {
				for (int y = min.y; y <= max.y; y++) {
					var cell = new int2(x, y);
					// The mask depends only on the collider's layer and is the same for every
					// cell. It is stored in the contact along with the cell.
					var collisionMask = collisionMap.GetCollisionMask(col.layer);
					if (map.HasCollision(cell, collisionMask))
						contacts.AddContact(new TileMapContact {
							index = index,
							cell = cell,
							entity = entity,
							collisionMask = collisionMask,
							seed = MathUtil.GetRandomSeed(database.GetEntitySeed(entity), cell.x, cell.y)
						});
				}
			}
		}

		/// <summary>
		/// Tile-map counterpart of NarrowPhaseEntitiesCheck. Cached impulses are looked up by
		/// entity and cell, and a failed contact is marked by setting entity to invalid.
		/// </summary>
		public static void NarrowPhaseTileMapCheck<T>(ref TileMapContact contact, CollisionTileMap map,
			RigidbodyComp body, ColliderComp col, T contacts) where T : struct, ITileMapContactCollection {
			if (ContactCreator.CreateTileMapContact(ref contact, map, body, col)) {
				// Load contact cache data
				if (contacts.TryGetContactData(contact.entity, contact.cell, out var cache)) {
					contact.accumulatedTangentImpulse = cache.accumulatedTangentImpulse;
					contact.accumulatedNormalImpulse = cache.accumulatedNormalImpulse;
				}
			} else {
				contact.entity = ECSEntity.invalid;
			}
		}

		/// <summary>
		/// Use a hash map of contact keys to remove duplicates from the list.
		/// </summary>
		public static void RemoveContactDuplicates(NativeList<EntityContact> contacts) {
			// Sized to the list length, since there can be at most one key per contact.
			var map =
				new NativeHashMap<EntityContactKey, bool>(contacts.Length, Allocator.Temp);
			for (int i = 0; i < contacts.Length; i++) {
				var contact = contacts[i];
				var key = new EntityContactKey(contact.entity1, contact.entity2);
				if (map.ContainsKey(key)) {
					// RemoveAtSwapBack moves the last element into slot i, so i is stepped back to
					// examine that moved element next. List order is not preserved. Example:
					// [A,B,A,C] drops the second A, C moves into index 2 and is checked next,
					// giving [A,B,C].
					contacts.RemoveAtSwapBack(i);
					i--;
					continue;
				}

				map[key] = true;
			}

			map.Dispose();
		}

		/// <summary>
		/// Starts from a zero-size box at position with mask 0 and layer byte.MaxValue. The box
		/// grows to enclose the collider and every trigger shape, and the mask gains one bit per
		/// layer. Example: a collider on layer 2 and a trigger on layer 5 give mask 4|32 = 36 and
		/// layer 2. An entity with neither keeps the zero box and mask 0.
		/// </summary>
		public static void CalculateBoundsAndLayer(ECSEntity entity, float2 position,
			ComponentFromEntity<ColliderComp> colComp,
			ComponentFromEntity<TriggersComp> triggersComp, out bounds bounds, out int layerMask, out byte layer) {
			bounds = new bounds(position, float2.zero);
			layerMask = 0;
			layer = byte.MaxValue;
			if (colComp.HasComponent(entity)) {
				var col = colComp.GetComponent(entity);
				bounds.Encapsulate(col.CalculateBounds(position));
				layerMask = 1 << col.layer;
				layer = col.layer;
			}

			if (triggersComp.HasComponent(entity)) {
				var triggers = triggersComp.GetComponent(entity);
				for (int i = 0; i < triggers.triggers.Count; i++) {
					var col = triggers.triggers[i];
					bounds.Encapsulate(col.CalculateBounds(position));
					layerMask |= 1 << col.layer;
				}
			}
		}
	}

	/// <summary>
	/// Same computation as CollisionUtil.CalculateBoundsAndLayer, but the position is read from the
	/// entity's RigidbodyComp, so the entity must have one.
	/// </summary>
	static class GridUtil {
		public static void CalculateBoundsAndLayer(ECSEntity entity, ComponentFromEntity<RigidbodyComp> bodyComp,
			ComponentFromEntity<ColliderComp> colComp,
			ComponentFromEntity<TriggersComp> triggersComp, out bounds bounds, out int layerMask, out byte layer) {
			var body = bodyComp.GetComponent(entity);
			bounds = new bounds(body.position, float2.zero);
			layerMask = 0;
			layer = byte.MaxValue;
			if (colComp.HasComponent(entity)) {
				var col = colComp.GetComponent(entity);
				bounds.Encapsulate(col.CalculateBounds(body.position));
				layerMask = 1 << col.layer;
				layer = col.layer;
			}

			if (triggersComp.HasComponent(entity)) {
				var triggers = triggersComp.GetComponent(entity);
				for (int i = 0; i < triggers.triggers.Count; i++) {
					var col = triggers.triggers[i];
					bounds.Encapsulate(col.CalculateBounds(body.position));
					layerMask |= 1 << col.layer;
				}
			}
		}
	}
}
