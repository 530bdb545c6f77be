/*
 * Schedules a user job in parallel over every entity matched by the world's sync query, one chunk
 * per work item, giving it each entity, that entity's rigidbody position and the chunk index.
 * Schedule first waits on the world's current sync dependency, then runs the chunk query, then
 * queues the deferred parallel job over the resulting chunk list. Finally it registers the new
 * handle with the world, so later sync work waits on this job. JobStruct builds the executor
 * delegate once per job type, and its Data struct does the per-chunk work.
 */
using GGECS;
using Unity.Collections;
using Unity.Jobs;
using Unity.Jobs.LowLevel.Unsafe;

namespace AldeTec {
    /// <summary>
    /// A scheduler for jobs that can sync with the physics engine after integration.
    /// </summary>
    public static class PhysicsSyncScheduler {
        public static JobHandle Schedule<TJ>(
            this TJ job,
            PhysicsWorld world,
            JobHandle handle) where TJ : struct, IJobForPhysicsSync {
            // Combine synchronization dependencies
            handle = JobHandle.CombineDependencies(handle, world.GetSyncDependency());

            // Setup for physics entities that need to sync with the physics engine
            NativeList<ArchetypeChunk> chunks = default;
            // The query job fills the chunk list, so its length is known only when the deferred
            // job starts. The batch size of one makes each chunk its own work item.
            handle = world.syncQuery.ScheduleRunQuery(ref chunks, handle);

            // Schedule job
            handle = JobScheduleUtil.ScheduleJobParallelForDeferred(
                new JobStruct<TJ>.Data {
                    chunks = chunks,
                    entitiesRequest = world.syncQuery.GetChunkEntitiesRequest(),
                    bodyRequest = world.syncQuery.GetChunkCompsRequest<RigidbodyComp>(true),
                    worldVersion = world.syncQuery.entityManager.worldVersion,
                    job = job
                },
                chunks, 1, ScheduleMode.Batched, JobStruct<TJ>.EXECUTE_FUNC, handle);

            // Add the dependency to our dependencies
            world.AddSyncDependency(handle);

            return handle;
        }

        internal struct JobStruct<TJ> where TJ : struct, IJobForPhysicsSync {
            public static readonly ScheduleCache<Data, TJ>.ExecuteJobFunction EXECUTE_FUNC;

            /// <summary>
            /// The static constructor builds the delegate once per job type, so repeated Schedule
            /// calls reuse it.
            /// </summary>
            static JobStruct() {
                EXECUTE_FUNC = new ScheduleCache<Data, TJ>.ExecuteJobFunction(Execute);
            }

            public struct Data : IJobData {
                [Unity.Collections.ReadOnly]
                public NativeList<ArchetypeChunk> chunks;
                [Unity.Collections.ReadOnly]
                public ChunkEntitiesRequest entitiesRequest;
                [Unity.Collections.ReadOnly]
                public ChunkComponentsRequest<RigidbodyComp> bodyRequest;
                /// <summary>
                /// Captured when Schedule runs and passed to GetComponents together with the body
                /// request.
                /// </summary>
                public uint worldVersion;
                public TJ job;

                public int count => chunks.Length;
                public bool runParallel => true;

                /// <summary>
                /// Entities and bodies are read from the same chunk, so index i refers to the same
                /// entity in both arrays.
                /// </summary>
                public void Execute(int index) {
                    ArchetypeChunk chunk = chunks[index];
                    var entities = chunk.GetEntities(entitiesRequest);
                    var bodies = chunk.GetComponents(bodyRequest, worldVersion);
                    int count = entities.Length;
                    for (int i = 0; i < count; ++i) {
                        var entity = new PhysicsEntity(entities[i]);
                        // The third argument is the chunk index, not the entity's position within
                        // the chunk.
                        job.ExecuteSync(entity, bodies[i].position, index);
                    }
                }
            }

            public static void Execute(
                ref Data data,
                System.IntPtr additionalPtr,
                System.IntPtr bufferRangePatchData,
                ref JobRanges ranges,
                int jobIndex) {
                JobScheduleUtil.ExecuteJobExecutor(
                    data, bufferRangePatchData, ref ranges, jobIndex);
            }
        }
    }
}
