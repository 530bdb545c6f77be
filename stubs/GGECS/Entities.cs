// Replaces the maker's entity-component-system GGECS: entities, the EntityManager and its live views
// (transaction, database, ComponentFromEntity, UnsafeComponentCollection, create descs). Written from the callers in
// src/. Single-threaded: every change applies at once.
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using SUnsafe = System.Runtime.CompilerServices.Unsafe;

namespace GGECS
{
    /// <summary>
    /// Entity handle {index, version}. Versions of live entities start at 1, so a valid entity never equals
    /// default (== invalid).
    /// </summary>
    public struct ECSEntity : IEquatable<ECSEntity>, IComparable<ECSEntity>
    {
        public readonly int index;
        internal readonly int version;

        internal ECSEntity(int index, int version)
        {
            this.index = index;
            this.version = version;
        }

        public static ECSEntity invalid => default;

        public static bool operator ==(ECSEntity a, ECSEntity b) => a.index == b.index && a.version == b.version;

        public static bool operator !=(ECSEntity a, ECSEntity b) => !(a == b);

        public bool Equals(ECSEntity other) => this == other;

        public override bool Equals(object obj) => obj is ECSEntity other && this == other;

        public override int GetHashCode() => unchecked(index * 397 ^ version);

        public int CompareTo(ECSEntity other)
        {
            var c = index.CompareTo(other.index);
            return c != 0 ? c : version.CompareTo(other.version);
        }

        public override string ToString() => $"Entity({index}:{version})";
    }

    /// <summary>Owns the entities and the component stores of one world.</summary>
    public sealed unsafe class EntityManager
    {
        internal const byte FREE = 0, RESERVED = 1, ALIVE = 2;
        private const int PAGE_SHIFT = 8;
        private const int PAGE_SIZE = 1 << PAGE_SHIFT;

        internal readonly ECSWorld world;

        // entity slots
        internal int slotCount;
        internal int[] versions = new int[PAGE_SIZE];
        internal byte[] states = new byte[PAGE_SIZE];
        internal readonly List<int> freeList = new List<int>(); // LIFO: the last freed index is reused first

        // ECSEntity per slot in native pages (ArchetypeChunk.GetEntities aliases them)
        private readonly List<IntPtr> _entityPages = new List<IntPtr>();

        internal ComponentStore[] stores = new ComponentStore[16];
        internal readonly List<DefaultEntityQuery> queries = new List<DefaultEntityQuery>();

        internal uint version = 1;

        internal EntityManager(ECSWorld world)
        {
            this.world = world;
        }

        /// <summary>Incremented at the start of every SystemGroup.Update.</summary>
        public uint worldVersion => version;

        public void CompleteAllJobsChecked()
        {
        }

        #region slots and stores

        internal ECSEntity* EntitySlot(int index)
        {
            while (_entityPages.Count <= index >> PAGE_SHIFT)
                _entityPages.Add((IntPtr)System.Runtime.InteropServices.NativeMemory.AllocZeroed(
                    (nuint)(PAGE_SIZE * sizeof(ECSEntity))));
            return (ECSEntity*)_entityPages[index >> PAGE_SHIFT] + (index & (PAGE_SIZE - 1));
        }

        internal ComponentStore GetStore(int id, bool create)
        {
            if (id >= stores.Length)
            {
                if (!create)
                    return null;
                Array.Resize(ref stores, Math.Max(id + 1, stores.Length * 2));
            }

            var store = stores[id];
            if (store == null && create)
                stores[id] = store = new ComponentStore(ComponentTypes.Get(id));
            return store;
        }

        internal int AllocateIndex()
        {
            int index;
            if (freeList.Count > 0)
            {
                index = freeList[freeList.Count - 1];
                freeList.RemoveAt(freeList.Count - 1);
            }
            else
            {
                index = slotCount++;
                if (index >= versions.Length)
                {
                    Array.Resize(ref versions, versions.Length * 2);
                    Array.Resize(ref states, states.Length * 2);
                }

                versions[index] = 1;
            }

            return index;
        }

        internal ECSEntity ReserveEntity()
        {
            var index = AllocateIndex();
            states[index] = RESERVED;
            return new ECSEntity(index, versions[index]);
        }

        internal bool IsReserved(ECSEntity e) =>
            e.index >= 0 && e.index < slotCount && states[e.index] == RESERVED && versions[e.index] == e.version;

        /// <summary>Turns a reserved id into a live entity (command-buffer playback).</summary>
        internal void MakeAlive(ECSEntity e)
        {
            states[e.index] = ALIVE;
            *EntitySlot(e.index) = e;
        }

        internal ECSEntity NewEntity()
        {
            var e = ReserveEntity();
            MakeAlive(e);
            return e;
        }

        /// <summary>Frees a slot (live or reserved): components removed, version bumped, index pushed on the free list.</summary>
        internal void FreeSlot(int index)
        {
            for (var i = 0; i < stores.Length; i++)
                stores[i]?.Remove(index);
            states[index] = FREE;
            versions[index]++;
            *EntitySlot(index) = default;
            freeList.Add(index);
        }

        internal void CheckValid(ECSEntity e)
        {
            if (!IsEntityValid(e))
                throw new ArgumentException($"{e} is not a valid entity of world '{world.name}'.");
        }

        internal bool Has(ECSEntity e, int id)
        {
            if (!IsEntityValid(e))
                return false;
            var store = GetStore(id, false);
            return store != null && store.Has(e.index);
        }

        internal byte* Ptr(ECSEntity e, int id)
        {
            CheckValid(e);
            var store = GetStore(id, false);
            if (store == null || !store.Has(e.index))
                throw new InvalidOperationException(
                    $"{e} has no component {ComponentTypes.Get(id).type.Name}.");
            return store.Ptr(e.index);
        }

        internal T Read<T>(ECSEntity e, int id) => SUnsafe.Read<T>(Ptr(e, id));

        internal bool TryRead<T>(ECSEntity e, int id, out T value)
        {
            if (Has(e, id))
            {
                value = SUnsafe.Read<T>(stores[id].Ptr(e.index));
                return true;
            }

            value = default;
            return false;
        }

        internal void Write<T>(ECSEntity e, int id, T value, uint stamp)
        {
            SUnsafe.Write(Ptr(e, id), value);
            stores[id].SetVersion(e.index, stamp);
        }

        /// <summary>Adds a component; if the entity has it already the value is overwritten when one is given.</summary>
        internal void AddRaw(ECSEntity e, int id, void* src, uint stamp)
        {
            CheckValid(e);
            var store = GetStore(id, true);
            if (store.Has(e.index) && src == null)
                return;
            store.Add(e.index, src, stamp);
        }

        internal void Add<T>(ECSEntity e, int id, T value, uint stamp) => AddRaw(e, id, SUnsafe.AsPointer(ref value), stamp);

        internal void Remove(ECSEntity e, int id)
        {
            CheckValid(e);
            GetStore(id, false)?.Remove(e.index);
        }

        internal void ApplyDesc(ECSEntity e, EntityDescData data, uint stamp)
        {
            data.CheckAlive();
            foreach (var id in data.ids)
            {
                if (data.values.TryGetValue(id, out var bytes))
                    fixed (byte* p = bytes)
                        AddRaw(e, id, p, stamp);
                else
                    AddRaw(e, id, null, stamp);
            }
        }

        internal void IncrementVersion() => version++;

        #endregion

        #region public API

        public T GetComponent<T>(ECSEntity e) where T : struct, IECSComponent => Read<T>(e, ComponentTypeId<T>.id);

        public bool HasComponent<T>(ECSEntity e) where T : struct => Has(e, ComponentTypeId<T>.id);

        public bool TryGetComponent<T>(ECSEntity e, out T component) where T : struct =>
            TryRead(e, ComponentTypeId<T>.id, out component);

        public void SetComponent<T>(ECSEntity e, T component) where T : struct =>
            Write(e, ComponentTypeId<T>.id, component, version);

        /// <summary>Sets the value and the version stamp (prediction rollback restores both).</summary>
        public void SetComponent<T>(ECSEntity e, T component, uint componentVersion) where T : struct =>
            Write(e, ComponentTypeId<T>.id, component, componentVersion);

        /// <summary>Adds a default-initialised component; no change when the entity has it already.</summary>
        public void AddComponent<T>(ECSEntity e) where T : struct => AddRaw(e, ComponentTypeId<T>.id, null, version);

        /// <summary>Adds the component with the value (overwrites the value when the entity has it already).</summary>
        public void AddComponent<T>(ECSEntity e, T component) where T : struct =>
            Add(e, ComponentTypeId<T>.id, component, version);

        /// <summary>Removes the component; no change when the entity does not have it.</summary>
        public void RemoveComponent<T>(ECSEntity e) where T : struct => Remove(e, ComponentTypeId<T>.id);

        public uint GetComponentVersion<T>(ECSEntity e) where T : struct
        {
            var id = ComponentTypeId<T>.id;
            Ptr(e, id);
            return stores[id].GetVersion(e.index);
        }

        public ECSEntity CreateEntity(EntityArchetype archetype)
        {
            var e = NewEntity();
            if (archetype.typeIds != null)
                foreach (var id in archetype.typeIds)
                    AddRaw(e, id, null, version);
            return e;
        }

        public ECSEntity CreateEntity(UnsafeCreateEntityDesc desc)
        {
            var e = NewEntity();
            ApplyDesc(e, desc.data, version);
            return e;
        }

        public void DestroyEntity(ECSEntity e)
        {
            CheckValid(e);
            FreeSlot(e.index);
        }

        public bool IsEntityValid(ECSEntity e) =>
            e.index >= 0 && e.index < slotCount && states[e.index] == ALIVE && versions[e.index] == e.version;

        public string GetEntityName(ECSEntity e) => e.ToString();

        public EntityArchetype GetArchetype(params Type[] componentTypes)
        {
            var ids = new SortedSet<int>();
            foreach (var type in componentTypes)
                ids.Add(ComponentTypes.GetId(type));
            return new EntityArchetype { typeIds = new List<int>(ids).ToArray() };
        }

        public ComponentFromEntity<T> GetComponentFromEntity<T>(bool readOnly = false) where T : struct, IECSComponent =>
            new ComponentFromEntity<T>(this, readOnly);

        public UnsafeComponentCollection GetComponentCollection(CompType[] types, Allocator allocator) =>
            new UnsafeComponentCollection(this);

        public DefaultEntityQuery CreateDefaultEntityQuery(params CompType[] types) => new DefaultEntityQuery(this, types);

        public DefaultEntityQuery CreateDefaultEntityQuery(EntityQueryDesc desc) => new DefaultEntityQuery(this, desc);

        #endregion

        /// <summary>Live entities in ascending index order.</summary>
        internal List<ECSEntity> LiveEntities()
        {
            var list = new List<ECSEntity>();
            for (var i = 0; i < slotCount; i++)
                if (states[i] == ALIVE)
                    list.Add(new ECSEntity(i, versions[i]));
            return list;
        }

        internal void Dispose()
        {
            foreach (var query in queries)
                query.Dispose();
            queries.Clear();
            for (var i = 0; i < stores.Length; i++)
            {
                stores[i]?.Dispose();
                stores[i] = null;
            }

            foreach (var page in _entityPages)
                System.Runtime.InteropServices.NativeMemory.Free((void*)page);
            _entityPages.Clear();
        }
    }

    /// <summary>
    /// Immediate view of the entity manager for jobs: every change applies at once. Stamps changed components with
    /// the version it was made with (UpdateVersion moves it on).
    /// </summary>
    public struct EntityManagerTransaction
    {
        internal EntityManager manager;
        internal uint version;

        internal EntityManagerTransaction(EntityManager manager)
        {
            this.manager = manager;
            version = manager.version;
        }

        public void UpdateVersion(uint worldVersion) => version = worldVersion;

        public bool HasComponent(ECSEntity e, ECSComponentId id) => manager.Has(e, id.value);

        public bool HasComponent<T>(ECSEntity e) where T : struct => manager.Has(e, ComponentTypeId<T>.id);

        public void RemoveComponent(ECSEntity e, ECSComponentId id) => manager.Remove(e, id.value);

        public void RemoveComponent<T>(ECSEntity e) where T : struct => manager.Remove(e, ComponentTypeId<T>.id);

        public T GetComponent<T>(ECSEntity e) where T : struct => manager.Read<T>(e, ComponentTypeId<T>.id);

        public T GetComponent<T>(ECSEntity e, ECSComponentId id) where T : struct => manager.Read<T>(e, Check<T>(id));

        public void SetComponent<T>(ECSEntity e, T c) where T : struct => manager.Write(e, ComponentTypeId<T>.id, c, version);

        public void SetComponent<T>(ECSEntity e, T c, ECSComponentId id) where T : struct =>
            manager.Write(e, Check<T>(id), c, version);

        public void AddComponent<T>(ECSEntity e, T c) where T : struct => manager.Add(e, ComponentTypeId<T>.id, c, version);

        public bool TryGetComponent<T>(ECSEntity e, out T c) where T : struct =>
            manager.TryRead(e, ComponentTypeId<T>.id, out c);

        public bool TryGetComponent<T>(ECSEntity e, ECSComponentId id, out T c) where T : struct =>
            manager.TryRead(e, Check<T>(id), out c);

        public bool IsEntityValid(ECSEntity e) => manager.IsEntityValid(e);

        public void DestroyEntity(ECSEntity e) => manager.DestroyEntity(e);

        public ECSEntity CreateEntity(UnsafeCreateEntityDesc desc)
        {
            var e = manager.NewEntity();
            manager.ApplyDesc(e, desc.data, version);
            return e;
        }

        public CreatedEntities CreateEntities(UnsafeCreateEntityDesc desc, int count, Allocator allocator)
        {
            var result = new CreatedEntities
            {
                entities = new NativeArray<ECSEntity>(count, allocator, NativeArrayOptions.UninitializedMemory)
            };
            for (var i = 0; i < count; i++)
                result.entities[i] = CreateEntity(desc);
            return result;
        }

        /// <summary>Copies components[i] into entities[i] at once (the caller disposes the array right after).</summary>
        public void SetComponents<T>(CreatedEntities entities, NativeArray<T> components) where T : struct
        {
            var id = ComponentTypeId<T>.id;
            for (var i = 0; i < entities.entities.Length; i++)
                manager.Write(entities.entities[i], id, components[i], version);
        }

        private static int Check<T>(ECSComponentId id)
        {
            if (id.value != ComponentTypeId<T>.id)
                throw new ArgumentException($"{id} is not the id of {typeof(T).Name}.");
            return id.value;
        }
    }

    /// <summary>Read-only facts about entities for jobs.</summary>
    public struct EntityManagerDatabase
    {
        internal EntityManager manager;

        internal EntityManagerDatabase(EntityManager manager)
        {
            this.manager = manager;
        }

        /// <summary>Deterministic per entity (index and version), the same in every world.</summary>
        public int GetEntitySeed(ECSEntity e)
        {
            unchecked
            {
                var h = (uint)e.index * 0x9E3779B1u ^ (uint)e.version * 0x85EBCA77u;
                h ^= h >> 15;
                h *= 0x2C1B3C6Du;
                h ^= h >> 12;
                return (int)h;
            }
        }
    }

    /// <summary>Live per-type view of the component store (job field).</summary>
    public struct ComponentFromEntity<T> where T : struct, IECSComponent
    {
        internal EntityManager manager;
        internal bool readOnly;

        internal ComponentFromEntity(EntityManager manager, bool readOnly)
        {
            this.manager = manager;
            this.readOnly = readOnly;
        }

        public bool HasComponent(ECSEntity e) => manager.Has(e, ComponentTypeId<T>.id);

        public T GetComponent(ECSEntity e) => manager.Read<T>(e, ComponentTypeId<T>.id);

        public bool TryGetComponent(ECSEntity e, out T c) => manager.TryRead(e, ComponentTypeId<T>.id, out c);

        public void SetComponent(ECSEntity e, T c, uint worldVersion)
        {
            if (readOnly)
                throw new InvalidOperationException($"ComponentFromEntity<{typeof(T).Name}> is read-only.");
            manager.Write(e, ComponentTypeId<T>.id, c, worldVersion);
        }

        public bool IsEntityValid(ECSEntity e) => manager.IsEntityValid(e);
    }

    /// <summary>Live read-only view of several component types (kept by PhysicsWorld, read later).</summary>
    public struct UnsafeComponentCollection
    {
        internal EntityManager manager;

        internal UnsafeComponentCollection(EntityManager manager)
        {
            this.manager = manager;
        }

        public T GetComponent<T>(ECSEntity e) where T : struct => manager.Read<T>(e, ComponentTypeId<T>.id);

        public bool HasComponent<T>(ECSEntity e) where T : struct => manager.Has(e, ComponentTypeId<T>.id);

        public bool TryGetComponent<T>(ECSEntity e, out T c) where T : struct =>
            manager.TryRead(e, ComponentTypeId<T>.id, out c);

        public bool IsEntityValid(ECSEntity e) => manager.IsEntityValid(e);

        public void Dispose()
        {
            manager = null;
        }
    }

    /// <summary>Component types and values an entity is created with (shared by copies of the desc).</summary>
    internal sealed class EntityDescData
    {
        public readonly List<int> ids = new List<int>();
        public readonly Dictionary<int, byte[]> values = new Dictionary<int, byte[]>();
        public bool disposed;

        public void AddType(int id)
        {
            CheckAlive();
            if (!ids.Contains(id))
                ids.Add(id);
        }

        public void CheckAlive()
        {
            if (disposed)
                throw new ObjectDisposedException(nameof(UnsafeCreateEntityDesc));
        }

        public EntityDescData Clone()
        {
            CheckAlive();
            var copy = new EntityDescData();
            copy.ids.AddRange(ids);
            foreach (var pair in values)
                copy.values.Add(pair.Key, (byte[])pair.Value.Clone());
            return copy;
        }
    }

    /// <summary>The component types of an UnsafeCreateEntityDesc.</summary>
    public struct EntityArchetypeDesc
    {
        internal EntityDescData data;

        public void Add<T>() where T : struct => data.AddType(ComponentTypeId<T>.id);
    }

    /// <summary>
    /// Description of an entity to create: component types plus values. Managed state behind a class reference
    /// (it never sits in a native container); Dispose releases it, creation copies from it.
    /// </summary>
    public struct UnsafeCreateEntityDesc
    {
        public EntityArchetypeDesc archetypeDesc;

        internal EntityDescData data => archetypeDesc.data ?? throw new ObjectDisposedException(nameof(UnsafeCreateEntityDesc));

        public UnsafeCreateEntityDesc(Allocator allocator)
        {
            archetypeDesc = new EntityArchetypeDesc { data = new EntityDescData() };
        }

        /// <summary>Stores the value (and adds the type if it was not added yet).</summary>
        public unsafe void SetComponentData<T>(T value) where T : struct
        {
            var id = ComponentTypeId<T>.id;
            data.AddType(id);
            var bytes = new byte[SUnsafe.SizeOf<T>()];
            fixed (byte* p = bytes)
                SUnsafe.Write(p, value);
            data.values[id] = bytes;
        }

        public unsafe T GetComponentData<T>() where T : struct
        {
            var d = data;
            d.CheckAlive();
            if (!d.values.TryGetValue(ComponentTypeId<T>.id, out var bytes))
                return default;
            fixed (byte* p = bytes)
                return SUnsafe.Read<T>(p);
        }

        public bool HasComponent<T>() where T : struct
        {
            var d = data;
            d.CheckAlive();
            return d.ids.Contains(ComponentTypeId<T>.id);
        }

        public void Dispose()
        {
            if (archetypeDesc.data != null)
            {
                archetypeDesc.data.disposed = true;
                archetypeDesc.data.values.Clear();
                archetypeDesc.data.ids.Clear();
            }
        }
    }
}
