using System.Runtime.InteropServices;

namespace UnityEditor.OSXStandalone.CodeSigning
{
    [StructLayout(LayoutKind.Sequential)]
    struct CodeSignatureCommand
    {
        public LoadCommandType cmd;
        public uint cmdsize;
        // the offset to the embedded signature data
        public uint dataoff;
        // the size of the embedded signature data
        public uint datasize;
    }
}
