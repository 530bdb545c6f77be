/*
 * Gives callers one handle for reading physics state and for queueing physics changes. Getters and
 * spatial queries read the component collection, partition grid and tile map directly. Each
 * per-entity setter packs its arguments into a PhysicsTrigger tagged with a PhysicsBufferAction
 * and enqueues it against the entity's ecsEntity. Tile edits go to a separate tile collision
 * buffer instead. Since writes are only enqueued, reads through this struct see components as
 * stored, not pending commands. Cast and overlap queries wrap the struct in BufferQuery so
 * RayCastUtil fetches components through the same collection.
 */
using Unity.Collections;
using Unity.Mathematics;
using GGECS.Triggers;
using GGUtil.Misc;
using AldeTec.Misc;
using AldeTec.Collision;

namespace AldeTec{
	public struct PhysicsCommandBuffer{
		//gets
		[ReadOnly] internal PartitionGrid grid;
		/// <summary>
		/// Tile collision map read by HasTileCollisionWorld and HasTileCollision; tile edits are
		/// not written here but queued on tileCollisionBuffer.
		/// </summary>
		[ReadOnly] internal CollisionTileMap tileMap;
		/// <summary>
		/// Source for every getter and for BufferQuery; it is only read here, and components are
		/// looked up by the entity's ecsEntity.
		/// </summary>
		[ReadOnly] internal GGECS.UnsafeComponentCollection componentCollection;

		//puts
		internal TriggerCommandBuffer<PhysicsTrigger> physTriggerBuffer;
		/// <summary>
		/// Receives the edits from SetTileCollision, SetTileCollisionLayers and
		/// RemoveAllTileCollision, kept apart from the per-entity trigger buffer.
		/// </summary>
		internal PhysicsTileCollisionBuffer tileCollisionBuffer;

		//setters
		public void EnqueueSetPosition(PhysicsEntity entity, float2 position, int index){
			VerifyNotPredicting();
			var trigger = new PhysicsTrigger{
				action = PhysicsBufferAction.SetPosition,
				vectorValue = position
			};
			
			// index is forwarded unchanged to the trigger buffer, as in every enqueue method
			// below.
			physTriggerBuffer.EnqueueTrigger(entity.ecsEntity, trigger, index);
		}
		/// <summary>
		/// Reads the stored RigidbodyComp and does not consult the queue, so a position passed to
		/// EnqueueSetPosition is not returned here.
		/// </summary>
		public float2 GetPosition(PhysicsEntity entity){
			return componentCollection.GetComponent<RigidbodyComp>(entity.ecsEntity).position;
		}

		public void EnqueueSetVelocity(PhysicsEntity entity, float2 velocity, int index){
			VerifyNotPredicting();
			var trigger = new PhysicsTrigger{
				action = PhysicsBufferAction.SetVelocity,
				vectorValue = velocity
			};
			
			physTriggerBuffer.EnqueueTrigger(entity.ecsEntity, trigger, index);
		}
		public float2 GetVelocity(PhysicsEntity entity){
			return componentCollection.GetComponent<RigidbodyComp>(entity.ecsEntity).velocity;
		}

		/// <summary>
		/// Both values share one vector, with mass in x and drag in y: mass 2 and drag 0.5 travel
		/// as (2, 0.5).
		/// </summary>
		public void EnqueueSetKinematic(PhysicsEntity entity, float mass, float drag, int index){
			VerifyNotPredicting();
			var trigger = new PhysicsTrigger{
				action = PhysicsBufferAction.SetKinematic,
				vectorValue = new float2(mass, drag)
			};
			
			physTriggerBuffer.EnqueueTrigger(entity.ecsEntity, trigger, index);
		}
		/// <summary>
		/// Kinematic and static state are reported by whether KinematicComp or StaticComp is
		/// present, not by a flag on the rigidbody.
		/// </summary>
		public bool IsKinematic(PhysicsEntity entity){
			return componentCollection.HasComponent<KinematicComp>(entity.ecsEntity);
		}

		public void EnqueueSetStatic(PhysicsEntity entity, int index){
			VerifyNotPredicting();
			var trigger = new PhysicsTrigger{
				action = PhysicsBufferAction.SetStatic
			};

			physTriggerBuffer.EnqueueTrigger(entity.ecsEntity, trigger, index);
		}
		public bool IsStatic(PhysicsEntity entity){
			return componentCollection.HasComponent<StaticComp>(entity.ecsEntity);
		}

		public void AddForce(PhysicsEntity entity, float2 force, ForceType forceType, int index){
			VerifyNotPredicting();
			// The ForceType is stored as its integer value in intValue beside the force vector, so
			// one trigger shape serves every force type.
			var trigger = new PhysicsTrigger{
				action = PhysicsBufferAction.AddForce,
				vectorValue = force,
				intValue = (int)forceType
			};

			physTriggerBuffer.EnqueueTrigger(entity.ecsEntity, trigger, index);
		}

		public void SetForce(PhysicsEntity entity, float2 force, int index){
			VerifyNotPredicting();
			var trigger = new PhysicsTrigger{
				action = PhysicsBufferAction.SetForce,
				vectorValue = force
			};

			physTriggerBuffer.EnqueueTrigger(entity.ecsEntity, trigger, index);
		}

		public void SetMass(PhysicsEntity entity, float mass, int index){
			VerifyNotPredicting();
			// Mass travels in x with y zeroed; SetDrag below uses the same layout for drag.
			var trigger = new PhysicsTrigger{
				action = PhysicsBufferAction.SetMass,
				vectorValue = new float2(mass, 0f)
			};

			physTriggerBuffer.EnqueueTrigger(entity.ecsEntity, trigger, index);
		}
		public float GetMass(PhysicsEntity entity){
			// Derived from the stored inverse mass: invMass 0.5 gives 2, and invMass 0 gives
			// positive infinity under float division.
			return 1f / componentCollection.GetComponent<RigidbodyComp>(entity.ecsEntity).invMass;
		}
		public float GetInverseMass(PhysicsEntity entity){
			return componentCollection.GetComponent<RigidbodyComp>(entity.ecsEntity).invMass;
		}

		public void SetDrag(PhysicsEntity entity, float drag, int index){
			VerifyNotPredicting();
			var trigger = new PhysicsTrigger{
				action = PhysicsBufferAction.SetDrag,
				vectorValue = new float2(drag, 0f)
			};

			physTriggerBuffer.EnqueueTrigger(entity.ecsEntity, trigger, index);
		}
		public float GetDrag(PhysicsEntity entity){
			// Drag is read only from KinematicComp, so an entity without it reports 0 rather than
			// failing the lookup.
			if(componentCollection.TryGetComponent(entity.ecsEntity, out KinematicComp kinematic))
				return kinematic.drag;
			return 0f;
		}

		public float GetFriction(PhysicsEntity entity){
			return componentCollection.GetComponent<RigidbodyComp>(entity.ecsEntity).friction;
		}
		public bool GetIsSleepable(PhysicsEntity entity){
			return componentCollection.HasComponent<SleepableComp>(entity.ecsEntity);
		}

		public bool IsEntityValid(PhysicsEntity entity){
			return componentCollection.IsEntityValid(entity.ecsEntity);
		}

		public ColliderState GetCollider(PhysicsEntity entity){
			// The success flag is dropped, so an invalid entity or one without ColliderComp yields
			// a default ColliderState; use TryGetCollider when those cases must be told apart.
			TryGetCollider(entity, out ColliderState state);
			return state;
		}
		public bool TryGetCollider(PhysicsEntity entity, out ColliderState state){
			// The validity check runs first, so TryGetComponent is reached only for a valid
			// entity; state is assigned on both paths to meet the out contract.
			if(
				componentCollection.IsEntityValid(entity.ecsEntity) &&
				componentCollection.TryGetComponent(entity.ecsEntity, out ColliderComp collider)
			){
				state = new ColliderState{
					colliderId = collider.id,
					colliderData = new ColliderData{
						layer = collider.layer,
						rotation = collider.rotation,
						size = collider.size,
						type = collider.type
					}
				};
				return true;
			}
			state = new ColliderState();
			return false;
		}
		public bool HasCollider(PhysicsEntity entity){
			return componentCollection.HasComponent<ColliderComp>(entity.ecsEntity);
		}

		public ValueTypeList4<ColliderState> GetTriggers(PhysicsEntity entity){
			// Copies each trigger entry into a ColliderState with the same fields TryGetCollider
			// fills; an invalid entity or one without TriggersComp gives an empty list.
			var retList = new ValueTypeList4<ColliderState>();
			if(
				componentCollection.IsEntityValid(entity.ecsEntity) &&
				componentCollection.TryGetComponent(entity.ecsEntity, out TriggersComp triggerList)
			){
				for(int i = 0; i < triggerList.triggers.Count; i++){
					var trigger = triggerList.triggers[i];
					ColliderState state = new ColliderState{
						colliderId = trigger.id,
						colliderData = new ColliderData{
							layer = trigger.layer,
							rotation = trigger.rotation,
							size = trigger.size,
							type = trigger.type
						}
					};
					retList.Add(state);
				}
			}
			return retList;
		}

		public void SetTrigger(PhysicsEntity entity, uint triggerId, ColliderData data, int index){
			VerifyNotPredicting();
			// triggerId is cast to int to fit the trigger's intValue field, and the collider data
			// rides along in colData.
			var trigger = new PhysicsTrigger{
				action = PhysicsBufferAction.SetTrigger,
				intValue = (int)triggerId,
				colData = data
			};

			physTriggerBuffer.EnqueueTrigger(entity.ecsEntity, trigger, index);
		}

		public void SetCollider(PhysicsEntity entity, ColliderData data, int index){
			VerifyNotPredicting();
			var trigger = new PhysicsTrigger{
				action = PhysicsBufferAction.SetCollider,
				colData = data
			};

			physTriggerBuffer.EnqueueTrigger(entity.ecsEntity, trigger, index);
		}

		//Tiles
		public void SetTileCollision(int2 tile, int layer, bool collision, int index){
			// Tile setters take no entity and forward straight to the tile buffer with the same
			// index.
			tileCollisionBuffer.EnqueueSetTileCollision(tile, layer, collision, index);
		}

		public void SetTileCollisionLayers(int2 tile, int layerMask, int index){
			tileCollisionBuffer.EnqueueSetTileCollisionLayers(tile, layerMask, index);
		}

		public void RemoveAllTileCollision(int2 tile, int index){
			tileCollisionBuffer.EnqueueRemoveAllTileCollision(tile, index);
		}

		//get
		public bool HasTileCollisionWorld(float2 position, int layerMask){
			return tileMap.HasCollisionWorld(position, layerMask);
		}

		public bool HasTileCollision(int2 cell, int layerMask){
			return tileMap.HasCollision(cell, layerMask);
		}

		public RayCastHit RayCast(float2 origin, float2 direction, float distance, int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK){
			// Each cast and overlap wraps a copy of this struct in BufferQuery so RayCastUtil
			// reads components through the same collection, and searches grid filtered by
			// layerMask, defaulting to PhysGlobal.DEFAULT_RAYCAST_MASK.
			return RayCastUtil.RayCast(new BufferQuery(this), grid, origin, direction, distance, layerMask);
		}
		/// <summary>
		/// The returned NativeList comes from the caller's allocator and belongs to the caller, who
		/// must dispose it; the same holds for every method ending in All.
		/// </summary>
		public NativeList<RayCastHit> RayCastAll(float2 origin, float2 direction, float distance, Allocator allocator, int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK){
			return RayCastUtil.RayCastAll(new BufferQuery(this), grid, origin, direction, distance, allocator, layerMask);
		}
		public RayCastHit CircleCast(float2 origin, float radius, float2 direction, float distance, int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK){
			return RayCastUtil.CircleCast(new BufferQuery(this), grid, origin, radius, direction, distance, layerMask);
		}
		public NativeList<RayCastHit> CircleCastAll(float2 origin, float radius, float2 direction, float distance, Allocator allocator, int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK){
			return RayCastUtil.CircleCastAll(new BufferQuery(this), grid, origin, radius, direction, distance, allocator, layerMask);
		}

		public PhysicsEntity OverlapPoint(float2 point, int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK){
			return RayCastUtil.OverlapPoint(new BufferQuery(this), grid, point, layerMask);
		}
		public NativeList<PhysicsEntity> OverlapPointAll(float2 point, Allocator allocator, int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK){
			return RayCastUtil.OverlapPointAll(new BufferQuery(this), grid, point, allocator, layerMask);
		}
		public PhysicsEntity OverlapCircle(float2 position, float radius, int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK){
			return RayCastUtil.OverlapCircle(new BufferQuery(this), grid, position, radius, layerMask);
		}
		public NativeList<PhysicsEntity> OverlapCircleAll(float2 position, float radius, Allocator allocator, int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK){
			return RayCastUtil.OverlapCircleAll(new BufferQuery(this), grid, position, radius, allocator, layerMask);
		}
		public PhysicsEntity OverlapBox(float2 center, float2 size, float angleDegrees, int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK){
			return RayCastUtil.OverlapBox(new BufferQuery(this), grid, center, size, angleDegrees, layerMask);
		}
		public NativeList<PhysicsEntity> OverlapBoxAll(
			float2 center, 
			float2 size, 
			float angleDegrees, 
			Allocator allocator, 
			int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK
		){
			return RayCastUtil.OverlapBoxAll(new BufferQuery(this), grid, center, size, angleDegrees, allocator, layerMask);
		}

		/// <summary>
		/// Calls to this method, argument evaluation included, are removed from builds where
		/// ENABLE_GG_SAFETY_CHKS is not defined.
		/// </summary>
		[System.Diagnostics.Conditional("ENABLE_GG_SAFETY_CHKS")]
		void VerifyNotPredicting(){
		}

		//internals
		struct BufferQuery : IRayCastQuery{
			/// <summary>
			/// Holds a by-value copy of the command buffer; only its componentCollection is used.
			/// </summary>
			public PhysicsCommandBuffer buffer;

			public BufferQuery(PhysicsCommandBuffer buffer){
				this.buffer = buffer;
			}
			/// <summary>
			/// Each accessor maps one IRayCastQuery member straight onto componentCollection, with
			/// no validity check of its own.
			/// </summary>
			public RigidbodyComp GetRigidbodyComp(GGECS.ECSEntity entity){
				return buffer.componentCollection.GetComponent<RigidbodyComp>(entity);
			}
			public ColliderComp GetColliderComp(GGECS.ECSEntity entity){
				return buffer.componentCollection.GetComponent<ColliderComp>(entity);
			}
			public TriggersComp GetTriggersComp(GGECS.ECSEntity entity){
				return buffer.componentCollection.GetComponent<TriggersComp>(entity);
			}
			public bool HasColliderComp(GGECS.ECSEntity entity){
				return buffer.componentCollection.HasComponent<ColliderComp>(entity);	
			}
			public bool HasTriggersComp(GGECS.ECSEntity entity){
				return buffer.componentCollection.HasComponent<TriggersComp>(entity);	
			}
		}
	}
}
