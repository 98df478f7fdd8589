/*
 * Parses a command line that either signs one dylib or signs a bundle with optional SignFlags and
 * a hash cache file, and maps the outcome to an exit code. A bad command line, an exception, or
 * any SigningError other than Ok prints a message to standard error and returns 1.
 */
using System;
using System.IO;

namespace UnityEditor.OSXStandalone.CodeSigning
{
    // Drives the signer the way the editor's build step does.
    static class Program
    {
        const string kUsage = "usage: CodeSigning sign-bundle <bundle path> [--flags <SignFlags,...>] [--hash-cache <file>] | sign-dylib <file>";

        static int Main(string[] args)
        {
            try
            {
                SigningError result;
                if (args.Length == 2 && args[0] == "sign-dylib")
                    result = BundleSigner.SignDylib(args[1]);
                else if (args.Length >= 2 && args[0] == "sign-bundle" && ParseOptions(args, out var flags, out var hashCache))
                {
                    // The cache is loaded only if its file exists, but it is written after signing
                    // whenever a path was given.
                    if (hashCache != null && File.Exists(hashCache))
                        HashUtils.LoadCache(hashCache);
                    result = new BundleSigner(args[1]).Sign(flags, out _);
                    if (hashCache != null)
                        HashUtils.WriteCache(hashCache);
                }
                else
                {
                    Console.Error.WriteLine(kUsage);
                    return 1;
                }

                if (result == SigningError.Ok)
                    return 0;
                Console.Error.WriteLine(result.Message);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.GetBaseException().Message);
            }
            return 1;
        }

        static bool ParseOptions(string[] args, out SignFlags flags, out string hashCache)
        {
            flags = SignFlags.None;
            hashCache = null;
            // Options come in name-value pairs after the bundle path; a missing value, an unknown
            // name or an unparsable flags value rejects the whole line.
            for (int i = 2; i < args.Length; i += 2)
            {
                if (i + 1 >= args.Length)
                    return false;
                if (args[i] == "--flags" && Enum.TryParse(args[i + 1], out flags))
                    continue;
                if (args[i] != "--hash-cache")
                    return false;
                hashCache = args[i + 1];
            }
            return true;
        }
    }
}
