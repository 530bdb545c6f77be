/*
 * Resolves contacts and moves bodies for one fixed physics step. ScheduleSolve chains three jobs:
 * velocity iterations over entity and tile map contacts, integration of position from velocity for
 * awake, simulating, non-static kinematic bodies, and position iterations that also mark bodies in
 * close contact as recently solved. Each job is scheduled on the previous handle because it reads
 * the RigidbodyComp values the one before it wrote. Iteration counts, friction and time step are
 * set in the constructor and stay fixed afterwards.
 */
using GGECS;
using GGECS.Systems;
using AldeTec.Collision;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;

namespace AldeTec
{
    internal class SolverSystem : JobComponentSystem
    {
        private DefaultEntityQuery _kinematicQuery;
        private float _fixedDeltaTime;
        private int _velocityIterations;
        private int _positionIterations;
        private float _tileMapFriction;
        
        /// <summary>
        /// Hands the contact lists and settings to SolverUtil; body reads and writes go through
        /// BodyGetterSetter, so each write is stamped with worldVersion.
        /// </summary>
        [BurstCompile]
        private struct VelocityIterationsJob : IJob
        {
            public NativeList<EntityContact> entityContacts;
            public NativeList<TileMapContact> tileMapContacts;
            public ComponentFromEntity<RigidbodyComp> bodyComp;
            public int iterations;
            public float fixedDeltaTime;
            public float tileMapFriction;
            public uint worldVersion;

            public void Execute()
            {
                var getterSetter = new BodyGetterSetter
                {
                    bodyComp = bodyComp,
                    worldVersion = worldVersion
                };
                SolverUtil.HandleVelocityIterations(entityContacts, tileMapContacts, iterations, fixedDeltaTime, tileMapFriction, getterSetter);
            }
        }
        
        [BurstCompile]
        private struct PositionIterationsEntitiesJob : IJob
        {
            [ReadOnly]
            public NativeList<EntityContact> entityContacts;
            [ReadOnly]
            public NativeList<TileMapContact> tileMapContacts;
            public ComponentFromEntity<RigidbodyComp> bodyComp;
            public ComponentFromEntity<SleepableComp> sleepableComp;
            public int iterations;
            public int frame;
            public uint worldVersion;

            public void Execute()
            {
                var getterSetter = new BodyGetterSetter
                {
                    bodyComp = bodyComp,
                    worldVersion = worldVersion
                };
                SolverUtil.HandlePositionIterations(entityContacts, tileMapContacts, iterations, getterSetter);

                // After position correction, each entity contact whose separation is below
                // AWAKE_SEPARATION sets lastFrameSolved to frame + 1 on every sleepable
                // participant; with frame 10 the stored value is 11.
                int c = entityContacts.Length;
                for (int i = 0; i < c; i++)
                {
                    EntityContact contact = entityContacts[i];
                    if (contact.separation < PhysGlobal.AWAKE_SEPARATION)
                    {
                        if (sleepableComp.HasComponent(contact.entity1))
                        {
                            var sleep = sleepableComp.GetComponent(contact.entity1);
                            sleep.lastFrameSolved = frame + 1;
                            sleepableComp.SetComponent(contact.entity1, sleep, worldVersion);
                        }

                        if (sleepableComp.HasComponent(contact.entity2))
                        {
                            var sleep = sleepableComp.GetComponent(contact.entity2);
                            sleep.lastFrameSolved = frame + 1;
                            sleepableComp.SetComponent(contact.entity2, sleep, worldVersion);
                        }
                    }
                }

                // Tile map contacts name one entity, since the other side is the tile map.
                c = tileMapContacts.Length;
                for (int i = 0; i < c; i++)
                {
                    TileMapContact contact = tileMapContacts[i];
                    if (contact.separation < PhysGlobal.AWAKE_SEPARATION)
                    {
                        if (sleepableComp.HasComponent(contact.entity))
                        {
                            var sleep = sleepableComp.GetComponent(contact.entity);
                            sleep.lastFrameSolved = frame + 1;
                            sleepableComp.SetComponent(contact.entity, sleep, worldVersion);
                        }
                    }
                }
            }
        }

        [BurstCompile]
        private struct UpdateBodyPositionsJob : IJobForEach1<RigidbodyComp>
        {
            public float fixedDeltaTime;

            /// <summary>
            /// Explicit Euler step: velocity (2, -1) with fixedDeltaTime 0.02 moves the body by
            /// (0.04, -0.02).
            /// </summary>
            public void Execute(ECSEntity entity, int index, ref RigidbodyComp body)
            {
                body.position += body.velocity * fixedDeltaTime;
            }
        }
        
        /// <summary>
        /// Lets SolverUtil read and write rigidbodies through IBodyGetterSetter; every write
        /// carries the world version captured when the job was built.
        /// </summary>
        private struct BodyGetterSetter : IBodyGetterSetter
        {
            public ComponentFromEntity<RigidbodyComp> bodyComp;
            public uint worldVersion;

            public RigidbodyComp GetRigidbody(ECSEntity entity)
            {
                return bodyComp.GetComponent(entity);
            }

            public void SetRigidbody(ECSEntity entity, RigidbodyComp body)
            {
                bodyComp.SetComponent(entity, body, worldVersion);
            }
        }

        public SolverSystem(float fixedDeltaTime, PhysicsSettings settings)
        {
            _fixedDeltaTime = fixedDeltaTime;
            _velocityIterations = settings.numOfVelocityIterations;
            _positionIterations = settings.numOfPositionIterations;
            _tileMapFriction = settings.tileMapFriction;
        }

        protected override void OnCreate()
        {
            // Asleep, non-simulating and static bodies are left out, so integration does not move
            // them.
            _kinematicQuery = CreateDefaultEntityQuery( CompType.ReadWrite<RigidbodyComp>(), CompType.ReadOnly<KinematicComp>(), CompType.Exclude<AsleepComp>(), CompType.Exclude<NotSimulatingComp>(), CompType.Exclude<StaticComp>());
            // SleepableComp is written through ComponentFromEntity rather than through the query,
            // so its use is declared separately.
            AddUsesComponents(CompType.ReadWrite<SleepableComp>());
        }

        public JobHandle ScheduleSolve(int frame, NativeList<EntityContact> entityContacts, NativeList<TileMapContact> tileMapContacts, JobHandle handle)
        {
            handle = new VelocityIterationsJob
            {
                entityContacts = entityContacts,
                tileMapContacts = tileMapContacts,
                bodyComp = GetComponentFromEntity<RigidbodyComp>(),
                iterations = _velocityIterations,
                fixedDeltaTime = _fixedDeltaTime,
                tileMapFriction = _tileMapFriction,
                worldVersion = entityManager.worldVersion,
            }.Schedule(handle);
            
            var bodyUpdateJob = new UpdateBodyPositionsJob
            {
                fixedDeltaTime = _fixedDeltaTime
            };
            
            // Runs after velocity iterations so positions advance with the corrected velocities.
            handle = ForEachScheduler.Schedule1<UpdateBodyPositionsJob, RigidbodyComp>(ref bodyUpdateJob, _kinematicQuery, handle);
            
            // Position iterations come last so they correct the positions that were just
            // integrated.
            handle = new PositionIterationsEntitiesJob
            {
                entityContacts = entityContacts,
                tileMapContacts = tileMapContacts,
                bodyComp = GetComponentFromEntity<RigidbodyComp>(),
                iterations = _positionIterations,
                frame = frame,
                sleepableComp = GetComponentFromEntity<SleepableComp>(),
                worldVersion = entityManager.worldVersion
            }.Schedule(handle);
            
            return handle;
        }
    }
}
