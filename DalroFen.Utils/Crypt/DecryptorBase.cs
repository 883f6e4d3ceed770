using System;
using System.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
namespace DalroFen.Utils.Crypt
{
    /// <summary>
    /// Base class for the decryptor.
    /// Has a DecryptTransformer member.
    /// Two decryption methods are supported - XmlDocument and MS Office (stream based).
    /// </summary>
    /// <typeparam name="T">Type of the decrypted data.</typeparam>
    public abstract class DecryptorBase<T>
    {
        private byte[] initVec;
        protected DecryptTransformer transformer;
        /// <summary>
        /// Key and IV are passed on every call rather than held by the instance.
        /// </summary>
        public abstract T Decrypt(T encryptedData, byte[] bytesKey, byte[] initVec);

        /// <summary>
        /// The transformer is built once for the algorithm, and subclasses create their cipher from
        /// it on each call.
        /// </summary>
        public DecryptorBase(EncryptionAlgorithm algId)
        {
            transformer = new DecryptTransformer(algId);
        }

        private byte[] IV
        {
            set { initVec = value; }
        }
    }
}
