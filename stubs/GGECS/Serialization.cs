// Replaces the maker's entity-component-system GGECS: world serialization (full state, for rollback) and
// save/load of entities into another world with entity remapping. Written from the callers in src/.
//
// ECSWorld.Serialize format: header, worldVersion, entity slots (version + live flag), free list, component stores
// (types ordered by full name; per type the live slots in index order: index, version, raw bytes), then each
// system's OnSerialize in creation order (preceded by its type name, checked on read). Items pending in command
// buffers are not part of the state (flush before serializing): a reserved id is saved as freed.
//
// saveLoadManager format: header, type table (ordered by full name: name, size), entity count, then per live
// entity (index order): index, version and, per type, a presence byte and the raw bytes.
using System;
using System.Collections.Generic;
using System.Reflection;
using GGECS.Systems;
using GGUtil.Serialization;
using Unity.Collections;
using Unity.Jobs;
using SUnsafe = System.Runtime.CompilerServices.Unsafe;

namespace GGECS
{
    /// <summary>Raw plumbing over IBinaryWriter/IBinaryReader (WriteValue of unmanaged values only).</summary>
    internal static unsafe class RawIO
    {
        public static void WriteBytes<TW>(TW w, byte* p, int size) where TW : IBinaryWriter
        {
            var i = 0;
            for (; i + 8 <= size; i += 8)
                w.WriteValue(SUnsafe.ReadUnaligned<ulong>(p + i));
            for (; i < size; i++)
                w.WriteValue(p[i]);
        }

        public static void ReadBytes<TR>(TR r, byte* p, int size) where TR : IBinaryReader
        {
            var i = 0;
            for (; i + 8 <= size; i += 8)
                SUnsafe.WriteUnaligned(p + i, r.ReadValue<ulong>());
            for (; i < size; i++)
                p[i] = r.ReadValue<byte>();
        }

        public static void WriteString<TW>(TW w, string s) where TW : IBinaryWriter
        {
            w.WriteValue(s.Length);
            foreach (var c in s)
                w.WriteValue(c);
        }

        public static string ReadString<TR>(TR r) where TR : IBinaryReader
        {
            var length = r.ReadValue<int>();
            var chars = new char[length];
            for (var i = 0; i < length; i++)
                chars[i] = r.ReadValue<char>();
            return new string(chars);
        }

        public static void Expect<TR>(TR r, int magic, string what) where TR : IBinaryReader
        {
            if (r.ReadValue<int>() != magic)
                throw new InvalidOperationException($"The data is not {what}.");
        }

        /// <summary>Component stores that hold at least one component, ordered by type full name.</summary>
        public static List<ComponentStore> OrderedStores(EntityManager m)
        {
            var list = new List<ComponentStore>();
            foreach (var store in m.stores)
            {
                if (store == null)
                    continue;
                for (var i = 0; i < m.slotCount; i++)
                {
                    if (m.states[i] == EntityManager.ALIVE && store.Has(i))
                    {
                        list.Add(store);
                        break;
                    }
                }
            }

            list.Sort((a, b) => string.CompareOrdinal(a.info.type.FullName, b.info.type.FullName));
            return list;
        }

        public static int ResolveType(string fullName, int size)
        {
            var type = ComponentTypes.FindType(fullName) ??
                       throw new InvalidOperationException($"Component type '{fullName}' is unknown.");
            var id = ComponentTypes.GetId(type);
            if (ComponentTypes.Get(id).size != size)
                throw new InvalidOperationException($"Component type '{fullName}' changed size.");
            return id;
        }
    }

    /// <summary>ECSWorld.Serialize / Deserialize: the complete state, so a copy steps exactly like the original.</summary>
    internal static unsafe class WorldSerializer
    {
        private const int MAGIC = 0x57534347; // "GCSW"

        public static void Write(ECSWorld world, MemoryWriter w)
        {
            var m = world.entityManager;
            w.WriteValue(MAGIC);
            w.WriteValue(m.version);

            // entity slots; reserved ids (pending creates) are saved as freed
            var free = new List<int>(m.freeList);
            w.WriteValue(m.slotCount);
            for (var i = 0; i < m.slotCount; i++)
            {
                var reserved = m.states[i] == EntityManager.RESERVED;
                w.WriteValue(reserved ? m.versions[i] + 1 : m.versions[i]);
                w.WriteValue((byte)(m.states[i] == EntityManager.ALIVE ? 1 : 0));
                if (reserved)
                    free.Add(i);
            }

            w.WriteValue(free.Count);
            foreach (var index in free)
                w.WriteValue(index);

            // components
            var stores = RawIO.OrderedStores(m);
            w.WriteValue(stores.Count);
            foreach (var store in stores)
            {
                RawIO.WriteString(w, store.info.type.FullName);
                w.WriteValue(store.size);
                var count = 0;
                for (var i = 0; i < m.slotCount; i++)
                    if (m.states[i] == EntityManager.ALIVE && store.Has(i))
                        count++;
                w.WriteValue(count);
                for (var i = 0; i < m.slotCount; i++)
                {
                    if (m.states[i] != EntityManager.ALIVE || !store.Has(i))
                        continue;
                    w.WriteValue(i);
                    w.WriteValue(store.GetVersion(i));
                    RawIO.WriteBytes(w, store.Ptr(i), store.size);
                }
            }

            // systems
            w.WriteValue(world.systems.Count);
            foreach (var system in world.systems)
            {
                RawIO.WriteString(w, system.GetType().FullName);
                system.InternalSerialize(w);
            }
        }

        public static void Read(ECSWorld world, MemoryReader r)
        {
            var m = world.entityManager;
            RawIO.Expect(r, MAGIC, "a serialized ECS world");

            // start from a cleared world: nothing pending, no entities, the systems' data cleared
            world.Clear();

            m.version = r.ReadValue<uint>();
            var slotCount = r.ReadValue<int>();
            var capacity = Math.Max(256, m.versions.Length);
            while (capacity < slotCount)
                capacity *= 2;
            m.versions = new int[capacity];
            m.states = new byte[capacity];
            m.slotCount = slotCount;
            for (var i = 0; i < slotCount; i++)
            {
                m.versions[i] = r.ReadValue<int>();
                var alive = r.ReadValue<byte>() != 0;
                m.states[i] = alive ? EntityManager.ALIVE : EntityManager.FREE;
                *m.EntitySlot(i) = alive ? new ECSEntity(i, m.versions[i]) : default;
            }

            m.freeList.Clear();
            var freeCount = r.ReadValue<int>();
            for (var i = 0; i < freeCount; i++)
                m.freeList.Add(r.ReadValue<int>());

            var typeCount = r.ReadValue<int>();
            for (var t = 0; t < typeCount; t++)
            {
                var name = RawIO.ReadString(r);
                var size = r.ReadValue<int>();
                var store = m.GetStore(RawIO.ResolveType(name, size), true);
                var count = r.ReadValue<int>();
                var buffer = new byte[size];
                fixed (byte* p = buffer)
                {
                    for (var k = 0; k < count; k++)
                    {
                        var index = r.ReadValue<int>();
                        var version = r.ReadValue<uint>();
                        RawIO.ReadBytes(r, p, size);
                        store.Add(index, p, version);
                    }
                }
            }

            var systemCount = r.ReadValue<int>();
            if (systemCount != world.systems.Count)
                throw new InvalidOperationException("The serialized world has other systems than this world.");
            foreach (var system in world.systems)
            {
                var name = RawIO.ReadString(r);
                if (name != system.GetType().FullName)
                    throw new InvalidOperationException($"Serialized system '{name}' found where {system.GetType().FullName} was expected.");
                system.InternalDeserialize(r);
            }
        }
    }
}

namespace GGECS.Serialization
{
    /// <summary>Marks an ECSEntity field that loading must not remap automatically.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class NoAutoRemapAttribute : Attribute
    {
    }

    /// <summary>Marker of remappers kept in an ECSRemapperCache.</summary>
    public interface IECSLoadRemapper
    {
    }

    public interface IECSStructRemapper<T>
    {
        T Map(T old);
    }

    /// <summary>Maps saved entities to the entities loading created for them (unknown or invalid: invalid).</summary>
    public struct ECSEntityRemapper : IECSStructRemapper<ECSEntity>, IECSLoadRemapper
    {
        internal Dictionary<ECSEntity, ECSEntity> map;

        public ECSEntity Map(ECSEntity old)
        {
            if (map != null && map.TryGetValue(old, out var mapped))
                return mapped;
            return ECSEntity.invalid;
        }
    }

    /// <summary>Remappers per world and type, filled while loading.</summary>
    public class ECSRemapperCache
    {
        private readonly Dictionary<(ECSWorld world, Type type), object> _remappers =
            new Dictionary<(ECSWorld, Type), object>();

        public T GetWorldRemapper<T>(ECSWorld world) where T : struct, IECSLoadRemapper
        {
            if (_remappers.TryGetValue((world, typeof(T)), out var remapper))
                return (T)remapper;
            throw new InvalidOperationException($"No {typeof(T).Name} for world '{world.name}' (has it been loaded?).");
        }

        /// <summary>Stores the remapper; an existing one is replaced only when `overwrite` is true.</summary>
        public void SetWorldRemapper<T>(ECSWorld world, T remapper, bool overwrite) where T : struct, IECSLoadRemapper
        {
            var key = (world, typeof(T));
            if (!overwrite && _remappers.ContainsKey(key))
                throw new InvalidOperationException($"World '{world.name}' already has a {typeof(T).Name}.");
            _remappers[key] = remapper;
        }
    }

    /// <summary>Data shared by the loading of one or more worlds. Made by the caller with `new ECSStaticLoadData()`.</summary>
    public class ECSStaticLoadData
    {
        public ECSStaticLoadData()
        {
        }

        public ECSRemapperCache remapCache { get; } = new ECSRemapperCache();
    }

    internal sealed class SavedEntity
    {
        public ECSEntity old;
        public ECSEntity created;
        public readonly List<(int typeId, byte[] bytes)> components = new List<(int, byte[])>();
    }

    internal sealed class LoadedWorld
    {
        public readonly List<SavedEntity> entities = new List<SavedEntity>();
        public ECSEntityRemapper remapper;
        public bool prePopulated;
    }

    /// <summary>What ScheduleReadWorld read for one world; Dispose releases it.</summary>
    public struct ECSWorldLoadData
    {
        internal LoadedWorld data;

        public JobHandle Dispose(JobHandle dependsOn)
        {
            data = null;
            return dependsOn;
        }
    }
}

namespace GGECS
{
    using GGECS.Serialization;

    /// <summary>
    /// Saves live entities and components, and loads them into a world as NEW entities: read → finish pre-populate
    /// (ids reserved, old→new ECSEntityRemapper put in the remap cache) → populate (components written, ECSEntity
    /// fields remapped except [NoAutoRemap] ones) → post-process. Every step runs at once.
    /// </summary>
    public sealed unsafe class ECSSaveLoadManager
    {
        private const int MAGIC = 0x56534347; // "GCSV"
        private readonly ECSWorld _world;

        internal ECSSaveLoadManager(ECSWorld world)
        {
            _world = world;
        }

        public JobHandle ScheduleSave(MemoryWriter writer, ComponentMask mask, JobHandle dependsOn)
        {
            var m = _world.entityManager;
            var stores = RawIO.OrderedStores(m);
            writer.WriteValue(MAGIC);
            writer.WriteValue(stores.Count);
            foreach (var store in stores)
            {
                RawIO.WriteString(writer, store.info.type.FullName);
                writer.WriteValue(store.size);
            }

            var entities = m.LiveEntities();
            writer.WriteValue(entities.Count);
            foreach (var e in entities)
            {
                writer.WriteValue(e.index);
                writer.WriteValue(e.version);
                foreach (var store in stores)
                {
                    var has = store.Has(e.index);
                    writer.WriteValue((byte)(has ? 1 : 0));
                    if (has)
                        RawIO.WriteBytes(writer, store.Ptr(e.index), store.size);
                }
            }

            return dependsOn;
        }

        public JobHandle ScheduleReadWorld(MemoryReader reader, ECSStaticLoadData data, JobHandle dependsOn,
            out ECSWorldLoadData worldData, Allocator allocator)
        {
            RawIO.Expect(reader, MAGIC, "saved ECS entities");
            var typeCount = reader.ReadValue<int>();
            var types = new int[typeCount];
            for (var t = 0; t < typeCount; t++)
            {
                var name = RawIO.ReadString(reader);
                types[t] = RawIO.ResolveType(name, reader.ReadValue<int>());
            }

            var loaded = new LoadedWorld();
            var count = reader.ReadValue<int>();
            for (var k = 0; k < count; k++)
            {
                var saved = new SavedEntity
                {
                    old = new ECSEntity(reader.ReadValue<int>(), reader.ReadValue<int>())
                };
                foreach (var id in types)
                {
                    if (reader.ReadValue<byte>() == 0)
                        continue;
                    var bytes = new byte[ComponentTypes.Get(id).size];
                    fixed (byte* p = bytes)
                        RawIO.ReadBytes(reader, p, bytes.Length);
                    saved.components.Add((id, bytes));
                }

                loaded.entities.Add(saved);
            }

            worldData = new ECSWorldLoadData { data = loaded };
            return dependsOn;
        }

        /// <summary>Reserves the new entities and registers the world's ECSEntityRemapper (old → new).</summary>
        public JobHandle ScheduleFinishPrePopulate(ECSStaticLoadData data, ECSWorldLoadData worldData, JobHandle dependsOn)
        {
            var loaded = worldData.data ?? throw new ObjectDisposedException(nameof(ECSWorldLoadData));
            if (loaded.prePopulated)
                return dependsOn;
            var map = new Dictionary<ECSEntity, ECSEntity>();
            foreach (var saved in loaded.entities)
            {
                saved.created = _world.entityManager.ReserveEntity();
                map[saved.old] = saved.created;
            }

            loaded.remapper = new ECSEntityRemapper { map = map };
            loaded.prePopulated = true;
            data.remapCache.SetWorldRemapper(_world, loaded.remapper, true);
            return dependsOn;
        }

        /// <summary>Creates the saved entities with their components, ECSEntity fields remapped.</summary>
        public JobHandle SchedulePopulateWorld(ECSStaticLoadData data, ECSWorldLoadData worldData, JobHandle dependsOn)
        {
            var loaded = worldData.data ?? throw new ObjectDisposedException(nameof(ECSWorldLoadData));
            ScheduleFinishPrePopulate(data, worldData, dependsOn);
            var m = _world.entityManager;
            foreach (var saved in loaded.entities)
            {
                if (!m.IsReserved(saved.created))
                    continue;
                m.MakeAlive(saved.created);
                foreach (var (typeId, bytes) in saved.components)
                {
                    EntityFieldRemapper.Remap(ComponentTypes.Get(typeId).type, bytes, loaded.remapper);
                    fixed (byte* p = bytes)
                        m.AddRaw(saved.created, typeId, p, m.version);
                }
            }

            return dependsOn;
        }

        public JobHandle ScheduleLoadPostProcess(ECSStaticLoadData data, JobHandle dependsOn) => dependsOn;
    }

    /// <summary>Rewrites the ECSEntity fields of a component's bytes through a remapper (found by reflection).</summary>
    internal static unsafe class EntityFieldRemapper
    {
        private static readonly Dictionary<Type, bool> _hasEntities = new Dictionary<Type, bool>();
        private static readonly MethodInfo _box = typeof(EntityFieldRemapper).GetMethod(nameof(Box), BindingFlags.NonPublic | BindingFlags.Static);
        private static readonly MethodInfo _unbox = typeof(EntityFieldRemapper).GetMethod(nameof(Unbox), BindingFlags.NonPublic | BindingFlags.Static);

        public static void Remap(Type type, byte[] bytes, ECSEntityRemapper remapper)
        {
            if (!HasEntities(type))
                return;
            var boxed = _box.MakeGenericMethod(type).Invoke(null, new object[] { bytes });
            boxed = RemapValue(boxed, remapper);
            _unbox.MakeGenericMethod(type).Invoke(null, new[] { boxed, bytes });
        }

        private static object Box<T>(byte[] bytes)
        {
            fixed (byte* p = bytes)
                return SUnsafe.Read<T>(p);
        }

        private static void Unbox<T>(object value, byte[] bytes)
        {
            fixed (byte* p = bytes)
                SUnsafe.Write(p, (T)value);
        }

        private static IEnumerable<FieldInfo> Fields(Type type) =>
            type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        private static bool HasEntities(Type type)
        {
            lock (_hasEntities)
            {
                if (_hasEntities.TryGetValue(type, out var has))
                    return has;
                _hasEntities[type] = false; // guards against cycles
                has = type == typeof(ECSEntity);
                if (!has && type.IsValueType && !type.IsPrimitive && !type.IsEnum && !type.IsPointer)
                {
                    foreach (var field in Fields(type))
                    {
                        if (field.IsDefined(typeof(NoAutoRemapAttribute)))
                            continue;
                        if (HasEntities(field.FieldType))
                        {
                            has = true;
                            break;
                        }
                    }
                }

                _hasEntities[type] = has;
                return has;
            }
        }

        private static object RemapValue(object boxed, ECSEntityRemapper remapper)
        {
            var type = boxed.GetType();
            if (type == typeof(ECSEntity))
                return remapper.Map((ECSEntity)boxed);
            foreach (var field in Fields(type))
            {
                if (field.IsDefined(typeof(NoAutoRemapAttribute)) || !HasEntities(field.FieldType))
                    continue;
                field.SetValue(boxed, RemapValue(field.GetValue(boxed), remapper));
            }

            return boxed;
        }
    }
}
