/*
 * Maps a UUID load command: its type and size followed by 16 raw UUID bytes.
 */
using System.Runtime.InteropServices;

namespace UnityEditor.OSXStandalone.CodeSigning
{
    [StructLayout(LayoutKind.Sequential)]
    struct UuidCommand
    {
        // LoadCommandType.Uuid
        public LoadCommandType cmd;
        public uint cmdsize;
        public unsafe fixed byte uuid[16];
    }
}
