using System;
using System.IO;
using System.Linq;
using Xunit;

namespace UnityEditor.OSXStandalone.CodeSigning.Tests
{
    public class MachOSignerTests
    {
        [Theory]
        [InlineData("x86_64.dylib", 1)]
        [InlineData("fat.dylib", 2)]
        public void SignDylib_SignsEverySliceOnce(string name, int sliceCount)
        {
            var path = TestFiles.CopyData(name, Path.Combine(TestFiles.NewDirectory(), name));

            Assert.Equal(SigningErrorType.Ok, BundleSigner.SignDylib(path).Error);

            var signatures = TestFiles.ReadSignatures(path);
            Assert.Equal(sliceCount, signatures.Count);
            foreach (var signature in signatures)
                signature.AssertPagesHashed();

            // Signed again: already signed, with the cdhashes written; ForceSign signs anyway.
            using (var file = new FileStream(path, FileMode.Open, FileAccess.ReadWrite))
            {
                Assert.Equal(SigningErrorType.AlreadySigned, MachOSigner.CodeSign(file, SignFlags.None, out var target).Error);
                Assert.Equal(signatures.Select(s => Convert.ToHexStringLower(s.CodeDirectoryHash, 0, 20)), target.CodeDirectoryHashes.Select(h => h.HexString));
                Assert.Equal(SigningErrorType.Ok, MachOSigner.CodeSign(file, SignFlags.ForceSign, out _).Error);
            }
        }

        [Fact]
        public void SignDylib_RefusesFilesItCannotSign()
        {
            var directory = TestFiles.NewDirectory();

            // Not Mach-O: answered, and the file is deleted.
            var text = Path.Combine(directory, "notes.txt");
            File.WriteAllText(text, "not a binary");
            Assert.Equal(SigningErrorType.FileIsNotMachO, BundleSigner.SignDylib(text).Error);
            Assert.False(File.Exists(text));

            // A 32-bit Mach-O header.
            var i386 = Path.Combine(directory, "i386.dylib");
            File.WriteAllBytes(i386, BitConverter.GetBytes(0xfeedfaceu).Concat(new byte[28]).ToArray());
            Assert.Equal(SigningError.MachOIs32Bit(i386).Message, Assert.Throws<Exception>(() => BundleSigner.SignDylib(i386)).Message);

            // Bytes after the signature data.
            var trailing = TestFiles.CopyData("x86_64.dylib", Path.Combine(directory, "trailing.dylib"));
            File.AppendAllText(trailing, "tail");
            Assert.Equal(SigningError.SignatureSectionIsNotLast(trailing).Message, Assert.Throws<Exception>(() => BundleSigner.SignDylib(trailing)).Message);
        }
    }
}
