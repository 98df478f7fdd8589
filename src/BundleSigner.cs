using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using UnityEditor.iOS.Xcode;

namespace UnityEditor.OSXStandalone.CodeSigning
{
    /// <summary>
    /// Signs a bundle by hashing or signing every file under Contents and then writing
    /// Contents/_CodeSignature/CodeResources. The struct holds only the two paths derived in the
    /// constructor.
    /// </summary>
    internal struct BundleSigner
    {
        readonly string m_BundleContentsPath;
        readonly string m_PListFilePath;

        public BundleSigner(string bundlePath)
        {
            // The full path makes every gathered path absolute. The executable and plist checks in
            // GatherFilesToSign compare strings, so both sides must come from this same root.
            bundlePath = Path.GetFullPath(bundlePath);
            m_BundleContentsPath = Path.Combine(bundlePath, "Contents");
            m_PListFilePath = Path.Combine(m_BundleContentsPath, "Info.plist");
        }

        /// <summary>
        /// A path plus the kind that picks which routine SignFilesWide runs for it.
        /// </summary>
        struct FileToSign
        {
            public readonly string Path;
            public readonly BundleFileKind Kind;

            public FileToSign(string path, BundleFileKind kind)
            {
                Path = path;
                Kind = kind;
            }
        }

        /// <summary>
        /// Resource is only hashed. MachO is signed, and deleted if it is not Mach-O. Unknown is
        /// tried as Mach-O and falls back to a SHA-256 hash. BundleOrDirectory is signed as a
        /// nested bundle.
        /// </summary>
        enum BundleFileKind
        {
            Resource,
            MachO,
            Unknown,
            BundleOrDirectory
        }

        /// <summary>
        /// Signs one file outside any bundle. Because the kind is MachO, a file that is not Mach-O
        /// is deleted by SignMachOFile and reported as InvalidMachO. Errors outside the tolerated
        /// four throw instead of returning.
        /// </summary>
        public static SigningError SignDylib(string dylibPath)
        {
            var target = SignMachOFile(new FileToSign(dylibPath, BundleFileKind.MachO), SignFlags.None);
            if (target == null)
                return SigningError.InvalidMachO(dylibPath);

            return SigningError.Ok;
        }

        /// <summary>
        /// signedBundle stays null on every early return. Children are signed first, their sorted
        /// targets build the CodeResources bytes, the bundle is signed with them, and only then is
        /// the file written. If CodeSignBundle fails, nothing is written.
        /// </summary>
        public SigningError Sign(SignFlags signFlags, out BundleSignTarget signedBundle)
        {
            signedBundle = null;

            if (!Directory.Exists(m_BundleContentsPath))
                return SigningError.BundlePathIsInvalid(m_BundleContentsPath);
            if (!File.Exists(m_PListFilePath))
                return SigningError.PListNotFound(m_PListFilePath);

            // We want to sign all binary kits in the bundle. This includes the main bundle executable, dynamic libraries, and additional plugins.
            if (!ParsePListFile(out var plistFileContents, out var executablePath, out var bundleIdentifier))
                return SigningError.PListParseError(m_PListFilePath);

            if (!File.Exists(executablePath))
                return SigningError.ExecutableNotFound(executablePath);

            var filesToSign = GatherFilesToSign(executablePath);
            // Targets come back in gathering order, not path order, and a walked sub-directory can
            // splice several in.
            var signTargets = SignFilesWide(filesToSign, signFlags);
            // The binaries must be in lexographical order for signing to be valid
            signTargets.Sort((a, b) => string.Compare(a.Path, b.Path, StringComparison.Ordinal));
            // Built from the sorted list, so the contents don't depend on directory enumeration
            // order.
            var codeSignatureFileContents = CodeSignatureFileGenerator.GenerateCodeSignaturesFile(m_BundleContentsPath, signTargets);

            // The CodeResources bytes go into the bundle target before the file exists on disk;
            // the write below uses the same bytes.
            signedBundle = new BundleSignTarget(executablePath, bundleIdentifier, plistFileContents, codeSignatureFileContents);
            var result = MachOSigner.CodeSignBundle(signedBundle, signFlags);
            if (result != SigningError.Ok)
                return result;

            // Write the code signatures file. This is the file that has the codesignature hashes for every binary in the bundle, include additional signatures from files we've inserted into the bundle.
            // It's required even if there are no additional files signed.
            var codeSignaturesDir = Path.Combine(m_BundleContentsPath, "_CodeSignature");
            // CreateDirectory does nothing if the directory exists, so signing again overwrites
            // CodeResources in place.
            Directory.CreateDirectory(codeSignaturesDir);
            var codeSignaturesFilePath = Path.Combine(codeSignaturesDir, "CodeResources");
            File.WriteAllBytes(codeSignaturesFilePath, codeSignatureFileContents);

            return SigningError.Ok;
        }

        /// <summary>
        /// Returns false only when CFBundleExecutable is missing or not a string. A missing
        /// CFBundleIdentifier leaves bundleIdentifier null and still succeeds. The raw file bytes
        /// are passed out unchanged.
        /// </summary>
        bool ParsePListFile(out byte[] plistFileContents, out string executablePath, out string bundleIdentifier)
        {
            var plist = new PlistDocument();
            plistFileContents = File.ReadAllBytes(m_PListFilePath);
            plist.ReadFromString(Encoding.UTF8.GetString(plistFileContents));

            executablePath = null;
            bundleIdentifier = null;

            var rootDict = plist.root.values;

            if (rootDict.TryGetValue("CFBundleIdentifier", out var bundleIdElement) && bundleIdElement is PlistElementString bundleIdStringElement)
                bundleIdentifier = bundleIdStringElement.value;

            if (rootDict.TryGetValue("CFBundleExecutable", out var executableBundleElement) && executableBundleElement is PlistElementString executableBundleStringElement)
            {
                // The executable name resolves under Contents/MacOS, e.g. "Player" gives
                // <bundle>/Contents/MacOS/Player.
                executablePath = Path.Combine(m_BundleContentsPath, "MacOS", executableBundleStringElement.value);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only the top-level directory name sets the kind for its tree. The switch below is
        /// case-sensitive, while the _CodeSignature skip is not.
        /// </summary>
        List<FileToSign> GatherFilesToSign(string executablePath)
        {
            var gatheredFiles = new List<FileToSign>();
            var subDirs = Directory.GetDirectories(m_BundleContentsPath);
            for (int i = 0; i < subDirs.Length; ++i)
            {
                var subDirName = Path.GetFileName(subDirs[i]);

                // Skip code signature directory
                if (string.Equals(subDirName, "_CodeSignature", StringComparison.OrdinalIgnoreCase))
                    continue;

                BundleFileKind binariesInDirKind;
                switch (subDirName)
                {
                    case "Resources":
                        binariesInDirKind = BundleFileKind.Resource;
                        break;
                    case "Frameworks":
                    case "MacOS":
                    case "PlugIns":
                        binariesInDirKind = BundleFileKind.MachO;
                        break;
                    default:
                        binariesInDirKind = BundleFileKind.Unknown;
                        break;
                }

                // executablePath is passed down so the main executable in MacOS gets no separate
                // target.
                GatherFilesToSign(subDirs[i], gatheredFiles, binariesInDirKind, executablePath);
            }

            // Any files in the bundle root directory are code signed as resources.
            foreach (var file in Directory.GetFiles(m_BundleContentsPath))
            {
                // Skip the plist file that's in the root - we code sign that separately.
                if (string.Equals(file, m_PListFilePath, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Root files are gathered as Unknown, not Resource: each is tried as Mach-O first
                // and gets a SHA-256-only hash if that fails.
                gatheredFiles.Add(new FileToSign(file, BundleFileKind.Unknown));
            }

            return gatheredFiles;
        }

        /// <summary>
        /// Recurses depth-first, adding sub-directory contents before this directory's own files.
        /// Subdirectories inherit kind except in the framework case below.
        /// </summary>
        static void GatherFilesToSign(string path, List<FileToSign> filesToSign, BundleFileKind kind, string executablePath)
        {
            foreach (var subDir in Directory.GetDirectories(path))
            {
                // Inside Resources, .app and .bundle directories are walked like plain folders and
                // their files hashed.
                if (kind != BundleFileKind.Resource && (subDir.EndsWith(".app", StringComparison.OrdinalIgnoreCase) || subDir.EndsWith(".bundle", StringComparison.OrdinalIgnoreCase)))
                {
                    // Any .app or .bundle in the bundle should be signed and it's contents not gathered.
                    filesToSign.Add(new FileToSign(subDir, BundleFileKind.BundleOrDirectory));
                    continue;
                }

                var subdirKind = kind;

                if (kind == BundleFileKind.MachO)
                {
                    // Files in framework subfolders are resources.
                    if (Path.GetFileName(Path.GetDirectoryName(subDir)).IndexOf('.') != -1)
                        subdirKind = BundleFileKind.Unknown;
                }

                GatherFilesToSign(subDir, filesToSign, subdirKind, executablePath);
            }

            foreach (var file in Directory.GetFiles(path))
            {
                // Skip the main executable. We'll generate a hash for it, but we don't code sign it. The main bundle executable is signed along with the bundle directory itself.
                if (string.Equals(file, executablePath, StringComparison.OrdinalIgnoreCase))
                    continue;

                filesToSign.Add(new FileToSign(file, kind));
            }
        }

        /// <summary>
        /// Sign binary files as a group in parallel
        /// </summary>
        static List<SignTarget> SignFilesWide(IReadOnlyCollection<FileToSign> files, SignFlags signFlags)
        {
            // One task per file. Results are read in input order, not completion order.
            var parallelTasks = new List<Task<object>>();
            foreach (var file in files)
            {
                Func<object> signFunc;
                switch (file.Kind)
                {
                    case BundleFileKind.Resource:
                        // Each foreach iteration has its own file variable, so every closure signs
                        // its own file.
                        signFunc = () => SignResourceFile(file);
                        break;
                    case BundleFileKind.MachO:
                    case BundleFileKind.Unknown:
                        // For unknown files, assume the file is a main bundle and attempt to sign is as a MachO file (edge case - symlinks to other main bundles aren't a directory and appear unknown).
                        signFunc = () => SignMachOFile(file, signFlags);
                        break;
                    case BundleFileKind.BundleOrDirectory:
                        signFunc = () => SignBundleOrDirectory(file, signFlags);
                        break;
                    default:
                        throw new Exception("Unknown BundleFileKind: " + file.Kind);
                }
                parallelTasks.Add(Task.Run(signFunc));
            }

            // Waits for all tasks. Any task exception, such as one from LogSignErrorIfNeeded, is
            // rethrown as an AggregateException and fails the whole batch.
            Task.WhenAll(parallelTasks).Wait();

            var signTargets = new List<SignTarget>();
            foreach (var task in parallelTasks)
            {
                // A single target, a list from a directory walked file by file, or null for a
                // deleted or skipped file.
                switch (task.Result)
                {
                    case SignTarget singleTarget:
                        signTargets.Add(singleTarget);
                        break;
                    case List<SignTarget> multipleTargets:
                        signTargets.AddRange(multipleTargets);
                        break;
                    case null:
                        // task wasn't able to create a valid SignTarget; corner cases like symlink file or unknown MachO file kind etc.
                        continue;
                    default:
                        throw new Exception("Unknown sign result type: " + task.Result.GetType());
                }
            }
            return signTargets;
        }

        /// <summary>
        /// Resources get both SHA-1 and SHA-256, cached by path and write time.
        /// </summary>
        static SignTarget SignResourceFile(FileToSign file)
        {
            HashUtils.HashFile(file.Path, out var sha1hash, out var sha256Hash);
            return new ResourceSignTarget(file.Path, sha1hash, sha256Hash);
        }

        /// <summary>
        /// Returns the signer's target on Ok or AlreadySigned, null after deleting a MachO-kind
        /// file that failed with a tolerated error, and a SHA-256 FileSignTarget for any other
        /// kind.
        /// </summary>
        static SignTarget SignMachOFile(FileToSign file, SignFlags flags)
        {
            using (var machOFile = new FileStream(file.Path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
            {
                var result = MachOSigner.CodeSign(machOFile, SignFlags.None, out var machOSignResult);
                if (result == SigningError.Ok || result == SigningErrorType.AlreadySigned)
                {
                    // Only files signed here produce the warning; AlreadySigned files stay quiet.
                    if (flags.HasFlag(SignFlags.WarnAboutUnsignedChildBinariesInBundle) && result != SigningErrorType.AlreadySigned)
                    {
                        // Binaries within bundles must be signed prior to being added.
                        Console.WriteLine("warning: " + file.Path + " should have been code signed, but wasn't. Unity is signing it for you now, but to avoid errors, please code sign any binaries you manually place into your mac app bundle.");
                    }
                    return machOSignResult;
                }

                // Throws for any error outside the tolerated four, so only those reach the
                // fallbacks below.
                LogSignErrorIfNeeded(result);

                if (file.Kind == BundleFileKind.MachO)
                {
                    // Note that we must close the FileStream prior to deleting the file.
                    machOFile.Dispose();
                    // The file is removed from the bundle and gets no entry in CodeResources.
                    File.Delete(file.Path);
                    return null;
                }

                // Unknown files that aren't Mach-O are listed by SHA-256 only, unlike resources,
                // which carry both hashes.
                var sha256 = HashUtils.HashFile(file.Path, HashType.SHA256);
                return new FileSignTarget(file.Path, sha256);
            }
        }

        /// <summary>
        /// Returns a BundleSignTarget for a nested bundle, or a List&lt;SignTarget&gt; from signing
        /// the directory's files one by one.
        /// </summary>
        static object SignBundleOrDirectory(FileToSign file, SignFlags signFlags)
        {
            // If we're told to sign a directory, assume it's a sub-bundle and recursively code sign that. This means we generate the full code signature bundle for that subbundle, not merge it's files into the parent bundle's code signature's.
            // This logic may be needed to handle, for example, a nested player app.
            var res = new BundleSigner(file.Path).Sign(SignFlags.None, out var signedBundle);
            if (res == SigningError.Ok || res == SigningErrorType.AlreadySigned)
            {
                return signedBundle;
            }
            // InvalidBundlePath, PListFileNotFound and any other untolerated error throw here, so
            // the fallback runs only after one of the four tolerated errors.
            LogSignErrorIfNeeded(res);

            // Wasn't a valid bundle? Instead code sign the individual files within this directory.
            var gatheredFiles = new List<FileToSign>();
            // Walked as Unknown with an empty executable path: nothing is skipped and every file
            // is tried as Mach-O.
            GatherFilesToSign(file.Path, gatheredFiles, BundleFileKind.Unknown, string.Empty);
            // The nested SignFilesWide blocks this pool thread until its own tasks finish.
            return SignFilesWide(gatheredFiles, signFlags);
        }

        /// <summary>
        /// Returns for the four errors that callers recover from. Any other error throws an
        /// Exception carrying its Message.
        /// </summary>
        static void LogSignErrorIfNeeded(SigningError signResult)
        {
            switch (signResult.Error)
            {
                case SigningErrorType.UnrecognizedMagicNumber:
                case SigningErrorType.AlreadySigned:
                case SigningErrorType.FileTooLarge:
                case SigningErrorType.FileIsNotMachO:
                    return;
            }

            throw new Exception(signResult.Message);
        }
    }
}
