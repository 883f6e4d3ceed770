/*
 * EncryptTransformer and DecryptTransformer fix the direction. Each builds a fresh cipher on every
 * call from the stored algorithm and returns its encryptor or decryptor.
 */
using System.Security.Cryptography;
using Security.Cryptography;

namespace DalroFen.Utils.Crypt
{
    /// <summary>
    /// Builds the cipher an EncryptionAlgorithm names, keyed with the caller's key and IV (CBC with
    /// PKCS7 padding, the ciphers' defaults). Only the algorithms the product uses are built.
    /// </summary>
    public abstract class CryptTransformer
    {
        private readonly EncryptionAlgorithm algorithmId;

        protected CryptTransformer(EncryptionAlgorithm algId)
        {
            algorithmId = algId;
        }

        public byte[] IV { get; set; }

        /// <summary>
        /// The key of the last cipher built.
        /// </summary>
        public byte[] Key { get; private set; }

        /// <summary>
        /// Each call builds a new cipher and overwrites Key.
        /// </summary>
        public abstract ICryptoTransform GetCryptoServiceProvider(byte[] bytesKey, byte[] initVec);

        /// <summary>
        /// The key must be a size the cipher accepts, such as 16, 24 or 32 bytes. The IV must be
        /// one block, 16 bytes for both ciphers at their default block size. Otherwise the setters
        /// throw CryptographicException.
        /// </summary>
        public SymmetricAlgorithm CreateAlgorithm(byte[] bytesKey, byte[] initVec)
        {
            SymmetricAlgorithm algorithm;
            switch (algorithmId)
            {
                case EncryptionAlgorithm.Rijndael:
                    algorithm = new RijndaelManaged();
                    break;
                case EncryptionAlgorithm.AES:
                    algorithm = new AesCngProvider();
                    break;
                default:
                    // Any other enum value fails here, before a key is set.
                    throw new CryptographicException("The algorithm " + algorithmId + " is not supported.");
            }
            algorithm.Key = bytesKey;
            algorithm.IV = initVec;
            // Key is read back from the cipher. When a setter above throws, Key is not assigned
            // and keeps the previous cipher's key.
            Key = algorithm.Key;
            return algorithm;
        }
    }

    public class EncryptTransformer : CryptTransformer
    {
        public EncryptTransformer(EncryptionAlgorithm algId)
            : base(algId)
        {
        }

        public override ICryptoTransform GetCryptoServiceProvider(byte[] bytesKey, byte[] initVec)
        {
            return CreateAlgorithm(bytesKey, initVec).CreateEncryptor();
        }
    }

    public class DecryptTransformer : CryptTransformer
    {
        public DecryptTransformer(EncryptionAlgorithm algId)
            : base(algId)
        {
        }

        public override ICryptoTransform GetCryptoServiceProvider(byte[] bytesKey, byte[] initVec)
        {
            return CreateAlgorithm(bytesKey, initVec).CreateDecryptor();
        }
    }
}
