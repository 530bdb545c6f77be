// Replaces the maker's entity-component-system GGECS: entity queries, chunks and for-each scheduling. Written from
// the callers in src/. A chunk holds ONE entity; queries iterate live entities in ascending index order; a scheduled
// job runs at once.
using System;
using System.Collections.Generic;
using System.Reflection;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Jobs.LowLevel.Unsafe;
using SUnsafe = System.Runtime.CompilerServices.Unsafe;

namespace GGECS
{
    /// <summary>A component type with its access mode in a query or dependency description.</summary>
    public struct CompType
    {
        internal enum Mode : byte
        {
            ReadOnly,
            ReadWrite,
            Exclude
        }

        internal int id;
        internal Mode mode;

        public static CompType ReadOnly<T>() where T : struct => new CompType { id = ComponentTypeId<T>.id, mode = Mode.ReadOnly };

        public static CompType ReadWrite<T>() where T : struct => new CompType { id = ComponentTypeId<T>.id, mode = Mode.ReadWrite };

        public static CompType Exclude<T>() where T : struct => new CompType { id = ComponentTypeId<T>.id, mode = Mode.Exclude };
    }

    /// <summary>all: every one required; any: at least one required; none: none allowed.</summary>
    public class EntityQueryDesc
    {
        public CompType[] all;
        public CompType[] any;
        public Type[] none;
    }

    /// <summary>Which components may be saved (invalid = all of them).</summary>
    public struct ComponentMask
    {
        public static ComponentMask invalid => default;
    }

    /// <summary>
    /// Dependency description. Dependencies are not tracked (jobs run at once); this only records what was declared.
    /// </summary>
    public class DependencyDesc
    {
        internal readonly List<CompType> types = new List<CompType>();
        internal readonly List<Type> buffers = new List<Type>();
        internal readonly List<(Type type, bool readOnly)> externalData = new List<(Type, bool)>();

        public bool writesToStructure;
        public bool readsFromStructure;

        public DependencyDesc(params CompType[] types)
        {
            if (types != null)
                this.types.AddRange(types);
        }

        /// <summary>A new, empty description on every call (callers mutate it).</summary>
        public static DependencyDesc noComps => new DependencyDesc();

        public void UsesBuffer<T>() where T : struct, IECSBuffer => buffers.Add(typeof(T));

        public void UpdateExternalData<T>(bool readOnly) where T : struct, IECSExternalData =>
            externalData.Add((typeof(T), readOnly));
    }

    /// <summary>Query over live entities: all/any/none; iterates in ascending entity index.</summary>
    public class DefaultEntityQuery
    {
        private readonly EntityManager _manager;
        private readonly int[] _all;
        private readonly int[] _any;
        private readonly int[] _none;
        private readonly DependencyDesc _dependencyDesc;
        private readonly List<int> _changeFilter = new List<int>();
        private NativeList<ArchetypeChunk> _chunks;
        private bool _chunksCreated;

        internal DefaultEntityQuery(EntityManager manager, CompType[] types)
        {
            _manager = manager;
            var all = new List<int>();
            var none = new List<int>();
            foreach (var t in types ?? Array.Empty<CompType>())
                (t.mode == CompType.Mode.Exclude ? none : all).Add(t.id);
            _all = all.ToArray();
            _any = Array.Empty<int>();
            _none = none.ToArray();
            _dependencyDesc = new DependencyDesc(types ?? Array.Empty<CompType>());
            manager.queries.Add(this);
        }

        internal DefaultEntityQuery(EntityManager manager, EntityQueryDesc desc)
        {
            _manager = manager;
            var all = new List<int>();
            var none = new List<int>();
            var any = new List<int>();
            var declared = new List<CompType>();
            foreach (var t in desc.all ?? Array.Empty<CompType>())
            {
                (t.mode == CompType.Mode.Exclude ? none : all).Add(t.id);
                declared.Add(t);
            }

            foreach (var t in desc.any ?? Array.Empty<CompType>())
            {
                if (t.mode == CompType.Mode.Exclude)
                    none.Add(t.id);
                else
                    any.Add(t.id);
                declared.Add(t);
            }

            foreach (var type in desc.none ?? Array.Empty<Type>())
                none.Add(ComponentTypes.GetId(type));
            _all = all.ToArray();
            _any = any.ToArray();
            _none = none.ToArray();
            _dependencyDesc = new DependencyDesc(declared.ToArray());
            manager.queries.Add(this);
        }

        public EntityManager entityManager => _manager;

        public DependencyDesc dependencyDesc => _dependencyDesc;

        /// <summary>
        /// Records a change filter on T. Every matching entity is still returned: a safe superset of the changed
        /// ones (as Unity's chunk-level filter, callers must not rely on exclusion).
        /// </summary>
        public void FilterOnChanged<T>() where T : struct => _changeFilter.Add(ComponentTypeId<T>.id);

        internal bool Matches(ECSEntity e)
        {
            if (!_manager.IsEntityValid(e))
                return false;
            foreach (var id in _all)
                if (!_manager.Has(e, id))
                    return false;
            foreach (var id in _none)
                if (_manager.Has(e, id))
                    return false;
            if (_any.Length == 0)
                return true;
            foreach (var id in _any)
                if (_manager.Has(e, id))
                    return true;
            return false;
        }

        /// <summary>Matching live entities, ascending index.</summary>
        internal List<ECSEntity> Collect()
        {
            var result = new List<ECSEntity>();
            var m = _manager;
            for (var i = 0; i < m.slotCount; i++)
            {
                if (m.states[i] != EntityManager.ALIVE)
                    continue;
                var e = new ECSEntity(i, m.versions[i]);
                if (Matches(e))
                    result.Add(e);
            }

            return result;
        }

        public int CalculateEntityCount() => Collect().Count;

        /// <summary>
        /// Fills the query's own chunk list (one chunk per matching entity) and hands it out through `chunks`; the
        /// query keeps and reuses it (callers never dispose it).
        /// </summary>
        public JobHandle ScheduleRunQuery(ref NativeList<ArchetypeChunk> chunks, JobHandle dependsOn)
        {
            if (!_chunksCreated)
            {
                _chunks = new NativeList<ArchetypeChunk>(Allocator.Persistent);
                _chunksCreated = true;
            }

            _chunks.Clear();
            foreach (var e in Collect())
                _chunks.Add(new ArchetypeChunk { entity = e });
            chunks = _chunks;
            return dependsOn;
        }

        public ChunkEntitiesRequest GetChunkEntitiesRequest() => new ChunkEntitiesRequest { manager = _manager };

        public ChunkComponentsRequest<T> GetChunkCompsRequest<T>(bool readOnly) where T : struct =>
            new ChunkComponentsRequest<T> { manager = _manager, readOnly = readOnly };

        internal void Dispose()
        {
            if (_chunksCreated)
                _chunks.Dispose();
            _chunksCreated = false;
        }
    }

    /// <summary>A chunk of exactly one entity (unmanaged: lives in NativeList).</summary>
    public struct ArchetypeChunk
    {
        internal ECSEntity entity;

        public int entityCount => 1;

        public bool HasComponent<T>(ChunkComponentsRequest<T> request) where T : struct =>
            request.manager.Has(entity, ComponentTypeId<T>.id);

        /// <summary>Length-1 array aliasing the world's entity table.</summary>
        public unsafe NativeArray<ECSEntity> GetEntities(ChunkEntitiesRequest request)
        {
            request.manager.CheckValid(entity);
            return NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<ECSEntity>(
                request.manager.EntitySlot(entity.index), 1, Allocator.Persistent);
        }

        /// <summary>
        /// Length-1 array aliasing the entity's component slot: writes persist. A read-write request stamps the
        /// component with worldVersion.
        /// </summary>
        public unsafe NativeArray<T> GetComponents<T>(ChunkComponentsRequest<T> request, uint worldVersion) where T : struct
        {
            var id = ComponentTypeId<T>.id;
            var ptr = request.manager.Ptr(entity, id);
            if (!request.readOnly)
                request.manager.stores[id].SetVersion(entity.index, worldVersion);
            return NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<T>(ptr, 1, Allocator.Persistent);
        }
    }

    public struct ChunkEntitiesRequest
    {
        internal EntityManager manager;
    }

    public struct ChunkComponentsRequest<T> where T : struct
    {
        internal EntityManager manager;
        internal bool readOnly;
    }

    // for-each job interfaces: index = position of the entity in the iteration (deterministic)
    public interface IJobForEach0<T0, T1>
    {
        void Execute(ECSEntity entity, int index, T0 c0, T1 c1);
    }

    public interface IJobForEach0<T0, T1, T2>
    {
        void Execute(ECSEntity entity, int index, T0 c0, T1 c1, T2 c2);
    }

    public interface IJobForEach1<T0>
    {
        void Execute(ECSEntity entity, int index, ref T0 c0);
    }

    public interface IJobForEach1<T0, T1>
    {
        void Execute(ECSEntity entity, int index, ref T0 c0, T1 c1);
    }

    public interface IJobForEach2<T0, T1>
    {
        void Execute(ECSEntity entity, int index, ref T0 c0, ref T1 c1);
    }

    /// <summary>Runs for-each jobs over a query at once; `ref` components are written straight into the store.</summary>
    public static class ForEachScheduler
    {
        public static JobHandle Schedule1<TJob, T0>(ref TJob job, DefaultEntityQuery query, JobHandle dependsOn)
            where TJob : struct, IJobForEach1<T0> where T0 : struct
        {
            ForEachRunners.Run1<TJob, T0>(ref job, query);
            return dependsOn;
        }

        public static JobHandle Schedule1<TJob, T0, T1>(ref TJob job, DefaultEntityQuery query, JobHandle dependsOn)
            where TJob : struct, IJobForEach1<T0, T1> where T0 : struct where T1 : struct
        {
            ForEachRunners.Run1<TJob, T0, T1>(ref job, query);
            return dependsOn;
        }

        public static JobHandle Schedule2<TJob, T0, T1>(ref TJob job, DefaultEntityQuery query, JobHandle dependsOn)
            where TJob : struct, IJobForEach2<T0, T1> where T0 : struct where T1 : struct
        {
            ForEachRunners.Run2<TJob, T0, T1>(ref job, query);
            return dependsOn;
        }

        /// <summary>The component types are found from TJob's IJobForEach* interface.</summary>
        public static JobHandle ScheduleSingle1<TJob>(ref TJob job, DefaultEntityQuery query, JobHandle dependsOn)
            where TJob : struct
        {
            ForEachRunners.Cache<TJob>.run(ref job, query);
            return dependsOn;
        }
    }

    internal static unsafe class ForEachRunners
    {
        internal delegate void Runner<TJob>(ref TJob job, DefaultEntityQuery query);

        /// <summary>Per job type, a runner made by reflection from the job's IJobForEach* interface.</summary>
        internal static class Cache<TJob> where TJob : struct
        {
            public static readonly Runner<TJob> run = Build();

            private static Runner<TJob> Build()
            {
                var names = new Dictionary<Type, string>
                {
                    { typeof(IJobForEach0<,>), nameof(Run0) },
                    { typeof(IJobForEach0<,,>), nameof(Run0) },
                    { typeof(IJobForEach1<>), nameof(Run1) },
                    { typeof(IJobForEach1<,>), nameof(Run1) },
                    { typeof(IJobForEach2<,>), nameof(Run2) },
                };
                foreach (var itf in typeof(TJob).GetInterfaces())
                {
                    if (!itf.IsGenericType || !names.TryGetValue(itf.GetGenericTypeDefinition(), out var name))
                        continue;
                    var args = itf.GetGenericArguments();
                    var method = Array.Find(typeof(ForEachRunners).GetMethods(BindingFlags.Static | BindingFlags.NonPublic),
                        m => m.Name == name && m.GetGenericArguments().Length == args.Length + 1);
                    var typeArgs = new Type[args.Length + 1];
                    typeArgs[0] = typeof(TJob);
                    args.CopyTo(typeArgs, 1);
                    return (Runner<TJob>)method.MakeGenericMethod(typeArgs).CreateDelegate(typeof(Runner<TJob>));
                }

                return (ref TJob job, DefaultEntityQuery query) =>
                    throw new InvalidOperationException($"{typeof(TJob)} implements no IJobForEach interface.");
            }
        }

        private static ref T Ref<T>(EntityManager m, ECSEntity e, int id, bool stamp)
        {
            var ptr = m.Ptr(e, id);
            if (stamp)
                m.stores[id].SetVersion(e.index, m.version);
            return ref SUnsafe.AsRef<T>(ptr);
        }

        private static bool Has(EntityManager m, ECSEntity e, int id) => m.Has(e, id);

        internal static void Run0<TJob, T0, T1>(ref TJob job, DefaultEntityQuery query)
            where TJob : struct, IJobForEach0<T0, T1>
        {
            var m = query.entityManager;
            int id0 = ComponentTypeId<T0>.id, id1 = ComponentTypeId<T1>.id;
            var entities = query.Collect();
            for (var i = 0; i < entities.Count; i++)
            {
                var e = entities[i];
                if (!Has(m, e, id0) || !Has(m, e, id1))
                    continue;
                job.Execute(e, i, m.Read<T0>(e, id0), m.Read<T1>(e, id1));
            }
        }

        internal static void Run0<TJob, T0, T1, T2>(ref TJob job, DefaultEntityQuery query)
            where TJob : struct, IJobForEach0<T0, T1, T2>
        {
            var m = query.entityManager;
            int id0 = ComponentTypeId<T0>.id, id1 = ComponentTypeId<T1>.id, id2 = ComponentTypeId<T2>.id;
            var entities = query.Collect();
            for (var i = 0; i < entities.Count; i++)
            {
                var e = entities[i];
                if (!Has(m, e, id0) || !Has(m, e, id1) || !Has(m, e, id2))
                    continue;
                job.Execute(e, i, m.Read<T0>(e, id0), m.Read<T1>(e, id1), m.Read<T2>(e, id2));
            }
        }

        internal static void Run1<TJob, T0>(ref TJob job, DefaultEntityQuery query)
            where TJob : struct, IJobForEach1<T0>
        {
            var m = query.entityManager;
            var id0 = ComponentTypeId<T0>.id;
            var entities = query.Collect();
            for (var i = 0; i < entities.Count; i++)
            {
                var e = entities[i];
                if (!Has(m, e, id0))
                    continue;
                job.Execute(e, i, ref Ref<T0>(m, e, id0, true));
            }
        }

        internal static void Run1<TJob, T0, T1>(ref TJob job, DefaultEntityQuery query)
            where TJob : struct, IJobForEach1<T0, T1>
        {
            var m = query.entityManager;
            int id0 = ComponentTypeId<T0>.id, id1 = ComponentTypeId<T1>.id;
            var entities = query.Collect();
            for (var i = 0; i < entities.Count; i++)
            {
                var e = entities[i];
                if (!Has(m, e, id0) || !Has(m, e, id1))
                    continue;
                job.Execute(e, i, ref Ref<T0>(m, e, id0, true), m.Read<T1>(e, id1));
            }
        }

        internal static void Run2<TJob, T0, T1>(ref TJob job, DefaultEntityQuery query)
            where TJob : struct, IJobForEach2<T0, T1>
        {
            var m = query.entityManager;
            int id0 = ComponentTypeId<T0>.id, id1 = ComponentTypeId<T1>.id;
            var entities = query.Collect();
            for (var i = 0; i < entities.Count; i++)
            {
                var e = entities[i];
                if (!Has(m, e, id0) || !Has(m, e, id1))
                    continue;
                job.Execute(e, i, ref Ref<T0>(m, e, id0, true), ref Ref<T1>(m, e, id1, true));
            }
        }
    }

    /// <summary>Data of a custom job: count (read when it runs), parallel flag, Execute(i).</summary>
    public interface IJobData
    {
        int count { get; }
        bool runParallel { get; }
        void Execute(int index);
    }

    public static class ScheduleCache<TData, TJob> where TData : struct, IJobData where TJob : struct
    {
        public delegate void ExecuteJobFunction(ref TData data, IntPtr additionalPtr, IntPtr bufferRangePatchData,
            ref JobRanges ranges, int jobIndex);
    }

    /// <summary>Runs custom job executors at once, single-threaded.</summary>
    public static class JobScheduleUtil
    {
        public static JobHandle ScheduleJobParallelForDeferred<TData, TJob, TElem>(TData data, NativeList<TElem> list,
            int innerloopBatchCount, ScheduleMode mode, ScheduleCache<TData, TJob>.ExecuteJobFunction execute,
            JobHandle dependsOn) where TData : struct, IJobData where TJob : struct where TElem : unmanaged
        {
            var ranges = default(JobRanges);
            execute(ref data, IntPtr.Zero, IntPtr.Zero, ref ranges, 0);
            return dependsOn;
        }

        public static JobHandle ScheduleJobSingle<TData, TJob>(TData data, ScheduleMode mode,
            ScheduleCache<TData, TJob>.ExecuteJobFunction execute, JobHandle dependsOn)
            where TData : struct, IJobData where TJob : struct
        {
            var ranges = default(JobRanges);
            execute(ref data, IntPtr.Zero, IntPtr.Zero, ref ranges, 0);
            return dependsOn;
        }

        /// <summary>Calls data.Execute(i) for every i in [0, data.count), in order (count read now).</summary>
        public static void ExecuteJobExecutor<TData>(TData data, IntPtr bufferRangePatchData, ref JobRanges ranges,
            int jobIndex) where TData : struct, IJobData
        {
            for (var i = 0; i < data.count; i++)
                data.Execute(i);
        }
    }
}
