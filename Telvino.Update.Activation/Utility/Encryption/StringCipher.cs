using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Telvino.Update.Activation.Utility.Encryption
{
    /// <summary>
    /// Encrypts the activation file's content with a pass phrase. The text written is Base64 of
    /// salt (16 bytes), IV (16 bytes) and the AES-256-CBC cipher text; the key is derived from the
    /// pass phrase and salt with PBKDF2 (SHA-256). A blank pass phrase is refused, so nothing can be
    /// written or read without the configured key.
    /// </summary>
    public static class StringCipher
    {
        #region Variables
        private const int SaltSize = 16;
        private const int KeySize = 32;
        private const int Iterations = 100000;
        #endregion

        #region Public Methods
        public static string Encrypt(string plainText, string passPhrase)
        {
            byte[] salt = RandomNumberGenerator.GetBytes(SaltSize);

            using (Aes aes = CreateAes(passPhrase, salt))
            {
                aes.GenerateIV();
                byte[] cipherText = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV);

                using (var memoryStream = new MemoryStream())
                {
                    memoryStream.Write(salt);
                    memoryStream.Write(aes.IV);
                    memoryStream.Write(cipherText);
                    return Convert.ToBase64String(memoryStream.ToArray());
                }
            }
        }

        /// <summary>
        /// Throws when the text is not of this format or the pass phrase does not fit it.
        /// </summary>
        public static string Decrypt(string cipherText, string passPhrase)
        {
            byte[] bytes = Convert.FromBase64String(cipherText.Trim());
            int ivSize = 16;
            if (bytes.Length < SaltSize + ivSize + 16)
                throw new CryptographicException("The text is too short to be encrypted content.");

            using (Aes aes = CreateAes(passPhrase, bytes.AsSpan(0, SaltSize).ToArray()))
            {
                byte[] plainText = aes.DecryptCbc(bytes.AsSpan(SaltSize + ivSize), bytes.AsSpan(SaltSize, ivSize));
                return Encoding.UTF8.GetString(plainText);
            }
        }
        #endregion

        #region Private Methods
        private static Aes CreateAes(string passPhrase, byte[] salt)
        {
            if (string.IsNullOrWhiteSpace(passPhrase))
                throw new ArgumentException("A pass phrase is required.", nameof(passPhrase));

            Aes aes = Aes.Create();
            aes.Key = Rfc2898DeriveBytes.Pbkdf2(passPhrase, salt, Iterations, HashAlgorithmName.SHA256, KeySize);
            return aes;
        }
        #endregion
    }
}
