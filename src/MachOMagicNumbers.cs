namespace UnityEditor.OSXStandalone.CodeSigning
{
    /// <summary>
    /// Magic numbers as read from the file on a little endian machine.
    /// The fat header and the code signing blobs are stored big endian, so their values appear byte swapped here.
    /// </summary>
    enum MachOMagicNumbers : uint
    {
        MachO32Bit = 0xfeedfaceu, // 32 bit architecture header
        MachO64Bit = 0xfeedfacfu, // 64 bit architecture header
        MachOFat = 0xbebafecau, // 'FAT ' (0xcafebabe)
        CodeDirectory = 0x020cdefau, // Blob type used for code directory in code signing (0xfade0c02).
        EmbeddedSignature = 0xc00cdefau, // indicates the executable has an embedded codesigning blob inside (0xfade0cc0)
        Requirements = 0x010cdefau, // Blob type used for a requirement set (0xfade0c01).
        BlobWrapper = 0x010bdefau, // Blob type wrapping the CMS signature, empty when ad-hoc (0xfade0b01).
    }
}
