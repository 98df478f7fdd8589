using System.Runtime.InteropServices;

namespace UnityEditor.OSXStandalone.CodeSigning
{
    [StructLayout(LayoutKind.Sequential)]
    struct LoadCommand
    {
        // Type of load command
        public LoadCommandType cmd;
        // Total size of command in bytes
        public uint cmdsize;
    }
}
