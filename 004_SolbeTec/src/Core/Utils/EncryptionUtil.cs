using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SolbeTec.Core.Utils
{
    /// <summary>
    /// Encrypts short secrets (stored passwords) with AES-256-CBC. The key comes from the salt
    /// through PBKDF2; a random IV leads the cipher text. Password gives Base64,
    /// WindowsSafeString gives hex digits only, safe in any file or registry value. None leaves
    /// the text as it is.
    /// </summary>
    public static class EncryptionUtil
    {
        private const int KeyIterations = 10000;

        private static byte[] MakeKey(string _salt)
        {
            byte[] saltBytes = Encoding.UTF8.GetBytes("SolbeTec.EncryptionUtil:" + (_salt ?? string.Empty));
            return Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(_salt ?? string.Empty), saltBytes, KeyIterations, HashAlgorithmName.SHA256, 32);
        }

        public static string Encrypt(string _plainText, eEncryptionApproach _approach, string _salt)
        {
            if (_plainText == null || _approach == eEncryptionApproach.None)
                return _plainText;

            using (Aes aes = Aes.Create())
            {
                aes.Key = MakeKey(_salt);
                aes.GenerateIV();
                byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(_plainText), aes.IV);
                byte[] all = new byte[aes.IV.Length + cipher.Length];
                Buffer.BlockCopy(aes.IV, 0, all, 0, aes.IV.Length);
                Buffer.BlockCopy(cipher, 0, all, aes.IV.Length, cipher.Length);
                return (_approach == eEncryptionApproach.WindowsSafeString) ? Convert.ToHexString(all) : Convert.ToBase64String(all);
            }
        }

        /// <summary>
        /// Throws FormatException when the text is not in the approach's form, CryptographicException
        /// when it is too short. With another salt it mostly throws CryptographicException (bad
        /// padding); else it returns garbage.
        /// </summary>
        public static string Decrypt(string _cipherText, eEncryptionApproach _approach, string _salt)
        {
            if (_cipherText == null || _approach == eEncryptionApproach.None)
                return _cipherText;

            byte[] all = (_approach == eEncryptionApproach.WindowsSafeString) ? Convert.FromHexString(_cipherText) : Convert.FromBase64String(_cipherText);
            using (Aes aes = Aes.Create())
            {
                if (all.Length <= 16)
                    throw new CryptographicException("Encrypted text is too short");
                aes.Key = MakeKey(_salt);
                byte[] iv = new byte[16];
                Buffer.BlockCopy(all, 0, iv, 0, 16);
                byte[] plain = aes.DecryptCbc(new ReadOnlySpan<byte>(all, 16, all.Length - 16), iv);
                return Encoding.UTF8.GetString(plain);
            }
        }
    }
}
