using Unity.Collections;
using Unity.Mathematics;

using GGUtil.Misc;
using GGUtil.Math;

using GGECS;
using AldeTec.Collision;

namespace AldeTec
{
	/// <summary>
	/// Static facade that forwards every call to the world set by SetWorld. Before SetWorld, or
	/// after it is set to null, each call dereferences null and throws NullReferenceException.
	/// </summary>
	public static class GGPhysics
	{
		/// <summary>
		/// There is one process-wide world. Calling SetWorld again redirects every caller.
		/// </summary>
		public static PhysicsWorld world { get; private set; }

		public static void SetWorld(PhysicsWorld physicsWorld)
		{
			world = physicsWorld;
		}
		/// <summary>
		/// Sets if collision is possible between given layers.
		/// </summary>
		public static void SetLayerCollision(int layer1, int layer2, bool collision)
		{
			world.SetLayerCollision(layer1, layer2, collision);
		}
		/// <summary>
		/// Sets collision layer mask for the specified collision layer.
		/// </summary>
		public static void SetLayerCollisionMask(int layer, int layerMask)
		{
			world.SetLayerCollisionMask(layer, layerMask);
		}
		/// <summary>
		/// Returns the xsize of the collider of the given entity.
		/// </summary>
		public static float GetColliderXSize(PhysicsEntity entity)
		{
			return world.GetColliderXSize(entity);
		}
		/// <summary>
		/// Returns the physics state structure containing the action taken in the last physics update.
		/// </summary>
		public static PhysicsState GetEntityState(PhysicsEntity entity)
		{
			return world.GetState(entity);
		}
		#region Operations

		#region Entities
		/// <summary>
		/// Bodies created here may fall asleep unless isSleepable is passed as false.
		/// </summary>
		public static PhysicsEntity CreateKinematicEntity(float2 position, float mass, float drag, float friction,
			ColliderData collisionData, ValueTypeList4<ColliderData> triggersData, bool isSleepable = true)
		{
			return world.CreateKinematicEntity(position, mass, drag, friction, collisionData, triggersData, isSleepable);
		}
		/// <summary>
		/// Static bodies take no mass or drag, only friction.
		/// </summary>
		public static PhysicsEntity CreateStaticEntity(float2 position, float friction, ColliderData collisionData,
			ValueTypeList4<ColliderData> triggersData)
		{
			return world.CreateStaticEntity(position, friction, collisionData, triggersData);
		}
		public static void DestroyEntity(PhysicsEntity entity)
		{
			world.DestroyEntity(entity);
		}
		#endregion

		#region Entity Components
		public static void AddCollisionCollider(PhysicsEntity entity, ColliderData colliderData)
		{
			world.AddCollisionCollider(entity, colliderData);
		}
		/// <summary>
		/// colliderId selects which collider to change; it is the id reported in
		/// ColliderState.colliderId.
		/// </summary>
		public static void UpdateCollisionCollider(PhysicsEntity entity, uint colliderId, ColliderData colliderData)
		{
			world.UpdateCollisionCollider(entity, colliderId, colliderData);
		}
		public static void RemoveCollisionCollider(PhysicsEntity entity, uint colliderId)
		{
			world.RemoveCollisionCollider(entity, colliderId);
		}

		public static void AddTrigger(PhysicsEntity entity, ColliderData triggerData)
		{
			world.AddTrigger(entity, triggerData);
		}
		/// <summary>
		/// triggerId is the trigger's ColliderState.colliderId, as returned by
		/// PhysicsTransaction.GetTriggers.
		/// </summary>
		public static void UpdateTrigger(PhysicsEntity entity, uint triggerId, ColliderData triggerData)
		{
			world.UpdateTrigger(entity, triggerId, triggerData);
		}
		public static void RemoveTrigger(PhysicsEntity entity, uint triggerId)
		{
			world.RemoveTrigger(entity, triggerId);
		}
		#endregion

		#region Change State
		public static void SetKinematic(PhysicsEntity entity, float mass, float drag)
		{
			world.SetKinematic(entity, mass, drag);
		}
		public static void SetStatic(PhysicsEntity entity)
		{
			world.SetStatic(entity);
		}
		#endregion

		#region Physics
		public static void SetPosition(PhysicsEntity entity, float2 position)
		{
			world.SetPosition(entity, position);
		}
		public static void SetVelocity(PhysicsEntity entity, float2 velocity)
		{
			world.SetVelocity(entity, velocity);
		}
		public static void AddForce(PhysicsEntity entity, float2 force)
		{
			world.AddForce(entity, force);
		}
		#endregion

		#region Attributes
		public static void SetMass(PhysicsEntity entity, float mass)
		{
			world.SetMass(entity, mass);
		}
		public static void SetDrag(PhysicsEntity entity, float drag)
		{
			world.SetDrag(entity, drag);
		}
		public static void SetFriction(PhysicsEntity entity, float friction)
		{
			world.SetFriction(entity, friction);
		}

		public static void SetSleepable(PhysicsEntity entity, bool isSleepable)
		{
			world.SetSleepable(entity, isSleepable);
		}
        #endregion

        #region Casting

        /// <summary>
        /// Performs a ray cast operation.
        /// </summary>
        /// <seealso cref="RayCastUtil.RayCast"/>
        public static RayCastHit RayCast(float2 origin, float2 direction, float distance,
			int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK)
		{
			return world.rayCaster.RayCast(origin, direction, distance, layerMask);
		}
		/// <summary>
		/// Performs a ray cast all operation.
		/// </summary>
		/// <seealso cref="RayCastUtil.RayCastAll"/>
		public static NativeList<RayCastHit> RayCastAll(float2 origin, float2 direction, float distance, Allocator allocator,
			int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK)
		{
			return world.rayCaster.RayCastAll(origin, direction, distance, allocator, layerMask);
		}
		/// <summary>
		/// Performs an overlap point operation.
		/// </summary>
		/// <seealso cref="RayCastUtil.OverlapPoint"/>
		public static PhysicsEntity OverlapPoint(float2 point, int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK)
		{
			return world.rayCaster.OverlapPoint(point, layerMask);
		}
		/// <summary>
		/// Performs an overlap point all operation.
		/// </summary>
		/// <seealso cref="RayCastUtil.OverlapPointAll"/>
		public static NativeList<PhysicsEntity> OverlapPointAll(float2 point, Allocator allocator,
			int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK)
		{
			return world.rayCaster.OverlapPointAll(point, allocator, layerMask);
		}
		/// <summary>
		/// Performs an overlap circle operation.
		/// </summary>
		/// <seealso cref="RayCastUtil.OverlapCircle"/>
		public static PhysicsEntity OverlapCircle(float2 center, float radius, int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK)
		{
			return world.rayCaster.OverlapCircle(center, radius, layerMask);
		}
		/// <summary>
		/// Performs an overlap circle all operation.
		/// </summary>
		/// <seealso cref="RayCastUtil.OverlapCircleAll"/>
		public static NativeList<PhysicsEntity> OverlapCircleAll(float2 center, float radius, Allocator allocator,
			int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK)
		{
			return world.rayCaster.OverlapCircleAll(center, radius, allocator, layerMask);
		}
		/// <summary>
		/// Performs an overlap box operation.
		/// </summary>
		/// <seealso cref="RayCastUtil.OverlapBox"/>
		public static PhysicsEntity OverlapBox(float2 center, float2 size, float angleDegrees, int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK)
		{
			return world.rayCaster.OverlapBox(center, size, angleDegrees, layerMask);
		}
		/// <summary>
		/// Performs an overlap box all operation.
		/// </summary>
		/// <seealso cref="RayCastUtil.OverlapBoxAll"/>
		public static NativeList<PhysicsEntity> OverlapBoxAll(float2 center, float2 size, float angleDegrees,
			Allocator allocator, int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK)
		{
			return world.rayCaster.OverlapBoxAll(center, size, angleDegrees, allocator, layerMask);
		}
		/// <summary>
		/// Performs a circle cast operation.
		/// The origin of the ray is referring to the center of the circle.
		/// </summary>
		public static RayCastHit CircleCast(float2 origin, float2 direction, float radius, float distance, int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK)
		{
			return world.rayCaster.CircleCast(origin, direction, radius, distance, layerMask);
		}
		/// <summary>
		/// Performs a circle cast all operation.
		/// The origin of the ray is referring to the center of the circle.
		/// </summary>
		public static NativeList<RayCastHit> CircleCastAll(float2 origin, float2 direction, float radius, float distance,
			Allocator allocator, int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK)
		{
			return world.rayCaster.CircleCastAll(origin, direction, radius, distance, allocator, layerMask);
		}
        #endregion

        #region Tilemap

		/// <summary>
		/// Takes a single layer index, while PhysicsTransaction.HasTileCollision takes a layer
		/// mask. Do not pass one for the other.
		/// </summary>
		public static void SetTileCollision(int2 cell, int layer, bool collision)
		{
			world.SetTileCollision(cell, layer, collision);
		}
		/// <summary>
		/// layer is an index here, not a mask.
		/// </summary>
		public static bool GetTileCollision(int2 cell, int layer)
		{
			return world.GetTileCollision(cell, layer);
		}
        #endregion

        #region Coordinates
		/// <summary>
		/// Expects map-local coordinates. For a world position, use WorldToCell.
		/// </summary>
		public static int2 LocalToCell(float2 pos)
		{
			return world.LocalToCell(pos);
		}
		public static float2 WorldToLocal(float2 pos)
		{
			return world.WorldToLocal(pos);
		}
		public static float2 LocalToWorld(float2 pos)
		{
			return world.LocalToWorld(pos);
		}

		public static bounds WorldToLocal(bounds bounds)
		{
			return world.WorldToLocal(bounds);
		}
		public static bounds LocalToWorld(bounds bounds)
		{
			return world.LocalToWorld(bounds);
		}

		/// <summary>
		/// World to cell goes through local space first, because LocalToCell works only on local
		/// coordinates.
		/// </summary>
		public static int2 WorldToCell(float2 pos)
		{
			return world.LocalToCell(world.WorldToLocal(pos));
		}
		/// <summary>
		/// Which point of the cell is returned is decided by CellToLocal; this method only adds the
		/// local-to-world step.
		/// </summary>
		public static float2 CellToWorld(int2 cell)
		{
			return world.LocalToWorld(world.CellToLocal(cell));
		}
        #endregion

        #endregion
    }
}
