// Stand-in for the Unity Input System package (UnityEngine.InputSystem.Utilities): ReadOnlyArray, InternedString, FourCC.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.InputSystem.Utilities
{
    /// <summary>A read-only view of (part of) an array.</summary>
    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        private readonly TValue[] m_Array;
        private readonly int m_StartIndex;
        private readonly int m_Length;

        public ReadOnlyArray(TValue[] array)
        {
            m_Array = array;
            m_StartIndex = 0;
            m_Length = array?.Length ?? 0;
        }

        public ReadOnlyArray(TValue[] array, int index, int length)
        {
            m_Array = array;
            m_StartIndex = index;
            m_Length = length;
        }

        public int Count => m_Length;

        public TValue this[int index]
        {
            get
            {
                if (index < 0 || index >= m_Length)
                    throw new ArgumentOutOfRangeException(nameof(index));
                return m_Array[m_StartIndex + index];
            }
        }

        public TValue[] ToArray()
        {
            var result = new TValue[m_Length];
            if (m_Length > 0)
                Array.Copy(m_Array, m_StartIndex, result, 0, m_Length);
            return result;
        }

        public int IndexOf(Predicate<TValue> predicate)
        {
            for (var i = 0; i < m_Length; i++)
                if (predicate(m_Array[m_StartIndex + i]))
                    return i;
            return -1;
        }

        public Enumerator GetEnumerator() => new Enumerator(m_Array, m_StartIndex, m_Length);
        IEnumerator<TValue> IEnumerable<TValue>.GetEnumerator() => GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public static implicit operator ReadOnlyArray<TValue>(TValue[] array) => new ReadOnlyArray<TValue>(array);

        public override string ToString() => $"ReadOnlyArray<{typeof(TValue).Name}>[{m_Length}]";

        public struct Enumerator : IEnumerator<TValue>
        {
            private readonly TValue[] m_Array;
            private readonly int m_Start;
            private readonly int m_End;
            private int m_Index;

            internal Enumerator(TValue[] array, int start, int length)
            {
                m_Array = array;
                m_Start = start;
                m_End = start + length;
                m_Index = start - 1;
            }

            public bool MoveNext() => ++m_Index < m_End;
            public void Reset() => m_Index = m_Start - 1;
            public TValue Current => m_Array[m_Index];
            object IEnumerator.Current => Current;
            public void Dispose() { }
        }
    }

    /// <summary>A name compared without regard to case.</summary>
    public struct InternedString : IEquatable<InternedString>
    {
        private readonly string m_Value;

        public InternedString(string text)
        {
            // Text is kept as given and never interned, whereas the library stores an interned
            // lower-case copy and compares that.
            m_Value = string.IsNullOrEmpty(text) ? null : text;
        }

        public int length => m_Value?.Length ?? 0;
        public bool IsEmpty() => string.IsNullOrEmpty(m_Value);
        public override string ToString() => m_Value ?? string.Empty;

        public bool Equals(InternedString other) => string.Equals(m_Value, other.m_Value, StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object obj) => obj is InternedString other && Equals(other) || obj is string text && Equals(new InternedString(text));
        public override int GetHashCode() => m_Value == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(m_Value);

        public static bool operator ==(InternedString a, InternedString b) => a.Equals(b);
        public static bool operator !=(InternedString a, InternedString b) => !a.Equals(b);
        public static implicit operator string(InternedString value) => value.ToString();
        public static implicit operator InternedString(string text) => new InternedString(text);
    }

    /// <summary>A four-character code naming a state or event format.</summary>
    public struct FourCC : IEquatable<FourCC>
    {
        private readonly int m_Code;

        public FourCC(int code)
        {
            m_Code = code;
        }

        public FourCC(char a, char b = ' ', char c = ' ', char d = ' ')
        {
            m_Code = (a << 24) | (b << 16) | (c << 8) | d;
        }

        public bool Equals(FourCC other) => m_Code == other.m_Code;
        public override bool Equals(object obj) => obj is FourCC other && Equals(other);
        public override int GetHashCode() => m_Code;
        public override string ToString() => $"{(char)(m_Code >> 24)}{(char)((m_Code >> 16) & 0xff)}{(char)((m_Code >> 8) & 0xff)}{(char)(m_Code & 0xff)}";

        public static bool operator ==(FourCC a, FourCC b) => a.m_Code == b.m_Code;
        public static bool operator !=(FourCC a, FourCC b) => a.m_Code != b.m_Code;
        public static implicit operator int(FourCC value) => value.m_Code;
        public static implicit operator FourCC(int code) => new FourCC(code);
    }
}
