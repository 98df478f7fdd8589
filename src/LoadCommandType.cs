namespace UnityEditor.OSXStandalone.CodeSigning
{
    enum LoadCommandType : uint
    {
        Segment = 0x19, /* segment of this file to be mapped */
        Uuid = 0x1b,      /* the uuid */
        CodeSignature = 0x1d, /* local of code signature */
    }
}
