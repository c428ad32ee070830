/*
 * Encrypts and decrypts streams and Base64 strings with one shared Rijndael instance, whose key
 * and IV are derived once from the constant password and salt. Every public path goes through
 * Init, and the string helpers wrap the stream methods with UTF-16 text and Base64.
 */
namespace GenLib.Utils
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;

    public static class EncryptionManagement
    {
        /// <summary>
        /// Trying an insecured way, from http://stackoverflow.com/questions/4360520/strongest-secure-encryption-password-in-c-sharp-and-aes-or-3des-algorithm-to-risk
        /// </summary>
        private static SymmetricAlgorithm encryption;

        /// <summary>
        /// Secret password
        /// </summary>
        private const string Password = "<encryption-password>";
        /// <summary>
        /// Salt for the key derivation
        /// </summary>
        private const string Salt = "<encryption-salt>";

        private static void Init()
        {
            if (encryption != null)
            {
                return;
            }

            encryption = new RijndaelManaged();
            var keyGenerator = new Rfc2898DeriveBytes(Password, Encoding.ASCII.GetBytes(Salt));
            // RijndaelManaged defaults to a 256-bit key and a 128-bit block, so this takes 32 key
            // bytes and then the next 16 bytes of the same derivation as the IV. A given input
            // therefore always encrypts to the same output.
            encryption.Key = keyGenerator.GetBytes(encryption.KeySize / 8);
            encryption.IV = keyGenerator.GetBytes(encryption.BlockSize / 8);
            encryption.Padding = PaddingMode.PKCS7;
        }

        public static void Encrypt(Stream inStream, Stream outStream)
        {
            Init();

            var encryptor = encryption.CreateEncryptor();
            // Rewinds the input, so it must be seekable, and it is always processed from its
            // start.
            inStream.Position = 0;
            var cryptoStream = new CryptoStream(outStream, encryptor, CryptoStreamMode.Write);
            inStream.CopyTo(cryptoStream);
            // Writes the final PKCS7-padded block; the crypto stream is not disposed, so outStream
            // stays open for the caller.
            cryptoStream.FlushFinalBlock();
        }

        public static void Decrypt(Stream inStream, Stream outStream)
        {
            Init();

            var decryptor = encryption.CreateDecryptor();
            inStream.Position = 0;
            var cryptoStream = new CryptoStream(inStream, decryptor, CryptoStreamMode.Read);
            cryptoStream.CopyTo(outStream);
            // Rewound so the caller can read the plaintext straight away.
            outStream.Position = 0;
        }

        public static string EncryptToBase64(string password)
        {
            if (password == null)
            {
                throw new ArgumentNullException("password");
            }
            var inStream = new MemoryStream(Encoding.Unicode.GetBytes(password));
            var outStream = new MemoryStream();
            EncryptionManagement.Encrypt(inStream, outStream);
            // Example: "ab" is 4 UTF-16 bytes, padded to one 16-byte block, which gives 24 Base64
            // characters.
            return Convert.ToBase64String(outStream.ToArray());
        }

        public static string DecryptFromBase64(string base64)
        {
            // Null or empty input returns an empty string, whereas EncryptToBase64 rejects null.
            if (string.IsNullOrEmpty(base64))
            {
                return string.Empty;
            }
            var inStream = new MemoryStream(Convert.FromBase64String(base64));
            var outStream = new MemoryStream();
            EncryptionManagement.Decrypt(inStream, outStream);
            return Encoding.Unicode.GetString(outStream.ToArray());
        }
    }
}
