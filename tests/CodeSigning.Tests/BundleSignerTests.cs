using System;
using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace UnityEditor.OSXStandalone.CodeSigning.Tests
{
    public class BundleSignerTests
    {
        [Fact]
        public void Sign_SealsEveryFileOfTheBundle()
        {
            var bundle = TestFiles.LayOutBundle(Path.Combine(TestFiles.NewDirectory(), "Game.app"));
            var contents = Path.Combine(bundle, "Contents");
            File.WriteAllBytes(Path.Combine(contents, "Resources", "empty.txt"), new byte[0]);
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            SigningError result;
            try
            {
                result = new BundleSigner(bundle).Sign(SignFlags.AppBundle | SignFlags.WarnAboutUnsignedChildBinariesInBundle, out _);
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Equal(SigningErrorType.Ok, result.Error);
            // The linker-signed dylib was signed here; the nested bundle's executable is signed without the flag.
            Assert.Equal("warning: " + Path.Combine(contents, "Frameworks", "libfoo.dylib") + " should have been code signed", output.ToString().Substring(0, output.ToString().IndexOf(", but")));

            var files2 = TestFiles.ReadFiles2(bundle);
            Assert.Equal(new[] { "Frameworks/libfoo.dylib", "PkgInfo", "PlugIns/Nested.bundle", "Resources/data.txt", "Resources/empty.txt" }, files2.Keys);
            Assert.Equal(Convert.ToBase64String(SHA256.HashData(new byte[0])), files2["Resources/empty.txt"]["hash2"]);
            Assert.Equal(Convert.ToBase64String(SHA256.HashData(File.ReadAllBytes(Path.Combine(contents, "Resources", "data.txt")))), files2["Resources/data.txt"]["hash2"]);
            var dylib = TestFiles.ReadSignatures(Path.Combine(contents, "Frameworks", "libfoo.dylib"))[0];
            Assert.Equal(Convert.ToBase64String(dylib.CodeDirectoryHash, 0, 20), files2["Frameworks/libfoo.dylib"]["cdhash"]);
            var nested = TestFiles.ReadSignatures(Path.Combine(contents, "PlugIns", "Nested.bundle", "Contents", "MacOS", "Nested"))[0];
            Assert.Equal("cdhash H\"" + Convert.ToHexStringLower(nested.CodeDirectoryHash, 0, 20) + "\"", files2["PlugIns/Nested.bundle"]["requirement"]);

            // The main executable seals Info.plist (slot 1) and CodeResources (slot 3).
            var executable = TestFiles.ReadSignatures(Path.Combine(contents, "MacOS", "Game"))[0];
            executable.AssertPagesHashed();
            Assert.Equal(SHA256.HashData(File.ReadAllBytes(Path.Combine(contents, "Info.plist"))), executable.Slot(-1));
            Assert.Equal(SHA256.HashData(File.ReadAllBytes(Path.Combine(contents, "_CodeSignature", "CodeResources"))), executable.Slot(-3));

            Assert.Equal(SigningErrorType.AlreadySigned, new BundleSigner(bundle).Sign(SignFlags.AppBundle, out _).Error);
            Assert.Equal(SigningErrorType.Ok, new BundleSigner(bundle).Sign(SignFlags.AppBundle | SignFlags.ForceSign, out _).Error);
        }

        [Fact]
        public void Sign_ReportsBundleErrors()
        {
            var directory = TestFiles.NewDirectory();
            var noContents = Path.Combine(directory, "NoContents.app");
            Directory.CreateDirectory(noContents);
            var noPList = Path.Combine(directory, "NoPList.app");
            Directory.CreateDirectory(Path.Combine(noPList, "Contents"));
            var noExecutableKey = Path.Combine(directory, "NoExecutableKey.app");
            TestFiles.WritePList(Path.Combine(noExecutableKey, "Contents"), null);
            var noExecutable = Path.Combine(directory, "NoExecutable.app");
            TestFiles.WritePList(Path.Combine(noExecutable, "Contents"), "Game");

            Assert.Equal(SigningErrorType.InvalidBundlePath, new BundleSigner(noContents).Sign(SignFlags.None, out _).Error);
            Assert.Equal(SigningErrorType.PListFileNotFound, new BundleSigner(noPList).Sign(SignFlags.None, out _).Error);
            Assert.Equal(SigningErrorType.PListParseError, new BundleSigner(noExecutableKey).Sign(SignFlags.None, out _).Error);
            Assert.Equal(SigningErrorType.ExecutableNotFound, new BundleSigner(noExecutable).Sign(SignFlags.None, out _).Error);
            Assert.Empty(Directory.GetDirectories(directory, "_CodeSignature", SearchOption.AllDirectories));
        }

        [Fact]
        public void HashCache_ReusesHashesOfUnchangedFiles()
        {
            var directory = TestFiles.NewDirectory();
            var bundle = TestFiles.LayOutBundle(Path.Combine(directory, "Game.app"));
            var resource = Path.Combine(bundle, "Contents", "Resources", "data.txt");
            var firstHash = Convert.ToBase64String(SHA256.HashData(File.ReadAllBytes(resource)));
            var cacheFile = Path.Combine(directory, "hashes.json");
            var emptyCacheFile = Path.Combine(directory, "empty.json");
            File.WriteAllText(emptyCacheFile, "{}");

            Assert.Equal(SigningErrorType.Ok, new BundleSigner(bundle).Sign(SignFlags.None, out _).Error);
            HashUtils.WriteCache(cacheFile);

            // Changed, but with the time it had: only a cached hash can still be the first one.
            var writeTime = File.GetLastWriteTimeUtc(resource);
            File.WriteAllText(resource, "changed");
            File.SetLastWriteTimeUtc(resource, writeTime);

            HashUtils.LoadCache(emptyCacheFile);
            Assert.Equal(SigningErrorType.Ok, new BundleSigner(bundle).Sign(SignFlags.ForceSign, out _).Error);
            Assert.NotEqual(firstHash, TestFiles.ReadFiles2(bundle)["Resources/data.txt"]["hash2"]);

            HashUtils.LoadCache(cacheFile);
            Assert.Equal(SigningErrorType.Ok, new BundleSigner(bundle).Sign(SignFlags.ForceSign, out _).Error);
            Assert.Equal(firstHash, TestFiles.ReadFiles2(bundle)["Resources/data.txt"]["hash2"]);
        }
    }
}
