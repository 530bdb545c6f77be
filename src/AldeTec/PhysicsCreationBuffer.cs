using GGECS;
using GGECS.Systems;
using Unity.Collections;

namespace AldeTec{
	/// <summary>
	/// Provides access to the methods of an EntityCommandBuffer that create new physics entities.
	/// Provides access to the methods of a PhysicsEntityCommandBuffer that are only "create" related. 
	/// </summary>
	public struct PhysicsCreationBuffer{
		internal UpdatePartitionGridBuffer updateGridBuffer;
		internal EntityCommandBuffer entityBuffer;
		[ReadOnly] internal ComponentFromEntity<GridEntryComp> gridEntryHandle;
		internal uint worldVersion;

		/// <summary>
		/// Enqueues the creation of a new entity using the passed NativeCreatePhysicsEntityDesc.
		/// When used while predicting, the new entity will stay in the world only for one frame. 
		/// </summary>
		public PhysicsEntity CreateEntity(NativeCreatePhysicsEntityDesc desc, int index){
			// Unwraps the descriptor and forwards it to the unsafe overload.
			return CreateEntity(desc.desc, index);
		}

		/// <summary>
		/// Enqueues the creation of a new entity using the passed UnsafeNativeCreatePhysicsEntityDesc. 
		/// When used while predicting, the new entity will stay in the world only for one frame. 
		/// </summary>
		public PhysicsEntity CreateEntity(UnsafeNativeCreatePhysicsEntityDesc desc, int index){
			//create general ecs entity
			var entityDesc = desc.GetCreateEntityDesc(Allocator.Temp);
			// entityDesc is disposed right after this call and must not be used past this point.
			ECSEntity retEntity = entityBuffer.EnqueueCreateEntity(entityDesc, index, worldVersion);
			entityDesc.Dispose();

			// Only descriptors flagged with a grid component are queued for insertion into the
			// partition grid, using the same index as the creation.
			if(desc.physDescItem.GetValue().hasGridComp){
				updateGridBuffer.EnqueueAdd(retEntity, index);
			}

			return new PhysicsEntity(retEntity);
		}

		/// <summary>
		/// Enqueues the destruction of the passed entity.
		/// </summary>
		public void DestroyEntity(PhysicsEntity entity, int index){
			// Entities that are no longer valid are ignored without any error.
			if(!entityBuffer.IsEntityValid(entity.ecsEntity))
				return;

			// Grid removal is queued only for entities that carry a GridEntryComp, mirroring the
			// add made at creation.
			if(gridEntryHandle.HasComponent(entity.ecsEntity)){
				updateGridBuffer.EnqueueRemove(entity.ecsEntity, index);
			}

			entityBuffer.EnqueueDestroyEntity(entity.ecsEntity, index);
		}
	}
}
