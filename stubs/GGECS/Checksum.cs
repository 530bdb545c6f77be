// Replaces the maker's entity-component-system GGECS: world checksums (GGECS.Hash). Written from the callers in
// src/. A component checksum covers the live entities that have the component, in ascending index order: each
// entity (index, version) and the component's raw bytes. Hashing is GGUtil.Hash.GGHash (FNV-1a, Combine).
using System;
using System.Collections.Generic;
using GGECS.Systems;
using GGUtil.Containers;
using GGUtil.Hash;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;

namespace GGECS.Hash
{
    public class ChecksumSystem : ECSSystemBase
    {
        private readonly List<int> _checked = new List<int>();

        /// <summary>Adds T to the components GetWorldChecksum / GetComponentChecksums cover (in registration order).</summary>
        public void CheckComponentData<T>() where T : struct
        {
            var id = ComponentTypeId<T>.id;
            if (!_checked.Contains(id))
                _checked.Add(id);
        }

        /// <summary>
        /// Writes the checksum of each registered component into allChecksums (key: its id) and their combination,
        /// in registration order, into checksum. Runs at once.
        /// </summary>
        public JobHandle GetWorldChecksum(NativeItem<uint> checksum, NativeHashMap<ECSComponentId, uint> allChecksums,
            JobHandle dependsOn = default)
        {
            var combined = 0u;
            foreach (var id in _checked)
            {
                var hash = ComponentChecksum(id);
                allChecksums[new ECSComponentId(id)] = hash;
                combined = GGHash.Combine(combined, hash);
            }

            checksum.SetValue(combined);
            return dependsOn;
        }

        /// <summary>Checksum of every component of every live entity (types ordered by full name), registered or not.</summary>
        public uint GetCompleteWorldChecksum()
        {
            var m = entityManager;
            var combined = GGHash.CalculateChecksum(m.LiveEntities().Count);
            foreach (var store in RawIO.OrderedStores(m))
                combined = GGHash.Combine(combined, ComponentChecksum(store.info.id));
            return combined;
        }

        /// <summary>One checksum per registered component, in registration order.</summary>
        public NativeArray<uint> GetComponentChecksums(Allocator allocator)
        {
            var result = new NativeArray<uint>(_checked.Count, allocator, NativeArrayOptions.UninitializedMemory);
            for (var i = 0; i < _checked.Count; i++)
                result[i] = ComponentChecksum(_checked[i]);
            return result;
        }

        private static uint StableHash(string s)
        {
            var hash = GGHash.CalculateChecksum(s.Length);
            foreach (var c in s)
                hash = GGHash.Combine(hash, c);
            return hash;
        }

        private unsafe uint ComponentChecksum(int id)
        {
            var m = entityManager;
            var hash = StableHash(ComponentTypes.Get(id).type.FullName);
            var store = m.GetStore(id, false);
            if (store == null)
                return hash;
            var item = new NativeItem<uint>(Allocator.Temp, NativeArrayOptions.ClearMemory);
            try
            {
                for (var i = 0; i < m.slotCount; i++)
                {
                    if (m.states[i] != EntityManager.ALIVE || !store.Has(i))
                        continue;
                    var bytes = NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<byte>(store.Ptr(i), store.size,
                        Allocator.Persistent);
                    GGHash.ScheduleCalculateChecksum(bytes, item, default);
                    var entity = GGHash.CalculateChecksum(new ECSEntity(i, m.versions[i]));
                    hash = GGHash.Combine(hash, GGHash.Combine(entity, item.GetValue()));
                }
            }
            finally
            {
                item.Dispose();
            }

            return hash;
        }
    }
}
