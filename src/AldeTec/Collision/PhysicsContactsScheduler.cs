/*
 * Runs a user job struct over every entity contact, and then over every tile map contact, in the
 * world's PhysicsContactDatabase. Each scheduling entry point joins the caller's handle with the
 * world's contacts dependency, schedules the entity pass and chains the tile pass on it. It then
 * passes the final handle to AddContactsDataDependency. The nested structs wrap the user job with
 * a contact list, turn each internal contact into its public Game form, and supply a cached static
 * entry point to the scheduler. The parallel and single variants differ in the isParallel flag and
 * the ScheduleMode they use.
 */
using System;
using GGECS;
using Unity.Collections;
using Unity.Jobs;
using Unity.Jobs.LowLevel.Unsafe;

namespace AldeTec.Collision
{
    public static class PhysicsContactsScheduler
    {
        public static JobHandle Schedule<TJ>(
            this TJ job,
            PhysicsWorld world,
            JobHandle handle) where TJ :
            struct,
            IJobForEntityPhysicsContacts,
            IJobForTileMapPhysicsContacts
        {
            // Both passes start from this combined handle, so neither can begin before the
            // caller's handle and the world's contacts dependency complete.
            handle = JobHandle.CombineDependencies(handle, world.GetContactsDataDependency(true));

            PhysicsContactDatabase contactsDb = world.ecsWorld.GetExternalData<PhysicsContactDatabase>(true);

            // The job struct is copied into Data by value. Plain fields changed during the entity
            // pass are therefore not seen by the tile pass or by the caller.
            handle = JobScheduleUtil.ScheduleJobParallelForDeferred<EntityJobStruct<TJ>.Data, TJ, EntityContact>(
                    new EntityJobStruct<TJ>.Data {contacts = contactsDb.entityContacts, isParallel = true, job = job},
                    contactsDb.entityContacts,
                    8,
                    ScheduleMode.Parallel,
                    EntityJobStruct<TJ>.EXECUTE_FUNC,
                    handle);

            // Chained on the entity pass handle, so tile contacts are visited only after the
            // entity pass finishes.
            handle = JobScheduleUtil.ScheduleJobParallelForDeferred<TileMapJobStruct<TJ>.Data, TJ, TileMapContact>(
                    new TileMapJobStruct<TJ>.Data {contacts = contactsDb.tileMapContacts, isParallel = true, job = job},
                    contactsDb.tileMapContacts,
                    8,
                    ScheduleMode.Parallel,
                    TileMapJobStruct<TJ>.EXECUTE_FUNC,
                    handle);

            world.AddContactsDataDependency(handle, true);

            return handle;
        }
        
        public static JobHandle ScheduleSingle<TJ>(
            this TJ job,
            PhysicsWorld world,
            JobHandle handle) where TJ :
            struct,
            IJobForEntityPhysicsContacts,
            IJobForTileMapPhysicsContacts
        {
            handle = JobHandle.CombineDependencies(handle, world.GetContactsDataDependency(true));

            PhysicsContactDatabase contactsDb = world.ecsWorld.GetExternalData<PhysicsContactDatabase>(true);

            // Follows the same order as Schedule, but with isParallel false and
            // ScheduleMode.Single.
            handle = JobScheduleUtil.ScheduleJobSingle<EntityJobStruct<TJ>.Data, TJ>(
                    new EntityJobStruct<TJ>.Data {contacts = contactsDb.entityContacts, isParallel = false, job = job},
                    ScheduleMode.Single,
                    EntityJobStruct<TJ>.EXECUTE_FUNC,
                    handle);

            handle = JobScheduleUtil.ScheduleJobSingle<TileMapJobStruct<TJ>.Data, TJ>(
                    new TileMapJobStruct<TJ>.Data {contacts = contactsDb.tileMapContacts, isParallel = false, job = job},
                    ScheduleMode.Single,
                    TileMapJobStruct<TJ>.EXECUTE_FUNC,
                    handle);

            world.AddContactsDataDependency(handle, true);

            return handle;
        }

        public static void GetSingleJobData<TJ>(
            this TJ job,
            PhysicsWorld world,
            out EntityJobStruct<TJ>.Data entityJobData,
            out TileMapJobStruct<TJ>.Data tileJobData) where TJ :
            struct,
            IJobForEntityPhysicsContacts,
            IJobForTileMapPhysicsContacts
        {
            // Only builds the two Data structs; it schedules nothing and joins no dependency, and
            // ScheduleSingleFast does that later. The contact list handles are captured at this
            // call.
            PhysicsContactDatabase contactsDb = world.ecsWorld.GetExternalData<PhysicsContactDatabase>(true);

            entityJobData = new EntityJobStruct<TJ>.Data {contacts = contactsDb.entityContacts, isParallel = false, job = job};
            tileJobData = new TileMapJobStruct<TJ>.Data {contacts = contactsDb.tileMapContacts, isParallel = false, job = job};
        }
        
        /// <summary>
        /// Schedules Data prebuilt by GetSingleJobData and skips the external data lookup. The job
        /// inside each Data runs as it was copied when the Data was built.
        /// </summary>
        public static JobHandle ScheduleSingleFast<TJ>(
            EntityJobStruct<TJ>.Data entityJobData,
            TileMapJobStruct<TJ>.Data tileJobData,
            PhysicsWorld world,
            JobHandle handle) where TJ :
            struct,
            IJobForEntityPhysicsContacts,
            IJobForTileMapPhysicsContacts
        {
            handle = JobHandle.CombineDependencies(handle, world.GetContactsDataDependency(true));
            
            handle = JobScheduleUtil.ScheduleJobSingle<EntityJobStruct<TJ>.Data, TJ>(
                    entityJobData,
                    ScheduleMode.Single,
                    EntityJobStruct<TJ>.EXECUTE_FUNC,
                    handle);

            handle = JobScheduleUtil.ScheduleJobSingle<TileMapJobStruct<TJ>.Data, TJ>(
                    tileJobData,
                    ScheduleMode.Single,
                    TileMapJobStruct<TJ>.EXECUTE_FUNC,
                    handle);

            world.AddContactsDataDependency(handle, true);

            return handle;
        }

        public struct EntityJobStruct<TJ> where TJ : struct, IJobForEntityPhysicsContacts
        {
            public struct Data : IJobData
            {
                /// <summary>
                /// Marked ReadOnly for the job safety system. The user job only receives copies, so
                /// it cannot change the stored contacts.
                /// </summary>
                [ReadOnly] internal NativeList<EntityContact> contacts;

                public TJ job;

                internal bool isParallel;

                public int count => contacts.Length;

                public bool runParallel => isParallel;

                public void Execute(int index)
                {
                    // Each contact is turned into a GameEntityContact before the user job sees it,
                    // and the list index is passed along with it.
                    job.Execute(new GameEntityContact(contacts[index]), index);
                }
            }

            /// <summary>
            /// Builds the delegate once per TJ type, so every scheduling call reuses EXECUTE_FUNC
            /// rather than creating a new delegate.
            /// </summary>
            static EntityJobStruct()
            {
                EXECUTE_FUNC = Execute;
            }
            
            public static void Execute(ref Data data,
                IntPtr additionalPtr,
                IntPtr bufferRangePatchData,
                ref JobRanges ranges,
                int jobIndex)
            {
                // additionalPtr is not used; the data, patch data, ranges and job index go to the
                // shared executor.
                JobScheduleUtil.ExecuteJobExecutor(data, bufferRangePatchData, ref ranges, jobIndex);
            }

            public static readonly ScheduleCache<Data, TJ>.ExecuteJobFunction EXECUTE_FUNC;
        }

        public struct TileMapJobStruct<TJ> where TJ : struct, IJobForTileMapPhysicsContacts
        {
            public struct Data : IJobData
            {
                [ReadOnly] internal NativeList<TileMapContact> contacts;

                public TJ job;

                internal bool isParallel;

                public int count => contacts.Length;

                public bool runParallel => isParallel;

                public void Execute(int index)
                {
                    // Works the same way as the entity wrapper, but produces a GameTileMapContact.
                    job.Execute(new GameTileMapContact(contacts[index]), index);
                }
            }

            static TileMapJobStruct()
            {
                EXECUTE_FUNC = Execute;
            }
            
            public static void Execute(ref Data data,
                IntPtr additionalPtr,
                IntPtr bufferRangePatchData,
                ref JobRanges ranges,
                int jobIndex)
            {
                JobScheduleUtil.ExecuteJobExecutor(data, bufferRangePatchData, ref ranges, jobIndex);
            }

            public static readonly ScheduleCache<Data, TJ>.ExecuteJobFunction EXECUTE_FUNC;
        }
    }
}
