/*
 * Keeps the spatial partition grid in step with entities. Other code queues add, update and remove
 * requests through UpdatePartitionGridBuffer. When the buffer is processed, a Burst job replays
 * the requests: it recomputes an entity's bounds and layers, reinserts it in the grid and writes
 * the new entry back to its GridEntryComp. The system owns the grid for its whole life. It builds
 * the grid from the settings' cell size, hands it out as external data, serializes it, clears it
 * through a scheduled job and disposes it on destroy.
 */
namespace AldeTec {
	using System;
	using InvalidEnumArgumentException = System.ComponentModel.InvalidEnumArgumentException;
	using Collision;
	using GGECS;
	using GGECS.Systems;
	using GGUtil;
	using GGUtil.Serialization;
	using Misc;
	using Unity.Jobs;
	using Unity.Burst;
	using Unity.Collections;
	using Unity.Mathematics;
	
	class PartitionGridSystem : JobExternalDataBufferSystem<PartitionGrid, UpdatePartitionGridBuffer,
		QueuedUpdatePartitionGridAction>, IClearSystem {
		/// <summary>
		/// Persistent allocation, released only in OnDestroyBufferSystem.
		/// </summary>
		private PartitionGrid _grid;
		

		private JobHandle _updateHandle;
		private CommandBuffer<QueuedUpdatePartitionGridAction> _updateGridBuffer;

		public PartitionGridSystem(PhysicsSettings settings) {
			_grid = new PartitionGrid(settings.gridCellSize, Allocator.Persistent);
		}

		protected override void OnCreateBufferSystem() {
			// GridEntryComp is declared read-write because the job writes new entries back. The
			// body, collider and trigger components are only read.
			AddUsesComponents(
				CompType.ReadWrite<GridEntryComp>(),
				CompType.ReadOnly<RigidbodyComp>(),
				CompType.ReadOnly<ColliderComp>(),
				CompType.ReadOnly<TriggersComp>()
			);
		}

		protected override void OnDestroyBufferSystem() {
			_grid.Dispose();
		}

		protected override JobHandle OnUpdateBuffer(BufferList<QueuedUpdatePartitionGridAction> bufferList,
			JobHandle handle) {
			// worldVersion is passed to SetComponent when the job stores an updated grid entry.
			var job = new HandleBufferJob {
				grid = _grid,
				gridComp = GetComponentFromEntity<GridEntryComp>(false),
				bodyComp = GetComponentFromEntity<RigidbodyComp>(true),
				colComp = GetComponentFromEntity<ColliderComp>(true),
				triggersComp = GetComponentFromEntity<TriggersComp>(true),
				worldVersion = entityManager.worldVersion
			};
			return BufferJobScheduler.Schedule(job, bufferList, handle);
		}

		/// <summary>
		/// Returns the same grid instance whatever readOnly is.
		/// </summary>
		public override PartitionGrid GetExternalData(bool readOnly) {
			return _grid;
		}

		[BurstCompile]
		struct HandleBufferJob : IJobForBuffer<QueuedUpdatePartitionGridAction> {
			public PartitionGrid grid;

			public ComponentFromEntity<GridEntryComp> gridComp;

			[ReadOnly] public ComponentFromEntity<RigidbodyComp> bodyComp;
			[ReadOnly] public ComponentFromEntity<ColliderComp> colComp;
			[ReadOnly] public ComponentFromEntity<TriggersComp> triggersComp;

			public uint worldVersion;

			public void Execute(QueuedUpdatePartitionGridAction item, int index) {
				switch (item.action) {
					case PartitionGridAction.AddEntity: {
						// Requests for entities that are no longer valid when the job runs are
						// skipped.
						if (!this.gridComp.IsEntityValid(item.entity)) break;
						
						// Remove entity if it already exists, this might happen when an entity has been created or destroyed in the same frame
						CollisionUtil.CalculateBoundsAndLayer(item.entity, bodyComp.GetComponent(item.entity).position,
							colComp, triggersComp, out var bounds, out var layerMask, out var layer);

						var gridComp = this.gridComp.GetComponent(item.entity);
						// The old entry is removed before AddToGrid runs, and the returned entry
						// is stored. The component therefore always holds the entry from the
						// latest insertion.
						grid.RemoveFromGrid(item.entity, gridComp.entry);
						gridComp.entry = grid.AddToGrid(item.entity, layerMask, layer, bounds);
						this.gridComp.SetComponent(item.entity, gridComp, worldVersion);
						break;
					}
					// Runs the same recompute, remove and add steps as AddEntity.
					case PartitionGridAction.UpdateEntity: {
						if (!this.gridComp.IsEntityValid(item.entity)) break;

						CollisionUtil.CalculateBoundsAndLayer(item.entity, bodyComp.GetComponent(item.entity).position,
							colComp, triggersComp, out var bounds, out var layerMask, out var layer);

						var gridComp = this.gridComp.GetComponent(item.entity);
						grid.RemoveFromGrid(item.entity, gridComp.entry);
						gridComp.entry = grid.AddToGrid(item.entity, layerMask, layer, bounds);
						this.gridComp.SetComponent(item.entity, gridComp, worldVersion);
						break;
					}
					case PartitionGridAction.RemoveEntity: {
						// Uses the grid entry captured when the request was queued rather than
						// reading the component. No validity check is made here.
						grid.RemoveFromGrid(item.entity, item.gridEntry);
						break;
					}
					default:
						// Any action value other than the three handled ones throws.
						throw new InvalidEnumArgumentException();
				}
			}
		}

		/// <summary>
		/// The buffer gets read-only GridEntryComp access so EnqueueRemove can capture the entity's
		/// current entry.
		/// </summary>
		protected override UpdatePartitionGridBuffer GetBuffer(CommandBufferQueue<QueuedUpdatePartitionGridAction> queue) =>
			new UpdatePartitionGridBuffer() {
				queue = queue,
				gridComp = GetComponentFromEntity<GridEntryComp>(true)
			};

		public override void UpdateBuffer(ref UpdatePartitionGridBuffer buffer) {
			this.buffer.UpdateQueue(ref buffer.queue);
		}

		protected override void OnSerialize<T>(T writer) {
			_grid.Serialize(writer);
		}

		protected override void OnDeserialize<T>(T reader) {
			_grid.Deserialize(reader);
		}

		/// <summary>
		/// Clears the whole grid in a job that runs after handle. The grid's storage stays
		/// allocated for reuse.
		/// </summary>
		public JobHandle ScheduleClear(JobHandle handle) {
			var job = new ClearJob {
				grid = _grid
			};
			return job.Schedule(handle);
		}

		[BurstCompile]
		private struct ClearJob : IJob {
			public PartitionGrid grid;
			
			public void Execute() {
				grid.Clear();
			}
		}
	}

	// Buffer
	internal struct UpdatePartitionGridBuffer : IECSBuffer {
		/// <summary>
		/// Requests go into this queue under the caller's index and are replayed by
		/// HandleBufferJob.
		/// </summary>
		internal CommandBufferQueue<QueuedUpdatePartitionGridAction> queue;
		
		[ReadOnly]
		internal ComponentFromEntity<GridEntryComp> gridComp;
		
		public void EnqueueAdd(ECSEntity entity, int index) {
			var item = new QueuedUpdatePartitionGridAction {
				action = PartitionGridAction.AddEntity,
				entity = entity
			};
			queue.Enqueue(item, index);
		}

		public void EnqueueUpdate(ECSEntity entity, int index) {
			var item = new QueuedUpdatePartitionGridAction {
				action = PartitionGridAction.UpdateEntity,
				entity = entity
			};
			queue.Enqueue(item, index);
		}

		/// <summary>
		/// Reads the entity's GridEntryComp at queue time, so the entity must still have that
		/// component when this is called.
		/// </summary>
		public void EnqueueRemove(ECSEntity entity, int index) {
			var item = new QueuedUpdatePartitionGridAction {
				action = PartitionGridAction.RemoveEntity,
				entity = entity,
				gridEntry = gridComp.GetComponent(entity).entry
			};
			queue.Enqueue(item, index);
		}
	}
}
