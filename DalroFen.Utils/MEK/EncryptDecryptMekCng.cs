namespace DalroFen.Utils.MEK
{
    using System;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using global::Security.Cryptography;

    /// <summary>
    /// Encrypts the master key text kept in the registry. The text is encrypted with AES (CNG)
    /// under a fresh key and IV, and that key and IV are protected for this machine with
    /// CipherProtectedData, so only this machine can read the value back.
    /// Stored form: Base64(protected key and IV) + "^" + Base64(ciphertext).
    /// </summary>
    public static class EncryptDecryptMekCng
    {
        public static string EncryptStringAESCng(string plainText)
        {
            using (var aes = new AesCngProvider())
            {
                aes.GenerateKey();
                aes.GenerateIV();
                byte[] data = Encoding.UTF8.GetBytes(plainText);
                byte[] encrypted;
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    encrypted = encryptor.TransformFinalBlock(data, 0, data.Length);
                }
                byte[] protectedKey = new CipherProtectedData(aes.Key.Concat(aes.IV).ToArray()).Protect();
                return Convert.ToBase64String(protectedKey) + "^" + Convert.ToBase64String(encrypted);
            }
        }

        public static string DecryptStringAESCng(string cipherText)
        {
            string[] parts = cipherText.Split('^');
            byte[] keyAndIv = new CipherProtectedData(Convert.FromBase64String(parts[0])).UnProtect();
            byte[] encrypted = Convert.FromBase64String(parts[1]);
            using (var aes = new AesCngProvider())
            using (ICryptoTransform decryptor = aes.CreateDecryptor(keyAndIv.Take(keyAndIv.Length - 16).ToArray(), keyAndIv.Skip(keyAndIv.Length - 16).ToArray()))
            {
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(encrypted, 0, encrypted.Length));
            }
        }
    }
}
