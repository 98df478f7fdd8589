/*
 * Reports the outcome of a signing step as an error kind plus the path it concerns, and builds a
 * message for each kind from that path. Equality looks only at the kind, so results are compared
 * with == against Ok or straight against a SigningErrorType, and the path never affects a
 * comparison. SignFlags holds bit options that callers combine and test with HasFlag.
 */
using System;
using NiceIO;

namespace UnityEditor.OSXStandalone.CodeSigning
{
    enum SigningErrorType
    {
        UnrecognizedMagicNumber, // Expected to see a magic number. No shortage of signfiles without.
        AlreadySigned, // File was already signed when we went to sign it
        InvalidBundlePath, // Could not sign bundle, no bundle found at path
        PListFileNotFound, // Can't find plist file
        PListParseError, // Can't parse plist file
        ExecutableNotFound, // Bundle Executable not found
        FileTooLarge, // Signing just this file would bring the whole bundle to over 4GB
        InvalidMachOFile, // Attempted to sign a file not recognized as a univeral or 64 bit mach-o binary
        FileIsNotMachO, // Fat binary failed to sign, but the failed signature was not actually a MachO file.
        MachOIs32Bit, // Mach-O 32 bit binaries are supported by macOS, but not here.
        SignatureSectionIsNotLast, // the code signature section is not last
        Ok // File was signed
    }

    /// <summary>
    /// Values with a path come only from the static factories, since the constructor is private;
    /// default(SigningError) has kind UnrecognizedMagicNumber (enum value 0) and a null Path.
    /// </summary>
    struct SigningError
    {
        public readonly SigningErrorType Error;
        public readonly string Path;

        /// <summary>
        /// Returns null for Ok, since no case matches it; kinds whose text uses Path show an empty
        /// spot when Path is null.
        /// </summary>
        public string Message
        {
            get
            {
                switch (Error)
                {
                    case SigningErrorType.UnrecognizedMagicNumber:
                        return "Unsupported executable type. Executables must be Mach-O 64-bit binaries, with an embedded signature slot.";
                    case SigningErrorType.AlreadySigned:
                        return "File is already signed.";
                    case SigningErrorType.InvalidBundlePath:
                        return "Invalid bundle path supplied for signing: '" + Path + "'.";
                    case SigningErrorType.PListFileNotFound:
                        return "Could not find a plist file at path: '" + Path + "'.";
                    case SigningErrorType.PListParseError:
                        return "Failed to parse plist file: '" + Path + "'.";
                    case SigningErrorType.ExecutableNotFound:
                        return "Could not find bundle executable at path: '" + Path + "'.";
                    case SigningErrorType.FileTooLarge:
                        return "Can't sign bundle, bundle is too large. Please remove unsigned binaries and resubmit. File: " + Path + ".";
                    case SigningErrorType.InvalidMachOFile:
                        return "Executable '" + Path + "' is expected to be an Apple Universal binary (also known as a 'fat' binary) - a file that contains one or more Mach-O (executable or dylib) files. However, it appears the file is not a valid Apple Universal binary.";
                    case SigningErrorType.FileIsNotMachO:
                        return "Opened file '" + Path + "' but it's not a Mach-O executable. This file should have been recognized by the code signer as a MachO binary, as it was gathered to sign from the MachO binary subdirectory. This is likely a bug.";
                    case SigningErrorType.MachOIs32Bit:
                        return "Unsupported 32-bit Mach-O binary for signing found inside '" + Path + "'. Signing bundles containing 32-bit Mach-O files isn't supported - please remove binaries that can't run on macOS 10.15 and later (which are all 64bit Mach-O files).";
                    case SigningErrorType.SignatureSectionIsNotLast:
                        return "Multiple signature slots in Mach-O file. Signing bundles containing files with multiple signature slots isn't supported.";
                }

                return null;
            }
        }

        /// <summary>
        /// Builds a new value on each access; that is fine because comparisons use only the kind.
        /// </summary>
        public static SigningError Ok => new SigningError(SigningErrorType.Ok);

        // Magic number will be one of MachOMagicNumber32/64.
        public static SigningError MachOWithUnsupportedMagicNumber(uint magic, string path) { return new SigningError(SigningErrorType.UnrecognizedMagicNumber, path); }
        public static SigningError PListParseError(string path) { return new SigningError(SigningErrorType.PListParseError, path); }
        public static SigningError ExecutableNotFound(string path) { return new SigningError(SigningErrorType.ExecutableNotFound, path); }
        public static SigningError BundlePathIsInvalid(string path) { return new SigningError(SigningErrorType.InvalidBundlePath, path); }
        public static SigningError PListNotFound(string path) { return new SigningError(SigningErrorType.PListFileNotFound, path); }
        public static SigningError InvalidFatMachO(string path) { return new SigningError(SigningErrorType.InvalidMachOFile, path); }
        public static SigningError InvalidMachO(string path) { return new SigningError(SigningErrorType.FileIsNotMachO, path); }
        public static SigningError AlreadySigned(string path) { return new SigningError(SigningErrorType.AlreadySigned, path); }
        public static SigningError FileTooLarge(string path) { return new SigningError(SigningErrorType.FileTooLarge, path); }
        public static SigningError MachOIs32Bit(string path) { return new SigningError(SigningErrorType.MachOIs32Bit, path); }
        public static SigningError SignatureSectionIsNotLast(string path) { return new SigningError(SigningErrorType.SignatureSectionIsNotLast, path); }

        /// <summary>
        /// Path defaults to null, which is what Ok relies on.
        /// </summary>
        SigningError(SigningErrorType error, string path = null)
        {
            Error = error;
            Path = path;
        }

        /// <summary>
        /// Path is ignored, so two failures on different files with the same kind compare equal.
        /// </summary>
        public bool Equals(SigningError other)
        {
            return Error == other.Error;
        }

        public bool Equals(SigningErrorType signError)
        {
            return Error == signError;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            // Also matches a boxed SigningErrorType, so ((object)SigningErrorType.Ok).Equals-style
            // checks on an Ok result return true.
            return obj is SigningError other ? Equals(other) : obj is SigningErrorType && Equals((SigningErrorType)obj);
        }

        /// <summary>
        /// Matches Equals, since both depend only on the kind.
        /// </summary>
        public override int GetHashCode()
        {
            return (int)Error;
        }

        public static bool operator == (SigningError a, SigningError b)
        {
            return a.Equals(b);
        }

        public static bool operator != (SigningError a, SigningError b)
        {
            return a.Error != b.Error;
        }

        /// <summary>
        /// Lets callers write result == SigningErrorType.AlreadySigned without calling a factory.
        /// </summary>
        public static bool operator == (SigningError a, SigningErrorType b)
        {
            return a.Error == b;
        }

        public static bool operator != (SigningError a, SigningErrorType b)
        {
            return a.Error != b;
        }

        /// <summary>
        /// The reversed operand order works as well, so SigningErrorType.Ok == result compiles and
        /// compares kinds.
        /// </summary>
        public static bool operator == (SigningErrorType a, SigningError b)
        {
            return a == b.Error;
        }

        public static bool operator != (SigningErrorType a, SigningError b)
        {
            return a != b.Error;
        }
    }

    /// <summary>
    /// Bit values combine with |, e.g. AppBundle | ForceSign is 3; None is 0 and matches no single
    /// option.
    /// </summary>
    [Flags]
    enum SignFlags
    {
        None = 0,
        AppBundle = 1 << 0,
        ForceSign = 1 << 1,
        WarnAboutUnsignedChildBinariesInBundle = 1 << 2
    }
}
