using System.Web;
using Microsoft.SharePoint;
using DalroFen.Utils;
using DalroFen.Utils.Crypt;
using DalroFen.Utils.Extension;
using DalroFen.Utils.Log;
using DalroFen.Utils.Resources;

namespace DalroFen
{
    public partial class EvraZo : IHttpModule
    {
        /// <summary>
        /// The bytes of a file in the site, decrypted when they hold protected patterns: a whole
        /// document is one pattern whose ciphertext is carried as default-encoded text; an InfoPath
        /// form holds one pattern per field, its ciphertext in Base64. Each pattern is decrypted
        /// with the key the KM gives for its key GUID. A key that cannot be had, or whose state is
        /// Destroyed or Deactivated, is refused: the result is then a single space, which the
        /// callers take as "nothing to send".
        /// </summary>
        private byte[] ReadTheFile(string siteUrl, string fileUrl)
        {
            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:ReadTheFile", "fileUrl = " + fileUrl);
            byte[] fileData;
            using (SPSite site = new SPSite(siteUrl))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    fileData = web.GetFile(fileUrl).OpenBinary();
                }
            }

            string fileContent = fileData.ToDefaultEncodingString();
            FileType fileType;
            IsFileProtected(fileContent, fileUrl, out fileType);
            if (!CPPattern.IsProtected(fileContent))
            {
                return fileData;
            }

            foreach (CPPattern pattern in CPPattern.GetPatterns(fileContent))
            {
                string keyString = GetEncryptionKeyString(pattern.KeyGuid);
                string[] keyParts = string.IsNullOrEmpty(keyString) ? new string[0] : keyString.Split('#');
                if (keyParts.Length != 2)
                {
                    KMLog.Write(SPResource.ProductName, Severity.One, "Failed to retrieve encryption key. Cannot decrypt the file\t Object: " + fileUrl);
                    return " ".ToByteArray();
                }
                if (keyParts[0] == KeyState.Destroyed.ToString() || keyParts[0] == KeyState.Deactivated.ToString())
                {
                    KMLog.Write(SPResource.ProductName, Severity.Two, "User: " + _currentLoginName + "\t Request: Denied (Read) to " + keyParts[0] + " data\t Object: " + fileUrl);
                    return " ".ToByteArray();
                }

                byte[] cipher = fileType == FileType.Infopath ? pattern.EncryptedString.ToBase64ByteArray() : pattern.EncryptedString.ToByteArray();
                byte[] plain = new Decryptor(Constants.CURRENT_ALGORITHM).Decrypt(cipher, keyParts[1].ToBase64ByteArray(), pattern.IV.ToByteArray());
                fileContent = fileContent.Replace(pattern.ToString(), plain.ToDefaultEncodingString());
            }
            return fileContent.ToByteArray();
        }
    }
}
