using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;

using GGUtil.Misc;
using GGUtil.Math;

using GGECS;
using AldeTec.Misc;
using AldeTec.Collision;

namespace AldeTec
{
	/// <summary>
	/// Command buffer to queue physics command on the main thread to be executed on the physics thread
	/// or to perform main thread physic queries (eg. rayCast).
	/// </summary>
	public struct PhysicsTransaction
	{
		internal EntityManagerTransaction transaction;
		internal PartitionGrid grid;
		internal CollisionTileMap tileMap;

		#region Entity Commands

		public PhysicsEntity CreateEntity(NativeCreatePhysicsEntityDesc desc)
		{
			return CreateEntity(desc.unsafeDesc);
		}
		/// <summary>
		/// Queues the creation of an entity with the given desc.
		/// </summary>
		public PhysicsEntity CreateEntity(UnsafeNativeCreatePhysicsEntityDesc desc)
		{
			// Setup ecs entity desc.
			UnsafeCreateEntityDesc ecsDesc = desc.GetCreateEntityDesc(Allocator.Temp);

			// Queue entity creation.
			ECSEntity createdEntity = transaction.CreateEntity(ecsDesc);

			// Dispose ecs desc.
			ecsDesc.Dispose();

			// Add entity to grid if necessary.
			if (desc.physDescItem.GetValue().hasGridComp)
			{
                // The grid is written directly, using the position the transaction reports for the
                // new entity.
                AddToGrid(createdEntity, transaction.GetComponent<RigidbodyComp>(createdEntity).position,
                    ECSComponentId.GetId<GridEntryComp>(), ECSComponentId.GetId<ColliderComp>(),
                    ECSComponentId.GetId<TriggersComp>());
			}
					
			// Return created entity.
			return new PhysicsEntity(createdEntity);
		}	

		public NativeArray<PhysicsEntity> CreateEntities(NativeCreatePhysicsEntityDesc desc, NativeArray<float2> positions, Allocator allocator)
		{
			return CreateEntities(desc.unsafeDesc, positions, allocator);
		}
		/// <summary>
		/// Queues the creation of entities with the given desc.
		/// </summary>
		public unsafe NativeArray<PhysicsEntity> CreateEntities(UnsafeNativeCreatePhysicsEntityDesc desc, NativeArray<float2> positions, Allocator allocator)
		{
			int entityCount = positions.Length;

			// Setup ecs entity desc.
			UnsafeCreateEntityDesc ecsDesc = desc.GetCreateEntityDesc(Allocator.Temp);

			// Queue entities creation.
			CreatedEntities createdEntities = transaction.CreateEntities(ecsDesc, entityCount, allocator);

			// Create position componentDatas array.
			RigidbodyComp rigidbodyComp = ecsDesc.GetComponentData<RigidbodyComp>();
			// Uninitialized memory is enough here, because MemCpyReplicate overwrites every byte
			// next.
			NativeArray<RigidbodyComp> componentDatas =
				new NativeArray<RigidbodyComp>(entityCount, Allocator.Temp, NativeArrayOptions.UninitializedMemory);

			// Fills every slot with the desc's template body, so all fields except position come
			// from the desc.
			UnsafeUtility.MemCpyReplicate(
				componentDatas.GetUnsafeReadOnlyPtr(), //destination
				UnsafeUtility.AddressOf<RigidbodyComp>(ref rigidbodyComp), //source
				UnsafeUtility.SizeOf<RigidbodyComp>(), //size
				entityCount); //count

			// Writes each float2 into the first 8 bytes of each RigidbodyComp stride, which relies
			// on position being the first field. With the four shown fields (8 + 8 + 4 + 4 = 24
			// bytes), entity i's position lands at byte 24 * i.
			UnsafeUtility.MemCpyStride(
				componentDatas.GetUnsafeReadOnlyPtr(), //destination
				UnsafeUtility.SizeOf<RigidbodyComp>(), //destinationStride
				positions.GetUnsafeReadOnlyPtr(), //source
				UnsafeUtility.SizeOf<float2>(), //sourceStride
				UnsafeUtility.SizeOf<float2>(), //elementSize
				entityCount); //count

			// Queue position data setting.
			transaction.SetComponents<RigidbodyComp>(createdEntities, componentDatas);
			// The array can be freed once SetComponents has been called.
			componentDatas.Dispose();

			// Add entities to grid if necessary.
			if (ecsDesc.HasComponent<GridEntryComp>())
			{
                // Component ids are looked up once rather than once per entity.
                ECSComponentId entryId = ECSComponentId.GetId<GridEntryComp>();
                ECSComponentId colliderId = ECSComponentId.GetId<ColliderComp>();
                ECSComponentId triggersId = ECSComponentId.GetId<TriggersComp>();

				for (int i = 0; i < entityCount; i++)
				{
					AddToGrid(createdEntities.entities[i],
                        positions[i], entryId, colliderId, triggersId);
				}
			}

			// Dispose ecs desc.
			ecsDesc.Dispose();

			// Return created entities.
			return createdEntities.entities.Reinterpret<PhysicsEntity>();
		}
		/// <summary>
		/// Queues the destruction of an entity.
		/// </summary>
		public void DestroyEntity(PhysicsEntity entity)
		{
            // Remove entity from grid if necessary.
            if (transaction.HasComponent<GridEntryComp>(entity.ecsEntity))
            {
                // Runs before the destruction is queued, while the GridEntryComp can still be
                // read.
                RemoveFromGrid(entity.ecsEntity, ECSComponentId.GetId<GridEntryComp>());
            }

            // Queue entity destruction.
            transaction.DestroyEntity(entity.ecsEntity);
        }
		/// <summary>
		/// Queues desc synchronization with given entity.
		/// </summary>
		public void SyncEntity(PhysicsEntity entity, PhysicsEntityDesc desc)
		{
			// Set rb mass.
			RigidbodyComp rigidbody = transaction.GetComponent<RigidbodyComp>(entity.ecsEntity);
			// Fields are written only when they differ, to avoid queuing an unchanged component.
			if (desc.isKinematic)
			{
				if ((rigidbody.invMass != desc.invMass) ||
					(rigidbody.friction != desc.friction))
				{
					rigidbody.invMass = desc.invMass;
					rigidbody.friction = desc.friction;
					transaction.SetComponent<RigidbodyComp>(entity.ecsEntity, rigidbody);
				}
			}
			else if ((rigidbody.invMass != 0) || (rigidbody.friction != desc.friction))
			{
				// A non-kinematic body is static: invMass is forced to 0 and any velocity is
				// dropped.
				rigidbody.invMass = 0;
				rigidbody.friction = desc.friction;
				rigidbody.velocity = float2.zero;

				transaction.SetComponent<RigidbodyComp>(entity.ecsEntity, rigidbody);
			}

			// Set state.
			if (desc.isKinematic)
			{
				// After this block exactly one of KinematicComp or StaticComp is present, matching
				// desc.isKinematic.
				if (transaction.HasComponent<StaticComp>(entity.ecsEntity))
				{
					transaction.RemoveComponent<StaticComp>(entity.ecsEntity);
				}

				if (!transaction.HasComponent<KinematicComp>(entity.ecsEntity))
				{
					transaction.AddComponent<KinematicComp>(entity.ecsEntity, new KinematicComp());
				}
			}
			else
			{
				if (transaction.HasComponent<KinematicComp>(entity.ecsEntity))
				{
					transaction.RemoveComponent<KinematicComp>(entity.ecsEntity);
				}

				if (!transaction.HasComponent<StaticComp>(entity.ecsEntity))
				{
					transaction.AddComponent<StaticComp>(entity.ecsEntity, new StaticComp());
				}
			}

			// Set Drag.
			KinematicComp kinematic;
			// Drag exists only on kinematic bodies; static ones have no KinematicComp to update.
			if (transaction.TryGetComponent<KinematicComp>(entity.ecsEntity, out kinematic))
			{
				if (kinematic.drag != desc.drag)
				{
					kinematic.drag = desc.drag;

					transaction.SetComponent<KinematicComp>(entity.ecsEntity, kinematic);
				}
			}

			// Set isSleepable.
			if (desc.isSleepable != transaction.HasComponent<SleepableComp>(entity.ecsEntity))
			{
				// The component is toggled only when its presence disagrees with the desc;
				// otherwise existing sleep data is kept.
				if (desc.isSleepable)
				{
					transaction.AddComponent<SleepableComp>(entity.ecsEntity, new SleepableComp());
				}
				else
				{
					transaction.RemoveComponent<SleepableComp>(entity.ecsEntity);
				}
			}

			// Set collisionComp.
			bool hasCollision = desc.collisionData.type != ColliderType.None;
			// ColliderType.None means no collider component at all, not a collider of type None.
			if (hasCollision != transaction.HasComponent<ColliderComp>(entity.ecsEntity))
			{
				if (hasCollision)
				{
					transaction.AddComponent<ColliderComp>(entity.ecsEntity, new ColliderComp());
				}
				else
				{
					transaction.RemoveComponent<ColliderComp>(entity.ecsEntity);
				}
			}

			ColliderComp collisionComp;
			if (transaction.TryGetComponent<ColliderComp>(entity.ecsEntity, out collisionComp))
			{
				// Set collisionComp.
				collisionComp.id = PhysicsWorld.COLLIDER_ID; // Update Id if per runtime collider manipulation is necessary.
				// Every collider field is overwritten from the desc, so any earlier value is
				// discarded.
				collisionComp.layer = desc.collisionData.layer;
				collisionComp.rotation = desc.collisionData.rotation;
				collisionComp.size = desc.collisionData.size;
				collisionComp.type = desc.collisionData.type;

				transaction.SetComponent<ColliderComp>(entity.ecsEntity, collisionComp);
			}

			// Set triggersComp.
			bool hasTrigger = desc.triggerDatas.Count > 0;
			if (hasTrigger != transaction.HasComponent<TriggersComp>(entity.ecsEntity))
			{
				if (hasTrigger)
				{
					transaction.AddComponent<TriggersComp>(entity.ecsEntity, new TriggersComp());
				}
				else
				{
					transaction.RemoveComponent<TriggersComp>(entity.ecsEntity);
				}
			}

			TriggersComp triggersComp;
			if (transaction.TryGetComponent<TriggersComp>(entity.ecsEntity, out triggersComp))
			{
				// Set triggersComp.
				triggersComp.triggers.Clear();
				// The list is rebuilt from scratch, so trigger ids follow desc order. The third
				// trigger always gets START_TRIGGER_ID + 2, and removing an earlier trigger
				// renumbers the later ones.
				for (int i = 0; i < desc.triggerDatas.Count; i++)
				{
					ColliderData triggerData = desc.triggerDatas[i];

					ColliderComp triggerComp = new ColliderComp();
					triggerComp.id = (uint)i + PhysicsWorld.START_TRIGGER_ID; // Update Id if per runtime collider manipulation is necessary.
					triggerComp.layer = triggerData.layer;
					triggerComp.rotation = triggerData.rotation;
					triggerComp.size = triggerData.size;
					triggerComp.type = triggerData.type;

					triggersComp.triggers.Add(triggerComp);
				}

				transaction.SetComponent<TriggersComp>(entity.ecsEntity, triggersComp);
			}

            // Update grid if desc on grid.
            if (transaction.HasComponent<GridEntryComp>(entity.ecsEntity))
            {
                // Runs after the collider and triggers are set, because bounds and mask are read
                // from them. The position used is the one read at the start of the method.
                UpdateGrid(entity.ecsEntity, rigidbody.position,
                    ECSComponentId.GetId<GridEntryComp>(), ECSComponentId.GetId<ColliderComp>(),
                    ECSComponentId.GetId<TriggersComp>());
            }

			// Wake body up.
			WakeUp(entity);
		}
		#endregion

		#region Rigidbody Queries and Commands

		/// <summary>
		/// Queries the position of the given entity.
		/// </summary>
		public float2 GetPosition(PhysicsEntity entity)
		{
			return transaction.GetComponent<RigidbodyComp>(entity.ecsEntity).position;
		}

		/// <summary>
		/// Queues settings of the position of the given entity.
		/// </summary>
		public void SetPosition(PhysicsEntity entity, float2 position)
		{
			// Setup rb component.
			RigidbodyComp rb = transaction.GetComponent<RigidbodyComp>(entity.ecsEntity);
			// Changing the position also refreshes the grid entry and wakes the body, so the move
			// is picked up.
			rb.position = position;

			// Update rigidbody component.
			transaction.SetComponent<RigidbodyComp>(entity.ecsEntity, rb);

			// Update grid if entity on grid.
			if (transaction.HasComponent<GridEntryComp>(entity.ecsEntity))
			{
                UpdateGrid(entity.ecsEntity, position,
                    ECSComponentId.GetId<GridEntryComp>(), ECSComponentId.GetId<ColliderComp>(),
                    ECSComponentId.GetId<TriggersComp>());
            }

			// Wake up body.
			WakeUp(entity);
		}
		
		/// <summary>
		/// Queries the colliderStates of the given entity.
		/// </summary>
		public ValueTypeList4<ColliderState> GetTriggers(PhysicsEntity entity)
		{
			ValueTypeList4<ColliderState> prevTriggers = new ValueTypeList4<ColliderState>();
			TriggersComp triggersComp;
			// An invalid entity, or one without triggers, yields an empty list rather than an
			// exception.
			if (transaction.IsEntityValid(entity.ecsEntity) &&
				transaction.TryGetComponent<TriggersComp>(entity.ecsEntity, out triggersComp))
			{
				for (int i = 0; i < triggersComp.triggers.Count; i++)
				{
					ColliderComp triggerComp = triggersComp.triggers[i];
					ColliderState triggerState = new ColliderState();
					triggerState.colliderId = triggerComp.id;
					triggerState.colliderData = new ColliderData();
					triggerState.colliderData.layer = triggerComp.layer;
					triggerState.colliderData.rotation = triggerComp.rotation;
					triggerState.colliderData.size = triggerComp.size;
					triggerState.colliderData.type = triggerComp.type;

					prevTriggers.Add(triggerState);
				}
			}
			return prevTriggers;
		}

		/// <summary>
		/// Queues waking up of the given entity.
		/// </summary>
		public void WakeUp(PhysicsEntity entity)
		{
			// Removing AsleepComp is all that waking involves here; bodies already awake are left
			// untouched.
			if (transaction.HasComponent<AsleepComp>(entity.ecsEntity))
			{
				transaction.RemoveComponent<AsleepComp>(entity.ecsEntity);
			}
		}
        #endregion

        #region Grid

        /// <summary>
        /// Writes the grid directly rather than through PartitionGridSystem's queue, so queries in
        /// this transaction see the entity at once.
        /// </summary>
        private void AddToGrid(ECSEntity entity, float2 position,
			ECSComponentId entryId, ECSComponentId colliderId, ECSComponentId triggersId)
		{
			CalculateBoundsAndLayer(entity, position,
                colliderId, triggersId, out bounds bounds, out int layerMask, out byte layer);

            // Build grid entry.
            GridEntryComp gridEntryComp = new GridEntryComp();
			gridEntryComp.entry = grid.AddToGrid(entity, layerMask, layer, bounds);

			// Set grid entry component.
			transaction.SetComponent<GridEntryComp>(entity, gridEntryComp, entryId);
		}
        /// <summary>
        /// The old entry is removed before the new one is added, so cells the entity has left stop
        /// listing it.
        /// </summary>
        private void UpdateGrid(ECSEntity entity, float2 position,
            ECSComponentId entryId, ECSComponentId colliderId, ECSComponentId triggersId)
		{
            CalculateBoundsAndLayer(entity, position,
                colliderId, triggersId, out bounds bounds, out int layerMask, out byte layer);

			// Get grid entry component.
			GridEntryComp gridEntryComp = transaction.GetComponent<GridEntryComp>(entity, entryId);

			// Remove from grid.
			grid.RemoveFromGrid(entity, gridEntryComp.entry);

			// Add to grid again.
			gridEntryComp.entry = grid.AddToGrid(entity, layerMask, layer, bounds);

			// Assign new entry.
			transaction.SetComponent<GridEntryComp>(entity, gridEntryComp, entryId);
		}
		private void RemoveFromGrid(ECSEntity entity, ECSComponentId entryId)
		{
			GridEntryComp gridEntryComp = transaction.GetComponent<GridEntryComp>(entity, entryId);

			// Remove from grid.
			grid.RemoveFromGrid(entity, gridEntryComp.entry);
		}
		/// <summary>
		/// Same rule as the CollisionUtil and GridUtil versions, but the layer defaults to
		/// PhysGlobal.NO_LAYER and components are read through the transaction.
		/// </summary>
		private void CalculateBoundsAndLayer(ECSEntity entity, float2 position,
            ECSComponentId colliderId, ECSComponentId triggersId,
			out bounds bounds, out int layerMask, out byte layer)
		{
			bounds = new bounds(position, float2.zero);
			layerMask = 0;
			layer = PhysGlobal.NO_LAYER;

			// Calculate collisionComp and common layer.
			ColliderComp collider;
			if (transaction.TryGetComponent<ColliderComp>(entity, colliderId, out collider))
			{
				bounds.Encapsulate(collider.CalculateBounds(position));
				// Layers must be below 32. C# masks an int shift count to 5 bits, so 1 << 32
				// equals 1 and would alias layer 0.
				layerMask = 1 << collider.layer;
				layer = collider.layer;
			}

			// Calculate triggers layers.
			TriggersComp triggersComp;
			if (transaction.TryGetComponent<TriggersComp>(entity, triggersId, out triggersComp))
			{
				int count = triggersComp.triggers.Count;
				for (int i = 0; i < count; i++)
				{
					ColliderComp triggerComp = triggersComp.triggers[i];

					// Expand bounds.
					bounds.Encapsulate(triggerComp.CalculateBounds(position));

					// Expand layerMask.
					layerMask |= 1 << triggerComp.layer;
				}
			}
		}
		#endregion

		#region TileMap

		public void SetTileCollision(int2 tile, int layer, bool collision)
		{
			tileMap.SetCollision(tile, layer, collision);
		}
		public void SetTileCollisionLayers(int2 tile, int layerMask)
		{
			tileMap.SetCollisionLayers(tile, layerMask);
		}
		public void RemoveAllTileCollision(int2 tile)
		{
			tileMap.RemoveCollision(tile);
		}
		/// <summary>
		/// Takes a world position, unlike HasTileCollision below, which takes a cell.
		/// </summary>
		public bool HasTileCollisionWorld(float2 position, int layerMask)
		{
			return tileMap.HasCollisionWorld(position, layerMask);
		}

		public bool HasTileCollision(int2 cell, int layerMask)
		{
			return tileMap.HasCollision(cell, layerMask);
		}
		#endregion

		#region Casting

		/// <summary>
		/// Reads components through the transaction, so queries see the values the transaction
		/// currently reports.
		/// </summary>
		struct BufferQuery : IRayCastQuery
		{
			public EntityManagerTransaction transaction;

			public BufferQuery(PhysicsTransaction physicsTransaction)
			{
				this.transaction = physicsTransaction.transaction;
			}
			public RigidbodyComp GetRigidbodyComp(ECSEntity entity)
			{
				return transaction.GetComponent<RigidbodyComp>(entity);
			}

			public ColliderComp GetColliderComp(ECSEntity entity)
			{
				return transaction.GetComponent<ColliderComp>(entity);
			}
			public TriggersComp GetTriggersComp(ECSEntity entity)
			{
				return transaction.GetComponent<TriggersComp>(entity);
			}

			public bool HasColliderComp(ECSEntity entity)
			{
				return transaction.HasComponent<ColliderComp>(entity);
			}
			public bool HasTriggersComp(ECSEntity entity)
			{
				return transaction.HasComponent<TriggersComp>(entity);
			}
		}

		/// <summary>
		/// Queues a ray cast query.
		/// </summary>
		/// <seealso cref="RayCastUtil.RayCast"/>
		public RayCastHit RayCast(float2 origin, float2 direction, float distance, int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK)
		{
			// The hit is computed and returned by this call against the transaction's grid.
			return RayCastUtil.RayCast<BufferQuery>(new BufferQuery(this),
				grid, origin, direction, distance, layerMask);
		}
		/// <summary>
		/// Queues a ray cast all query.
		/// </summary>
		/// <seealso cref="RayCastUtil.RayCastAll"/>
		public NativeList<RayCastHit> RayCastAll(float2 origin, float2 direction, float distance, Allocator allocator,
			int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK)
		{
			// The caller owns and must dispose the returned list.
			return RayCastUtil.RayCastAll<BufferQuery>(new BufferQuery(this),
				grid, origin, direction, distance, allocator, layerMask);
		}
		/// <summary>
		/// Queues an overlap point query.
		/// </summary>
		/// <seealso cref="RayCastUtil.OverlapPoint"/>
		public PhysicsEntity OverlapPoint(float2 point, int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK)
		{
			return RayCastUtil.OverlapPoint<BufferQuery>(new BufferQuery(this),
				grid, point, layerMask);
		}
		/// <summary>
		/// Queues an overlap point all query.
		/// </summary>
		/// <seealso cref="RayCastUtil.OverlapPointAll"/>
		public NativeList<PhysicsEntity> OverlapPointAll(float2 point, Allocator allocator, int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK)
		{
			return RayCastUtil.OverlapPointAll<BufferQuery>(new BufferQuery(this),
				grid, point, allocator, layerMask);
		}
		/// <summary>
		/// Queues an overlap circle query.
		/// </summary>
		/// <seealso cref="RayCastUtil.OverlapCircle"/>
		public PhysicsEntity OverlapCircle(float2 position, float radius, int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK)
		{
			return RayCastUtil.OverlapCircle<BufferQuery>(new BufferQuery(this),
				grid, position, radius, layerMask);
		}
		/// <summary>
		/// Queues an overlap circle all query.
		/// </summary>
		/// <seealso cref="RayCastUtil.OverlapCircleAll"/>
		public NativeList<PhysicsEntity> OverlapCircleAll(float2 position, float radius, Allocator allocator,
			int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK)
		{
			return RayCastUtil.OverlapCircleAll<BufferQuery>(new BufferQuery(this),
				grid, position, radius, allocator, layerMask);
		}
		/// <summary>
		/// Queues an overlap box query.
		/// </summary>
		/// <seealso cref="RayCastUtil.OverlapBox"/>
		public PhysicsEntity OverlapBox(float2 center, float2 size, float angleDegrees, int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK)
		{
			return RayCastUtil.OverlapBox<BufferQuery>(new BufferQuery(this),
				grid, center, size, angleDegrees, layerMask);
		}
		/// <summary>
		/// Queues an overlap box all query.
		/// </summary>
		/// <seealso cref="RayCastUtil.OverlapBoxAll"/>
		public NativeList<PhysicsEntity> OverlapBoxAll(float2 center, float2 size, float angleDegrees, Allocator allocator,
			int layerMask = PhysGlobal.DEFAULT_RAYCAST_MASK)
		{
			return RayCastUtil.OverlapBoxAll<BufferQuery>(new BufferQuery(this),
				grid, center, size, angleDegrees, allocator, layerMask);
		}
		#endregion
	}
}
