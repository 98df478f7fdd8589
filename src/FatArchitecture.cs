using System.Runtime.InteropServices;

namespace UnityEditor.OSXStandalone.CodeSigning
{
    [StructLayout(LayoutKind.Sequential)]
    struct FatArchitecture
    {
        /* cpu specifier (int) */
        public BigEndianUInt cpuType;

        /* machine specifier (int) */
        public BigEndianUInt cpuSubType;

        /* file offset to this object file */
        public BigEndianUInt offset;

        /* size of this object file */
        public BigEndianUInt size;

        /* alignment as a power of 2 */
        public BigEndianUInt alignment;
    }
}
