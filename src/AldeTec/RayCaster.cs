/*
 * Gives a public API for ray casts, circle casts and point, circle and box overlaps against the
 * physics world. Each call first completes the entity manager's jobs. It then forwards to
 * RayCastUtil with the partition grid and a reader that fetches components straight from the
 * entity manager. Single queries return one RayCastHit or PhysicsEntity, and the All variants
 * return a NativeList from the caller's allocator.
 */
namespace AldeTec {
	using GGECS;
	using Unity.Mathematics;
	using Collision;
	using Misc;
	using Unity.Collections;

	/// <summary>
	/// Result of one cast. It is invalid when entity is PhysicsEntity.invalid, and only then are
	/// point, normal and distance meaningless.
	/// </summary>
	public struct RayCastHit {
		/// <summary>
		/// The entity hit by the cast or <see cref="PhysicsEntity.invalid"/> otherwise.
		/// </summary>
		public PhysicsEntity entity;
		public float2 point;
		public float2 normal;
		public float distance;

		/// <summary>
		/// Only entity is set; point, normal and distance stay zero.
		/// </summary>
		public static RayCastHit invalid => new RayCastHit { entity = PhysicsEntity.invalid };

		public bool DidHit() => entity != PhysicsEntity.invalid;

		public override string ToString() {
			if (DidHit())
				return string.Format("ECSEntity: {0} Point: {1} Distance: {2}", entity, point, distance);
			return "INVALID";
		}
	}


	public class RayCaster {
		private ECSWorld _world;

		private PartitionGrid _grid;

		internal RayCaster(ECSWorld world, PartitionGrid grid) {
			_world = world;
			_grid = grid;
		}


		public RayCastHit RayCast(float2 origin, float2 direction, float distance,
			int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK) {
			// Finishes pending jobs so the component and grid reads below see their completed
			// results.
			_world.entityManager.CompleteAllJobsChecked();
			return RayCastUtil.RayCast(new EntityManagerQuery(_world.entityManager), _grid,
				origin, direction, distance,
				layerMask);
		}

		/// <summary>
		/// The returned list belongs to the caller, who must dispose it.
		/// </summary>
		public NativeList<RayCastHit> RayCastAll(float2 origin, float2 direction, float distance,
			Allocator allocator,
			int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK) {
			_world.entityManager.CompleteAllJobsChecked();
			return RayCastUtil.RayCastAll(new EntityManagerQuery(_world.entityManager), _grid, origin, direction,
				distance, allocator, layerMask);
		}

		public PhysicsEntity OverlapPoint(float2 point, int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK) {
			_world.entityManager.CompleteAllJobsChecked();
			return RayCastUtil.OverlapPoint(new EntityManagerQuery(_world.entityManager), _grid, point, layerMask);
		}

		public NativeList<PhysicsEntity> OverlapPointAll(float2 point, Allocator allocator,
			int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK) {
			_world.entityManager.CompleteAllJobsChecked();
			return RayCastUtil.OverlapPointAll(new EntityManagerQuery(_world.entityManager), _grid, point, allocator,
				layerMask
			);
		}

		public PhysicsEntity OverlapCircle(float2 center, float radius,
			int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK) {
			_world.entityManager.CompleteAllJobsChecked();
			return RayCastUtil.OverlapCircle(new EntityManagerQuery(_world.entityManager), _grid, center, radius,
				layerMask
			);
		}

		public NativeList<PhysicsEntity> OverlapCircleAll(float2 center, float radius, Allocator allocator,
			int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK) {
			_world.entityManager.CompleteAllJobsChecked();
			return RayCastUtil.OverlapCircleAll(new EntityManagerQuery(_world.entityManager), _grid, center, radius,
				allocator, layerMask);
		}

		public PhysicsEntity OverlapBox(float2 center, float2 size, float angleDegrees,
			int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK) {
			_world.entityManager.CompleteAllJobsChecked();
			return RayCastUtil.OverlapBox(new EntityManagerQuery(_world.entityManager), _grid, center, size,
				angleDegrees, layerMask
			);
		}

		public NativeList<PhysicsEntity> OverlapBoxAll(float2 center, float2 size, float angleDegrees,
			Allocator allocator, int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK) {
			_world.entityManager.CompleteAllJobsChecked();
			return RayCastUtil.OverlapBoxAll(new EntityManagerQuery(_world.entityManager), _grid, center, size,
				angleDegrees, allocator, layerMask);
		}

		public RayCastHit CircleCast(float2 origin, float2 direction, float radius, float distance,
			int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK) {
			_world.entityManager.CompleteAllJobsChecked();
			// RayCastUtil takes the radius before the direction, the reverse of this method's
			// parameter order.
			return RayCastUtil.CircleCast(new EntityManagerQuery(_world.entityManager), _grid, origin, radius,
				direction, distance, layerMask);
		}

		public NativeList<RayCastHit> CircleCastAll(float2 origin, float2 direction, float radius, float distance,
			Allocator allocator, int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK) {
			_world.entityManager.CompleteAllJobsChecked();
			return RayCastUtil.CircleCastAll(new EntityManagerQuery(_world.entityManager), _grid, origin, radius,
				direction, distance, allocator, layerMask);
		}
		
		/// <summary>
		/// Lets RayCastUtil read bodies, colliders and triggers through the entity manager on the
		/// calling thread rather than through job-side component lookups.
		/// </summary>
		struct EntityManagerQuery : IRayCastQuery {
			public EntityManager manager;

			public EntityManagerQuery(EntityManager manager) {
				this.manager = manager;
			}

			public RigidbodyComp GetRigidbodyComp(ECSEntity entity) => manager.GetComponent<RigidbodyComp>(entity);
			public ColliderComp GetColliderComp(ECSEntity entity) => manager.GetComponent<ColliderComp>(entity);
			public TriggersComp GetTriggersComp(ECSEntity entity) => manager.GetComponent<TriggersComp>(entity);
			public bool HasColliderComp(ECSEntity entity) => manager.HasComponent<ColliderComp>(entity);
			public bool HasTriggersComp(ECSEntity entity) => manager.HasComponent<TriggersComp>(entity);
		}
	}
}
