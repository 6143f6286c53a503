// Stand-in for Unity.Collections: fixed-capacity strings (a string of at most N-3 UTF-8 bytes; longer text is cut at a character boundary), NativeArray (a managed array) and Allocator.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4,
    }

    public enum NativeArrayOptions
    {
        UninitializedMemory = 0,
        ClearMemory = 1,
    }

    internal static class FixedText
    {
        internal static string Fit(string value, int maxBytes)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "";
            }
            if (Encoding.UTF8.GetByteCount(value) <= maxBytes)
            {
                return value;
            }
            var bytes = 0;
            var end = 0;
            while (end < value.Length)
            {
                var step = char.IsHighSurrogate(value[end]) && end + 1 < value.Length ? 2 : 1;
                var size = Encoding.UTF8.GetByteCount(value.AsSpan(end, step));
                if (bytes + size > maxBytes)
                {
                    break;
                }
                bytes += size;
                end += step;
            }
            return value.Substring(0, end);
        }
    }

    public struct FixedString64Bytes : IEquatable<FixedString64Bytes>, IComparable<FixedString64Bytes>
    {
        public const int UTF8MaxLengthInBytes = 61;
        /// <summary>
        /// The text is a reference to a managed string, so the struct is pointer-sized rather than
        /// the 64 bytes of Unity's inline buffer, and a default value holds null, which every
        /// member reads as empty.
        /// </summary>
        private string text;

        public FixedString64Bytes(string source)
        {
            text = FixedText.Fit(source, UTF8MaxLengthInBytes);
        }

        public static implicit operator FixedString64Bytes(string b) => new FixedString64Bytes(b);

        public int Length => Encoding.UTF8.GetByteCount(text ?? "");

        public int Capacity => UTF8MaxLengthInBytes;

        public bool IsEmpty => string.IsNullOrEmpty(text);

        public string Value => text ?? "";

        public override string ToString() => text ?? "";

        public bool Equals(FixedString64Bytes other) => string.Equals(text ?? "", other.text ?? "", StringComparison.Ordinal);

        public override bool Equals(object obj) => obj is FixedString64Bytes other && Equals(other) || obj is string s && s == ToString();

        public override int GetHashCode() => (text ?? "").GetHashCode();

        public int CompareTo(FixedString64Bytes other) => string.CompareOrdinal(text ?? "", other.text ?? "");

        public static bool operator ==(FixedString64Bytes a, FixedString64Bytes b) => a.Equals(b);

        public static bool operator !=(FixedString64Bytes a, FixedString64Bytes b) => !a.Equals(b);
    }

    public struct FixedString128Bytes : IEquatable<FixedString128Bytes>, IComparable<FixedString128Bytes>
    {
        public const int UTF8MaxLengthInBytes = 125;
        private string text;

        public FixedString128Bytes(string source)
        {
            text = FixedText.Fit(source, UTF8MaxLengthInBytes);
        }

        public static implicit operator FixedString128Bytes(string b) => new FixedString128Bytes(b);

        public int Length => Encoding.UTF8.GetByteCount(text ?? "");

        public int Capacity => UTF8MaxLengthInBytes;

        public bool IsEmpty => string.IsNullOrEmpty(text);

        public string Value => text ?? "";

        public override string ToString() => text ?? "";

        public bool Equals(FixedString128Bytes other) => string.Equals(text ?? "", other.text ?? "", StringComparison.Ordinal);

        public override bool Equals(object obj) => obj is FixedString128Bytes other && Equals(other) || obj is string s && s == ToString();

        public override int GetHashCode() => (text ?? "").GetHashCode();

        public int CompareTo(FixedString128Bytes other) => string.CompareOrdinal(text ?? "", other.text ?? "");

        public static bool operator ==(FixedString128Bytes a, FixedString128Bytes b) => a.Equals(b);

        public static bool operator !=(FixedString128Bytes a, FixedString128Bytes b) => !a.Equals(b);
    }

    public struct FixedString512Bytes : IEquatable<FixedString512Bytes>, IComparable<FixedString512Bytes>
    {
        public const int UTF8MaxLengthInBytes = 509;
        private string text;

        public FixedString512Bytes(string source)
        {
            text = FixedText.Fit(source, UTF8MaxLengthInBytes);
        }

        public static implicit operator FixedString512Bytes(string b) => new FixedString512Bytes(b);

        public int Length => Encoding.UTF8.GetByteCount(text ?? "");

        public int Capacity => UTF8MaxLengthInBytes;

        public bool IsEmpty => string.IsNullOrEmpty(text);

        public string Value => text ?? "";

        public override string ToString() => text ?? "";

        public bool Equals(FixedString512Bytes other) => string.Equals(text ?? "", other.text ?? "", StringComparison.Ordinal);

        public override bool Equals(object obj) => obj is FixedString512Bytes other && Equals(other) || obj is string s && s == ToString();

        public override int GetHashCode() => (text ?? "").GetHashCode();

        public int CompareTo(FixedString512Bytes other) => string.CompareOrdinal(text ?? "", other.text ?? "");

        public static bool operator ==(FixedString512Bytes a, FixedString512Bytes b) => a.Equals(b);

        public static bool operator !=(FixedString512Bytes a, FixedString512Bytes b) => !a.Equals(b);
    }

    /// <summary>An array for engine and job code; here it is a managed array that Dispose lets go.</summary>
    public struct NativeArray<T> : IDisposable, IEnumerable<T>, IEquatable<NativeArray<T>> where T : struct
    {
        private T[] items;

        /// <summary>
        /// The allocator and options are ignored: the items are always a zeroed managed array, even
        /// with UninitializedMemory, for which Unity leaves the contents undefined.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }
            items = new T[length];
        }

        public NativeArray(T[] array, Allocator allocator)
        {
            items = (T[])array.Clone();
        }

        internal NativeArray(T[] array)
        {
            items = array;
        }

        public bool IsCreated => items != null;

        public int Length => items?.Length ?? 0;

        public T this[int index]
        {
            get => Items[index];
            set => Items[index] = value;
        }

        private T[] Items => items ?? throw new ObjectDisposedException("The NativeArray has been disposed or was never created.");

        public T[] ToArray() => (T[])Items.Clone();

        /// <summary>
        /// Array.Copy moves Length items, so a longer array is cut short without an error, unlike
        /// Unity, where CopyFrom and CopyTo require both arrays to have the same length; a shorter
        /// one still throws.
        /// </summary>
        public void CopyFrom(T[] array) => Array.Copy(array, Items, Length);

        public void CopyTo(T[] array) => Array.Copy(Items, array, Length);

        public void Dispose() => items = null;

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool Equals(NativeArray<T> other) => ReferenceEquals(items, other.items);

        public override bool Equals(object obj) => obj is NativeArray<T> other && Equals(other);

        public override int GetHashCode() => items?.GetHashCode() ?? 0;
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static class UnsafeUtility
    {
        public static int SizeOf<T>() where T : struct => System.Runtime.CompilerServices.Unsafe.SizeOf<T>();
    }
}
