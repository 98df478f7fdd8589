using System.Runtime.InteropServices;

namespace UnityEditor.OSXStandalone.CodeSigning
{
    /// <summary>
    /// One index entry, big-endian type then offset, laid out in file order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct CodeSignatureSectionIndex
    {
        public BigEndianUInt type;
        // This file offset is relative to the start of the CodeSignatureSegmentHeader.
        // It's the offset to a section, starting with its CodeSignatureSection header.
        public BigEndianUInt offset;
    }
}
