using System.Runtime.InteropServices;

namespace UnityEditor.OSXStandalone.CodeSigning
{
    [StructLayout(LayoutKind.Sequential)]
    struct SegmentCommand
    {
        // LoadCommandType.Segment
        public LoadCommandType cmd;
        public uint cmdsize;  /* includes sizeof section structs */
        public unsafe fixed byte segname[16]; /* segment name */
        public ulong vmaddr;  /* memory address of this segment */
        public ulong vmsize;  /* memory size of this segment */
        public ulong fileoff; /* file offset of this segment */
        public ulong filesize;    /* amount to map from the file */
        public int maxprot;    /* maximum any memory protection */
        public int initprot;   /* initial memory protection */
        public uint nsects;    /* number of sections in segment */
        public uint flags;
    }
}
