/*
 * Provides reversible string encryption and an MD5 hex digest. Encrypt and Decrypt each build a
 * fresh AES provider through GetProvider, which derives its key from the class-level phrase
 * through GetKey. Both sides must derive the same key and IV, because the ciphertext carries
 * nothing but the Base64-encoded cipher bytes. Null or empty input short-circuits to an empty
 * string in both directions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Belnetia.Pridavex.Common
{
    public class Crypto
    {
        private static string KEY_PHRASE = "PLACEHOLDER_KEY_PHRASE";

        /// <summary>
        /// Configures AES-128 in CBC mode with PKCS7 padding, then sets the IV and the resized key;
        /// Encrypt and Decrypt depend on both coming out identical for every call.
        /// </summary>
        private static AesCryptoServiceProvider GetProvider(byte[] key)
        {
            var provider = new AesCryptoServiceProvider()
            {
                BlockSize = 128,
                KeySize = 128,
                Mode = CipherMode.CBC,
                Padding = PaddingMode.PKCS7
            };

            provider.GenerateIV();
            provider.IV = new byte[16];

            // The raw phrase bytes are not assigned directly because their length is arbitrary;
            // GetKey turns them into a legal key length.
            var resizedKey = GetKey(key, provider);
            provider.Key = resizedKey;

            return provider;
        }

        /// <summary>
        /// Builds a key of the provider's smallest legal size (128 bits, so 16 bytes, for AES) by
        /// cycling through the suggested bytes. With a 5-byte input, i steps 0, 8, ..., 120 and
        /// picks indexes 0,1,2,3,4,0,1,2,3,4,0,1,2,3,4,0. An empty array throws
        /// DivideByZeroException in the modulo.
        /// </summary>
        private static byte[] GetKey(byte[] suggestedKey, SymmetricAlgorithm p)
        {
            var kg = suggestedKey;
            var ret = new List<byte>();

            for (var i = 0; i < p.LegalKeySizes[0].MinSize; i += 8)
            {
                ret.Add(kg[(i / 8) % kg.Length]);
            }
            return ret.ToArray();
        }

        /// <summary>
        /// Reverses Encrypt: Base64-decodes the input, streams it through the decryptor, and reads
        /// the result as text. Malformed Base64 throws FormatException, and bytes that don't
        /// decrypt to valid padding throw CryptographicException.
        /// </summary>
        public string Decrypt(string data)
        {
            if (!string.IsNullOrEmpty(data))
            {
                using (var provider = GetProvider(Encoding.Default.GetBytes(KEY_PHRASE)))
                {
                    //*****************************************************Decrypt     
                    var dataWithIV = Convert.FromBase64String(data);

                    var DecTr = provider.CreateDecryptor();

                    var plainText = new StreamReader(new CryptoStream(
                        new MemoryStream(dataWithIV, 0, dataWithIV.Length),
                        DecTr,
                        CryptoStreamMode.Read)).ReadToEnd();

                    return plainText;
                }
            }
            else
            {
                // Empty or null input maps to an empty string, mirroring Encrypt, so an empty
                // value round-trips without touching the cipher.
                return string.Empty;
            }
        }

        public string Encrypt(string data)
        {
            if (!string.IsNullOrEmpty(data))
            {
                using (var provider = GetProvider(Encoding.Default.GetBytes(KEY_PHRASE)))
                {
                    //*****************************************************Encrypt                    
                    var bRaw = Encoding.UTF8.GetBytes(data);
                    // Encodes the text as UTF-8 before encrypting; Decrypt's StreamReader reads
                    // UTF-8 by default, so the text comes back unchanged.
                    var EncTr = provider.CreateEncryptor();
                    var msEncrypt = new MemoryStream();
                    var csEncrypt = new CryptoStream(msEncrypt, EncTr, CryptoStreamMode.Write);
                    csEncrypt.Write(bRaw, 0, bRaw.Length);
                    // FlushFinalBlock writes the last padded block; without it the memory stream
                    // would lack the final 16 bytes and Decrypt would fail on padding.
                    csEncrypt.FlushFinalBlock();
                    // Base64 keeps the binary ciphertext storable as a plain string.
                    var cooked = Convert.ToBase64String(msEncrypt.ToArray());

                    return cooked;
                }
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the digest as 32 uppercase hex characters: BitConverter yields pairs joined by
        /// dashes ("9E-10-..."), and the dashes are removed. A null value hashes the same as an
        /// empty string.
        /// </summary>
        public string Md5HexHashOfString(string value)
        {
            if (value == null)
            {
                value = string.Empty;
            }
            using (var md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "");
            }
        }
    }
}
