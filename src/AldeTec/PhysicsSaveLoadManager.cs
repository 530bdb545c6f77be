/*
 * Schedules saving and loading of the physics world as chains of jobs. Saving writes the ECS world
 * and then the collision tile map into the same writer. Loading reads them in that same order and
 * then runs the ECS load stages. It also registers a remapper for PhysicsEntity values and
 * rebuilds the partition grid from components, because this class never writes the grid. Every
 * method takes and returns a JobHandle, so each stage runs only after the previous one finishes.
 */
namespace AldeTec {
	using GGECS;
	using GGECS.Serialization;
	using AldeTec.Misc;
	using GGUtil;
	using GGUtil.Serialization;
	using Collision;
	using Unity.Burst;
	using Unity.Collections;
	using Unity.Jobs;

	public class PhysicsSaveLoadManager {
		private ECSWorld _world;
		private CollisionTileMap _tileMap;
		private PartitionGrid _grid;

		/// <summary>
		/// Matches entities that have GridEntryComp and RigidbodyComp plus at least one of
		/// ColliderComp or TriggersComp. These are the entities the grid rebuild reinserts.
		/// </summary>
		private DefaultEntityQuery _query;

		internal PhysicsSaveLoadManager(ECSWorld world) {
			_world = world;
			_tileMap = world.GetExternalData<CollisionTileMap>(false);
			_grid = world.GetExternalData<PartitionGrid>(false);

			_query = _world.entityManager.CreateDefaultEntityQuery(new EntityQueryDesc {
				all = new[] {
					CompType.ReadWrite<GridEntryComp>(),
					CompType.ReadOnly<RigidbodyComp>()
				},
				any = new[] {
					CompType.ReadOnly<ColliderComp>(),
					CompType.ReadOnly<TriggersComp>()
				}
			});
		}

		public JobHandle ScheduleSave(MemoryWriter writer, JobHandle handle) {
			handle = _world.saveLoadManager.ScheduleSave(writer, ComponentMask.invalid, handle);
			// The tile map follows the ECS data in the stream, and ScheduleReadWorld reads it back
			// in that order.
			var job = new SaveTileMapColliderJob {
				writer = writer,
				tileMap = _tileMap
			};
			return job.Schedule(handle);
		}

		[BurstCompile]
		private struct SaveTileMapColliderJob : IJob {
			public MemoryWriter writer;
			public CollisionTileMap tileMap;
			
			public void Execute() {
				tileMap.Serialize(writer);
			}
		}

		public JobHandle ScheduleLoadAll(MemoryReader reader, ECSStaticLoadData data, JobHandle handle) {
			// The stages run strictly in sequence. worldData is allocated persistently because it
			// must outlive all these jobs, and it is disposed only after post-processing.
			handle = ScheduleReadWorld(reader, data, handle, out var worldData, Allocator.Persistent);
			handle = SchedulePatchComponentsUpgrade(data, worldData, handle);
			handle = ScheduleFinishPrePopulate(data, worldData, handle);
			handle = SchedulePopulateWorld(data, worldData, handle);
			handle = ScheduleLoadPostProcess(data, handle);
			handle = worldData.Dispose(handle);
			return handle;
		}

		public JobHandle ScheduleReadWorld(MemoryReader reader, ECSStaticLoadData data, JobHandle handle,
			out ECSWorldLoadData worldData, Allocator allocator) {
			handle = _world.saveLoadManager.ScheduleReadWorld(reader, data, handle, out worldData, allocator);
			// Must be scheduled after the world read, since the tile map data comes after the ECS
			// data in the reader.
			var job = new LoadTileMapColliderJob {
				reader = reader,
				tileMap = _tileMap
			};
			handle = job.Schedule(handle);
			
			return handle;
		}

		[BurstCompile]
		private struct LoadTileMapColliderJob : IJob {
			public MemoryReader reader;
			public CollisionTileMap tileMap;
			
			public void Execute() {
				tileMap.Deserialize(reader);
			}
		}

		/// <summary>
		/// Returns handle unchanged; no component patching is scheduled.
		/// </summary>
		public JobHandle SchedulePatchComponentsUpgrade(ECSStaticLoadData loadData, ECSWorldLoadData worldData, JobHandle handle) {
			return handle;
		}

		public JobHandle ScheduleFinishPrePopulate(ECSStaticLoadData loadData, ECSWorldLoadData worldData, JobHandle handle) {
			handle = _world.saveLoadManager.ScheduleFinishPrePopulate(loadData, worldData, handle);

			// Wraps the ECS entity remapper produced by the pre-populate stage, so it is
			// registered only after that stage has been scheduled.
			var remapper = new PhysicsEntityRemapper {
				remapper = loadData.remapCache.GetWorldRemapper<ECSEntityRemapper>(_world)
			};
			loadData.remapCache.SetWorldRemapper(_world, remapper, true);
			return handle;
		}

		public JobHandle SchedulePopulateWorld(ECSStaticLoadData loadData, ECSWorldLoadData worldData, JobHandle handle) {
			handle = _world.saveLoadManager.SchedulePopulateWorld(loadData, worldData, handle);
			return handle;
		}

		public JobHandle ScheduleLoadPostProcess(ECSStaticLoadData loadData, JobHandle handle) {
			// The rebuild waits for jobs using the query's components and the grid, as well as for
			// the earlier load stages.
			handle = JobHandle.CombineDependencies(
				_world.compDepManager.GetDependency(_query.dependencyDesc),
				_world.externalDataDepManager.GetDependency<PartitionGrid>(false),
				handle
			);
			
			var job = new RebuildPartitionGridJob {
				grid = _grid,
				colComp	= _world.entityManager.GetComponentFromEntity<ColliderComp>(true),
				triggersComp = _world.entityManager.GetComponentFromEntity<TriggersComp>(true)
			};
			handle = ForEachScheduler.ScheduleSingle1(ref job, _query, handle);

			// Registering the rebuild handle makes later users of these components and of the grid
			// wait for it.
			_world.compDepManager.AddDependency(handle, _query.dependencyDesc);
			_world.externalDataDepManager.AddDependency<PartitionGrid>(handle, false);
			

			return _world.saveLoadManager.ScheduleLoadPostProcess(loadData, handle);
		}

		[BurstCompile]
		private struct RebuildPartitionGridJob : IJobForEach1<GridEntryComp, RigidbodyComp> {
			public PartitionGrid grid;
			[ReadOnly] public ComponentFromEntity<ColliderComp> colComp;
			[ReadOnly] public ComponentFromEntity<TriggersComp> triggersComp;
			
			/// <summary>
			/// Computes each matching entity's bounds and layers from its body position, inserts it
			/// into the grid and stores the returned entry in its GridEntryComp.
			/// </summary>
			public void Execute(ECSEntity entity, int index, ref GridEntryComp gridEntry, RigidbodyComp body) {
				CollisionUtil.CalculateBoundsAndLayer(entity, body.position, colComp, triggersComp, out var bounds,
					out var layerMask, out var layer);

				gridEntry.entry = grid.AddToGrid(entity, layerMask, layer, bounds);
			}
		}
	}
}
