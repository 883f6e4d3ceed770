using System.IO;
using System.Linq;
using System.Xml.Linq;
using DalroFen.Utils.Extension;

namespace DalroFen.Utils.CPEncryptionFiles
{
    /// <summary>
    /// The file extensions the Lens encrypts, '#'-separated, kept in an encrypted file under the
    /// install directory's Config folder; without that file, the extensions of Config\mediatypes.xml.
    /// </summary>
    public class CPSupportedFileType : CpEncryptionFileBase<string>
    {
        protected override string FilePath
        {
            get { return CPRegistry.InstalledDirPath + "Config\\supportedfiles.cpf"; }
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
            if (File.Exists(FilePath))
            {
                var dataBytes = Deserialize();
                return dataBytes == null ? string.Empty : dataBytes.ToDefaultEncodingString();
            }
            var mediaTypes = CPRegistry.InstalledDirPath + "Config\\mediatypes.xml";
            return !File.Exists(mediaTypes) ? string.Empty
                : string.Join("#", XDocument.Load(mediaTypes).Descendants("fileExtension").Select(e => e.Value).ToArray());
        }
    }
}
