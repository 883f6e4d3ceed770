/*
 * Encrypts a byte array with a symmetric transform that an EncryptTransformer builds from a
 * caller-supplied key and IV. The data is written through a CryptoStream into a memory buffer, and
 * the ciphertext is returned. EncryptorBase creates the transformer once per instance from the
 * algorithm id and exposes the key read back from it after each call. Encryptor supplies the
 * byte-array Encrypt and a helper that makes a random AES IV.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace DalroFen.Utils.Crypt
{
    /// <summary>
    /// Base class for encryption algorithms.
    /// Inherited by Encryptor.
    /// Has an EncryptTransformer member.
    /// </summary>
    /// <typeparam name="T">Type of input.</typeparam>
    public abstract class EncryptorBase<T>
    {
        protected byte[] encKey;
        protected byte[] initVec;
        protected EncryptTransformer transformer;
        public abstract T Encrypt(T data, byte[] bytesKey, byte[] initVec);

        public EncryptorBase(EncryptionAlgorithm algId)
        {
            transformer = new EncryptTransformer(algId);
        }

        /// <summary>
        /// Encrypt's initVec parameter hides this field, so Encrypt never changes what IV returns.
        /// </summary>
        public byte[] IV
        {
            get { return initVec; }
            set { initVec = value; }
        }

        public byte[] Key
        {
            get { return encKey; }
        }
    }

    /// <summary>
    /// Implements encryption method for a byte array.
    /// Inherits the EncryptorBase class.
    /// </summary>
    public class Encryptor : EncryptorBase<byte[]>
    {
        public Encryptor(EncryptionAlgorithm algId)
            : base(algId)
        {
        }

        /// <summary>
        /// Methods required by all encryption algorithms.
        /// </summary>
        /// <param name="data">The data to be encrypted.</param>
        /// <param name="bytesKey">Encryption key.</param>
        /// <returns></returns>
        public override byte[] Encrypt(byte[] data, byte[] bytesKey, byte[] initVec)
        {
            // Both key and IV must be non-null; a null data array instead fails inside the try
            // below and reaches the caller as a plain Exception carrying only the original message
            // text.
            if (bytesKey == null)
            {
                throw new ArgumentNullException("bytesKey");
            }
            if (initVec == null)
            {
                throw new ArgumentNullException("initVec");
            }

            MemoryStream encStream = new MemoryStream();

            this.transformer.IV = initVec;
            ICryptoTransform encTransform =
                this.transformer.GetCryptoServiceProvider(bytesKey, initVec);

            CryptoStream encCrypto = new CryptoStream(encStream, encTransform,
                                                      CryptoStreamMode.Write);

            try
            {
                encCrypto.Write(data, 0, data.Length);
            }
            catch (Exception e)
            {
                throw new Exception(
                    "Error while writing encrypted data to the stream: \n" +
                    e.Message
                    );
            }
            encKey = transformer.Key;
            // FlushFinalBlock writes the last padded block, and without it the returned array
            // would lack its tail; MemoryStream.ToArray still works after Close.
            encCrypto.FlushFinalBlock();
            encCrypto.Close();
            return encStream.ToArray();
        }

        /// <summary>
        /// Returns a fresh random 16-byte IV, the AES block size.
        /// </summary>
        public byte[] GetAnIV()
        {
            AesCryptoServiceProvider aes = new AesCryptoServiceProvider();
            aes.GenerateIV();
            return aes.IV;
        }
    }
}
