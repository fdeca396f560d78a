using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Cyvavo.InstallerCustomAction.Helpers
{
    /// <summary>
    /// Symmetric cipher with an 8-byte key and a fixed IV. Data from Encode* decodes only with an
    /// instance built from the same key.
    /// </summary>
    public class Cryptography : IDisposable
    {
        // ReSharper disable once InconsistentNaming
        private const int keyLength = 8;

        private readonly byte[] cryptographicKey;
        private readonly byte[] initializationVector = { 0x12, 0x34, 0x56, 0x78, 0x90, 0xAB, 0xCD, 0xEF };

        private readonly SymmetricAlgorithm cryptoProvider = new DESCryptoServiceProvider();

        private readonly byte[] defaultCryptographicKey =
            { 0x10, 0x20, 0x30, 0x40, 0x50, 0x60, 0x70, 0x80 };

        /// <summary>
        /// A key shorter than 8 bytes is padded with 0x2A, and a longer one keeps its first 8
        /// bytes. Example: {1,2,3} becomes {1,2,3,0x2A,0x2A,0x2A,0x2A,0x2A}. A null key throws.
        /// </summary>
        public Cryptography(byte[] key)
        {
            cryptographicKey = new byte[keyLength];
            int i;
            if (key.Length < keyLength)
            {
                for (i = 0; i < key.Length; i++) cryptographicKey[i] = key[i];

                for (var j = i; j < keyLength; j++) cryptographicKey[j] = 0x2A;

                return;
            }

            for (i = 0; i < keyLength; i++) cryptographicKey[i] = key[i];
        }


        /// <summary>
        /// A short key is padded with '*', so "abc" becomes "abc*****". Since '*' is 0x2A, this
        /// gives the same key as the byte overload for ASCII text.
        /// </summary>
        public Cryptography(string key)
        {
            if (key.Length < keyLength) key += new string('*', keyLength - key.Length);

            // A character outside ASCII takes several bytes; only the first eight bytes are kept.
            cryptographicKey = Encoding.UTF8.GetBytes(key.Substring(0, keyLength)).Take(keyLength).ToArray();
        }

        public Cryptography()
        {
            cryptographicKey = defaultCryptographicKey;
        }

        public string EncodeToString(byte[] pole)
        {
            return Convert.ToBase64String(encodeByteArray(pole));
        }

        public string EncodeToString(string text)
        {
            // Null text returns null, while EncodeToByteArray(string) does not accept null.
            return text == null ? null : Convert.ToBase64String(encodeByteArray(Encoding.UTF8.GetBytes(text)));
        }


        /// <summary>
        /// One-way SHA-512 digest as Base64 (88 characters). The cipher key plays no part.
        /// </summary>
        public string EncodeToShaString(string text)
        {
            var sha512Hash = SHA512.Create();
            return text == null ? null : Convert.ToBase64String(sha512Hash.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        public byte[] EncodeToByteArray(byte[] pole)
        {
            return encodeByteArray(pole);
        }

        public byte[] EncodeToByteArray(string text)
        {
            return encodeByteArray(Encoding.UTF8.GetBytes(text));
        }


        /// <summary>
        /// Validates if we can encode string with this algorhitm
        /// </summary>
        /// <param name="text">Text we want to validate</param>
        /// <returns>True or False if string can be encoded by this algorhitm</returns>
        public static bool CanEncodeString(string text)
        {
            // This will throw exception if algo fails to create key for given text
            using (var crypt = new Cryptography())
            {
                // Only the hash is computed, so the key is never touched. Null text returns null
                // without throwing, so the result is true.
                try
                {
                    crypt.EncodeToShaString(text);
                }
                catch (Exception)
                {
                    return false;
                }
            }

            return true;
        }

        public string DecodeToString(byte[] pole)
        {
            // Returns the decrypted bytes as Base64, not as UTF-8 text as the string overload
            // does.
            return Convert.ToBase64String(decodeByteArray(pole));
        }

        public string DecodeToString(string text)
        {
            // Expects Base64 from EncodeToString(string). Bad Base64 throws FormatException, and a
            // wrong key or altered data usually fails at FlushFinalBlock.
            return Encoding.UTF8.GetString(decodeByteArray(Convert.FromBase64String(text)));
        }

        public byte[] DecodeToByteArray(byte[] pole)
        {
            return decodeByteArray(pole);
        }

        public byte[] DecodeToByteArray(string text)
        {
            return decodeByteArray(Convert.FromBase64String(text));
        }

        /// <summary>
        /// Calculates hash from given file
        /// </summary>
        /// <param name="filePath">Path to file that should calculate has</param>
        /// <returns>Hash as byte array</returns>
        public static byte[] GetHash(string filePath)
        {
            using (var stream = File.OpenRead(filePath))
            {
                return GetHash(stream);
            }
        }

        /// <summary>
        /// Calculates hash from opened file stream
        /// </summary>
        /// <param name="fileStream">Buffer of fiel that should calculate has</param>
        /// <returns>Hash as byte array</returns>
        public static byte[] GetHash(Stream fileStream)
        {
            // Hashes from the stream's current position to its end; the stream is not rewound.
            using (var md5 = MD5.Create())
            {
                return md5.ComputeHash(fileStream);
            }
        }

        /// <summary>
        /// Calculates hash from given file and formats it to hash string
        /// </summary>
        /// <param name="filePath">Path to file that should calculate has</param>
        /// <returns>Hash as string</returns>
        public static string GetHashString(string filePath)
        {
            // BitConverter yields "AB-CD-..."; removing the dashes leaves 32 uppercase hex
            // characters.
            return BitConverter.ToString(GetHash(filePath)).Replace("-", "");
        }

        /// <summary>
        /// Calculates hash from opened file stream and formats it to hash string
        /// </summary>
        /// <param name="fileStream">Buffer of fiel that should calculate has</param>
        /// <returns>Hash as string</returns>
        public static string GetHashString(Stream fileStream)
        {
            return BitConverter.ToString(GetHash(fileStream)).Replace("-", "");
        }

        public void Dispose()
        {
            cryptoProvider?.Dispose();
        }


        private byte[] encodeByteArray(byte[] pole)
        {
            using (var memoryStream = new MemoryStream())
            using (var transform = cryptoProvider.CreateEncryptor(cryptographicKey, initializationVector))
            using (var cryptoStream = new CryptoStream(
                memoryStream,
                transform,
                CryptoStreamMode.Write
            ))
            {
                cryptoStream.Write(pole, 0, pole.Length);
                // FlushFinalBlock adds the final padded block. Output is rounded up to a multiple
                // of 8: 5 bytes give 8, and 8 bytes give 16.
                cryptoStream.FlushFinalBlock();
                return memoryStream.ToArray();
            }
        }

        private byte[] decodeByteArray(byte[] pole)
        {
            using (var memoryStream = new MemoryStream())
            using (var transform = cryptoProvider.CreateDecryptor(cryptographicKey, initializationVector))
            using (var cryptoStream = new CryptoStream(
                memoryStream,
                transform,
                CryptoStreamMode.Write
            ))
            {
                cryptoStream.Write(pole, 0, pole.Length);
                // Here FlushFinalBlock checks and strips the padding, so it must run before the
                // buffer is read.
                cryptoStream.FlushFinalBlock();
                return memoryStream.ToArray();
            }
        }
    }
}
