using System;
using System.IO;
using System.Security.Cryptography;
using Agilent.SA.LicenseHandler;

namespace Agilent.ModularInstruments.TRxModule.Security.SecureStorage
{
    /// <summary>
    /// Static wrapper class for Symmetric encryption using Advanced Encryption Standard (AES)
    /// </summary>
    internal static class Encryption
    {
        /// <summary>
        /// Size of MD5 checksum
        /// </summary>
        private const int mc_MD5ChecksumSize = 16;

        /// <summary>
        /// One provider is shared by every method, and EncryptString and DecryptString overwrite
        /// its Key, so KeySize reports whichever key was set last.
        /// </summary>
        private static AesCryptoServiceProvider m_AesCrypto;

        public static int KeySize
        {
            get { return m_AesCrypto.Key.Length; }
        }

        /// <summary>
        /// The IV is fixed once, at type load, from the first IV-length bytes (16 for AES) of
        /// Key1_BR, so every encrypt and decrypt uses the same IV. If Key1_BR were shorter,
        /// Array.Copy would throw and the type could not initialize.
        /// </summary>
        static Encryption()
        {         

            m_AesCrypto = new AesCryptoServiceProvider();

            var xorValue = new byte[m_AesCrypto.IV.Length];
            Array.Copy(MangledKeyConstants.Key1_BR, xorValue, xorValue.Length);
            m_AesCrypto.IV = xorValue;
        }

        /// <summary>
        /// Generates an encryption key using AES RNG
        /// </summary>
        /// <returns>Random key</returns>
        public static byte[] GenerateKey()
        {
            // This replaces the provider's current Key with a random one, 32 bytes at the default
            // 256-bit key size.
            m_AesCrypto.GenerateKey();
            return m_AesCrypto.Key;
        }

        /// <summary>
        /// Encrypts a given bytestream with the given key
        /// </summary>
        public static byte[] Encrypt(byte[] source, byte[] key)
        {
            // Passing the key here leaves the provider's stored Key unchanged, unlike
            // EncryptString.
            ICryptoTransform encryptor = m_AesCrypto.CreateEncryptor(key, m_AesCrypto.IV);
            byte[] target;
            using (MemoryStream msEncrypt = new MemoryStream())
            {
                using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                {
                    csEncrypt.Write(source, 0, source.Length);
                    // Closing writes the final padded block. Without it ToArray would miss that
                    // block. For example, 20 input bytes become 32 output bytes, and 16 input
                    // bytes also become 32.
                    csEncrypt.Close();
                }
                target = msEncrypt.ToArray();
            }
            return target;
        }

        /// <summary>
        /// Decrypts a given bytes stream with the given key
        /// </summary>
        public static byte[] Decrypt(byte[] source, byte[] key)
        {
            ICryptoTransform decryptor = m_AesCrypto.CreateDecryptor(key, m_AesCrypto.IV);
            // With block padding the plaintext is never longer than the ciphertext, so
            // source.Length is enough room. The array is trimmed to the bytes actually read.
            byte[] target = new byte[source.Length];
            int length = 0, read;
            using (MemoryStream msDecrypt = new MemoryStream(source))
            {
                using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                {
                    // Read may return fewer bytes than requested, so keep reading until it returns
                    // 0.
                    while ((read = csDecrypt.Read(target, length, source.Length - length)) > 0)
                    {
                        length += read;
                    }
                    csDecrypt.Close();
                }
            }
            Array.Resize(ref target, length);
            return target;
        }

        /// <summary>
        /// Encrypts an ASCII string using the given key.
        /// </summary>
        /// <param name="plainText">ASCII string to encrypt</param>
        /// <param name="key">Key to use for encryption</param>
        /// <returns>Cipher Text</returns>
        public static byte[] EncryptString(String plainText, byte[] key)
        {
            // An empty string is rejected like null, and both raise ArgumentNullException.
            if (plainText == null || plainText.Length <= 0)
            {
                throw new ArgumentNullException("plainText");
            }
            if (key == null || key.Length <= 0)
            {
                throw new ArgumentNullException("Key");
            }

            byte[] encrypted;

            // The key must be 16, 24 or 32 bytes, or setting it throws. It also becomes the key
            // KeySize reports.
            m_AesCrypto.Key = key;

            ICryptoTransform encryptor = m_AesCrypto.CreateEncryptor(m_AesCrypto.Key, m_AesCrypto.IV);
            using (MemoryStream msEncrypt = new MemoryStream())
            {
                using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                {
                    using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                    {
                        swEncrypt.Write(plainText);
                    }
                    // This runs after the writer is disposed, which closed the CryptoStream and
                    // flushed the final block into msEncrypt. ToArray still works on a closed
                    // MemoryStream.
                    encrypted = msEncrypt.ToArray();
                }
            }
            return encrypted;
        }

        /// <summary>
        /// Decrypts an ASCII string using the given key 
        /// </summary>
        /// <param name="encryptedText">Encrypted text</param>
        /// <param name="key">Key to use for decryption</param>
        /// <returns>Plaintext</returns>
        public static String DecryptString(byte[] encryptedText, byte[] key)
        {
            if (encryptedText == null || encryptedText.Length <= 0)
            {
                throw new ArgumentNullException("cipherText");
            }
            if (key == null || key.Length <= 0)
            {
                throw new ArgumentNullException("Key");
            }

            String plaintext = null;

            m_AesCrypto.Key = key;

            ICryptoTransform decryptor = m_AesCrypto.CreateDecryptor(m_AesCrypto.Key, m_AesCrypto.IV);
            using (MemoryStream msDecrypt = new MemoryStream(encryptedText))
            {
                using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                {
                    // The reader's default UTF-8 decoding matches the writer's default encoding in
                    // EncryptString.
                    using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                    {
                        plaintext = srDecrypt.ReadToEnd();
                    }
                }
            }
            return plaintext;
        }


        /// <summary>
        /// Size of checksum
        /// </summary>
        public static int ChecksumSize
        {
            get { return mc_MD5ChecksumSize; }
        }


        /// <summary>
        /// Embed a MD5 checksum into a byte stream.
        /// </summary>
        /// <param name="source">Source bytestream</param>
        /// <returns>Bytestream with embedded checksum</returns>
        public static byte[] EmbedChecksum(byte[] source)
        {
            byte[] checksum = ComputeChecksum(source);

            // Layout is the source bytes followed by the 16-byte MD5. For example, a 48-byte
            // source gives 64 bytes.
            byte[] chksumSource = new byte[source.Length + checksum.Length];
            Array.Copy(source, chksumSource, source.Length);
            Array.Copy(checksum, 0, chksumSource, source.Length, checksum.Length);

            return chksumSource;
        }

        /// <summary>
        /// Verifies the shipped MD5 checksum of a bytestream against the bytestream itself
        /// </summary>
        /// <param name="bytestream">Bytestream with embedded checksum</param>
        /// <returns>True if checksum is valid</returns>
        public static bool VerifyChecksum(byte[] bytestream)
        {
            bool valid = true;

            // The last ChecksumSize bytes are taken as the checksum. Input shorter than 16 bytes
            // gives a negative array size and throws OverflowException.
            byte[] encrypt = new byte[bytestream.Length - ChecksumSize];
            Array.Copy(bytestream, encrypt, encrypt.Length);

            byte[] shippedChksum = new byte[ChecksumSize];
            Array.Copy(bytestream, encrypt.Length, shippedChksum, 0, ChecksumSize);

            // Generate a checksum of the encrypted bytestream
            byte[] computedChksum = ComputeChecksum(encrypt);
            // MD5 always yields 16 bytes, so this only differs if ChecksumSize is changed.
            if (shippedChksum.Length != computedChksum.Length)
            {
                return false;
            }
            for (int i = 0; i < shippedChksum.Length; i++)
            {
                if (shippedChksum[i] != computedChksum[i])
                {
                    valid = false;
                    break;
                }
            }

            return valid;
        }

        
        /// <summary>
        /// Computes an md5 checksum on the given source
        /// </summary>
        /// <param name="source">Source stream</param>
        /// <returns>Computed checksum</returns>
        private static byte[] ComputeChecksum(byte[] source)
        {
            MD5 md5 = MD5.Create();
            byte[] hash = md5.ComputeHash(source);
            return hash;
        }
    }
}
