/*
 * Converts strings to Base64 AES ciphertext and back, using the static Sk key and Sv
 * initialization vector in both directions. DecryptString therefore recovers only text that
 * EncryptString produced with the same pair. Both methods return their input unchanged when it is
 * null or empty and whenever any exception occurs, so the result alone does not show whether a
 * conversion happened.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SQLBackupMaster.Data.Utility
{
    public static class CryptoHelper
    {
        #region Constants

        // replace with the application's 256-bit key
        private static readonly byte[] Sk = new byte[32];

        // replace with the application's 128-bit initialization vector
        private static readonly byte[] Sv = new byte[16];
        #endregion

        /// <summary>
        /// Encodes the text as UTF-8, writes it through an AES encryptor into memory and
        /// Base64-encodes the bytes; with the provider's default PKCS7 padding a 5-character ASCII
        /// string fills one 16-byte block, giving 24 Base64 characters.
        /// </summary>
        public static string EncryptString(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            string result;

            try
            {
                using (var rijndael = new AesCryptoServiceProvider())
                {
                    using (ICryptoTransform encryptor = rijndael.CreateEncryptor(Sk, Sv))
                    {
                        using (MemoryStream msEncrypt = new MemoryStream())
                        {
                            using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                            {
                                byte[] toEncryptArray = new UTF8Encoding().GetBytes(value);
                                csEncrypt.Write(toEncryptArray, 0, toEncryptArray.Length);
                            }

                            // The bytes are read only after the CryptoStream block ends, because
                            // disposing it writes the final padded block; reading earlier would
                            // miss that block.
                            result = Convert.ToBase64String(msEncrypt.ToArray());
                        }
                    }
                }
            }
            catch (Exception)
            {
                // ignored
                result = value;
            }

            return result;
        }

        /// <summary>
        /// Reverses EncryptString: Base64-decodes, writes through the decryptor and reads UTF-8
        /// text; input that is not Base64 or fails unpadding throws inside the try and comes back
        /// unchanged.
        /// </summary>
        public static string DecryptString(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            string result;

            try
            {
                using (var rijndael = new AesCryptoServiceProvider())
                {
                    using (ICryptoTransform decryptor = rijndael.CreateDecryptor(Sk, Sv))
                    {
                        using (MemoryStream msDecrypt = new MemoryStream())
                        {
                            using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Write))
                            {
                                byte[] toDecryptArray = Convert.FromBase64String(value);
                                csDecrypt.Write(toDecryptArray, 0, toDecryptArray.Length);
                            }

                            // As in EncryptString, the plaintext is read only after the
                            // CryptoStream is disposed, so the last block has been decrypted and
                            // unpadded.
                            result = new UTF8Encoding().GetString(msDecrypt.ToArray());
                        }
                    }
                }
            }
            catch (Exception)
            {
                // ignored
                result = value;
            }

            return result;
        }
    }
}
