// Replaces the maker's utility library GGUtil (namespace GGUtil.Containers): UnsafeNativeList, NativeItem,
// UnsafeNativeItem and the StableSort extension. Every struct holds only a pointer into native memory, so copies
// of it share the same storage (the engine copies these into jobs and hash-map values and mutates the copy).
// Native memory is always zeroed when allocated, so saved bytes and checksums never depend on leftover memory.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;

namespace GGUtil.Containers
{
    internal unsafe struct UnsafeNativeListData
    {
        public void* ptr;
        public int length;
        public int capacity;
        public Allocator allocator;
    }

    /// <summary>A growable list in native memory. The struct is a pointer to a shared header {data, length, capacity},
    /// so it is unmanaged and all copies see the same items. Dispose frees it (for every copy).</summary>
    public unsafe struct UnsafeNativeList<T> where T : unmanaged
    {
        private UnsafeNativeListData* _data;

        public UnsafeNativeList(Allocator allocator) : this(8, allocator)
        {
        }

        public UnsafeNativeList(int initialCapacity, Allocator allocator)
        {
            int capacity = System.Math.Max(initialCapacity, 1);
            _data = (UnsafeNativeListData*)NativeMemory.AllocZeroed((nuint)sizeof(UnsafeNativeListData));
            _data->ptr = NativeMemory.AllocZeroed((nuint)capacity, (nuint)sizeof(T));
            _data->capacity = capacity;
            _data->length = 0;
            _data->allocator = allocator;
        }

        private UnsafeNativeListData* Data
        {
            get
            {
                if (_data == null)
                    throw new InvalidOperationException("The UnsafeNativeList has not been created or has been disposed.");
                return _data;
            }
        }

        public bool IsCreated => _data != null;

        public int Length => Data->length;

        public T this[int index]
        {
            get
            {
                UnsafeNativeListData* d = Data;
                if ((uint)index >= (uint)d->length)
                    throw new IndexOutOfRangeException($"Index {index} is out of range of '{d->length}' Length.");
                return ((T*)d->ptr)[index];
            }
        }

        public void Add(T item)
        {
            UnsafeNativeListData* d = Data;
            if (d->length == d->capacity)
            {
                int newCapacity = d->capacity * 2;
                d->ptr = NativeMemory.Realloc(d->ptr, (nuint)newCapacity * (nuint)sizeof(T));
                new Span<byte>((byte*)d->ptr + (long)d->capacity * sizeof(T), (newCapacity - d->capacity) * sizeof(T)).Clear();
                d->capacity = newCapacity;
            }
            ((T*)d->ptr)[d->length] = item;
            d->length++;
        }

        /// <summary>Removes the item by moving the last one into its place (order not kept).</summary>
        public void RemoveAtSwapBack(int index)
        {
            UnsafeNativeListData* d = Data;
            if ((uint)index >= (uint)d->length)
                throw new IndexOutOfRangeException($"Index {index} is out of range of '{d->length}' Length.");
            T* items = (T*)d->ptr;
            int last = d->length - 1;
            items[index] = items[last];
            items[last] = default;
            d->length = last;
        }

        /// <summary>A NativeArray over the list's own memory (no copy): writes land in the list. Valid until the list
        /// grows or is disposed; disposing the array does not free the list.</summary>
        public NativeArray<T> AsArray()
        {
            UnsafeNativeListData* d = Data;
            return NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<T>(d->ptr, d->length, d->allocator);
        }

        public void Dispose()
        {
            if (_data != null)
            {
                NativeMemory.Free(_data->ptr);
                NativeMemory.Free(_data);
            }
            _data = null;
        }

        // Used by the serialization helpers (ReadList replaces the contents).
        internal void Clear()
        {
            UnsafeNativeListData* d = Data;
            new Span<byte>(d->ptr, d->length * sizeof(T)).Clear();
            d->length = 0;
        }
    }

    /// <summary>One value in native memory; copies share it (a job writes it with SetValue, the owner reads it).</summary>
    public unsafe struct NativeItem<T> where T : unmanaged
    {
        private T* _ptr;

        /// <summary>The memory is zeroed with either option (ClearMemory guarantees it; UninitializedMemory gets it too,
        /// for deterministic results).</summary>
        public NativeItem(Allocator allocator, NativeArrayOptions options)
        {
            _ptr = (T*)NativeMemory.AllocZeroed((nuint)sizeof(T));
        }

        internal bool IsCreated => _ptr != null;

        public T GetValue()
        {
            if (_ptr == null)
                throw new InvalidOperationException("The NativeItem has not been created or has been disposed.");
            return *_ptr;
        }

        public void SetValue(T value)
        {
            if (_ptr == null)
                throw new InvalidOperationException("The NativeItem has not been created or has been disposed.");
            *_ptr = value;
        }

        public void Dispose()
        {
            if (_ptr != null)
                NativeMemory.Free(_ptr);
            _ptr = null;
        }

        /// <summary>Jobs have already run, so this frees at once and returns the handle.</summary>
        public JobHandle Dispose(JobHandle dependsOn)
        {
            Dispose();
            return dependsOn;
        }
    }

    /// <summary>As NativeItem, without Unity's safety checks (which the stand-in does not have anyway); adds IsCreated.</summary>
    public struct UnsafeNativeItem<T> where T : unmanaged
    {
        private NativeItem<T> _item;

        /// <summary>The memory is zeroed with either option (see NativeItem).</summary>
        public UnsafeNativeItem(Allocator allocator, NativeArrayOptions options)
        {
            _item = new NativeItem<T>(allocator, options);
        }

        public bool IsCreated => _item.IsCreated;

        public T GetValue() => _item.GetValue();

        public void SetValue(T value) => _item.SetValue(value);

        public void Dispose() => _item.Dispose();

        public JobHandle Dispose(JobHandle dependsOn) => _item.Dispose(dependsOn);
    }

    public static class NativeContainerExtensions
    {
        /// <summary>Stable in-place sort (merge sort through a temporary copy): equal items keep their order.
        /// Sorting NativeList.AsArray() sorts the list.</summary>
        public static void StableSort<T>(this NativeArray<T> array) where T : struct, IComparable<T>
        {
            int n = array.Length;
            if (n < 2)
                return;
            T[] items = new T[n];
            for (int i = 0; i < n; i++)
                items[i] = array[i];

            T[] temp = new T[n];
            for (int width = 1; width < n; width *= 2)
            {
                for (int lo = 0; lo < n; lo += 2 * width)
                {
                    int mid = System.Math.Min(lo + width, n);
                    int hi = System.Math.Min(lo + 2 * width, n);
                    int a = lo, b = mid, k = lo;
                    while (a < mid && b < hi)
                        temp[k++] = items[b].CompareTo(items[a]) < 0 ? items[b++] : items[a++];
                    while (a < mid)
                        temp[k++] = items[a++];
                    while (b < hi)
                        temp[k++] = items[b++];
                }
                (items, temp) = (temp, items);
            }

            for (int i = 0; i < n; i++)
                array[i] = items[i];
        }
    }
}
