/*
 * Holds a code directory hash with its type and renders its first 20 bytes as Base64 or hex text;
 * the constructor keeps the caller's array rather than copying it, so later changes to that array
 * show up in both strings.
 */
using System;

namespace UnityEditor.OSXStandalone.CodeSigning
{
    // Only the first 20 bytes of the hash are exposed.
    struct CodeDirectoryHash
    {
        byte[] m_Hash;
        public HashType HashType { get; }

        public string Base64String
        {
            get
            {
                return Convert.ToBase64String(m_Hash, 0, 20);
            }
        }

        public unsafe string HexString
        {
            get
            {
                // Fills a 40-character string in place, two digits per byte; for byte 0xA3, digit
                // 0xA goes to slot i*2 and 0x3 to slot i*2+1.
                var result = new string(' ', 40);
                fixed (char* resultPtr = result)
                {
                    for (int i = 0; i != 20; ++i)
                    {
                        resultPtr[i * 2] = HashUtils.DigitToHex((byte)(m_Hash[i] >> 4));
                        resultPtr[i * 2 + 1] = HashUtils.DigitToHex((byte)(m_Hash[i] & 0xf));
                    }
                }

                return result;
            }
        }

        public CodeDirectoryHash(HashType hashType, byte[] hashArray)
        {
            if (hashArray.Length < 20)
                throw new ArgumentException("Code directory hash must have at least 20 bytes in it.");
            m_Hash = hashArray;
            HashType = hashType;
        }
    }
}
