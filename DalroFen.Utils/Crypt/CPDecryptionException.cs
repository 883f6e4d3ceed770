using System;

namespace DalroFen.Utils.Crypt
{
    /// <summary>
    /// Thrown when encrypted data cannot be decrypted (wrong key or IV, or damaged data).
    /// </summary>
    public class CPDecryptionException : Exception
    {
        public CPDecryptionException(string message)
            : base(message)
        {
        }
    }
}
