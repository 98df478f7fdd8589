namespace UnityEditor.OSXStandalone.CodeSigning
{
    enum CodeSignatureSectionType : uint
    {
        // This section identifies this as a standard code signature directory (and contains the work for a full signature). Required.
        CodeDirectory = 0,
        // This section identifies embedded requirements used for code signing the file - provided by developer during code signing.
        // The required form for a specific bundle is given by the designated requirement of the executable. Optional.
        Requirements = 2,
        // This section contains the CMS signature over the ^CodeDirectory slot hash^ (ie. hash of the whole CodeDirectory inside the code signature blob).
        // Must be the last section. This encourages implementations to read signatures backwards starting at the end of the file (i.e. finding the tail of the magic load command in the header).
        SignedData = 0x00010000,
    }
}
