/*
 * Loads and saves an XDocument that may be stored encrypted on disk. Load reads the file as text.
 * If the text begins with the protection header, Load strips the header, takes the next 16
 * characters as the IV and decrypts the rest with Rijndael. It first tries the key held in
 * CPRegistry.MekKey and, if that throws, a key built from MekRegUtils.mekRegRead(). Text without
 * the header is parsed as plain XML. Save always encrypts with the CPRegistry.MekKey key and a new
 * IV, which is the layout that Load's first attempt reads.
 */
using System.Security.Permissions;
using System.Text;
using DalroFen.Utils.Log;
using DalroFen.Utils.MEK;
using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace DalroFen.Utils.Crypt
{
    /// <summary>
    /// Demands that callers carry a strong-name identity with this public key.
    /// </summary>
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "0024000004800000940000000602000000240000525341310004000001000100f1a31c234dc5c923d80928ad08dedad0abeb71b618b40cac72ba0f2f74f9df468984f8d5d55a3464e97fb395fb2b5a30ad938eab70b6322ed8a0085d328229e27faf921ff820306870e94b73ed7343d0ca43bece4d76c72c55f1ae4375e75e7fe7e191e494f3010aae8a757f382a4a2c70ec6687bd4566e6dab440905dc638d4")]
    public class SecureXDocument : XDocument
    {
        /// <summary>
        /// One character per byte for every byte value (Windows-1252, the ANSI code page the
        /// files were written with); Encoding.Default is UTF-8 on Mono and would mangle the bytes.
        /// </summary>
        private static readonly Encoding CipherEncoding = Encoding.GetEncoding(1252);

        #region Static Helper Functions
        public  static SecureXDocument Load(string filename)
        {
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "SecureXDocument", "Trying to read file->" + filename);
            String contents = System.IO.File.ReadAllText(filename);
            MemoryStream mstream=null;
            


            // The header check is ordinal and applies only at the very start of the file, so any
            // leading character sends the file down the plain-XML path.
            if (contents.StartsWith("^^Protected by DalroFen^^"))
            {
                bool isFailed = false;
                byte[] iVector = null;
                
                try
                {
                    // The first Remove drops the leading "^^", and the second drops up to and
                    // including the next "^^", which closes the header.
                    contents = contents.Remove(0, 2);
                    contents = contents.Remove(0, contents.IndexOf("^^") + 2);
                    // The IV and ciphertext are taken with CipherEncoding, so they must be
                    // written with the same encoding Save uses.
                    iVector = CipherEncoding.GetBytes(contents.Substring(0, 16));
                    // What remains after the header and the 16 IV characters is the ciphertext.
                    contents = contents.Remove(0, 16);
                    
                }
                catch (Exception e)
                {
                    // The exception is logged, and the caller only gets a generic exception that
                    // names the file.
                    FileLog.WriteDebug(DebugLocation.CommonLibraries, "SecureXDocument", "e->" + e);
                    throw new Exception("Unable to decrypt " + filename);
                }


                try
                {
                    
                    FileLog.WriteDebug(DebugLocation.CommonLibraries, "SecureXDocument", "Trying to read file as 1.8.0 way");
                    Decryptor  decryptor = new Decryptor(EncryptionAlgorithm.Rijndael);

                    // The decrypted registry string carries the Base64 key after its first '^'. If
                    // there is no '^', IndexOf returns -1, the offset becomes 0, and the whole
                    // string is decoded.
                    var mekKeyStr = EncryptDecryptMekCng.DecryptStringAESCng(CPRegistry.MekKey);
                    
                    var mekKey = Convert.FromBase64String(mekKeyStr.Substring(mekKeyStr.IndexOf('^')+1));

                    byte[] value = decryptor.Decrypt(CipherEncoding.GetBytes(contents), mekKey, iVector);

                    mstream = new MemoryStream(value);
                }
                catch (Exception e)
                {
                    FileLog.WriteDebug(DebugLocation.CommonLibraries, "SecureXDocument", "e->" + e);
                    // Any failure in the first attempt, whether from the registry, the Base64 or
                    // decryption, falls through to the second key source instead of ending the
                    // load.
                    isFailed=true;
                }

                if (isFailed)
                {
                    try
                    {
                        FileLog.WriteDebug(DebugLocation.CommonLibraries, "SecureXDocument", "Read file as 1.8.0 way is fail, trying to read as 1.7.2 way");

                        FileLog.WriteDebug(DebugLocation.CommonLibraries, "Read as 1.7.* format");
                        Decryptor decryptor = new Decryptor(EncryptionAlgorithm.Rijndael);

                        // The second key is the Base64-decoded registry value turned into
                        // characters and cut to the first 32, which gives 32 bytes. A value
                        // shorter than 32 characters makes Substring throw, and the load ends with
                        // "Unable to decrypt".
                        byte[] key = CipherEncoding.GetBytes(CipherEncoding.GetString(Convert.FromBase64String(MekRegUtils.mekRegRead()[0])).Substring(0, 32));

                        byte[] value =  decryptor.Decrypt(CipherEncoding.GetBytes(contents), key, iVector);

                        mstream = new MemoryStream(value);

                    }
                    catch (Exception e)
                    {
                        FileLog.WriteDebug(DebugLocation.CommonLibraries, "SecureXDocument", "e->" + e);
                        throw new Exception("Unable to decrypt " + filename);
                    }
                }
            }
            else
            {
                // An unprotected file is turned back into bytes so that XmlDocument can read it
                // from the same stream as decrypted data.
                mstream = new MemoryStream(Encoding.Default.GetBytes(contents));
            }

            var document = new XmlDocument();
            // With no resolver, XmlDocument does not fetch external DTDs or entities that the
            // document references.
            document.XmlResolver = null;
            document.Load(mstream);

            var secureDocument = new SecureXDocument();
            // Copying through the writer fills the new SecureXDocument. Disposing the writer at
            // the end of the using block completes the copy before the document is returned.
            using (XmlWriter writer = secureDocument.CreateWriter())
            {
                document.WriteTo(writer);
            }
            
            return secureDocument;

            
        }
        #endregion

        /// <summary>
        /// Writes the header, then the IV, then the ciphertext, all as CipherEncoding characters,
        /// so Load can split them back apart.
        /// </summary>
        public void Save(string filename)
        {
            // XDocument.ToString omits any XML declaration, so only the element tree is encrypted.
            var dataToEncrypt = Encoding.UTF8.GetBytes(this.ToString());
            var keyStr = EncryptDecryptMekCng.DecryptStringAESCng(CPRegistry.MekKey);
            var key = Convert.FromBase64String(keyStr.Substring(keyStr.IndexOf('^')+1));
            Encryptor enc = new Encryptor(EncryptionAlgorithm.Rijndael);
            // A fresh IV is made on every save. Load reads exactly 16 characters back as the IV,
            // so this IV has to be 16 bytes for the two to agree.
            var iv = enc.GetAnIV();
            var data = enc.Encrypt(dataToEncrypt, key, iv);
            String output = "^^Protected by DalroFen^^" + CipherEncoding.GetString(iv) + CipherEncoding.GetString(data);
            // Header, IV and ciphertext are written in the order Load strips them.
            System.IO.File.WriteAllText(filename, output);

           
        }
    }
}
