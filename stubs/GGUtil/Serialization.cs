// Replaces the maker's utility library GGUtil (namespace GGUtil.Serialization): the binary writer/reader
// interfaces, IGGSerializable, an in-memory writer and reader, and the list/hash-map helpers.
// Format: values are written as their raw bytes (little-endian, no padding added); a list or map is an int count
// followed by its items (a map: key then value, in the map's own enumeration order, so a map read back enumerates
// in the same order). Same calls give the same bytes.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using GGUtil.Containers;
using Unity.Collections;

namespace GGUtil.Serialization
{
    public interface IBinaryWriter
    {
        void WriteValue<V>(V value) where V : unmanaged;
    }

    public interface IBinaryReader
    {
        V ReadValue<V>() where V : unmanaged;

        /// <summary>Skips one V.</summary>
        void AdvanceValue<V>() where V : unmanaged;
    }

    public interface IGGSerializable
    {
        void Serialize<T>(T writer) where T : IBinaryWriter;

        /// <summary>Rebuilds this value from the reader, allocating its containers with the allocator.</summary>
        void Deserialize<T>(T reader, Allocator allocator) where T : IBinaryReader;

        /// <summary>Skips what Serialize wrote.</summary>
        void Advance<T>(T reader) where T : IBinaryReader;
    }

    internal unsafe struct MemoryStreamData
    {
        public byte* ptr;
        public int length;   // bytes written (writer) / bytes held (reader)
        public int capacity; // writer only
        public int position; // reader only

        public static MemoryStreamData* Checked(MemoryStreamData* d, string owner) =>
            d != null ? d : throw new InvalidOperationException($"The {owner} has not been created or has been disposed.");

        public static void Free(ref MemoryStreamData* d)
        {
            if (d != null)
            {
                NativeMemory.Free(d->ptr);
                NativeMemory.Free(d);
            }
            d = null;
        }
    }

    /// <summary>
    /// Writes into a growable byte buffer in native memory. The struct is a pointer to the shared stream, so the
    /// copies passed to jobs and generic Serialize methods all append to the same bytes. Dispose frees it.
    /// </summary>
    public unsafe struct MemoryWriter : IBinaryWriter, IDisposable
    {
        private MemoryStreamData* _data;

        public MemoryWriter(Allocator allocator)
        {
            _data = (MemoryStreamData*)NativeMemory.AllocZeroed((nuint)sizeof(MemoryStreamData));
            _data->capacity = 256;
            _data->ptr = (byte*)NativeMemory.AllocZeroed((nuint)_data->capacity);
        }

        private MemoryStreamData* Data => MemoryStreamData.Checked(_data, "MemoryWriter");

        /// <summary>A copy of the bytes written so far.</summary>
        public byte[] ToArray()
        {
            MemoryStreamData* d = Data;
            return new ReadOnlySpan<byte>(d->ptr, d->length).ToArray();
        }

        public void WriteValue<V>(V value) where V : unmanaged
        {
            MemoryStreamData* d = Data;
            int size = sizeof(V);
            if (d->length + size > d->capacity)
            {
                int newCapacity = System.Math.Max(d->capacity * 2, d->length + size);
                d->ptr = (byte*)NativeMemory.Realloc(d->ptr, (nuint)newCapacity);
                new Span<byte>(d->ptr + d->capacity, newCapacity - d->capacity).Clear();
                d->capacity = newCapacity;
            }
            Unsafe.WriteUnaligned(d->ptr + d->length, value);
            d->length += size;
        }

        public void Dispose() => MemoryStreamData.Free(ref _data);
    }

    /// <summary>
    /// Reads from its own copy of a byte sequence in native memory. The struct is a pointer to the shared stream,
    /// so every copy advances the same read position. Reading past the end throws. Dispose frees it.
    /// </summary>
    public unsafe struct MemoryReader : IBinaryReader, IDisposable
    {
        private MemoryStreamData* _data;

        /// <summary>A reader over a copy of <paramref name="data"/>, positioned at its start.</summary>
        public MemoryReader(byte[] data) : this(new ReadOnlySpan<byte>(data ?? throw new ArgumentNullException(nameof(data))))
        {
        }

        /// <summary>A reader over a copy of the bytes the writer holds now, positioned at their start.</summary>
        public MemoryReader(MemoryWriter writer) : this(writer.ToArray())
        {
        }

        private MemoryReader(ReadOnlySpan<byte> bytes)
        {
            _data = (MemoryStreamData*)NativeMemory.AllocZeroed((nuint)sizeof(MemoryStreamData));
            _data->ptr = (byte*)NativeMemory.AllocZeroed((nuint)System.Math.Max(bytes.Length, 1));
            bytes.CopyTo(new Span<byte>(_data->ptr, bytes.Length));
            _data->length = bytes.Length;
        }

        private MemoryStreamData* Data => MemoryStreamData.Checked(_data, "MemoryReader");

        public V ReadValue<V>() where V : unmanaged
        {
            MemoryStreamData* d = Take(sizeof(V));
            V value = Unsafe.ReadUnaligned<V>(d->ptr + d->position);
            d->position += sizeof(V);
            return value;
        }

        public void AdvanceValue<V>() where V : unmanaged
        {
            Take(sizeof(V))->position += sizeof(V);
        }

        private MemoryStreamData* Take(int size)
        {
            MemoryStreamData* d = Data;
            if (d->position + size > d->length)
                throw new InvalidOperationException($"MemoryReader: reading {size} bytes at {d->position} runs past the end ({d->length} bytes).");
            return d;
        }

        public void Dispose() => MemoryStreamData.Free(ref _data);
    }

    public static class BinarySerializationExtensions
    {
        public static void WriteList<TWriter, E>(this TWriter writer, NativeList<E> list)
            where TWriter : IBinaryWriter where E : unmanaged => WriteItems(writer, list.AsArray());

        public static void WriteList<TWriter, E>(this TWriter writer, UnsafeNativeList<E> list)
            where TWriter : IBinaryWriter where E : unmanaged => WriteItems(writer, list.AsArray());

        private static void WriteItems<TWriter, E>(TWriter writer, NativeArray<E> items)
            where TWriter : IBinaryWriter where E : unmanaged
        {
            int length = items.Length;
            writer.WriteValue(length);
            for (int i = 0; i < length; i++)
                writer.WriteValue(items[i]);
        }

        /// <summary>Replaces the contents of the (already created) list with the items read.</summary>
        public static void ReadList<TReader, E>(this TReader reader, NativeList<E> list)
            where TReader : IBinaryReader where E : unmanaged
        {
            int length = reader.ReadValue<int>();
            list.Clear();
            for (int i = 0; i < length; i++)
                list.Add(reader.ReadValue<E>());
        }

        /// <summary>Replaces the contents of the (already created) list with the items read.</summary>
        public static void ReadList<TReader, E>(this TReader reader, UnsafeNativeList<E> list)
            where TReader : IBinaryReader where E : unmanaged
        {
            int length = reader.ReadValue<int>();
            list.Clear();
            for (int i = 0; i < length; i++)
                list.Add(reader.ReadValue<E>());
        }

        /// <summary>Skips a list written by WriteList.</summary>
        public static void AdvanceList<TReader, E>(this TReader reader)
            where TReader : IBinaryReader where E : unmanaged
        {
            int length = reader.ReadValue<int>();
            for (int i = 0; i < length; i++)
                reader.AdvanceValue<E>();
        }

        /// <summary>Count, then key and value of each entry in the map's enumeration order.</summary>
        public static void WriteHashMap<TWriter, K, V>(this TWriter writer, NativeHashMap<K, V> map)
            where TWriter : IBinaryWriter where K : unmanaged, IEquatable<K> where V : unmanaged
        {
            NativeArray<K> keys = map.GetKeyArray(Allocator.Temp);
            NativeArray<V> values = map.GetValueArray(Allocator.Temp);
            int count = keys.Length;
            writer.WriteValue(count);
            for (int i = 0; i < count; i++)
            {
                writer.WriteValue(keys[i]);
                writer.WriteValue(values[i]);
            }
            keys.Dispose();
            values.Dispose();
        }

        /// <summary>Adds the entries read to the existing map (an existing key gets the value read).</summary>
        public static void ReadHashMap<TReader, K, V>(this TReader reader, NativeHashMap<K, V> map)
            where TReader : IBinaryReader where K : unmanaged, IEquatable<K> where V : unmanaged
        {
            int count = reader.ReadValue<int>();
            for (int i = 0; i < count; i++)
            {
                K key = reader.ReadValue<K>();
                map[key] = reader.ReadValue<V>();
            }
        }

        /// <summary>Count, then each key followed by value.Serialize(writer), in the map's enumeration order.</summary>
        public static void WriteSerializableHashMap<TWriter, K, V>(this TWriter writer, NativeHashMap<K, V> map)
            where TWriter : IBinaryWriter where K : unmanaged, IEquatable<K> where V : unmanaged, IGGSerializable
        {
            NativeArray<K> keys = map.GetKeyArray(Allocator.Temp);
            NativeArray<V> values = map.GetValueArray(Allocator.Temp);
            int count = keys.Length;
            writer.WriteValue(count);
            for (int i = 0; i < count; i++)
            {
                writer.WriteValue(keys[i]);
                V value = values[i];
                value.Serialize(writer);
            }
            keys.Dispose();
            values.Dispose();
        }

        /// <summary>Adds the entries read to the existing map; each value is rebuilt with
        /// default(V).Deserialize(reader, allocator) on a local, then stored.</summary>
        public static void ReadSerializableHashMap<TReader, K, V>(this TReader reader, NativeHashMap<K, V> map, Allocator allocator)
            where TReader : IBinaryReader where K : unmanaged, IEquatable<K> where V : unmanaged, IGGSerializable
        {
            int count = reader.ReadValue<int>();
            for (int i = 0; i < count; i++)
            {
                K key = reader.ReadValue<K>();
                V value = default;
                value.Deserialize(reader, allocator);
                map[key] = value;
            }
        }
    }
}
