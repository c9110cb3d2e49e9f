/*
 * Encrypts and decrypts byte arrays with a password, using AES-256 in CBC mode. Encrypt hashes the
 * password with SHA-256 and puts four random bytes in front of the plaintext. AES_Encrypt then
 * derives the key and IV from the hash with Rfc2898DeriveBytes and runs a CryptoStream. Decrypt
 * reverses the same steps and strips the four bytes. The key and IV are derived from the password
 * alone, so the random prefix is what makes two encryptions of the same data differ. Every method
 * returns null instead of throwing when anything fails.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace ValnoZa.Encryption
{
    public class AES
    {
        /// <summary>
        /// Encrypt a byte array using AES
        /// </summary>
        public static byte[] Encrypt(byte[] plainText, byte[] passwordBytes)
        {
            byte[] encryptedBytes = null;

            try
            {
                // Hash the password with SHA256
                passwordBytes = SHA256.Create().ComputeHash(passwordBytes);

                byte[] saltBytes = new byte[4];
                System.Security.Cryptography.RandomNumberGenerator rng = System.Security.Cryptography.RNGCryptoServiceProvider.Create();
                rng.GetBytes(saltBytes);

                //concatenate salt + payload
                byte[] payloadWithSalt = new byte[saltBytes.Length + plainText.Length];

                Buffer.BlockCopy(saltBytes, 0, payloadWithSalt, 0, saltBytes.Length);
                Buffer.BlockCopy(plainText, 0, payloadWithSalt, saltBytes.Length, plainText.Length);

                encryptedBytes = AES_Encrypt(payloadWithSalt, passwordBytes);
            }
            catch (Exception)
            {
            }
            return encryptedBytes;
        }


        /// <summary>
        /// Decrypt a byte array that was encrypted with AES
        /// </summary>
        public static byte[] Decrypt(byte[] cipherText, byte[] passwordBytes)
        {
            byte[] decryptedBytes = null;

            try
            {
                // Hash the password with SHA256
                passwordBytes = SHA256.Create().ComputeHash(passwordBytes);

                byte[] payloadWithSalt = AES_Decrypt(cipherText, passwordBytes);

                if (payloadWithSalt != null)
                {
                    // Drops the four random bytes; a decrypted payload shorter than 4 bytes makes
                    // the array size negative, which throws, so null is returned.
                    decryptedBytes = new byte[payloadWithSalt.Length - 4];
                    Buffer.BlockCopy(payloadWithSalt, 4, decryptedBytes, 0, decryptedBytes.Length);
                }
            }
            catch (Exception)
            {
            }
            return decryptedBytes;
        }



        private static byte[] AES_Encrypt(byte[] plainText, byte[] passwordBytes)
        {
            byte[] encryptedBytes = null;

            try
            {
                // Must match the salt in AES_Decrypt byte for byte, or decryption derives a
                // different key.
                byte[] saltBytes = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };
                using (AesCryptoServiceProvider aes = new AesCryptoServiceProvider())
                { 
                    aes.KeySize = 256;
                    aes.BlockSize = 128;

                    // The key takes the first 32 derived bytes and the IV the next 16; AES_Decrypt
                    // uses the same order, and swapping the two calls in only one method would
                    // break decryption.
                    var key = new Rfc2898DeriveBytes(passwordBytes, saltBytes, 10);
                    aes.Key = key.GetBytes(aes.KeySize / 8);
                    aes.IV = key.GetBytes(aes.BlockSize / 8);

                    aes.Mode = System.Security.Cryptography.CipherMode.CBC;

                    using (MemoryStream ms = new MemoryStream())
                    {
                        using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), System.Security.Cryptography.CryptoStreamMode.Write))
                        {
                            cs.Write(plainText, 0, plainText.Length);
                            // Closing flushes the final padded block into ms; reading ms before
                            // this would miss that last block.
                            cs.Close();
                        }
                        encryptedBytes = ms.ToArray();
                    }
                }
            }
            catch (Exception)
            {
            }
            return encryptedBytes;
        }


        private static byte[] AES_Decrypt(byte[] cipherText, byte[] passwordBytes)
        {
            byte[] decryptedBytes = null;

            try
            {
                byte[] saltBytes = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };

                using (AesCryptoServiceProvider aes = new AesCryptoServiceProvider())
                {
                    aes.KeySize = 256;
                    aes.BlockSize = 128;

                    Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(passwordBytes, saltBytes, 10);
                    aes.Key = key.GetBytes(aes.KeySize / 8);
                    aes.IV = key.GetBytes(aes.BlockSize / 8);

                    aes.Mode = System.Security.Cryptography.CipherMode.CBC;

                    using (MemoryStream ms = new MemoryStream())
                    {
                        // The decryptor also works in write mode: ciphertext goes in, plaintext
                        // collects in ms. Padding is checked on Close, which is where a wrong
                        // password usually throws.
                        using (CryptoStream cs = new CryptoStream(ms, aes.CreateDecryptor(), System.Security.Cryptography.CryptoStreamMode.Write))
                        {
                            cs.Write(cipherText, 0, cipherText.Length);
                            cs.Close();
                        }
                        decryptedBytes = ms.ToArray();
                    }
                }
            }
            catch (Exception)
            {
            }
            return decryptedBytes;
        }

    }
}
