/*
 * Advances the physics simulation by one fixed step, scheduled as a single chain of jobs. Each
 * update clears the shared contact lists, runs the entity and tile-map collision phases side by
 * side, and wakes sleeping bodies that touch or move. It then applies forces, solves contacts and
 * re-inserts moved bodies into the partition grid. Finally it post-processes contacts and queues
 * sleep for bodies that have rested long enough. Other systems read the same two contact lists
 * through GetExternalData, and the frame counter, collision map and both lists are serialized
 * together.
 */
using System;
using GGECS;
using AldeTec.Collision;
using AldeTec.Misc;
using GGUtil.Serialization;
using GGECS.Systems;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;

namespace AldeTec
{
    /// <summary>
    /// Owns the per-step contact lists and the layer collision map, and drives the collision and
    /// solver subsystems in a fixed order inside OnUpdate.
    /// </summary>
    internal class PhysicsUpdateSystem : JobExternalDataSystem<PhysicsContactDatabase>
    {
        private EntityCollisionSystem _entityCollisionSystem;
        private TileMapCollisionSystem _tileMapCollisionSystem;
        private SolverSystem _solverSystem;

        /// <summary>
        /// Created once with persistent allocation, emptied by ClearContactsJob at the start of
        /// every update, and disposed in OnDestroy.
        /// </summary>
        private NativeList<EntityContact> _entityContacts;
        private NativeList<TileMapContact> _tileMapContacts;
        private PartitionGridSystem _removeFromGridSystem;

        private DefaultEntityQuery _kinematicQuery;
        private DefaultEntityQuery _sleepableQuery;
        private DefaultEntityQuery _gridUpdateQuery;

        private CollisionMap _collisionMap;
        private PhysicsSettings _settings;

        public EntityCollisionSystem entityCollisionSystem => _entityCollisionSystem;
        public TileMapCollisionSystem tileMapCollisionSystem => _tileMapCollisionSystem;
        public SolverSystem solverSystem => _solverSystem;
        public CollisionMap collisionMap => _collisionMap;


        private float _fixedDeltaTime;
        /// <summary>
        /// Starts at -1 because OnUpdate increments before use, so the first simulated step is
        /// frame 0.
        /// </summary>
        private int _frame = -1;
        private int _storedFrame;

        /// <summary>
        /// Squared threshold, so any speed above 0.01 counts as moving for the wake and sleep
        /// checks.
        /// </summary>
        private const float MIN_SPEED_SQR = 0.0001f;

        /// <summary>
        /// Only stores settings and builds the collision map; the subsystems are created later in
        /// OnCreateExternalDataSystem, once the world is available.
        /// </summary>
        public PhysicsUpdateSystem(float fixedDeltaTime, PhysicsSettings settings)
        {
            _settings = settings;
            _fixedDeltaTime = fixedDeltaTime;
            _collisionMap = new CollisionMap();
            // By default every layer collides with every layer; SetLayerCollision and
            // SetLayerCollisionMask narrow this afterwards.
            for (int i = 0; i < PhysGlobal.MAX_LAYERS; i++)
            {
                _collisionMap.SetCollisionMask(i, PhysGlobal.ALL_LAYERS);
            }
        }

        /// <summary>
        /// Runs before OnStart, which relies on the three subsystems created here.
        /// </summary>
        protected override void OnCreateExternalDataSystem()
        {
            _entityCollisionSystem = world.GetOrCreateSystem<EntityCollisionSystem>();
            _tileMapCollisionSystem = world.GetOrCreateSystem<TileMapCollisionSystem>();
            _solverSystem = world.GetOrCreateSystem<SolverSystem>(_fixedDeltaTime, _settings);

            // Bodies whose forces are integrated: awake, non-static, simulating bodies that have a
            // grid entry.
            _kinematicQuery = CreateDefaultEntityQuery(
                CompType.ReadWrite<RigidbodyComp>(),
                CompType.ReadWrite<KinematicComp>(),
                CompType.ReadOnly<GridEntryComp>(),
                CompType.Exclude<AsleepComp>(),
                CompType.Exclude<StaticComp>(),
                CompType.Exclude<NotSimulatingComp>()
            );

            // Reads the same bodies as the force query but writes SleepableComp, which
            // CheckSleepJob uses to track resting time.
            _sleepableQuery = CreateDefaultEntityQuery(
                CompType.ReadWrite<SleepableComp>(),
                CompType.ReadOnly<RigidbodyComp>(),
                CompType.ReadOnly<KinematicComp>(),
                CompType.Exclude<AsleepComp>(),
                CompType.Exclude<StaticComp>(),
                CompType.Exclude<NotSimulatingComp>()
            );

            // Requires a rigidbody, kinematic and grid entry component, plus at least one of
            // collider or triggers; UpdateGridPositionJob relies on this and treats any chunk
            // without a collider as a trigger-only chunk.
            _gridUpdateQuery = CreateDefaultEntityQuery(
                new EntityQueryDesc
                {
                    all = new CompType[]
                    {
                        CompType.ReadOnly<RigidbodyComp>(),
                        CompType.ReadOnly<KinematicComp>(),
                        CompType.ReadWrite<GridEntryComp>()
                    },
                    any = new CompType[]
                    {
                        CompType.ReadOnly<ColliderComp>(),
                        CompType.ReadOnly<TriggersComp>()
                    },
                    none = new Type[] {typeof(AsleepComp), typeof(StaticComp), typeof(NotSimulatingComp)}
                }, isSpecial: true);

            UsesBuffer<EntityCommandBuffer>();
            UsesWorldTransaction();
            UsesExternalData<CollisionTileMap>();
            UsesExternalData<PartitionGrid>(false);
            DependOnSelf();

            // Persistent so the lists survive across frames and can be serialized between updates.
            _entityContacts = new NativeList<EntityContact>(Allocator.Persistent);
            _tileMapContacts = new NativeList<TileMapContact>(Allocator.Persistent);
        }

        /// <summary>
        /// Merges the declared buffer and data uses of the subsystems into this system, so the jobs
        /// they schedule inside OnUpdate are covered by its dependencies.
        /// </summary>
        protected override void OnStart()
        {
            AddUsesDependenciesFrom(_entityCollisionSystem);
            AddUsesDependenciesFrom(_tileMapCollisionSystem);
            AddUsesDependenciesFrom(_solverSystem);
        }

        /// <summary>
        /// Wraps the two persistent lists without copying their contents; the readOnly flag is
        /// ignored, so every caller sees the lists the current update's jobs write.
        /// </summary>
        public override PhysicsContactDatabase GetExternalData(bool readOnly)
        {
            return new PhysicsContactDatabase()
            {
                entityContacts = _entityContacts,
                tileMapContacts = _tileMapContacts
            };
        }

        /// <summary>
        /// Edits the map that OnUpdate passes to both collision phases; the map is serialized, so
        /// edits survive a save and load.
        /// </summary>
        public void SetLayerCollision(int layer1, int layer2, bool collision)
        {
            _collisionMap.SetCollision(layer1, layer2, collision);
        }

        public void SetLayerCollisionMask(int layer, int layerMask)
        {
            _collisionMap.SetCollisionMask(layer, layerMask);
        }

        /// <summary>
        /// Each stage takes the previous handle, so the order below is the order of execution;
        /// reordering would let a stage read contacts or bodies before the stage that writes them.
        /// </summary>
        protected override JobHandle OnUpdate(JobHandle handle)
        {
            // Incremented on the main thread before scheduling, so every job in this update sees
            // the same frame value.
            _frame++;
            // The clear runs as a job chained on the incoming handle, so jobs from the previous
            // update that still read the lists finish first.
            handle = new ClearContactsJob()
            {
                entityContacts = _entityContacts,
                tileMapContacts = _tileMapContacts
            }.Schedule(handle);

            // Both phases depend only on the clear and write to different lists, so they can run
            // in parallel; the combined handle waits for both.
            var h1 = _entityCollisionSystem.ScheduleCollisionPhase(
                GetExternalData<PartitionGrid>(), _collisionMap, _entityContacts, handle);
            var h2 = _tileMapCollisionSystem.ScheduleCollisionPhase(
                GetExternalData<CollisionTileMap>(), _collisionMap, _tileMapContacts, handle);
            handle = JobHandle.CombineDependencies(h1, h2);

            // Runs on the collected contacts before forces and solving, and edits components
            // through the world transaction.
            handle = new WakeUpJob()
            {
                transaction = GetWorldTransaction(),
                entityContacts = _entityContacts,
                asleepCompId = ECSComponentId.GetId<AsleepComp>(),
                bodyCompId = ECSComponentId.GetId<RigidbodyComp>()
            }.Schedule(handle);


            // The global maximum speed from the settings is passed into each force update.
            var forceJob = new HandleForceJob
            {
                fixedDeltaTime = _fixedDeltaTime,
                maxSpeed = _settings.globalMaxSpeed
            };
            handle = ForEachScheduler.Schedule2<HandleForceJob, RigidbodyComp, KinematicComp>(ref forceJob,
                _kinematicQuery, handle);

            // The frame number goes to the solver together with both contact lists.
            handle = _solverSystem.ScheduleSolve(_frame, _entityContacts, _tileMapContacts, handle);

            //Grid update
            NativeList<ArchetypeChunk> allChunks = default;
            // Fills allChunks only when the query job runs, which is why the grid job reads it as
            // a deferred array.
            handle = _gridUpdateQuery.ScheduleRunQuery(ref allChunks, handle);

            var job = new UpdateGridPositionJob
            {
                grid = GetExternalData<PartitionGrid>(false),
                entityType = GetChunkEntitiesRequest(),
                colType = GetChunkCompsRequest<ColliderComp>(),
                trigType = GetChunkCompsRequest<TriggersComp>(),
                bodyType = GetChunkCompsRequest<RigidbodyComp>(),
                entryType = GetChunkCompsRequest<GridEntryComp>(false),
                chunks = allChunks.AsDeferredJobArray(),
                worldVersion = entityManager.worldVersion
            };
            handle = job.Schedule(handle);

            // Both contact post-passes wait for the grid update and run in parallel with each
            // other; the three handles are merged before the sleep check.
            var handle3 = _entityCollisionSystem.ScheduleProcessUpdatedContacts(_entityContacts, handle);
            var handle4 = _tileMapCollisionSystem.ScheduleProcessUpdatedContacts(_tileMapContacts, handle);

            handle = JobHandle.CombineDependencies(handle, handle3, handle4);

            // AsleepComp is added through the command buffer, so sleep takes effect only when the
            // buffer is played back, not during this chain.
            var sleepJob = new CheckSleepJob
            {
                frame = _frame,
                deltaTime = _fixedDeltaTime,
                cmdBuffer = GetBuffer<EntityCommandBuffer>(),
                asleepCompId = ECSComponentId.GetId<AsleepComp>()
            };
            handle = ForEachScheduler.Schedule1<CheckSleepJob, SleepableComp, RigidbodyComp>(ref sleepJob,
                _sleepableQuery, handle);

            return handle;
        }

        /// <summary>
        /// Write order must match OnDeserialize exactly: frame, collision map, entity contacts,
        /// tile-map contacts.
        /// </summary>
        protected override void OnSerialize<T>(T writer)
        {
            writer.WriteValue(_frame);
            writer.WriteValue(_collisionMap);
            writer.WriteList(_entityContacts);
            writer.WriteList(_tileMapContacts);
        }

        protected override void OnDeserialize<T>(T reader)
        {
            _frame = reader.ReadValue<int>();
            _collisionMap = reader.ReadValue<CollisionMap>();
            // Reads into the existing persistent lists instead of allocating new ones, so the
            // lists shared through GetExternalData stay the same instances.
            reader.ReadList(_entityContacts);
            reader.ReadList(_tileMapContacts);
        }

        protected override void OnDestroy()
        {
            // Frees the persistent lists allocated in OnCreateExternalDataSystem.
            _entityContacts.Dispose();
            _tileMapContacts.Dispose();
        }


        /// <summary>
        /// Empties both lists while keeping their allocations, so the collision phases refill them
        /// each step.
        /// </summary>
        [BurstCompile]
        private struct ClearContactsJob : IJob
        {
            public NativeList<EntityContact> entityContacts;
            public NativeList<TileMapContact> tileMapContacts;

            public void Execute()
            {
                entityContacts.Clear();
                tileMapContacts.Clear();
            }
        }

        [BurstCompile]
        private struct WakeUpJob : IJob
        {
            public EntityManagerTransaction transaction;
            [ReadOnly] public NativeList<EntityContact> entityContacts;
            public ECSComponentId asleepCompId;
            public ECSComponentId bodyCompId;

            public void Execute()
            {
                var num = entityContacts.Length;
                for (int i = 0; i < num; i++)
                {
                    var contact = entityContacts[i];
                    // Close contacts, with separation at or below the awake threshold, wake both
                    // bodies whatever their speed.
                    if (contact.separation <= PhysGlobal.AWAKE_SEPARATION)
                    {
                        if (transaction.HasComponent(contact.entity1, asleepCompId))
                        {
                            transaction.RemoveComponent(contact.entity1, asleepCompId);
                        }

                        if (transaction.HasComponent(contact.entity2, asleepCompId))
                        {
                            transaction.RemoveComponent(contact.entity2, asleepCompId);
                        }

                        continue;
                    }

                    // Farther contacts wake a body only if it is moving faster than 0.01; a
                    // resting partner of that body stays asleep.
                    var body1 = transaction.GetComponent<RigidbodyComp>(contact.entity1, bodyCompId);
                    var body2 = transaction.GetComponent<RigidbodyComp>(contact.entity2, bodyCompId);
                    if (math.lengthsq(body1.velocity) > MIN_SPEED_SQR &&
                        transaction.HasComponent(contact.entity1, asleepCompId))
                    {
                        transaction.RemoveComponent(contact.entity1, asleepCompId);
                    }

                    if (math.lengthsq(body2.velocity) > MIN_SPEED_SQR &&
                        transaction.HasComponent(contact.entity2, asleepCompId))
                    {
                        transaction.RemoveComponent(contact.entity2, asleepCompId);
                    }
                }
            }
        }

        [BurstCompile]
        private struct HandleForceJob : IJobForEach2<RigidbodyComp, KinematicComp>
        {
            public float fixedDeltaTime;
            public float maxSpeed;
            public GGECS.GGDebug.ChecksumBurstTracerHelper tracer;

            /// <summary>
            /// Delegates the whole integration step to UpdateUtil.UpdateForce, which receives the
            /// fixed step and the speed cap.
            /// </summary>
            public void Execute(ECSEntity entity, int index, ref RigidbodyComp body, ref KinematicComp kinematic)
            {
                UpdateUtil.UpdateForce(fixedDeltaTime, maxSpeed, ref body, ref kinematic);
            }
        }

        [BurstCompile]
        private struct UpdateGridPositionJob : IJob
        {
            public PartitionGrid grid;

            [ReadOnly]
            public NativeArray<ArchetypeChunk> chunks;

            [ReadOnly]
            public ChunkEntitiesRequest entityType;

            [ReadOnly]
            public ChunkComponentsRequest<ColliderComp> colType;

            [ReadOnly]
            public ChunkComponentsRequest<TriggersComp> trigType;

            [ReadOnly]
            public ChunkComponentsRequest<RigidbodyComp> bodyType;

            public ChunkComponentsRequest<GridEntryComp> entryType;

            public uint worldVersion;


            /// <summary>
            /// Picks one of three update paths per chunk from its component layout; a chunk without
            /// a collider must have triggers because of the grid query.
            /// </summary>
            public void Execute()
            {
                var numChunks = chunks.Length;
                for (int i = 0; i < numChunks; i++)
                {
                    var arch = chunks[i];

                    var hasCol = arch.HasComponent(colType);

                    if (hasCol)
                    {
                        var hasTrig = arch.HasComponent(trigType);
                        if (hasTrig)
                        {
                            UpdateColTrig(arch);
                        }
                        else
                        {
                            UpdateCol(arch);
                        }
                    }
                    else
                    {
                        UpdateTrig(arch);
                    }
                }
            }

            /// <summary>
            /// Grows the collider bounds to enclose every trigger and sets one mask bit per layer;
            /// a collider on layer 2 with triggers on layers 3 and 5 gives mask 4 | 8 | 32 = 44,
            /// while col.layer stays the primary layer.
            /// </summary>
            private void UpdateColTrig(ArchetypeChunk chunk)
            {
                var entities = chunk.GetEntities(entityType);
                var cols = chunk.GetComponents(colType, worldVersion);
                var trigs = chunk.GetComponents(trigType, worldVersion);
                var bodies = chunk.GetComponents(bodyType, worldVersion);
                var entries = chunk.GetComponents(entryType, worldVersion);

                var count = chunk.entityCount;
                for (int i = 0; i < count; i++)
                {
                    var entity = entities[i];
                    var entry = entries[i];

                    var col = cols[i];
                    var pos = bodies[i].position;
                    var bounds = col.CalculateBounds(pos);
                    var layerMask = 1 << col.layer;

                    var trig = trigs[i];
                    var num = trig.triggers.Count;
                    for (int t = 0; t < num; t++)
                    {
                        var collider = trig.triggers[t];
                        bounds.Encapsulate(collider.CalculateBounds(pos));
                        layerMask |= 1 << collider.layer;
                    }

                    // The old grid entry is removed before re-adding, and the returned entry
                    // handle is written back so the next update removes the right one.
                    grid.RemoveFromGrid(entity, entry.entry);
                    entry.entry = grid.AddToGrid(entity, layerMask, col.layer, bounds);
                    entries[i] = entry;
                }
            }

            /// <summary>
            /// Collider-only bodies use their collider bounds and a single-bit mask for the
            /// collider's layer.
            /// </summary>
            private void UpdateCol(ArchetypeChunk chunk)
            {
                var entities = chunk.GetEntities(entityType);
                var cols = chunk.GetComponents(colType, worldVersion);
                var bodies = chunk.GetComponents(bodyType, worldVersion);
                var entries = chunk.GetComponents(entryType, worldVersion);

                var count = chunk.entityCount;
                for (int i = 0; i < count; i++)
                {
                    var entity = entities[i];
                    var entry = entries[i];

                    var col = cols[i];
                    var body = bodies[i];
                    var bounds = col.CalculateBounds(body.position);

                    grid.RemoveFromGrid(entity, entry.entry);
                    entry.entry = grid.AddToGrid(entity, 1 << col.layer, col.layer, bounds);
                    entries[i] = entry;
                }
            }

            /// <summary>
            /// Trigger-only bodies combine all trigger bounds and layers; bounds and layerMask are
            /// fully reset from the first trigger of each entity, so values from the previous
            /// entity never leak in.
            /// </summary>
            private void UpdateTrig(ArchetypeChunk chunk)
            {
                var entities = chunk.GetEntities(entityType);
                var trigs = chunk.GetComponents(trigType, worldVersion);
                var bodies = chunk.GetComponents(bodyType, worldVersion);
                var entries = chunk.GetComponents(entryType, worldVersion);

                var bounds = new GGUtil.Math.bounds();
                var layerMask = 0;

                var count = chunk.entityCount;
                for (int i = 0; i < count; i++)
                {
                    var entity = entities[i];
                    var entry = entries[i];
                    var pos = bodies[i].position;
                    var trig = trigs[i];
                    var num = trig.triggers.Count;
                    // An entity with an empty trigger list is skipped and keeps whatever grid
                    // entry it already had.
                    if (num > 0)
                    {
                        var collider = trig.triggers[0];
                        bounds = collider.CalculateBounds(pos);
                        layerMask = 1 << collider.layer;
                        for (int t = 1; t < num; t++)
                        {
                            collider = trig.triggers[t];
                            bounds.Encapsulate(collider.CalculateBounds(pos));
                            layerMask |= 1 << collider.layer;
                        }


                        grid.RemoveFromGrid(entity, entry.entry);
                        // NO_LAYER is passed as the primary layer because these bodies have no
                        // collider.
                        entry.entry = grid.AddToGrid(entity, layerMask, PhysGlobal.NO_LAYER, bounds);
                        entries[i] = entry;
                    }
                }
            }
        }

        /// <summary>
        /// Seconds a body must stay below the speed threshold before it is put to sleep.
        /// </summary>
        private static readonly float SLEEP_AFTER_TIME = 0.1f;
        
        [BurstCompile]
        private struct CheckSleepJob : IJobForEach1<SleepableComp, RigidbodyComp>
        {
            public int frame;
            public EntityCommandBuffer cmdBuffer;
            public ECSComponentId asleepCompId;
            public float deltaTime;

            /// <summary>
            /// Movement above 0.01 resets the rest timer; otherwise the timer grows by one step.
            /// With a step of 1/32 second, a body sleeps on its fourth slow step, since 4 × 0.03125
            /// = 0.125 reaches 0.1 but three steps give only 0.09375.
            /// </summary>
            public void Execute(ECSEntity entity, int index, ref SleepableComp sleepable, RigidbodyComp body)
            {
                if (math.lengthsq(body.velocity) > MIN_SPEED_SQR)
                {
                    sleepable.timeResting = 0;
                    return;
                }

                sleepable.timeResting += deltaTime;
                // Sleep also requires lastFrameSolved to be no later than the current frame.
                if (sleepable.lastFrameSolved <= frame && sleepable.timeResting >= SLEEP_AFTER_TIME)
                {
                    cmdBuffer.EnqueueAddComponent<AsleepComp>(entity, asleepCompId, index);
                }
            }
        }
    }
}
