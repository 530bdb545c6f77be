// Replaces the maker's entity-component-system GGECS: the system base classes and system groups. Written from the
// callers in src/. Dependencies are declared but not tracked: every job has run when Schedule returns, so every
// handle is complete and the dependency members pass handles through.
using System;
using System.Collections.Generic;
using GGUtil.Serialization;
using Unity.Collections;
using Unity.Jobs;

namespace GGECS.Systems
{
    /// <summary>Common base of every system (and of system groups).</summary>
    public abstract class ECSSystemBase
    {
        private JobHandle _dependency;

        protected ECSWorld world { get; private set; }

        protected EntityManager entityManager { get; private set; }

        internal void Attach(ECSWorld w)
        {
            world = w;
            entityManager = w.entityManager;
        }

        // lifecycle, driven by ECSWorld and SystemGroup
        internal virtual void InternalCreate()
        {
        }

        internal virtual void InternalUpdate()
        {
        }

        internal virtual void InternalDestroy()
        {
        }

        internal virtual void InternalClearQueues()
        {
        }

        internal void InternalStart() => OnStart();

        internal void InternalSerialize<T>(T writer) where T : IBinaryWriter => OnSerialize(writer);

        internal void InternalDeserialize<T>(T reader) where T : IBinaryReader => OnDeserialize(reader);

        /// <summary>Called by ECSWorld.StartWorld, after every system has been created.</summary>
        protected virtual void OnStart()
        {
        }

        protected virtual void OnSerialize<T>(T writer) where T : IBinaryWriter
        {
        }

        protected virtual void OnDeserialize<T>(T reader) where T : IBinaryReader
        {
        }

        public void AddDependency(JobHandle handle)
        {
            _dependency = handle;
        }

        // declarations (recorded, no effect: nothing runs concurrently)
        protected void AddUsesComponents(params CompType[] types)
        {
        }

        protected void AddUsesDependenciesFrom(ECSSystemBase other)
        {
        }

        protected void UsesBuffer<T>() where T : struct, IECSBuffer
        {
        }

        protected void UsesWorldTransaction()
        {
        }

        protected void UsesWorldDatabase()
        {
        }

        /// <summary>The providing system is looked up when the data is asked for (it may not exist yet).</summary>
        protected void UsesExternalData<T>(bool readOnly = true) where T : struct, IECSExternalData
        {
        }

        protected void DependOnSelf()
        {
        }

        // accessors
        protected DefaultEntityQuery CreateDefaultEntityQuery(params CompType[] types) =>
            entityManager.CreateDefaultEntityQuery(types);

        protected DefaultEntityQuery CreateDefaultEntityQuery(EntityQueryDesc desc, bool isSpecial = false) =>
            entityManager.CreateDefaultEntityQuery(desc);

        protected EntityManagerTransaction GetWorldTransaction() => world.GetTransactionNoDependency();

        protected EntityManagerDatabase GetWorldDatabase() => world.GetDatabaseNoDependency();

        protected T GetExternalData<T>(bool readOnly = true) where T : struct, IECSExternalData =>
            world.GetExternalData<T>(readOnly);

        protected T GetBuffer<T>() where T : struct, IECSBuffer => world.GetBufferOf<T>();

        protected ChunkEntitiesRequest GetChunkEntitiesRequest() => new ChunkEntitiesRequest { manager = entityManager };

        protected ChunkComponentsRequest<T> GetChunkCompsRequest<T>(bool readOnly = true) where T : struct =>
            new ChunkComponentsRequest<T> { manager = entityManager, readOnly = readOnly };

        protected ComponentFromEntity<T> GetComponentFromEntity<T>(bool readOnly = false) where T : struct, IECSComponent =>
            entityManager.GetComponentFromEntity<T>(readOnly);
    }

    /// <summary>Provider of a user-side buffer (GetBuffer&lt;T&gt; finds the system that hands out T).</summary>
    internal interface IBufferProvider<T> where T : struct
    {
        T GetBuffer();
    }

    /// <summary>System that provides external data of type T (result of ECSWorld.GetExternalDataSystem).</summary>
    public interface IExternalDataSystem<T> where T : struct, IECSExternalData
    {
        T GetExternalData(bool readOnly);
    }

    /// <summary>System updated with a job handle.</summary>
    public abstract class JobComponentSystem : ECSSystemBase
    {
        internal override void InternalCreate() => OnCreate();

        internal override void InternalUpdate() => OnUpdate(default).Complete();

        internal override void InternalDestroy() => OnDestroy();

        protected virtual void OnCreate()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        protected virtual JobHandle OnUpdate(JobHandle handle) => handle;

        /// <summary>Runs a for-each job (IJobForEach0/1/2, types found from TJob) over the query at once.</summary>
        protected JobHandle Schedule<TJob>(TJob job, DefaultEntityQuery query, JobHandle dependsOn) where TJob : struct
        {
            ForEachRunners.Cache<TJob>.run(ref job, query);
            return dependsOn;
        }
    }

    /// <summary>System updated on the main thread without a handle.</summary>
    public abstract class ComponentSystem : ECSSystemBase
    {
        internal override void InternalCreate() => OnCreate();

        internal override void InternalUpdate() => OnUpdate();

        internal override void InternalDestroy() => OnDestroy();

        protected virtual void OnCreate()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        protected virtual void OnUpdate()
        {
        }
    }

    /// <summary>System that owns external data of type TData.</summary>
    public abstract class JobExternalDataSystem<TData> : ECSSystemBase, IExternalDataSystem<TData>
        where TData : struct, IECSExternalData
    {
        internal override void InternalCreate() => OnCreateExternalDataSystem();

        internal override void InternalUpdate() => OnUpdate(default).Complete();

        internal override void InternalDestroy() => OnDestroy();

        protected virtual void OnCreateExternalDataSystem()
        {
        }

        protected virtual JobHandle OnUpdate(JobHandle handle) => handle;

        protected virtual void OnDestroy()
        {
        }

        public abstract TData GetExternalData(bool readOnly);
    }

    /// <summary>
    /// System that owns external data and a command buffer: items queued through its TBuffer are handed to
    /// OnUpdateBuffer when it is updated, sorted stably by their enqueue index.
    /// </summary>
    public abstract class JobExternalDataBufferSystem<TData, TBuffer, TItem> : ECSSystemBase, IExternalDataSystem<TData>,
        IBufferProvider<TBuffer>
        where TData : struct, IECSExternalData where TBuffer : struct, IECSBuffer where TItem : unmanaged
    {
        private JobHandle _systemDependencies;

        protected CommandBuffer<TItem> buffer { get; } = new CommandBuffer<TItem>();

        internal override void InternalCreate() => OnCreateBufferSystem();

        internal override void InternalUpdate()
        {
            var list = new BufferList<TItem> { items = buffer.Drain(true) };
            OnUpdateBuffer(list, _systemDependencies).Complete();
        }

        internal override void InternalDestroy() => OnDestroyBufferSystem();

        internal override void InternalClearQueues() => buffer.Drain(false);

        protected virtual void OnCreateBufferSystem()
        {
        }

        protected virtual void OnDestroyBufferSystem()
        {
        }

        protected virtual JobHandle OnUpdateBuffer(BufferList<TItem> bufferList, JobHandle handle) => handle;

        public abstract TData GetExternalData(bool readOnly);

        protected abstract TBuffer GetBuffer(CommandBufferQueue<TItem> queue);

        /// <summary>A user-side buffer bound to this system's queue.</summary>
        public TBuffer GetBuffer() => GetBuffer(buffer.CreateQueue());

        public abstract void UpdateBuffer(ref TBuffer buffer);

        protected JobHandle GetSystemDependencies() => _systemDependencies;

        protected void SetSystemDependencies(JobHandle handle) => _systemDependencies = handle;
    }

    /// <summary>Systems that can clear their data (ECSWorld.Clear).</summary>
    public interface IClearSystem
    {
        JobHandle ScheduleClear(JobHandle handle);
    }

    /// <summary>Updates its members in insertion order. The world version is moved on at the start of each Update.</summary>
    public abstract class SystemGroup : ECSSystemBase
    {
        private readonly List<ECSSystemBase> _systems = new List<ECSSystemBase>();

        protected SystemGroup()
        {
        }

        public void AddSystem(ECSSystemBase system)
        {
            if (system == null)
                throw new ArgumentNullException(nameof(system));
            _systems.Add(system);
        }

        public void Update()
        {
            world.entityManager.IncrementVersion();
            foreach (var system in _systems)
                system.InternalUpdate();
        }

        internal override void InternalUpdate() => Update();
    }

    /// <summary>Items drained from a command buffer, in processing order.</summary>
    public struct BufferList<T> where T : struct
    {
        internal T[] items;

        internal int Length => items?.Length ?? 0;
    }

    public interface IJobForBuffer<T>
    {
        void Execute(T item, int index);
    }

    public static class BufferJobScheduler
    {
        /// <summary>Calls job.Execute(item, i) for every item in order, at once.</summary>
        public static JobHandle Schedule<TJob, TItem>(TJob job, BufferList<TItem> list, JobHandle dependsOn)
            where TJob : struct, IJobForBuffer<TItem> where TItem : struct
        {
            for (var i = 0; i < list.Length; i++)
                job.Execute(list.items[i], i);
            return dependsOn;
        }
    }
}
