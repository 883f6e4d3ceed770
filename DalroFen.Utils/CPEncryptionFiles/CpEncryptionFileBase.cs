/*
 * Holds a value of type T that is kept encrypted in a file. Subclasses supply the path, the
 * password, the conversion of T to bytes, and the conversion of Deserialize's bytes back to T.
 * Data loads through GetObject on first read and caches the result. Setting Data changes only
 * memory until Serialize writes it. Both directions use Rijndael with EncryptPassword's bytes as
 * key and IV, so a file can be read back only under the same password.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using DalroFen.Utils.Crypt;
using DalroFen.Utils.Extension;
using DalroFen.Utils.Log;

namespace DalroFen.Utils.CPEncryptionFiles
{
    public abstract class CpEncryptionFileBase<T>
    {
        /// <summary>
        /// Null means not loaded yet.
        /// </summary>
        private T _t;
        protected abstract String FilePath { get; }
        protected abstract String EncryptPassword { get; }

        protected abstract Byte[] GetDataToSerialize();

        protected abstract T GetObject();

        public T Data
        {
            get
            {
                // A non-null result such as an empty string is cached too, so the file is read
                // once unless Data is set back to null.
                if (_t == null)
                {
                    _t = GetObject();
                }
                return _t;
            }
            set { _t = value; }
        }

        public virtual void Serialize()
        {
            // FileMode.Create creates or truncates the file before encryption runs, so if Encrypt
            // throws, the file is left empty.
            var fs = new FileStream(FilePath, FileMode.Create);
            //Setting Encryptor
            var encryptor = new Encryptor(EncryptionAlgorithm.Rijndael);
            try
            {
                byte[] encryptedData = encryptor.Encrypt(GetDataToSerialize(), //The data to be encrypted.  
                                                         EncryptPassword.ToByteArray(), //The secret key used in encryption. Prefer it to be 128,192 or 256 bit
                                                         EncryptPassword.ToByteArray()); //The value for Initialization Vector. It can be any 16 byte string.
                fs.Write(encryptedData, 0, encryptedData.Length);
            }
            catch (SerializationException exp)
            {
                // Only SerializationException is logged and swallowed. Any other exception
                // propagates after finally closes the stream.
                FileLog.WriteDebug(DebugLocation.CommonLibraries, exp.ToString());
            }
            finally
            {
                fs.Close();
            }
        }

        public virtual Byte[] Deserialize()
        {
            Byte[] encryptedData;

            // OpenOrCreate makes an empty file when none exists, and that leads to the null return
            // below. FileShare.ReadWrite lets other handles keep the file open while it is read.
            FileStream fs = new FileStream(FilePath, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite);
            try
            {
                var length = (int)fs.Length;
                encryptedData = new Byte[length];
                int count;
                int sum = 0;

                // Read can return fewer bytes than requested, so the loop runs until the buffer is
                // full or Read returns 0.
                while ((count = fs.Read(encryptedData, sum, length - sum)) > 0)
                {
                    sum += count;
                }
            }
            finally
            {
                fs.Close();
            }
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "CipherSerialization", "FilePath: " + FilePath);
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "CipherSerialization", "encryptedData.Length: " + encryptedData.Length);

            // An empty file returns null without decrypting.
            if (encryptedData.Length > 0)
            {
                //Setting Decryptor  
                var decryptor = new Decryptor(EncryptionAlgorithm.Rijndael);
                return decryptor.Decrypt(encryptedData,//The encrypted bytes.
                                         EncryptPassword.ToByteArray(),//The secret key used in decryption. 
                                         EncryptPassword.ToByteArray());//The value for Initialization Vector. It should match the one used for encryption.
            }

            return null;
        }

    }
}
