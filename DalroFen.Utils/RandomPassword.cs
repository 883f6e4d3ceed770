/*
 * Builds random strings over 62 letters and digits from cryptographic random bytes, one byte per
 * character.
 */
using System.Security.Cryptography;
using System.Text;

namespace DalroFen.Utils
{
    /// <summary>
    /// Random printable strings, e.g. an initialization vector of 16 characters.
    /// </summary>
    public class RandomPassword
    {
        private const string Characters = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

        public static string Generate(int length)
        {
            // A length of 0 yields an empty string.
            var bytes = new byte[length];
            using (var random = new RNGCryptoServiceProvider())
            {
                random.GetBytes(bytes);
            }
            var password = new StringBuilder(length);
            foreach (var b in bytes)
            {
                // Each byte picks a character by remainder: byte 200 gives 200 % 62 = 14, the
                // letter o.
                password.Append(Characters[b % Characters.Length]);
            }
            return password.ToString();
        }
    }
}
