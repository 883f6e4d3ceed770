using System;
using System.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;

namespace DalroFen.Utils.Crypt
{
    /// <summary>
    /// Class to decrypt a specific XML file.
    /// Inherits the DecryptorBase class.
    /// </summary>
    public class XmlDecryptor : DecryptorBase<XmlDocument>
    {
        public XmlDecryptor(EncryptionAlgorithm algId)
            : base(algId)
        {
        }

        /// <summary>
        /// Implements the decryption method for an XmlDocument.
        /// </summary>
        /// <param name="encryptedData">An XML file with encrypted data.</param>
        /// <param name="bytesKey">Encryption key.</param>
        /// <param name="initVec">Initialization vector for encryption algorithms.</param>
        /// <returns>A decrypted XML file.</returns>
        public override XmlDocument Decrypt(XmlDocument encryptedData, byte[] bytesKey,
                                            byte[] initVec)
        {
            // The cipher key comes from the arguments, not from any key information inside the
            // XML.
            SymmetricAlgorithm symAlg = transformer.CreateAlgorithm(bytesKey, initVec);

            // The root element itself must be the EncryptedData element, so the whole document is
            // expected to be one encrypted block.
            XmlElement encryptedElement = encryptedData.DocumentElement;
            if (encryptedElement == null)
            {
                throw new XmlException("The EncryptedData element was not found.");
            }

            EncryptedData edElement = new EncryptedData();
            edElement.LoadXml(encryptedElement);

            EncryptedXml exml = new EncryptedXml();

            byte[] rgbOutput = exml.DecryptData(edElement, symAlg);

            // Replace encrypted data
            string strInnerXml = string.Empty;
            // On runtimes whose version does not start with "4.", the markup before
            // "<EncryptedData" is saved and put back in front of the decrypted content. If that
            // marker is absent, IndexOf returns -1 and Substring throws.
            string strVersion = Environment.Version.ToString();
            if (!strVersion.StartsWith("4."))
            {
                strInnerXml = encryptedData.InnerXml.Substring(0,
                                                               encryptedData.InnerXml.
                                                                   IndexOf("<EncryptedData")
                    );
            }

            // ReplaceData swaps the encrypted element for the decrypted bytes in place. The input
            // document is changed and returned, not copied.
            exml.ReplaceData(encryptedElement, rgbOutput);

            if (!String.IsNullOrEmpty(strInnerXml))
                encryptedData.LoadXml(strInnerXml + encryptedData.InnerXml);

            return encryptedData;
        }
    }
}
