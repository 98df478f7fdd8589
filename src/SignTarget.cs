/*
 * Describes items to be signed, each identified by an absolute path checked at construction.
 * Mach-O targets carry a list of code directory hashes that starts empty; bundle targets add an
 * identifier and the raw plist and code signature file bytes; file targets carry a precomputed
 * SHA-256 hash, and resource targets add a SHA-1 hash.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace UnityEditor.OSXStandalone.CodeSigning
{
    [DebuggerDisplay("{Path}")]
    abstract class SignTarget
    {
        public readonly string Path;

        protected SignTarget(string path)
        {
            // Rejects relative paths here, so every derived target holds a rooted path.
            if (!System.IO.Path.IsPathRooted(path))
                throw new ArgumentException("Sign target should be constructed with an absolute path. '" + path + "' is not an absolute path.", nameof(path));
            Path = path;
        }
    }

    class MachOSignTarget : SignTarget
    {
        public MachOSignTarget(string path) : base(path)
        {
        }

        public System.Collections.Generic.List<CodeDirectoryHash> CodeDirectoryHashes { get; } = new System.Collections.Generic.List<CodeDirectoryHash>();
    }

    class BundleSignTarget : MachOSignTarget
    {
        /// <summary>
        /// Walks three directory levels up from the executable path; for
        /// /A/App.app/Contents/MacOS/App this yields /A/App.app.
        /// </summary>
        public string BundlePath => System.IO.Path.GetDirectoryName(System.IO.Path.GetDirectoryName(System.IO.Path.GetDirectoryName(Path)));
        public readonly string BundleIdentifier;
        public readonly byte[] PListFileContents;
        public readonly byte[] CodeSignatureFileContents;

        public BundleSignTarget(string path, string bundleIdentifier, byte[] plistFileContents, byte[] codeSignatureFileContents) : base(path)
        {
            BundleIdentifier = bundleIdentifier;
            PListFileContents = plistFileContents;
            CodeSignatureFileContents = codeSignatureFileContents;
        }
    }

    class FileSignTarget : SignTarget
    {
        public readonly byte[] SHA256Hash;
        public FileSignTarget(string path, byte[] sha256Hash) : base(path)
        {
            SHA256Hash = sha256Hash;
        }
    }

    class ResourceSignTarget : FileSignTarget
    {
        public readonly byte[] SHA1Hash;
        public ResourceSignTarget(string path, byte[] sha1Hash, byte[] sha256Hash) : base(path, sha256Hash)
        {
            SHA1Hash = sha1Hash;
        }
    }

}
