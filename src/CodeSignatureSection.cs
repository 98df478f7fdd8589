using System.Runtime.InteropServices;

namespace UnityEditor.OSXStandalone.CodeSigning
{
    /// <summary>
    /// Sequential layout keeps field order matching the on-disk header: magic first, then length.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct CodeSignatureSection
    {
        // Magic number will be type CodeSignatureSectionType
        public MachOMagicNumbers magic;
        // This length includes the length of this header (which is only 8 bytes).
        public BigEndianUInt length;
        // It's followed by some structure that is determined by the magic number.
    }
}
