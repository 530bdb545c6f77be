// Replaces the maker's utility library GGUtil (namespace GGUtil.Hash): GGHash, deterministic 32-bit hashes
// (FNV-1a over raw bytes; murmur3-style mixing to combine). Scheduled hashes are computed at once (jobs run
// synchronously in this stand-in) and the given handle is returned.
using GGUtil.Containers;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;

namespace GGUtil.Hash
{
    public static class GGHash
    {
        private const uint FNV_OFFSET = 2166136261u;
        private const uint FNV_PRIME = 16777619u;

        /// <summary>Order-dependent combination of two hashes.</summary>
        public static uint Combine(uint a, uint b)
        {
            unchecked
            {
                uint k = b * 0xCC9E2D51u;
                k = (k << 15) | (k >> 17);
                k *= 0x1B873593u;
                uint h = a ^ k;
                h = (h << 13) | (h >> 19);
                h = h * 5u + 0xE6546B64u;
                // final avalanche (murmur3 fmix32)
                h ^= h >> 16;
                h *= 0x85EBCA6Bu;
                h ^= h >> 13;
                h *= 0xC2B2AE35u;
                h ^= h >> 16;
                return h;
            }
        }

        /// <summary>FNV-1a of the value's bytes.</summary>
        public static unsafe uint CalculateChecksum<T>(T value) where T : unmanaged
        {
            return Fnv1a(FNV_OFFSET, (byte*)&value, sizeof(T));
        }

        /// <summary>FNV-1a of all the elements' bytes, in order, written to <paramref name="result"/> now.</summary>
        public static unsafe JobHandle ScheduleCalculateChecksum<T>(NativeArray<T> data, NativeItem<uint> result, JobHandle dependsOn) where T : unmanaged
        {
            uint hash = FNV_OFFSET;
            if (data.IsCreated && data.Length > 0)
                hash = Fnv1a(hash, (byte*)data.GetUnsafeReadOnlyPtr(), data.Length * sizeof(T));
            result.SetValue(hash);
            return dependsOn;
        }

        /// <summary>result = Combine(a, b), computed now.</summary>
        public static JobHandle ScheduleCombineHashes(NativeItem<uint> a, NativeItem<uint> b, NativeItem<uint> result, JobHandle dependsOn)
        {
            result.SetValue(Combine(a.GetValue(), b.GetValue()));
            return dependsOn;
        }

        private static unsafe uint Fnv1a(uint hash, byte* bytes, int length)
        {
            unchecked
            {
                for (int i = 0; i < length; i++)
                {
                    hash ^= bytes[i];
                    hash *= FNV_PRIME;
                }
                return hash;
            }
        }
    }
}
