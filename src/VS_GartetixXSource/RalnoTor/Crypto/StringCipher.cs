using System;
using System.Security.Cryptography;
using System.Text;

namespace Gartetix.GartetixX.Crypto
{
    public static class StringCipher
    {
        #region Constanten

        private const int _saltSize = 16;
        private const int _ivSize = 16;
        private const int _keySize = 32;
        private const int _iterations = 10000;

        #endregion

        /// <summary>Base64 Text: Salt, IV, dann der AES Ciphertext; Schluessel per PBKDF2 aus der Passphrase.</summary>
        public static string Decrypt(string aCipherText, string aPassPhrase)
        {
            var lCipherBytes = Convert.FromBase64String(aCipherText);
            var lSalt = new byte[_saltSize];
            var lIV = new byte[_ivSize];
            Buffer.BlockCopy(lCipherBytes, 0, lSalt, 0, _saltSize);
            Buffer.BlockCopy(lCipherBytes, _saltSize, lIV, 0, _ivSize);

            using (var lKey = new Rfc2898DeriveBytes(aPassPhrase, lSalt, _iterations))
            using (var lAes = Aes.Create())
            using (var lDecryptor = lAes.CreateDecryptor(lKey.GetBytes(_keySize), lIV))
            {
                var lPlainBytes = lDecryptor.TransformFinalBlock(lCipherBytes, _saltSize + _ivSize, lCipherBytes.Length - _saltSize - _ivSize);
                return Encoding.UTF8.GetString(lPlainBytes);
            }
        }
    }

    public static class CryptoTools
    {
        /// <summary>
        /// Die Passphrase der Lizenzdateien gehoert dem Hersteller und ist nicht Teil dieser Quellen:
        /// ohne sie wird jede Lizenzdatei abgelehnt.
        /// </summary>
        public static string GetLicencePassPhrase()
        {
            throw new NotSupportedException("The licence pass phrase is not part of these sources: licence files cannot be decrypted.");
        }
    }
}
