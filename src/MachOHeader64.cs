using System.Runtime.InteropServices;

namespace UnityEditor.OSXStandalone.CodeSigning
{
    [StructLayout(LayoutKind.Sequential)]
    struct MachOHeader64
    {
        // Must be one of MachOMagicNumbers
        public MachOMagicNumbers magic;
        // CPU specifier (int)
        public uint cputype;
        // Machine specifier (int)
        public uint cpusubtype;
        // Type of file
        public uint filetype;
        // Number of load commands
        public uint ncmds;
        // The size of all the load commands
        public uint sizeofcmds;
        // Flags
        public uint flags;
        // Reserved
        public uint reserved;
    }
}
