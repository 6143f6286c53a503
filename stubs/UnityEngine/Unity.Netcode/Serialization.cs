// Stand-in for Netcode for GameObjects (Unity.Netcode): byte buffers and the serializer that structs write themselves through.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    public interface IReaderWriter
    {
        bool IsReader { get; }
        bool IsWriter { get; }
        FastBufferReader GetFastBufferReader();
        FastBufferWriter GetFastBufferWriter();
    }

    /// <summary>A growable byte buffer written front to back (capacity grows up to maxSize).</summary>
    public sealed class FastBufferWriter : IDisposable
    {
        // Empty markers that keep the constrained generic overloads apart.
        public struct ForPrimitives
        {
        }

        public struct ForEnums
        {
        }

        public struct ForNetworkSerializable
        {
        }

        private byte[] buffer;
        private readonly int maxSize;
        private int position;
        private int length;

        /// <summary>
        /// The allocator argument is ignored in this stub, which keeps the bytes in a managed
        /// array. Unity instead allocates the writer's buffer from native memory with that
        /// allocator and needs Dispose to free it.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            buffer = new byte[Math.Max(0, size)];
            this.maxSize = Math.Max(maxSize, size);
        }

        private Span<byte> Reserve(int count)
        {
            int needed = position + count;
            if (needed > buffer.Length)
            {
                if (needed > maxSize)
                    throw new OverflowException("Writing past the end of the buffer");
                Array.Resize(ref buffer, Math.Min(maxSize, Math.Max(needed, buffer.Length * 2)));
            }
            var span = new Span<byte>(buffer, position, count);
            position = needed;
            length = Math.Max(length, position);
            return span;
        }

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            T copy = value;
            MemoryMarshal.Write(Reserve(Unsafe.SizeOf<T>()), in copy);
        }

        /// <summary>Writes a struct without references as its bytes.</summary>
        internal void WriteRaw<T>(T value)
        {
            Unsafe.WriteUnaligned(ref MemoryMarshal.GetReference(Reserve(Unsafe.SizeOf<T>())), value);
        }

        internal void WriteValueSafe(string value, bool oneByteChars = false)
        {
            value ??= string.Empty;
            byte[] bytes = oneByteChars ? Encoding.ASCII.GetBytes(value) : Encoding.UTF8.GetBytes(value);
            WriteValueSafe(bytes.Length);
            WriteBytesSafe(bytes);
        }

        internal void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            int count = size < 0 ? value.Length - offset : size;
            new ReadOnlySpan<byte>(value, offset, count).CopyTo(Reserve(count));
        }

        internal byte[] ToArray()
        {
            byte[] result = new byte[length];
            Array.Copy(buffer, result, length);
            return result;
        }

        /// <summary>
        /// Empty in this stub, because the managed array is left to the garbage collector. Unity's
        /// Dispose frees the writer's native buffer.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>Reads back what a FastBufferWriter wrote.</summary>
    public sealed class FastBufferReader : IDisposable
    {
        private readonly byte[] buffer;
        private readonly int start;
        private readonly int length;

        internal FastBufferReader(byte[] buffer, int length = -1, int offset = 0)
        {
            this.buffer = buffer ?? Array.Empty<byte>();
            start = offset;
            this.length = length < 0 ? this.buffer.Length - offset : length;
        }

        internal FastBufferReader(ArraySegment<byte> segment) : this(segment.Array, segment.Count, segment.Offset)
        {
        }

        internal int Position { get; private set; }

        private ReadOnlySpan<byte> Take(int count)
        {
            if (count < 0 || Position + count > length)
                throw new OverflowException("Reading past the end of the buffer");
            var span = new ReadOnlySpan<byte>(buffer, start + Position, count);
            Position += count;
            return span;
        }

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            value = MemoryMarshal.Read<T>(Take(Unsafe.SizeOf<T>()));
        }

        internal T ReadRaw<T>()
        {
            return Unsafe.ReadUnaligned<T>(ref MemoryMarshal.GetReference(Take(Unsafe.SizeOf<T>())));
        }

        internal void ReadValueSafe(out string value, bool oneByteChars = false)
        {
            ReadValueSafe(out int count);
            ReadOnlySpan<byte> bytes = Take(count);
            value = oneByteChars ? Encoding.ASCII.GetString(bytes) : Encoding.UTF8.GetString(bytes);
        }

        internal void ReadBytesSafe(ref byte[] value, int size, int offset = 0)
        {
            value ??= new byte[offset + size];
            Take(size).CopyTo(new Span<byte>(value, offset, size));
        }

        /// <summary>
        /// Empty in this stub, where the reader only wraps the given array. Unity's reader frees
        /// the native memory it holds.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public struct BufferSerializerReader : IReaderWriter
    {
        private readonly FastBufferReader reader;

        public BufferSerializerReader(FastBufferReader reader)
        {
            this.reader = reader;
        }

        public bool IsReader => true;
        public bool IsWriter => false;
        public FastBufferReader GetFastBufferReader() => reader;
        public FastBufferWriter GetFastBufferWriter() => throw new InvalidOperationException("Cannot get a writer from a reading serializer");
    }

    public struct BufferSerializerWriter : IReaderWriter
    {
        private readonly FastBufferWriter writer;

        public BufferSerializerWriter(FastBufferWriter writer)
        {
            this.writer = writer;
        }

        public bool IsReader => false;
        public bool IsWriter => true;
        public FastBufferReader GetFastBufferReader() => throw new InvalidOperationException("Cannot get a reader from a writing serializer");
        public FastBufferWriter GetFastBufferWriter() => writer;
    }

    /// <summary>
    /// One serializer for both directions: each SerializeValue writes the value when writing and
    /// replaces it with the value read when reading, so a struct's NetworkSerialize serves both.
    /// </summary>
    public struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        private readonly TReaderWriter implementation;

        public BufferSerializer(TReaderWriter implementation)
        {
            this.implementation = implementation;
        }

        public bool IsReader => implementation.IsReader;
        public bool IsWriter => implementation.IsWriter;
        public FastBufferReader GetFastBufferReader() => implementation.GetFastBufferReader();
        public FastBufferWriter GetFastBufferWriter() => implementation.GetFastBufferWriter();

        private void Raw<TV>(ref TV value) where TV : unmanaged
        {
            if (IsReader)
                GetFastBufferReader().ReadValueSafe(out value);
            else
                GetFastBufferWriter().WriteValueSafe(in value);
        }

        /// <summary>
        /// Private in this stub, so a struct's NetworkSerialize cannot call SerializeValue on a
        /// string itself. In Unity this overload is public. Here only the fixed-string overloads
        /// below use it.
        /// </summary>
        private void SerializeValue(ref string value, bool oneByteChars = false)
        {
            if (IsReader)
                GetFastBufferReader().ReadValueSafe(out value, oneByteChars);
            else
                GetFastBufferWriter().WriteValueSafe(value, oneByteChars);
        }

        public void SerializeValue<TV>(ref TV value, FastBufferWriter.ForPrimitives unused = default)
            where TV : unmanaged, IComparable, IConvertible, IComparable<TV>, IEquatable<TV>
        {
            Raw(ref value);
        }

        public void SerializeValue<TV>(ref TV value, FastBufferWriter.ForEnums unused = default) where TV : unmanaged, Enum
        {
            Raw(ref value);
        }

        public void SerializeValue<TV>(ref TV value, FastBufferWriter.ForNetworkSerializable unused = default)
            where TV : INetworkSerializable, new()
        {
            if (IsReader)
                value = new TV();
            value.NetworkSerialize(this);
        }

        public void SerializeValue(ref Vector3 value)
        {
            SerializeValue(ref value.x);
            SerializeValue(ref value.y);
            SerializeValue(ref value.z);
        }

        public void SerializeValue(ref Quaternion value)
        {
            SerializeValue(ref value.x);
            SerializeValue(ref value.y);
            SerializeValue(ref value.z);
            SerializeValue(ref value.w);
        }

        public void SerializeValue(ref FixedString64Bytes value)
        {
            string text = value.ToString();
            SerializeValue(ref text);
            if (IsReader)
                value = new FixedString64Bytes(text);
        }

        public void SerializeValue(ref FixedString128Bytes value)
        {
            string text = value.ToString();
            SerializeValue(ref text);
            if (IsReader)
                value = new FixedString128Bytes(text);
        }

        public void SerializeValue(ref FixedString512Bytes value)
        {
            string text = value.ToString();
            SerializeValue(ref text);
            if (IsReader)
                value = new FixedString512Bytes(text);
        }
    }

    /// <summary>
    /// One value as the session sends it (network variables, RPC arguments): an INetworkSerializable
    /// through its NetworkSerialize, a string or fixed string as its text, any other struct without
    /// references (primitives, enums, Vector3, Quaternion) as its bytes.
    /// </summary>
    internal static class NetworkValueCodec<T>
    {
        private static readonly bool Serializable = typeof(INetworkSerializable).IsAssignableFrom(typeof(T));
        private static readonly bool Text = typeof(T) == typeof(string) || typeof(T) == typeof(FixedString64Bytes)
            || typeof(T) == typeof(FixedString128Bytes) || typeof(T) == typeof(FixedString512Bytes);

        internal static void Write(FastBufferWriter writer, T value)
        {
            if (Serializable)
                ((INetworkSerializable)value).NetworkSerialize(new BufferSerializer<BufferSerializerWriter>(new BufferSerializerWriter(writer)));
            else if (Text)
                writer.WriteValueSafe(value?.ToString());
            else if (!RuntimeHelpers.IsReferenceOrContainsReferences<T>())
                writer.WriteRaw(value);
            else
                throw new NotSupportedException($"[Netcode] {typeof(T).Name} cannot be sent over the network.");
        }

        internal static T Read(FastBufferReader reader)
        {
            if (Serializable)
            {
                object boxed = Activator.CreateInstance(typeof(T));
                ((INetworkSerializable)boxed).NetworkSerialize(new BufferSerializer<BufferSerializerReader>(new BufferSerializerReader(reader)));
                return (T)boxed;
            }
            if (Text)
            {
                reader.ReadValueSafe(out string text);
                return typeof(T) == typeof(string) ? (T)(object)text : (T)Activator.CreateInstance(typeof(T), text);
            }
            if (!RuntimeHelpers.IsReferenceOrContainsReferences<T>())
                return reader.ReadRaw<T>();
            throw new NotSupportedException($"[Netcode] {typeof(T).Name} cannot be received over the network.");
        }

        internal static void WriteBoxed(FastBufferWriter writer, object value) => Write(writer, (T)value);

        internal static object ReadBoxed(FastBufferReader reader) => Read(reader);
    }

    /// <summary>NetworkValueCodec for a type known only at run time (RPC arguments).</summary>
    internal static class NetworkValueCodec
    {
        private static readonly Dictionary<Type, (Action<FastBufferWriter, object> write, Func<FastBufferReader, object> read)> codecs =
            new Dictionary<Type, (Action<FastBufferWriter, object>, Func<FastBufferReader, object>)>();

        internal static void Write(FastBufferWriter writer, Type type, object value) => For(type).write(writer, value);

        internal static object Read(FastBufferReader reader, Type type) => For(type).read(reader);

        private static (Action<FastBufferWriter, object> write, Func<FastBufferReader, object> read) For(Type type)
        {
            lock (codecs)
            {
                if (codecs.TryGetValue(type, out var codec))
                    return codec;
                Type generic = typeof(NetworkValueCodec<>).MakeGenericType(type);
                const BindingFlags flags = BindingFlags.Static | BindingFlags.NonPublic;
                codec = (generic.GetMethod(nameof(NetworkValueCodec<int>.WriteBoxed), flags).CreateDelegate<Action<FastBufferWriter, object>>(),
                    generic.GetMethod(nameof(NetworkValueCodec<int>.ReadBoxed), flags).CreateDelegate<Func<FastBufferReader, object>>());
                return codecs[type] = codec;
            }
        }
    }
}
