using System.Runtime.InteropServices;

namespace UnityEditor.OSXStandalone.CodeSigning
{
    // NOTE: All of these structures are big endian, so all values must go through Endianess.Swap when read or written.
    [StructLayout(LayoutKind.Sequential)]
    struct CodeSignatureSegmentHeader
    {
        public MachOMagicNumbers magic;
        // This length is total length of the embedded signature data section, including the header.
        public BigEndianUInt length;
        // This count should be treated as an unsigned
        public BigEndianUInt count;
    }
}
