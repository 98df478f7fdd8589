/*
 * Reverses byte order unconditionally and wraps big-endian fields so that reading them yields
 * native little-endian values and assigning native values stores swapped bytes. The wrappers hold
 * only the raw stored value, so they fit inside sequentially laid out structs mapped directly over
 * file bytes.
 */
using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using UnityEditor;

namespace UnityEditor.OSXStandalone.CodeSigning
{
    static class Endianess
    {
        public static uint Swap(uint number)
        {
            // Moves each byte to its mirrored position: 0x11223344 becomes 0x44332211.
            return (number >> 24) | ((number >> 8) & 0xff00) | ((number << 8) & 0xff0000) | (number << 24);
        }

        public static ulong Swap(ulong number)
        {
            // Swaps each 32-bit half and exchanges the halves, so 0x0102030405060708 becomes
            // 0x0807060504030201.
            var upper = Swap((uint)number);
            var lower = Swap((uint)(number >> 32));
            return (ulong)upper << 32 | lower;
        }
    }

    struct BigEndianUInt : IFormattable
    {
        uint m_RawValue;

        public static implicit operator uint(BigEndianUInt value) => Endianess.Swap(value.m_RawValue);
        /// <summary>
        /// Reinterprets the converted value, so values above int.MaxValue come out negative.
        /// </summary>
        public static explicit operator int(BigEndianUInt value) => (int)(uint)value;

        public static implicit operator BigEndianUInt(uint value)
        {
            return new BigEndianUInt { m_RawValue = Endianess.Swap(value) };
        }

        public override string ToString()
        {
            // Formats the converted value, not the raw stored bytes.
            return Endianess.Swap(m_RawValue).ToString();
        }

        public string ToString(string format, IFormatProvider formatProvider)
        {
            return Endianess.Swap(m_RawValue).ToString(format, formatProvider);
        }
    }

    struct BigEndianULong : IFormattable
    {
        ulong m_RawValue;

        public static implicit operator ulong(BigEndianULong value) => Endianess.Swap(value.m_RawValue);
        public static explicit operator long(BigEndianULong value) => (long)(ulong)value;

        public static implicit operator BigEndianULong(ulong value)
        {
            return new BigEndianULong { m_RawValue = Endianess.Swap(value) };
        }

        public override string ToString()
        {
            return Endianess.Swap(m_RawValue).ToString();
        }

        public string ToString(string format, IFormatProvider formatProvider)
        {
            return Endianess.Swap(m_RawValue).ToString(format, formatProvider);
        }
    }
}
