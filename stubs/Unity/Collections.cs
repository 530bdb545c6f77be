// Stand-in for the Unity engine: Unity.Collections (native containers), only what GGPhysics and the GGUtil/GGECS
// replacements call. Containers hold their data in native memory; every container struct holds only pointers and
// ints, so copies of a struct share the same storage (as in Unity). Nothing here is thread-safe: jobs run at once.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Unity.Jobs;

namespace Unity.Collections
{
    public enum Allocator
    {
        Temp = 2,
        TempJob = 3,
        Persistent = 4,
    }

    public enum NativeArrayOptions
    {
        UninitializedMemory = 0,
        ClearMemory = 1,
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.Property)]
    public sealed class ReadOnlyAttribute : Attribute
    {
    }

    internal static unsafe class NativeAlloc
    {
        // Memory is always zeroed (also for UninitializedMemory) so that results never depend on leftover bytes.
        public static void* Alloc(long bytes) => NativeMemory.AllocZeroed((nuint)Math.Max(bytes, 1));

        public static void* Grow(void* ptr, long oldBytes, long newBytes)
        {
            var p = (byte*)NativeMemory.Realloc(ptr, (nuint)Math.Max(newBytes, 1));
            if (newBytes > oldBytes)
                new Span<byte>(p + oldBytes, checked((int)(newBytes - oldBytes))).Clear();
            return p;
        }

        public static void Free(void* ptr) => NativeMemory.Free(ptr);

        public static void CheckElementType<T>()
        {
            if (RuntimeHelpers.IsReferenceOrContainsReferences<T>())
                throw new InvalidOperationException($"{typeof(T)} holds managed references and cannot live in a native container.");
        }

        public static void CheckIndex(int index, int length)
        {
            if ((uint)index >= (uint)length)
                throw new IndexOutOfRangeException($"Index {index} is out of range of '{length}' Length.");
        }
    }

    public unsafe struct NativeArray<T> : IDisposable where T : struct
    {
        internal void* m_Buffer;
        internal int m_Length;
        internal int m_Owns; // 1 when this array allocated m_Buffer and Dispose must free it

        /// <summary>
        /// The allocator argument is ignored, so every allocation here lives until Dispose frees
        /// it. Unity frees Temp memory by itself at the end of the frame, but here an undisposed
        /// Temp array leaks.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0)
                throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0");
            NativeAlloc.CheckElementType<T>();
            m_Buffer = NativeAlloc.Alloc((long)length * Unsafe.SizeOf<T>());
            m_Length = length;
            m_Owns = 1;
        }

        /// <summary>
        /// An alias never frees its buffer, whatever allocator is named, and that includes the
        /// arrays made by ConvertExistingDataToNativeArray. Unity's converted array does free its
        /// memory on Dispose when it is given a real allocator such as Persistent.
        /// </summary>
        internal static NativeArray<T> Alias(void* buffer, int length)
        {
            NativeAlloc.CheckElementType<T>();
            return new NativeArray<T> { m_Buffer = buffer, m_Length = length, m_Owns = 0 };
        }

        public int Length => m_Length;

        public bool IsCreated => m_Buffer != null;

        public T this[int index]
        {
            get
            {
                NativeAlloc.CheckIndex(index, m_Length);
                return Unsafe.Read<T>((byte*)m_Buffer + (long)index * Unsafe.SizeOf<T>());
            }
            set
            {
                NativeAlloc.CheckIndex(index, m_Length);
                Unsafe.Write((byte*)m_Buffer + (long)index * Unsafe.SizeOf<T>(), value);
            }
        }

        public NativeArray<U> Reinterpret<U>() where U : struct
        {
            if (Unsafe.SizeOf<U>() != Unsafe.SizeOf<T>())
                throw new InvalidOperationException($"Types {typeof(T)} and {typeof(U)} are different sizes.");
            return NativeArray<U>.Alias(m_Buffer, m_Length);
        }

        /// <summary>
        /// Only this copy forgets the buffer. Other copies of the struct keep the freed pointer and
        /// can still be used, where Unity's safety checks would throw.
        /// </summary>
        public void Dispose()
        {
            if (m_Owns != 0 && m_Buffer != null)
                NativeAlloc.Free(m_Buffer);
            m_Buffer = null;
            m_Length = 0;
            m_Owns = 0;
        }

        /// <summary>
        /// Frees the memory at once and returns inputDeps unchanged. Unity instead schedules the
        /// free to run after inputDeps, which here is always already complete.
        /// </summary>
        public JobHandle Dispose(JobHandle inputDeps)
        {
            Dispose();
            return inputDeps;
        }
    }

    internal unsafe struct UnsafeListHeader
    {
        public void* ptr;
        public int length;
        public int capacity;
    }

    public unsafe struct NativeList<T> : IDisposable where T : unmanaged
    {
        internal UnsafeListHeader* m_ListData;

        public NativeList(Allocator allocator) : this(1, allocator)
        {
        }

        public NativeList(int initialCapacity, Allocator allocator)
        {
            m_ListData = (UnsafeListHeader*)NativeAlloc.Alloc(sizeof(UnsafeListHeader));
            int capacity = Math.Max(initialCapacity, 1);
            m_ListData->ptr = NativeAlloc.Alloc((long)capacity * sizeof(T));
            m_ListData->capacity = capacity;
            m_ListData->length = 0;
        }

        private UnsafeListHeader* Data
        {
            get
            {
                if (m_ListData == null)
                    throw new InvalidOperationException("The NativeList has not been created or has been disposed.");
                return m_ListData;
            }
        }

        public int Length => Data->length;

        public T this[int index]
        {
            get
            {
                var d = Data;
                NativeAlloc.CheckIndex(index, d->length);
                return ((T*)d->ptr)[index];
            }
            set
            {
                var d = Data;
                NativeAlloc.CheckIndex(index, d->length);
                ((T*)d->ptr)[index] = value;
            }
        }

        private static void EnsureCapacity(UnsafeListHeader* d, int needed)
        {
            if (needed <= d->capacity)
                return;
            int capacity = Math.Max(needed, d->capacity * 2);
            d->ptr = NativeAlloc.Grow(d->ptr, (long)d->capacity * sizeof(T), (long)capacity * sizeof(T));
            d->capacity = capacity;
        }

        public void Add(T value)
        {
            var d = Data;
            EnsureCapacity(d, d->length + 1);
            ((T*)d->ptr)[d->length++] = value;
        }

        public void Add(ref T value)
        {
            var d = Data;
            EnsureCapacity(d, d->length + 1);
            ((T*)d->ptr)[d->length++] = value;
        }

        public void Clear() => Data->length = 0;

        public void RemoveAtSwapBack(int index)
        {
            var d = Data;
            NativeAlloc.CheckIndex(index, d->length);
            var items = (T*)d->ptr;
            items[index] = items[d->length - 1];
            d->length--;
        }

        // New elements are zeroed (see NativeAlloc).
        public void ResizeUninitialized(int length)
        {
            if (length < 0)
                throw new ArgumentOutOfRangeException(nameof(length));
            var d = Data;
            EnsureCapacity(d, length);
            if (length > d->length)
                new Span<T>((T*)d->ptr + d->length, length - d->length).Clear();
            d->length = length;
        }

        public NativeArray<T> AsArray()
        {
            var d = Data;
            return NativeArray<T>.Alias(d->ptr, d->length);
        }

        // Jobs run at once when scheduled, so the list's current storage and length are those the job sees.
        public NativeArray<T> AsDeferredJobArray() => AsArray();

        public void Dispose()
        {
            if (m_ListData != null)
            {
                NativeAlloc.Free(m_ListData->ptr);
                NativeAlloc.Free(m_ListData);
            }
            m_ListData = null;
        }

        public JobHandle Dispose(JobHandle inputDeps)
        {
            Dispose();
            return inputDeps;
        }
    }

    public static unsafe class NativeSortExtension
    {
        public static void Sort<T>(this NativeList<T> list) where T : unmanaged, IComparable<T>
        {
            var array = list.AsArray();
            new Span<T>(array.m_Buffer, array.m_Length).Sort();
        }
    }

    internal unsafe struct UnsafeHashMapHeader
    {
        public void* keys;
        public void* values;
        public int* next;
        public int* buckets;
        public int count;
        public int capacity;
        public int bucketCount;
    }

    // Entries are kept densely in insertion order; Remove moves the last entry into the freed slot (swap-back).
    // GetKeyArray/GetValueArray enumerate in that order, so the order depends only on the sequence of calls.
    public unsafe struct NativeHashMap<TKey, TValue> : IDisposable
        where TKey : unmanaged, IEquatable<TKey>
        where TValue : unmanaged
    {
        internal UnsafeHashMapHeader* m_Data;

        public NativeHashMap(int capacity, Allocator allocator)
        {
            m_Data = (UnsafeHashMapHeader*)NativeAlloc.Alloc(sizeof(UnsafeHashMapHeader));
            Resize(m_Data, Math.Max(capacity, 4));
        }

        private UnsafeHashMapHeader* Data
        {
            get
            {
                if (m_Data == null)
                    throw new InvalidOperationException("The NativeHashMap has not been created or has been disposed.");
                return m_Data;
            }
        }

        public bool IsCreated => m_Data != null;

        public int Capacity
        {
            get => Data->capacity;
            set
            {
                var d = Data;
                if (value > d->capacity)
                    Resize(d, value);
            }
        }

        private static int BucketOf(UnsafeHashMapHeader* d, in TKey key) =>
            (int)((uint)key.GetHashCode() % (uint)d->bucketCount);

        private static void Resize(UnsafeHashMapHeader* d, int capacity)
        {
            d->keys = NativeAlloc.Grow(d->keys, (long)d->capacity * sizeof(TKey), (long)capacity * sizeof(TKey));
            d->values = NativeAlloc.Grow(d->values, (long)d->capacity * sizeof(TValue), (long)capacity * sizeof(TValue));
            d->next = (int*)NativeAlloc.Grow(d->next, (long)d->capacity * sizeof(int), (long)capacity * sizeof(int));
            if (d->buckets != null)
                NativeAlloc.Free(d->buckets);
            d->capacity = capacity;
            d->bucketCount = capacity * 2;
            d->buckets = (int*)NativeAlloc.Alloc((long)d->bucketCount * sizeof(int));
            new Span<int>(d->buckets, d->bucketCount).Fill(-1);
            var keys = (TKey*)d->keys;
            for (int i = 0; i < d->count; i++)
            {
                int b = BucketOf(d, keys[i]);
                d->next[i] = d->buckets[b];
                d->buckets[b] = i;
            }
        }

        private static int Find(UnsafeHashMapHeader* d, in TKey key)
        {
            var keys = (TKey*)d->keys;
            for (int i = d->buckets[BucketOf(d, key)]; i != -1; i = d->next[i])
            {
                if (keys[i].Equals(key))
                    return i;
            }
            return -1;
        }

        private static void Insert(UnsafeHashMapHeader* d, in TKey key, in TValue value)
        {
            if (d->count == d->capacity)
                Resize(d, d->capacity * 2);
            int i = d->count++;
            ((TKey*)d->keys)[i] = key;
            ((TValue*)d->values)[i] = value;
            int b = BucketOf(d, key);
            d->next[i] = d->buckets[b];
            d->buckets[b] = i;
        }

        public bool TryGetValue(TKey key, out TValue item)
        {
            var d = Data;
            int i = Find(d, key);
            item = i >= 0 ? ((TValue*)d->values)[i] : default;
            return i >= 0;
        }

        public bool ContainsKey(TKey key) => Find(Data, key) >= 0;

        public TValue this[TKey key]
        {
            get
            {
                var d = Data;
                int i = Find(d, key);
                if (i < 0)
                    throw new ArgumentException($"Key: {key} is not present in the NativeHashMap.");
                return ((TValue*)d->values)[i];
            }
            set
            {
                var d = Data;
                int i = Find(d, key);
                if (i >= 0)
                    ((TValue*)d->values)[i] = value;
                else
                    Insert(d, key, value);
            }
        }

        public bool TryAdd(TKey key, TValue item)
        {
            var d = Data;
            if (Find(d, key) >= 0)
                return false;
            Insert(d, key, item);
            return true;
        }

        private static void Unlink(UnsafeHashMapHeader* d, int index, int bucket)
        {
            int* link = &d->buckets[bucket];
            while (*link != index)
                link = &d->next[*link];
            *link = d->next[index];
        }

        public bool Remove(TKey key)
        {
            var d = Data;
            int i = Find(d, key);
            if (i < 0)
                return false;
            var keys = (TKey*)d->keys;
            var values = (TValue*)d->values;
            Unlink(d, i, BucketOf(d, key));
            int last = d->count - 1;
            if (i != last)
            {
                // move the last entry into slot i and re-point the link that led to it
                int b = BucketOf(d, keys[last]);
                int* link = &d->buckets[b];
                while (*link != last)
                    link = &d->next[*link];
                *link = i;
                keys[i] = keys[last];
                values[i] = values[last];
                d->next[i] = d->next[last];
            }
            d->count = last;
            return true;
        }

        public void Clear()
        {
            var d = Data;
            d->count = 0;
            new Span<int>(d->buckets, d->bucketCount).Fill(-1);
        }

        public NativeArray<TKey> GetKeyArray(Allocator allocator)
        {
            var d = Data;
            var result = new NativeArray<TKey>(d->count, allocator, NativeArrayOptions.UninitializedMemory);
            new Span<TKey>(d->keys, d->count).CopyTo(new Span<TKey>(result.m_Buffer, d->count));
            return result;
        }

        public NativeArray<TValue> GetValueArray(Allocator allocator)
        {
            var d = Data;
            var result = new NativeArray<TValue>(d->count, allocator, NativeArrayOptions.UninitializedMemory);
            new Span<TValue>(d->values, d->count).CopyTo(new Span<TValue>(result.m_Buffer, d->count));
            return result;
        }

        public void Dispose()
        {
            if (m_Data != null)
            {
                NativeAlloc.Free(m_Data->keys);
                NativeAlloc.Free(m_Data->values);
                NativeAlloc.Free(m_Data->next);
                NativeAlloc.Free(m_Data->buckets);
                NativeAlloc.Free(m_Data);
            }
            m_Data = null;
        }
    }

    internal unsafe struct UnsafeQueueHeader
    {
        public void* ptr;
        public int head;
        public int count;
        public int capacity;
    }

    // FIFO ring buffer behind a shared header.
    public unsafe struct NativeQueue<T> where T : unmanaged
    {
        internal UnsafeQueueHeader* m_Data;

        public NativeQueue(Allocator allocator)
        {
            m_Data = (UnsafeQueueHeader*)NativeAlloc.Alloc(sizeof(UnsafeQueueHeader));
            m_Data->capacity = 16;
            m_Data->ptr = NativeAlloc.Alloc(16L * sizeof(T));
        }

        private static UnsafeQueueHeader* Check(UnsafeQueueHeader* d)
        {
            if (d == null)
                throw new InvalidOperationException("The NativeQueue has not been created or has been disposed.");
            return d;
        }

        internal static void Enqueue(UnsafeQueueHeader* d, T value)
        {
            Check(d);
            if (d->count == d->capacity)
            {
                int capacity = d->capacity * 2;
                var items = (T*)NativeAlloc.Alloc((long)capacity * sizeof(T));
                var old = (T*)d->ptr;
                for (int i = 0; i < d->count; i++)
                    items[i] = old[(d->head + i) % d->capacity];
                NativeAlloc.Free(d->ptr);
                d->ptr = items;
                d->head = 0;
                d->capacity = capacity;
            }
            ((T*)d->ptr)[(d->head + d->count) % d->capacity] = value;
            d->count++;
        }

        public bool TryDequeue(out T item)
        {
            var d = Check(m_Data);
            if (d->count == 0)
            {
                item = default;
                return false;
            }
            item = ((T*)d->ptr)[d->head];
            d->head = (d->head + 1) % d->capacity;
            d->count--;
            return true;
        }

        public ParallelWriter AsParallelWriter() => new ParallelWriter { m_Data = Check(m_Data) };

        public JobHandle Dispose(JobHandle inputDeps)
        {
            if (m_Data != null)
            {
                NativeAlloc.Free(m_Data->ptr);
                NativeAlloc.Free(m_Data);
            }
            m_Data = null;
            return inputDeps;
        }

        public struct ParallelWriter
        {
            internal UnsafeQueueHeader* m_Data;

            public void Enqueue(T value) => NativeQueue<T>.Enqueue(m_Data, value);
        }
    }

    // Fixed-size UTF-8 strings (old Collections names); longer text is cut at the capacity.
    public unsafe struct FixedString512
    {
        private const int Capacity = 509;
        private ushort _length;
        private fixed byte _bytes[Capacity];

        public static implicit operator FixedString512(string s)
        {
            var result = new FixedString512();
            result._length = (ushort)FixedStringUtil.Copy(s, result._bytes, Capacity);
            return result;
        }

        public override string ToString()
        {
            fixed (byte* b = _bytes)
                return Encoding.UTF8.GetString(b, _length);
        }
    }

    public unsafe struct FixedString4096
    {
        private const int Capacity = 4093;
        private ushort _length;
        private fixed byte _bytes[Capacity];

        public static implicit operator FixedString4096(string s)
        {
            var result = new FixedString4096();
            result._length = (ushort)FixedStringUtil.Copy(s, result._bytes, Capacity);
            return result;
        }

        public override string ToString()
        {
            fixed (byte* b = _bytes)
                return Encoding.UTF8.GetString(b, _length);
        }
    }

    internal static unsafe class FixedStringUtil
    {
        /// <summary>
        /// Text longer than the capacity is cut at a byte count, which can split a multi-byte UTF-8
        /// character. Unity's string conversion throws an ArgumentException on such overflow
        /// instead.
        /// </summary>
        public static int Copy(string s, byte* destination, int capacity)
        {
            if (string.IsNullOrEmpty(s))
                return 0;
            var bytes = Encoding.UTF8.GetBytes(s);
            int n = Math.Min(bytes.Length, capacity);
            new ReadOnlySpan<byte>(bytes, 0, n).CopyTo(new Span<byte>(destination, n));
            return n;
        }
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    [AttributeUsage(AttributeTargets.Struct)]
    public sealed class NativeContainerAttribute : Attribute
    {
    }

    public static unsafe class UnsafeUtility
    {
        public static void MemCpyReplicate(void* destination, void* source, int size, int count)
        {
            var dst = (byte*)destination;
            for (int i = 0; i < count; i++)
                Buffer.MemoryCopy(source, dst + (long)i * size, size, size);
        }

        public static void MemCpyStride(void* destination, int destinationStride, void* source, int sourceStride, int elementSize, int count)
        {
            var dst = (byte*)destination;
            var src = (byte*)source;
            for (int i = 0; i < count; i++)
                Buffer.MemoryCopy(src + (long)i * sourceStride, dst + (long)i * destinationStride, elementSize, elementSize);
        }

        public static void* AddressOf<T>(ref T output) where T : struct => System.Runtime.CompilerServices.Unsafe.AsPointer(ref output);

        public static int SizeOf<T>() where T : struct => System.Runtime.CompilerServices.Unsafe.SizeOf<T>();
    }

    public static unsafe class NativeArrayUnsafeUtility
    {
        public static void* GetUnsafeReadOnlyPtr<T>(this NativeArray<T> nativeArray) where T : struct => nativeArray.m_Buffer;

        // A non-owning alias: disposing the result does not free dataPointer.
        public static NativeArray<T> ConvertExistingDataToNativeArray<T>(void* dataPointer, int length, Allocator allocator) where T : struct =>
            NativeArray<T>.Alias(dataPointer, length);
    }
}
