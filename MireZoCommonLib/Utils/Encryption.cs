/*
 * Encrypts and decrypts strings with AES in CBC mode under the KEY and IV held in the class.
 * EncryptPassword turns the UTF-8 bytes of the text into Base64 ciphertext, and DecryptPassword
 * reverses those steps, so a value decrypts only under the same KEY and IV that encrypted it.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using MireZo.CommonLib.Enums;

namespace MireZo.CommonLib.Utils
{
    /// <summary>
    /// Rijndael (AES, CBC) with the library's own key; encrypted text is Base64. Decrypting text
    /// that is not such a key throws.
    /// </summary>
    public class Encryption
    {
        private static readonly byte[] KEY = { 0x6C, 0xEE, 0xC6, 0xCA, 0xA3, 0xC9, 0x1C, 0x71, 0x93, 0x30, 0x6D, 0xDD, 0x73, 0x5E, 0xE0, 0xBE, 0x79, 0x3F, 0x37, 0x81, 0xC9, 0x08, 0x50, 0xB3, 0xC4, 0xF8, 0x68, 0xDA, 0x2A, 0x20, 0x59, 0x49 };
        private static readonly byte[] IV = { 0x0F, 0xFA, 0x50, 0x81, 0xC4, 0x26, 0xD8, 0xCC, 0x08, 0xC2, 0x3F, 0x9C, 0x39, 0x10, 0xA9, 0xA2 };

        public static string EncryptPassword(string text, EncryptionType encryptionType)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = KEY;
                // EncryptCbc pads with PKCS7 by default, so the ciphertext is a whole number of
                // 16-byte blocks: 5 bytes of text give 16 bytes, which is 24 Base64 characters.
                return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(text), IV));
            }
        }

        public static string DecryptPassword(string text, EncryptionType encryptionType)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = KEY;
                return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(text), IV));
            }
        }
    }
}
