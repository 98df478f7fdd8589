/*
 * Hash algorithm codes stored as single bytes in code directory headers.
 */
namespace UnityEditor.OSXStandalone.CodeSigning
{
    enum HashType : byte
    {
        SHA1 = 1,
        SHA256 = 2
    }
}
