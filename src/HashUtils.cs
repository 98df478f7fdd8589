/*
 * Computes SHA-1 and SHA-256 digests of files and byte arrays, with a process-wide cache keyed by
 * resolved file path and checked against the file's last-write time. The path-based HashFile
 * overloads look up the cache first. On a miss or a changed timestamp they stream the file through
 * the FileStream overloads, which read it in chunks into a per-thread buffer and feed per-thread
 * hasher instances. Digests are kept in the cache as lowercase hex strings and decoded back with
 * ReadHashString. LoadCache and WriteCache move the whole cache to and from a JSON file.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;

using Newtonsoft.Json;
using NiceIO;

namespace UnityEditor.OSXStandalone.CodeSigning
{
    static class HashUtils
    {
        /// <summary>
        /// ThreadStatic gives each thread its own hasher, so parallel signing tasks never mix their
        /// running hash state; on a new thread the field starts null until GetHasher fills it.
        /// </summary>
        [ThreadStatic]
        static HashAlgorithm s_SHA1;
        [ThreadStatic]
        static HashAlgorithm s_SHA256;
        /// <summary>
        /// Per-thread as well, and created lazily by GetFileDataBuffer, since a field initializer
        /// on a ThreadStatic field would run for one thread only.
        /// </summary>
        [ThreadStatic]
        static byte[] s_FileDataBuffer;
        /// <summary>
        /// Larger files are still hashed, just over several reads; this only bounds the size of one
        /// chunk.
        /// </summary>
        const int kFileBufferSize = 16 * 1024 * 1024;  // 16megs. Larger than we'll ever see code signing us.

        /// <summary>
        /// Shared by all threads, hence the concurrent dictionary; the key is the resolved path
        /// string and the whole dictionary is replaced by LoadCache.
        /// </summary>
        static ConcurrentDictionary<string, CacheEntry> s_HashCache = new ConcurrentDictionary<string, CacheEntry>();

        /// <summary>
        /// A value type, so a copy taken out of the dictionary must be stored back with the indexer
        /// for edits to stick; either hash may be null when only the other type was asked for.
        /// </summary>
        struct CacheEntry
        {
            public DateTime timestamp;
            public string sha1;
            public string sha256;
        }

        public static void LoadCache(NPath cacheFile)
        {
            // Replaces the whole cache, so entries computed earlier in this process are dropped.
            s_HashCache = JsonConvert.DeserializeObject<ConcurrentDictionary<string, CacheEntry>>(cacheFile.ReadAllText());
        }

        public static void WriteCache(NPath cacheFile)
        {
            cacheFile.WriteAllText(JsonConvert.SerializeObject(s_HashCache));
        }

        /// <summary>
        /// Decodes two hex digits per byte, high nibble first, e.g. "0aFF" gives {0x0A, 0xFF}; with
        /// an odd length the last character is ignored.
        /// </summary>
        static byte[] ReadHashString(string s)
        {
            int halfCount = s.Length / 2;
            byte[] raw = new byte[halfCount];
            for (var i = 0; i < halfCount; ++i)
            {
                raw[i] = (byte)((HexToDigit(s[2*i])<<4) + HexToDigit(s[2*i+1]));
            }
            return raw;
        }

        /// <summary>
        /// Encodes each byte as two lowercase hex digits, high nibble first, e.g. {0x0A, 0xFF}
        /// gives "0aff", the form ReadHashString reads back.
        /// </summary>
        static string WriteHashString(byte[] data)
        {
            var dataLen = data.Length;
            char[] chars = new char[dataLen*2];

            for (int i = 0; i < dataLen; ++i)
            {
                chars[2*i] = DigitToHex((byte)(data[i] >> 4));
                chars[2*i+1] = DigitToHex((byte)(data[i] & 0xF));
            }

            return new string(chars);
        }

        static byte[] HashFileImplementation(NPath file, HashType hashType)
        {
            using (var stream = new FileStream(file.ToString(), FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return HashFile(stream, hashType);
            }
        }

        /// <summary>
        /// An entry is used only if the file's last-write time equals the stored timestamp exactly.
        /// Then the stored hex is returned, or the missing hash type is computed and added to that
        /// entry. Otherwise a fresh entry holding only the requested type replaces the old one, so
        /// a stored hash of the other type is lost.
        /// </summary>
        public static byte[] HashFile(NPath file, HashType hashType)
        {
            var filename = file.ResolveWithFileSystem().ToString();
            if (s_HashCache.TryGetValue(filename, out var cacheEntry))
            {
                // A different write time means the file changed, so control falls through to a
                // full recompute below.
                if (file.GetLastWriteTimeUtc() == cacheEntry.timestamp)
                {
                    byte[] ret = null;
                    if (hashType == HashType.SHA1)
                    {
                        if (cacheEntry.sha1 != null)
                            return ReadHashString(cacheEntry.sha1);
                        else
                        {
                            ret = HashFileImplementation(file, hashType);
                            cacheEntry.sha1 = WriteHashString(ret);
                        }
                    }
                    else if (hashType == HashType.SHA256)
                    {
                        if (cacheEntry.sha256 != null)
                            return ReadHashString(cacheEntry.sha256);
                        else
                        {
                            ret = HashFileImplementation(file, hashType);
                            cacheEntry.sha256 = WriteHashString(ret);
                        }
                    }

                    // Stores the edited struct copy back, keeping the old timestamp and the other
                    // hash.
                    s_HashCache[filename] = cacheEntry;
                    return ret;
                }
            }

            cacheEntry = new CacheEntry();
            var funcRet = HashFileImplementation(file, hashType);
            if (hashType == HashType.SHA1)
                cacheEntry.sha1 = WriteHashString(funcRet);
            else if (hashType == HashType.SHA256)
                cacheEntry.sha256 = WriteHashString(funcRet);

            // The timestamp is read after hashing and becomes the key for later cache hits.
            cacheEntry.timestamp = file.GetLastWriteTimeUtc();
            s_HashCache[filename] = cacheEntry;

            return funcRet;
        }

        /// <summary>
        /// Follows the same cache rules but yields both digests; on a miss both come from a single
        /// pass over the file instead of two reads.
        /// </summary>
        public static void HashFile(NPath file, out byte[] sha1Hash, out byte[] sha256Hash)
        {
            var filename = file.ResolveWithFileSystem().ToString();
            if (s_HashCache.TryGetValue(filename, out var cacheEntry))
            {
                if (file.GetLastWriteTimeUtc() == cacheEntry.timestamp)
                {
                    if (cacheEntry.sha1 != null)
                        sha1Hash = ReadHashString(cacheEntry.sha1);
                    else
                    {
                        sha1Hash = HashFileImplementation(file, HashType.SHA1);
                        cacheEntry.sha1 = WriteHashString(sha1Hash);
                    }

                    if (cacheEntry.sha256 != null)
                        sha256Hash = ReadHashString(cacheEntry.sha256);
                    else
                    {
                        sha256Hash = HashFileImplementation(file, HashType.SHA256);
                        cacheEntry.sha256 = WriteHashString(sha256Hash);
                    }

                    s_HashCache[filename] = cacheEntry;
                    return;
                }
            }

            cacheEntry = new CacheEntry();
            using (var stream = new FileStream(file.ToString(), FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                HashFile(stream, out sha1Hash, out sha256Hash);
            }
            cacheEntry.sha1 = WriteHashString(sha1Hash);
            cacheEntry.sha256 = WriteHashString(sha256Hash);
            cacheEntry.timestamp = file.GetLastWriteTimeUtc();
            s_HashCache[filename] = cacheEntry;
        }

        /// <summary>
        /// Always starts at offset zero, whatever the stream position was. A 40 MB file is read as
        /// 16, 16 and 8 MB chunks, and the last one goes through TransformFinalBlock, after which
        /// Hash is available.
        /// </summary>
        static byte[] HashFile(FileStream file, HashType hashType)
        {
            file.Seek(0, SeekOrigin.Begin);
            long bytesLeft = file.Length;
            var fileStreamBuffer = GetFileDataBuffer();

            var hasher = GetHasher(hashType);
            try
            {
                // An empty file is never read, but still gets its hash.
                if (bytesLeft == 0)
                    hasher.TransformFinalBlock(fileStreamBuffer, 0, 0);

                while (bytesLeft > 0)
                {
                    // The cast cannot overflow, since the value is at most the buffer length,
                    // which is an int.
                    var bytesToRead = (int)Math.Min(bytesLeft, fileStreamBuffer.Length);

                    // Read may return anything from 0 to requested.
                    var readOffset = 0;
                    while (bytesToRead > 0)
                    {
                        // A zero return before the chunk is full means the file held fewer bytes
                        // than Length reported.
                        var n = file.Read(fileStreamBuffer, readOffset, bytesToRead);
                        if (n == 0)
                            throw new EndOfStreamException("An unexpected end of file was reached while reading '" + file.Name + "'.");
                        readOffset += n;
                        bytesToRead -= n;
                    }
                    bytesLeft -= readOffset;

                    if (bytesLeft == 0)
                    {
                        hasher.TransformFinalBlock(fileStreamBuffer, 0, readOffset);
                    }
                    else
                    {
                        // Passing the input buffer as output is harmless here: TransformBlock
                        // copies the same bytes onto themselves.
                        hasher.TransformBlock(fileStreamBuffer, 0, readOffset, fileStreamBuffer, 0);
                    }
                }

                return hasher.Hash;
            }
            finally
            {
                // Resets the per-thread hasher so the next call on this thread starts clean, even
                // after a read throws mid-file.
                hasher.Initialize();
            }
        }

        /// <summary>
        /// Uses the same chunking as the single-hash overload, but each chunk feeds both hashers,
        /// so the file is read only once.
        /// </summary>
        static void HashFile(FileStream file, out byte[] sha1Hash, out byte[] sha256Hash)
        {
            file.Seek(0, SeekOrigin.Begin);
            long bytesLeft = file.Length;
            var fileStreamBuffer = GetFileDataBuffer();

            var sha1 = GetHasher(HashType.SHA1);
            var sha256 = GetHasher(HashType.SHA256);
            try
            {
                // An empty file is never read, but still gets its hashes.
                if (bytesLeft == 0)
                {
                    sha1.TransformFinalBlock(fileStreamBuffer, 0, 0);
                    sha256.TransformFinalBlock(fileStreamBuffer, 0, 0);
                }

                while (bytesLeft > 0)
                {
                    var bytesToRead = (int)Math.Min(bytesLeft, fileStreamBuffer.Length);

                    // Read may return anything from 0 to requested.
                    var readOffset = 0;
                    while (bytesToRead > 0)
                    {
                        var n = file.Read(fileStreamBuffer, readOffset, bytesToRead);
                        if (n == 0)
                            throw new EndOfStreamException("An unexpected end of file was reached while reading '" + file.Name + "'.");
                        readOffset += n;
                        bytesToRead -= n;
                    }
                    bytesLeft -= readOffset;

                    if (bytesLeft == 0)
                    {
                        sha1.TransformFinalBlock(fileStreamBuffer, 0, readOffset);
                        sha256.TransformFinalBlock(fileStreamBuffer, 0, readOffset);
                    }
                    else
                    {
                        sha1.TransformBlock(fileStreamBuffer, 0, readOffset, fileStreamBuffer, 0);
                        sha256.TransformBlock(fileStreamBuffer, 0, readOffset, fileStreamBuffer, 0);
                    }
                }

                sha1Hash = sha1.Hash;
                sha256Hash = sha256.Hash;
            }
            finally
            {
                sha1.Initialize();
                sha256.Initialize();
            }
        }

        /// <summary>
        /// Uses this thread's shared hasher; ComputeHash runs a complete hash over the input.
        /// </summary>
        public static byte[] ComputeHash(byte[] array, HashType hashType)
        {
            var s = GetHasher(hashType);
            return s.ComputeHash(array);
        }

        public static byte[] ComputeHash(byte[] array, int offset, int length, HashType hashType)
        {
            var s = GetHasher(hashType);
            return s.ComputeHash(array, offset, length);
        }

        /// <summary>
        /// SHA-256 gives 256 / 8 = 32 and SHA-1 gives 20; checked throws if a size ever exceeded
        /// 255 bytes.
        /// </summary>
        public static byte GetHashSizeInBytes(HashType hashType)
        {
            // HashSize is in bits, always return size in bytes.
            return checked((byte)(GetHasher(hashType).HashSize / 8));
        }

        /// <summary>
        /// Produces lowercase only, e.g. 11 gives 'b'; 16 or more throws.
        /// </summary>
        public static char DigitToHex(byte digit)
        {
            if (digit >= 16) throw new ArgumentException("digit");
            if (digit < 10) return (char)('0' + digit);
            return (char)('a' + (digit - 10));
        }

        /// <summary>
        /// Accepts both cases, so 'B' and 'b' both give 11; anything else throws.
        /// </summary>
        public static byte HexToDigit(char hex)
        {
            if (hex >= '0' && hex <= '9') return (byte)(hex - '0');
            if (hex >= 'a' && hex <= 'f') return (byte)(hex - 'a' + 10);
            if (hex >= 'A' && hex <= 'F') return (byte)(hex - 'A' + 10);
            throw new ArgumentException("hex");
        }

        /// <summary>
        /// Creates each algorithm once per thread on first use; any other hash type throws
        /// NotSupportedException.
        /// </summary>
        static HashAlgorithm GetHasher(HashType hashType)
        {
            switch (hashType)
            {
                case HashType.SHA1:
                    if (s_SHA1 == null) s_SHA1 = SHA1.Create();
                    return s_SHA1;
                case HashType.SHA256:
                    if (s_SHA256 == null) s_SHA256 = SHA256.Create();
                    return s_SHA256;
                default:
                    throw new NotSupportedException("Not supported hash type: " + hashType);
            }
        }

        /// <summary>
        /// The buffer is allocated on a thread's first hash and then reused by every later file
        /// hashed on that thread.
        /// </summary>
        static byte[] GetFileDataBuffer()
        {
            if (s_FileDataBuffer == null)
                s_FileDataBuffer = new byte[kFileBufferSize];
            return s_FileDataBuffer;
        }
    }
}
