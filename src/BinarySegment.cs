using System;
using System.Runtime.CompilerServices;

namespace UnityEditor.OSXStandalone.CodeSigning
{
    /// <summary>
    /// BinarySegment lets us easily pass around portions of a Byte array, which is faster and easier to read than using a MemoryStream to keep track of offsets.
    /// It exposes GetPinnableReference, hence we can use it in fixed statements.
    /// </summary>
    struct BinarySegment
    {
        public byte[] WholeBinary { get; }
        public uint Offset { get; }
        public uint Length { get; }

        public BinarySegment(byte[] binary)
        {
            WholeBinary = binary;
            Offset = 0;
            Length = (uint)binary.Length;
        }

        public BinarySegment(byte[] binary, uint offset, uint length)
        {
            if (offset + length > binary.Length)
                throw new IndexOutOfRangeException();
            WholeBinary = binary;
            Offset = offset;
            Length = length;
        }

        public ref byte GetPinnableReference()
        {
            return ref WholeBinary[Offset];
        }

        public BinarySegment SubSegment(uint offset, uint length)
        {
            if (offset + length > Length)
                throw new IndexOutOfRangeException();
            return new BinarySegment(WholeBinary, Offset + offset, length);
        }
    }
}
