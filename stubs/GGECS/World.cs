// Replaces the maker's entity-component-system GGECS: the world (systems, lifecycle, dependency pass-through).
// Written from the callers in src/. Only SystemGroup.Update runs systems; a system outside a group is never updated.
using System;
using System.Collections.Generic;
using System.Reflection;
using GGECS.Serialization;
using GGECS.Systems;
using Unity.Collections;
using Unity.Jobs;

namespace GGECS
{
    /// <summary>Component dependencies: not tracked (jobs have run when scheduled); handles pass through.</summary>
    public sealed class ComponentDependencyManager
    {
        internal ComponentDependencyManager()
        {
        }

        public JobHandle GetDependency(DependencyDesc desc) => default;

        public void AddDependency(JobHandle handle, DependencyDesc desc)
        {
        }

        public JobHandle GetDependency<T>(bool readOnly) where T : struct => default;

        public void AddDependency<T>(JobHandle handle, bool readOnly) where T : struct
        {
        }
    }

    /// <summary>External data dependencies: not tracked; handles pass through.</summary>
    public sealed class ExternalDataDependencyManager
    {
        internal ExternalDataDependencyManager()
        {
        }

        public JobHandle GetDependency<T>(bool readOnly) where T : struct => default;

        public void AddDependency<T>(JobHandle handle, bool readOnly) where T : struct
        {
        }
    }

    public class ECSWorld : IDisposable
    {
        private readonly List<ECSSystemBase> _systems = new List<ECSSystemBase>();
        private bool _disposed;

        public ECSWorld(string name)
        {
            this.name = name;
            entityManager = new EntityManager(this);
            compDepManager = new ComponentDependencyManager();
            externalDataDepManager = new ExternalDataDependencyManager();
            saveLoadManager = new ECSSaveLoadManager(this);
            entityCmdSystem = new EntityCommandBufferSystem();
            AddSystem(entityCmdSystem);
        }

        public string name { get; }

        public EntityManager entityManager { get; }

        public EntityCommandBufferSystem entityCmdSystem { get; }

        public ComponentDependencyManager compDepManager { get; }

        public ExternalDataDependencyManager externalDataDepManager { get; }

        public ECSSaveLoadManager saveLoadManager { get; }

        /// <summary>Systems in creation order.</summary>
        internal IReadOnlyList<ECSSystemBase> systems => _systems;

        #region systems

        /// <summary>Attaches a system made with `new` (e.g. a SystemGroup) and runs its creation hook.</summary>
        public void AddSystem(ECSSystemBase system)
        {
            if (system == null)
                throw new ArgumentNullException(nameof(system));
            if (_systems.Contains(system))
                return;
            system.Attach(this);
            _systems.Add(system);
            system.InternalCreate();
        }

        /// <summary>Constructs T with the args (public constructor, T may be non-public), sets world, then creates it.</summary>
        public T CreateSystem<T>(params object[] args) where T : ECSSystemBase
        {
            var system = (T)Activator.CreateInstance(typeof(T),
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, args ?? Array.Empty<object>(),
                null);
            AddSystem(system);
            return system;
        }

        public T GetOrCreateSystem<T>(params object[] args) where T : ECSSystemBase
        {
            foreach (var system in _systems)
                if (system.GetType() == typeof(T))
                    return (T)system;
            return CreateSystem<T>(args);
        }

        /// <summary>Calls every system's OnStart, in creation order.</summary>
        public void StartWorld(bool b)
        {
            foreach (var system in _systems.ToArray())
                system.InternalStart();
        }

        public IExternalDataSystem<T> GetExternalDataSystem<T>() where T : struct, IECSExternalData
        {
            foreach (var system in _systems)
                if (system is IExternalDataSystem<T> provider)
                    return provider;
            throw new InvalidOperationException($"No system provides {typeof(T).Name} in world '{name}'.");
        }

        public T GetExternalData<T>(bool readOnly) where T : struct, IECSExternalData =>
            GetExternalDataSystem<T>().GetExternalData(readOnly);

        internal T GetBufferOf<T>() where T : struct, IECSBuffer
        {
            foreach (var system in _systems)
                if (system is IBufferProvider<T> provider)
                    return provider.GetBuffer();
            throw new InvalidOperationException($"No system provides {typeof(T).Name} in world '{name}'.");
        }

        #endregion

        #region views and dependencies (pass-through)

        public EntityManagerTransaction GetTransactionNoDependency() => new EntityManagerTransaction(entityManager);

        public EntityManagerDatabase GetDatabaseNoDependency() => new EntityManagerDatabase(entityManager);

        public JobHandle GetDependency(DependencyDesc desc) => default;

        public void CollectDependencies(NativeList<JobHandle> handles, DependencyDesc desc)
        {
        }

        public void AddDependency(JobHandle handle, DependencyDesc desc)
        {
        }

        public void CompleteDependencies(DependencyDesc desc)
        {
        }

        public void AddTransactionDependency(JobHandle handle)
        {
        }

        public void SetDependencyLock(bool locked)
        {
        }

        public void CompleteAllJobs()
        {
        }

        #endregion

        /// <summary>
        /// Destroys every entity (pending command-buffer items are dropped and reserved ids freed) and runs each
        /// IClearSystem.ScheduleClear, in creation order.
        /// </summary>
        public void Clear()
        {
            foreach (var system in _systems)
                system.InternalClearQueues();
            var m = entityManager;
            for (var i = 0; i < m.slotCount; i++)
                if (m.states[i] != EntityManager.FREE)
                    m.FreeSlot(i);
            foreach (var system in _systems)
                if (system is IClearSystem clear)
                    clear.ScheduleClear(default).Complete();
        }

        /// <summary>Calls the systems' destroy hooks (reverse creation order) and frees the stores.</summary>
        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            for (var i = _systems.Count - 1; i >= 0; i--)
                _systems[i].InternalDestroy();
            entityManager.Dispose();
        }

        public void Serialize(GGUtil.Serialization.MemoryWriter writer) => WorldSerializer.Write(this, writer);

        public void Deserialize(GGUtil.Serialization.MemoryReader reader) => WorldSerializer.Read(this, reader);
    }
}
