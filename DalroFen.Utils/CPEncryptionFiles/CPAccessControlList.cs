/*
 * Stores one string as an encrypted file at Config\acls.cpf under the install directory, turning
 * it into bytes for the base class to write and back into a string when read.
 */
using DalroFen.Utils.Extension;
namespace DalroFen.Utils.CPEncryptionFiles
{
    public class CPAccessControlList : CpEncryptionFileBase<string>
    {
        protected override string FilePath
        {
            get { return CPRegistry.InstalledDirPath + "Config\\acls.cpf"; }
        }

        protected override string EncryptPassword
        {
            get { return "PLACEHOLDER_PASS"; }
        }

        protected override byte[] GetDataToSerialize()
        {
            return Data.ToByteArray();
        }

        protected override string GetObject()
        {
            var dataBytes = Deserialize();
            
            // A null result from Deserialize becomes an empty string instead of null.
            return dataBytes == null ? string.Empty : dataBytes.ToDefaultEncodingString();
        }
    }
}
