using System.Runtime.InteropServices;

namespace UnityEditor.OSXStandalone.CodeSigning
{
    /// <summary>
    /// A Fat file is just a concatenation of several mach-o files with this header at the beginning, with a FatArchitecture entry per entry, describing each architecture and offset within the file.
    /// It's it's simpler to use a fat binary that has only one architecture if you only need 1
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct FatHeader
    {
        public MachOMagicNumbers magic;
        /* number of structs that follow */
        public BigEndianUInt archCount;
    }
}
