/*
 * Lays out the code directory blob header field by field in file order, so it can be mapped
 * directly onto signature bytes; multi-byte fields use big-endian wrappers that swap on
 * conversion.
 */
using System.Runtime.InteropServices;

namespace UnityEditor.OSXStandalone.CodeSigning
{
    [StructLayout(LayoutKind.Sequential)]
    struct CodeDirectory
    {
        public MachOMagicNumbers magic;
        public BigEndianUInt length;
        public BigEndianUInt version;
        public BigEndianUInt flags;

        // These offsets are relative to the start of this header.
        public BigEndianUInt hashOffset;
        public BigEndianUInt identifierOffset;
        public BigEndianUInt specialSlotCount;
        public BigEndianUInt codeSlotCount;

        public BigEndianUInt binarySizeWithoutSignature;
        /// <summary>
        /// Size of each hash slot, stored as one byte, so it needs no byte swapping.
        /// </summary>
        public byte hashSize;
        public HashType hashType;
        public byte padding1;
        // Power of 2 page size
        public byte logPageSize;
        public unsafe fixed byte padding2[24];

        public BigEndianULong textSegmentOffset;
        public BigEndianULong textSegmentSize;

        public BigEndianULong isMainBundleExecutable;
    }
}
