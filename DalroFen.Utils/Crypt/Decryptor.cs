/*
 * Decrypts a byte array with the transform from the base class's transformer. It writes the
 * ciphertext through a CryptoStream into a memory buffer and returns the plaintext bytes. Any
 * failure while writing becomes a CPDecryptionException.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.IO;

namespace DalroFen.Utils.Crypt
{
    /// <summary>
    /// Decryptor is subclass of DecryptorBase. Its data type is byte[]
    /// </summary>
    public class Decryptor : DecryptorBase<byte[]>
    { 
        public Decryptor(EncryptionAlgorithm algId)
            : base(algId)
        {
        }
        /// <summary>
        /// Decrypt is implemented with crypto transform streams.
        /// </summary>
        /// <param name="encryptedData">encrypted data for decryption</param>
        public override byte[] Decrypt(byte[] encryptedData, byte[] bytesKey, byte[] initVec)
        {
            // Key and IV are checked before any stream is built. A null encryptedData is not
            // checked here; it fails at encryptedData.Length inside the try and is wrapped like
            // other failures.
            if (bytesKey == null)
            {
                throw (new ArgumentNullException("bytesKey"));
            }

            if (initVec == null)
            {
                throw (new ArgumentNullException("initVec"));
            }
            MemoryStream messageBytesStream = new MemoryStream();
            
            transformer.IV = initVec;
            var transform = transformer.GetCryptoServiceProvider(bytesKey, initVec);
            var cryptStream = new CryptoStream(messageBytesStream, transform, CryptoStreamMode.Write);
            try
            {
                cryptStream.Write(encryptedData, 0, encryptedData.Length);
                // Without FlushFinalBlock, the last block and its padding would not reach the
                // buffer.
                cryptStream.FlushFinalBlock();                
            }
            catch (Exception ex)
            {
                throw new CPDecryptionException(ex.Message);
            }            
            cryptStream.Close();
            return messageBytesStream.ToArray();
        }                
    }
}
