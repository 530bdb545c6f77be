// Replaces the maker's entity-component-system GGECS: component types, their ids and the per-type component store.
// Written from the callers in src/. A component type gets a process-wide id on first use; each world keeps one store
// per type, indexed by entity index, in native pages that never move (so chunk arrays can alias them).
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace GGECS
{
    /// <summary>Marker of component structs (unmanaged; empty structs are tags).</summary>
    public interface IECSComponent
    {
    }

    /// <summary>Marker of data a system shares with jobs (PartitionGrid, CollisionTileMap, PhysicsContactDatabase).</summary>
    public interface IECSExternalData
    {
    }

    /// <summary>Marker of user-side command buffers handed out by systems.</summary>
    public interface IECSBuffer
    {
    }

    /// <summary>Process-wide id of a component type (0 = none).</summary>
    public struct ECSComponentId : IEquatable<ECSComponentId>
    {
        internal int value;

        internal ECSComponentId(int value)
        {
            this.value = value;
        }

        public static ECSComponentId GetId<T>() where T : struct => new ECSComponentId(ComponentTypeId<T>.id);

        public bool Equals(ECSComponentId other) => value == other.value;

        public override bool Equals(object obj) => obj is ECSComponentId other && Equals(other);

        public override int GetHashCode() => value;

        public override string ToString() => value == 0 ? "ECSComponentId(none)" : $"ECSComponentId({ComponentTypes.Get(value).type.Name})";
    }

    internal sealed class ComponentTypeInfo
    {
        public int id;
        public Type type;
        public int size;
    }

    /// <summary>Registry of component types, keyed by System.Type (GetArchetype and EntityQueryDesc.none pass Types).</summary>
    internal static class ComponentTypes
    {
        private static readonly object _lock = new object();
        private static readonly List<ComponentTypeInfo> _infos = new List<ComponentTypeInfo> { null };
        private static readonly Dictionary<Type, int> _ids = new Dictionary<Type, int>();

        private static readonly MethodInfo _sizeOf = typeof(Unsafe).GetMethod(nameof(Unsafe.SizeOf));
        private static readonly MethodInfo _hasRefs =
            typeof(RuntimeHelpers).GetMethod(nameof(RuntimeHelpers.IsReferenceOrContainsReferences));

        public static int GetId(Type type)
        {
            lock (_lock)
            {
                if (_ids.TryGetValue(type, out var id))
                    return id;
                if (!type.IsValueType)
                    throw new ArgumentException($"Component type {type} must be a struct.");
                if ((bool)_hasRefs.MakeGenericMethod(type).Invoke(null, null))
                    throw new ArgumentException($"Component type {type} must not hold managed references.");
                id = _infos.Count;
                _infos.Add(new ComponentTypeInfo
                {
                    id = id,
                    type = type,
                    size = (int)_sizeOf.MakeGenericMethod(type).Invoke(null, null)
                });
                _ids.Add(type, id);
                return id;
            }
        }

        public static ComponentTypeInfo Get(int id)
        {
            lock (_lock)
            {
                return _infos[id];
            }
        }

        /// <summary>Finds a component type by its full name (used when loading saved data).</summary>
        public static Type FindType(string fullName)
        {
            lock (_lock)
            {
                foreach (var pair in _ids)
                    if (pair.Key.FullName == fullName)
                        return pair.Key;
            }

            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var type = assembly.GetType(fullName, false);
                if (type != null)
                    return type;
            }

            return null;
        }
    }

    internal static class ComponentTypeId<T>
    {
        public static readonly int id = ComponentTypes.GetId(typeof(T));
    }

    /// <summary>
    /// Storage of one component type in one world: a slot per entity index in fixed native pages (addresses never
    /// change), a presence flag and a version per slot.
    /// </summary>
    internal sealed unsafe class ComponentStore : IDisposable
    {
        private const int PAGE_SHIFT = 8;
        private const int PAGE_SIZE = 1 << PAGE_SHIFT;

        public readonly ComponentTypeInfo info;
        public readonly int size;

        private readonly List<IntPtr> _pages = new List<IntPtr>();
        private bool[] _present = Array.Empty<bool>();
        private uint[] _versions = Array.Empty<uint>();

        public ComponentStore(ComponentTypeInfo info)
        {
            this.info = info;
            size = info.size;
        }

        public bool Has(int index) => index < _present.Length && _present[index];

        public byte* Ptr(int index) => (byte*)_pages[index >> PAGE_SHIFT] + (index & (PAGE_SIZE - 1)) * size;

        public uint GetVersion(int index) => _versions[index];

        public void SetVersion(int index, uint version) => _versions[index] = version;

        private void EnsureSlot(int index)
        {
            while (_pages.Count <= index >> PAGE_SHIFT)
                _pages.Add((IntPtr)NativeMemory.AllocZeroed((nuint)(PAGE_SIZE * size)));
            if (index >= _present.Length)
            {
                var length = _pages.Count * PAGE_SIZE;
                Array.Resize(ref _present, length);
                Array.Resize(ref _versions, length);
            }
        }

        /// <summary>Adds (or overwrites) the slot with a copy of src, or zeros when src is null.</summary>
        public void Add(int index, void* src, uint version)
        {
            EnsureSlot(index);
            var dst = Ptr(index);
            if (src != null)
                Buffer.MemoryCopy(src, dst, size, size);
            else
                new Span<byte>(dst, size).Clear();
            _present[index] = true;
            _versions[index] = version;
        }

        public void Remove(int index)
        {
            if (!Has(index))
                return;
            new Span<byte>(Ptr(index), size).Clear();
            _present[index] = false;
            _versions[index] = 0;
        }

        public void Dispose()
        {
            foreach (var page in _pages)
                NativeMemory.Free((void*)page);
            _pages.Clear();
            _present = Array.Empty<bool>();
            _versions = Array.Empty<uint>();
        }
    }

    /// <summary>Set of component types an entity is created with (EntityManager.GetArchetype).</summary>
    public struct EntityArchetype
    {
        internal int[] typeIds;
    }

    /// <summary>Entities made by EntityManagerTransaction.CreateEntities.</summary>
    public struct CreatedEntities
    {
        public NativeArray<ECSEntity> entities;
    }
}
