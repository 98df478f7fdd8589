/*
 * Reads a whole 64-bit Mach-O file into memory and splits it into slices: one for a thin file, or
 * one per architecture for a fat file. It checks that each slice has a code signature load command
 * whose data ends exactly at the slice's end. If every slice already carries SignedData and
 * ForceSign isn't set, it reports the existing CodeDirectory hashes and stops. Otherwise it cuts
 * each slice at its signature offset and appends a new ad-hoc super blob, adding each new
 * CodeDirectory hash to the sign target. The signed slices are then laid out again behind the fat
 * header if the file is fat, and the file is overwritten in place and truncated to the new length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEditor.OSXStandalone.CodeSigning
{
    /// <summary>
    /// Gives a 64-bit Mach-O file, thin or fat, an ad-hoc code signature in the signature slot its linker left at the end of each slice.
    /// </summary>
    static class MachOSigner
    {
        /// <summary>
        /// Page slots, special slots and the CodeDirectory hash reported to callers all use this
        /// one type, so hashSize in SignSlice is its digest length (32 bytes for SHA-256).
        /// </summary>
        const HashType kHashType = HashType.SHA256;
        const byte kLogPageSize = 12;
        /// <summary>
        /// 4096 bytes: each code slot hashes one page of this size, and logPageSize in the
        /// CodeDirectory records the exponent 12.
        /// </summary>
        const uint kPageSize = 1u << kLogPageSize;
        const uint kCodeDirectoryVersion = 0x20400;
        const uint kAdHocFlag = 0x2;
        const uint kSectionCount = 3;
        /// <summary>
        /// Byte length of the empty Requirements blob, which is a blob header with a zero count;
        /// SignSlice writes it and hashes it into the requirements special slot.
        /// </summary>
        const uint kRequirementsLength = 12;
        /// <summary>
        /// Special slot numbers: slot n's hash is stored n hashes before the first code slot, so
        /// the highest slot in use decides how many special slots are reserved.
        /// </summary>
        const uint kPListSlot = 1;
        const uint kRequirementsSlot = 2;
        const uint kCodeResourcesSlot = 3;

        /// <summary>
        /// Carries what ReadSlice parsed over to SignSlice; command offsets are relative to the
        /// slice start, and SignatureOffset also marks where the code ends and the new signature
        /// begins.
        /// </summary>
        struct Slice
        {
            public BinarySegment Binary;
            public uint CodeSignatureCommandOffset;
            public uint LinkEditCommandOffset;
            public ulong TextSegmentOffset;
            public ulong TextSegmentSize;
            public uint SignatureOffset;
            public uint SignatureSize;
        }

        /// <summary>
        /// Signs a standalone file with its file name as identifier and no plist or resource
        /// hashes; the out target collects the resulting CodeDirectory hashes.
        /// </summary>
        public static SigningError CodeSign(FileStream machOFile, SignFlags flags, out MachOSignTarget signTarget)
        {
            signTarget = new MachOSignTarget(machOFile.Name);
            return CodeSign(machOFile, Path.GetFileName(machOFile.Name), null, null, flags, signTarget);
        }

        public static SigningError CodeSignBundle(BundleSignTarget bundle, SignFlags flags)
        {
            using (var machOFile = new FileStream(bundle.Path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
            {
                var identifier = bundle.BundleIdentifier ?? Path.GetFileName(bundle.Path);
                return CodeSign(machOFile, identifier, bundle.PListFileContents, bundle.CodeSignatureFileContents, flags, bundle);
            }
        }

        static SigningError CodeSign(FileStream machOFile, string identifier, byte[] plistFileContents, byte[] codeSignatureFileContents, SignFlags flags, MachOSignTarget signTarget)
        {
            var path = machOFile.Name;
            // The whole file is held in memory, and slices are views into this one array; the file
            // is rewritten only after every slice has been signed.
            var binary = new byte[machOFile.Length];
            machOFile.Seek(0, SeekOrigin.Begin);
            machOFile.ReadExactly(binary, 0, binary.Length);

            var result = GetSlices(new BinarySegment(binary), path, out var sliceBinaries, out var isFat);
            if (result != SigningError.Ok)
                return result;

            var slices = new Slice[sliceBinaries.Length];
            var existingHashes = new List<CodeDirectoryHash>();
            var allSigned = true;
            for (int i = 0; i < slices.Length; ++i)
            {
                result = ReadSlice(sliceBinaries[i], path, out slices[i]);
                if (result != SigningError.Ok)
                    return result;

                // Existing hashes are gathered for every slice with a readable CodeDirectory, but
                // they are only used when no new signature is made.
                var existingHash = ReadExistingSignature(slices[i], out var isSigned);
                allSigned &= isSigned;
                if (existingHash != null)
                    existingHashes.Add(new CodeDirectoryHash(kHashType, existingHash));
            }

            // A single slice without SignedData, such as one with only a linker's signature, makes
            // every slice get re-signed.
            if (allSigned && !flags.HasFlag(SignFlags.ForceSign))
            {
                signTarget.CodeDirectoryHashes.AddRange(existingHashes);
                return SigningError.AlreadySigned(path);
            }

            var signedSlices = new byte[slices.Length][];
            for (int i = 0; i < slices.Length; ++i)
            {
                signedSlices[i] = SignSlice(slices[i], identifier, plistFileContents, codeSignatureFileContents, flags, out var codeDirectoryHash);
                signTarget.CodeDirectoryHashes.Add(new CodeDirectoryHash(kHashType, codeDirectoryHash));
            }

            // A thin file's signed slice is the whole new file, so only the fat layout can fail
            // here, by passing 4 GB.
            var signedBinary = isFat ? LayOutFatFile(binary, signedSlices) : signedSlices[0];
            if (signedBinary == null)
                return SigningError.FileTooLarge(path);

            machOFile.Seek(0, SeekOrigin.Begin);
            machOFile.Write(signedBinary, 0, signedBinary.Length);
            // Truncates when the new signature is shorter than the old tail of the file, so no
            // stale bytes remain past the end.
            machOFile.SetLength(signedBinary.Length);
            return SigningError.Ok;
        }

        static MachOMagicNumbers ReadMagic(BinarySegment binary)
        {
            // A segment shorter than four bytes reads as 0, which matches no magic and leads to
            // the unsupported-magic error; the value is read in host byte order.
            return binary.Length < sizeof(uint) ? 0 : (MachOMagicNumbers)BitConverter.ToUInt32(binary.WholeBinary, (int)binary.Offset);
        }

        static unsafe SigningError GetSlices(BinarySegment binary, string path, out BinarySegment[] slices, out bool isFat)
        {
            slices = null;
            var magic = ReadMagic(binary);
            isFat = magic == MachOMagicNumbers.MachOFat;
            if (magic == MachOMagicNumbers.MachO32Bit)
                return SigningError.MachOIs32Bit(path);
            if (magic == MachOMagicNumbers.MachO64Bit)
            {
                slices = new[] { binary };
                return SigningError.Ok;
            }
            if (!isFat)
                return SigningError.MachOWithUnsupportedMagicNumber((uint)magic, path);

            if (binary.Length < sizeof(FatHeader))
                return SigningError.InvalidFatMachO(path);
            fixed (byte* fatFile = binary)
            {
                uint archCount = ((FatHeader*)fatFile)->archCount;
                // Widened to 64 bits so a huge archCount can't overflow the size check before the
                // architecture table is read.
                if ((ulong)sizeof(FatHeader) + (ulong)archCount * (ulong)sizeof(FatArchitecture) > binary.Length)
                    return SigningError.InvalidFatMachO(path);

                var architectures = (FatArchitecture*)(fatFile + sizeof(FatHeader));
                slices = new BinarySegment[archCount];
                for (int i = 0; i < archCount; ++i)
                {
                    // Each slice must lie wholly inside the file; offset plus size is summed in 64
                    // bits for the same reason.
                    if ((ulong)architectures[i].offset + architectures[i].size > binary.Length)
                        return SigningError.InvalidFatMachO(path);

                    slices[i] = binary.SubSegment(architectures[i].offset, architectures[i].size);
                    var sliceMagic = ReadMagic(slices[i]);
                    if (sliceMagic == MachOMagicNumbers.MachO32Bit)
                        return SigningError.MachOIs32Bit(path);
                    // A fat file is accepted only when every one of its slices is a 64-bit Mach-O.
                    if (sliceMagic != MachOMagicNumbers.MachO64Bit)
                        return SigningError.InvalidFatMachO(path);
                }
            }
            return SigningError.Ok;
        }

        static unsafe SigningError ReadSlice(BinarySegment binary, string path, out Slice slice)
        {
            slice = new Slice { Binary = binary };
            if (binary.Length < sizeof(MachOHeader64))
                return SigningError.InvalidMachO(path);

            fixed (byte* machO = binary)
            {
                var header = (MachOHeader64*)machO;
                // End of the load command area, relative to the slice; every command must fit
                // before it.
                var commandsEnd = (ulong)sizeof(MachOHeader64) + header->sizeofcmds;
                if (commandsEnd > binary.Length)
                    return SigningError.InvalidMachO(path);

                var offset = (uint)sizeof(MachOHeader64);
                for (uint i = 0; i < header->ncmds; ++i)
                {
                    var command = (LoadCommand*)(machO + offset);
                    // Rejects a command that starts past the area, runs past it, or claims a size
                    // smaller than its own header, which would keep the offset from moving past
                    // it.
                    if (offset + (ulong)sizeof(LoadCommand) > commandsEnd || command->cmdsize < sizeof(LoadCommand) || offset + (ulong)command->cmdsize > commandsEnd)
                        return SigningError.InvalidMachO(path);

                    if (command->cmd == LoadCommandType.Segment && command->cmdsize >= sizeof(SegmentCommand))
                    {
                        var segment = (SegmentCommand*)command;
                        // Segment names are 16 bytes padded with NULs, so trailing NULs are
                        // trimmed before comparing.
                        var segmentName = Encoding.ASCII.GetString(segment->segname, 16).TrimEnd('\0');
                        if (segmentName == "__TEXT")
                        {
                            slice.TextSegmentOffset = segment->fileoff;
                            slice.TextSegmentSize = segment->filesize;
                        }
                        else if (segmentName == "__LINKEDIT")
                            slice.LinkEditCommandOffset = offset;
                    }
                    else if (command->cmd == LoadCommandType.CodeSignature && command->cmdsize >= sizeof(CodeSignatureCommand))
                    {
                        if (slice.CodeSignatureCommandOffset != 0)
                            return SigningError.SignatureSectionIsNotLast(path);

                        var signatureCommand = (CodeSignatureCommand*)command;
                        slice.CodeSignatureCommandOffset = offset;
                        slice.SignatureOffset = signatureCommand->dataoff;
                        slice.SignatureSize = signatureCommand->datasize;
                    }
                    offset += command->cmdsize;
                }
            }

            // The signature must exist and must end exactly at the slice's last byte; for example,
            // dataoff 0x8000 with datasize 0x1000 needs a slice of 0x9000 bytes.
            if (slice.CodeSignatureCommandOffset == 0)
                return SigningError.MachOWithUnsupportedMagicNumber((uint)MachOMagicNumbers.MachO64Bit, path);
            if ((ulong)slice.SignatureOffset + slice.SignatureSize != binary.Length)
                return SigningError.SignatureSectionIsNotLast(path);
            return SigningError.Ok;
        }

        // Returns the hash of the slice's CodeDirectory, if it has one. Only a code signer's signature holds SignedData;
        // a linker's holds just a CodeDirectory, and is replaced.
        static unsafe byte[] ReadExistingSignature(Slice slice, out bool isSigned)
        {
            isSigned = false;
            byte[] codeDirectoryHash = null;
            // Signature data too small for a super blob header counts as unsigned, with no hash.
            if (slice.SignatureSize < sizeof(CodeSignatureSegmentHeader))
                return null;

            fixed (byte* machO = slice.Binary)
            {
                var signature = machO + slice.SignatureOffset;
                var header = (CodeSignatureSegmentHeader*)signature;
                // The magic must match and the whole index table must fit inside the signature
                // data; otherwise the slice counts as unsigned, with no hash.
                if (header->magic != MachOMagicNumbers.EmbeddedSignature || (ulong)sizeof(CodeSignatureSegmentHeader) + (ulong)header->count * (ulong)sizeof(CodeSignatureSectionIndex) > slice.SignatureSize)
                    return null;

                var sectionIndices = (CodeSignatureSectionIndex*)(header + 1);
                for (uint i = 0; i < header->count; ++i)
                {
                    uint sectionOffset = sectionIndices[i].offset;
                    // A SignedData entry marks the slice as signed, but the loop still runs to the
                    // end, so a CodeDirectory listed after it is still hashed.
                    if ((CodeSignatureSectionType)(uint)sectionIndices[i].type == CodeSignatureSectionType.SignedData)
                        isSigned = true;
                    else if ((CodeSignatureSectionType)(uint)sectionIndices[i].type == CodeSignatureSectionType.CodeDirectory && (ulong)sectionOffset + (ulong)sizeof(CodeSignatureSection) <= slice.SignatureSize)
                    {
                        // The CodeDirectory is hashed only when its header and its full stated
                        // length fit in the signature data; if several are listed, the last valid
                        // one wins.
                        uint length = ((CodeSignatureSection*)(signature + sectionOffset))->length;
                        if ((ulong)sectionOffset + length <= slice.SignatureSize)
                            codeDirectoryHash = HashUtils.ComputeHash(slice.Binary.WholeBinary, (int)(slice.Binary.Offset + slice.SignatureOffset + sectionOffset), (int)length, kHashType);
                    }
                }
            }
            return codeDirectoryHash;
        }

        static unsafe byte[] SignSlice(Slice slice, string identifier, byte[] plistFileContents, byte[] codeSignatureFileContents, SignFlags flags, out byte[] codeDirectoryHash)
        {
            var hashSize = HashUtils.GetHashSizeInBytes(kHashType);
            var identifierBytes = Encoding.UTF8.GetBytes(identifier + "\0");
            // Reserves three special slots when a resource file is hashed, otherwise two; plist
            // slot 1 is reserved in both cases and left zero-filled when there is no plist.
            var specialSlotCount = codeSignatureFileContents != null ? kCodeResourcesSlot : kRequirementsSlot;
            var codeLimit = slice.SignatureOffset;
            // Pages are rounded up: a codeLimit of 10000 gives (10000 + 4095) / 4096 = 3 slots,
            // and the last covers 1808 bytes.
            var codeSlotCount = (codeLimit + kPageSize - 1) / kPageSize;

            // Super blob layout: header, section indices, CodeDirectory, Requirements, SignedData.
            var identifierOffset = (uint)sizeof(CodeDirectory);
            // The CodeDirectory holds its fixed header, then the NUL-terminated identifier, the
            // special slots and the code slots. For identifier "a.b" (4 bytes with the NUL) and
            // three 32-byte special slots, hashOffset is sizeof(CodeDirectory) + 4 + 96, so it
            // points at code slot 0.
            var hashOffset = identifierOffset + (uint)identifierBytes.Length + specialSlotCount * hashSize;
            var codeDirectoryLength = hashOffset + codeSlotCount * hashSize;
            // From here on, offsets are relative to the start of the super blob, which begins at
            // codeLimit.
            var codeDirectoryOffset = (uint)(sizeof(CodeSignatureSegmentHeader) + kSectionCount * sizeof(CodeSignatureSectionIndex));
            var requirementsOffset = codeDirectoryOffset + codeDirectoryLength;
            var signedDataOffset = requirementsOffset + kRequirementsLength;
            var signatureLength = signedDataOffset + (uint)sizeof(CodeSignatureSection);
            // The blob's stated length stays exact, while the reserved size is padded to a
            // multiple of 16, e.g. 1234 becomes 1248; the padding stays zero.
            var signatureSize = (signatureLength + 15) & ~15u;

            var signed = new byte[codeLimit + signatureSize];
            // Only the bytes before the old signature are copied, so the old signature is dropped.
            Buffer.BlockCopy(slice.Binary.WholeBinary, (int)slice.Binary.Offset, signed, 0, (int)codeLimit);
            fixed (byte* machO = signed)
            {
                // Resize the slot first: the load commands are part of the hashed pages.
                var signatureCommand = (CodeSignatureCommand*)(machO + slice.CodeSignatureCommandOffset);
                // The change is negative when the new signature is smaller than the old space;
                // __LINKEDIT's file and memory sizes shift by the same amount.
                var sizeChange = (long)signatureSize - signatureCommand->datasize;
                signatureCommand->datasize = signatureSize;
                // If no __LINKEDIT segment was found, its offset stays 0, which can't be a command
                // offset, and the segment sizes are left alone.
                if (slice.LinkEditCommandOffset != 0)
                {
                    var linkEdit = (SegmentCommand*)(machO + slice.LinkEditCommandOffset);
                    linkEdit->filesize = (ulong)((long)linkEdit->filesize + sizeChange);
                    linkEdit->vmsize = (ulong)((long)linkEdit->vmsize + sizeChange);
                }

                var signature = machO + codeLimit;
                var header = (CodeSignatureSegmentHeader*)signature;
                header->magic = MachOMagicNumbers.EmbeddedSignature;
                header->length = signatureLength;
                header->count = kSectionCount;
                var sectionIndices = (CodeSignatureSectionIndex*)(header + 1);
                // The index order follows the layout: CodeDirectory, then Requirements, then
                // SignedData.
                sectionIndices[0] = new CodeSignatureSectionIndex { type = (uint)CodeSignatureSectionType.CodeDirectory, offset = codeDirectoryOffset };
                sectionIndices[1] = new CodeSignatureSectionIndex { type = (uint)CodeSignatureSectionType.Requirements, offset = requirementsOffset };
                sectionIndices[2] = new CodeSignatureSectionIndex { type = (uint)CodeSignatureSectionType.SignedData, offset = signedDataOffset };

                // An empty requirement set (its count stays zero) and an empty signature wrapper: the signature is ad-hoc.
                *(CodeSignatureSection*)(signature + requirementsOffset) = new CodeSignatureSection { magic = MachOMagicNumbers.Requirements, length = kRequirementsLength };
                *(CodeSignatureSection*)(signature + signedDataOffset) = new CodeSignatureSection { magic = MachOMagicNumbers.BlobWrapper, length = (uint)sizeof(CodeSignatureSection) };

                // Every field is filled in before any hash is taken, and
                // binarySizeWithoutSignature is the code limit, so only bytes before the signature
                // are covered.
                var codeDirectory = (CodeDirectory*)(signature + codeDirectoryOffset);
                codeDirectory->magic = MachOMagicNumbers.CodeDirectory;
                codeDirectory->length = codeDirectoryLength;
                codeDirectory->version = kCodeDirectoryVersion;
                codeDirectory->flags = kAdHocFlag;
                codeDirectory->hashOffset = hashOffset;
                codeDirectory->identifierOffset = identifierOffset;
                codeDirectory->specialSlotCount = specialSlotCount;
                codeDirectory->codeSlotCount = codeSlotCount;
                codeDirectory->binarySizeWithoutSignature = codeLimit;
                codeDirectory->hashSize = hashSize;
                codeDirectory->hashType = kHashType;
                codeDirectory->logPageSize = kLogPageSize;
                codeDirectory->textSegmentOffset = slice.TextSegmentOffset;
                codeDirectory->textSegmentSize = slice.TextSegmentSize;
                codeDirectory->isMainBundleExecutable = flags.HasFlag(SignFlags.AppBundle) ? 1ul : 0ul;

                var codeDirectoryStart = codeLimit + codeDirectoryOffset;
                // The identifier goes right after the fixed header, at identifierOffset.
                Buffer.BlockCopy(identifierBytes, 0, signed, (int)(codeDirectoryStart + identifierOffset), identifierBytes.Length);

                // Special slot n sits n hashes before code slot 0.
                var codeSlots = codeDirectoryStart + hashOffset;
                // The Requirements blob was written above, so its hash is taken from the new
                // bytes.
                var requirementsHash = HashUtils.ComputeHash(signed, (int)(codeLimit + requirementsOffset), (int)kRequirementsLength, kHashType);
                Buffer.BlockCopy(requirementsHash, 0, signed, (int)(codeSlots - kRequirementsSlot * hashSize), hashSize);
                if (plistFileContents != null)
                    Buffer.BlockCopy(HashUtils.ComputeHash(plistFileContents, kHashType), 0, signed, (int)(codeSlots - kPListSlot * hashSize), hashSize);
                if (codeSignatureFileContents != null)
                    Buffer.BlockCopy(HashUtils.ComputeHash(codeSignatureFileContents, kHashType), 0, signed, (int)(codeSlots - kCodeResourcesSlot * hashSize), hashSize);

                for (uint page = 0; page < codeSlotCount; ++page)
                {
                    var pageStart = page * kPageSize;
                    // Pages are hashed from the copied code, which already holds the resized load
                    // commands; the last page is shorter when codeLimit isn't a multiple of 4096.
                    var pageHash = HashUtils.ComputeHash(signed, (int)pageStart, (int)Math.Min(kPageSize, codeLimit - pageStart), kHashType);
                    Buffer.BlockCopy(pageHash, 0, signed, (int)(codeSlots + page * hashSize), hashSize);
                }

                // Taken last, once the identifier and every slot are in place, because it covers
                // the whole CodeDirectory.
                codeDirectoryHash = HashUtils.ComputeHash(signed, (int)codeDirectoryStart, (int)codeDirectoryLength, kHashType);
            }
            return signed;
        }

        // Lays the signed slices out again at their alignment, behind the original fat header. Returns null past 4 GB.
        static unsafe byte[] LayOutFatFile(byte[] fatFile, byte[][] slices)
        {
            // The new header has one architecture entry per signed slice, copied from the original
            // file.
            var headerLength = sizeof(FatHeader) + slices.Length * sizeof(FatArchitecture);
            var offsets = new ulong[slices.Length];
            ulong end = (ulong)headerLength;
            fixed (byte* original = fatFile)
            {
                var architectures = (FatArchitecture*)(original + sizeof(FatHeader));
                for (int i = 0; i < slices.Length; ++i)
                {
                    // The fat entry stores alignment as a power of two, so exponent 14 means
                    // 16384.
                    var alignment = 1ul << (int)(uint)architectures[i].alignment;
                    // Rounds the running end up to the alignment, so each slice follows the
                    // previous one; for example, end 5000 with alignment 4096 gives offset 8192.
                    offsets[i] = (end + alignment - 1) & ~(alignment - 1);
                    end = offsets[i] + (ulong)slices[i].Length;
                }
            }
            // Offsets and sizes in the fat table are 32-bit, so a layout past uint.MaxValue can't
            // be described.
            if (end > uint.MaxValue)
                return null;

            var result = new byte[end];
            // Keeps the original header and each architecture's other fields; only each offset and
            // size is rewritten below.
            Buffer.BlockCopy(fatFile, 0, result, 0, headerLength);
            fixed (byte* laidOut = result)
            {
                var architectures = (FatArchitecture*)(laidOut + sizeof(FatHeader));
                for (int i = 0; i < slices.Length; ++i)
                {
                    architectures[i].offset = (uint)offsets[i];
                    architectures[i].size = (uint)slices[i].Length;
                    Buffer.BlockCopy(slices[i], 0, result, (int)offsets[i], slices[i].Length);
                }
            }
            return result;
        }
    }
}
