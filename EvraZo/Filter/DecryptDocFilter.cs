using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DalroFen.Utils;
using DalroFen.Utils.Crypt;
using DalroFen.Utils.Extension;
using DalroFen.Utils.Log;
using DalroFen.Utils.Resources;
using DalroFen.Utils.SecureComm;
using DalroFen.Utils.XmlRepositories.Domains;

namespace EvraZo.Filter
{
    /// <summary>
    /// Filters FrontPage RPC replies (author.dll): the reply to "get document" is an HTML packet
    /// followed by the document's bytes; when the document lies in a library of the access list
    /// and holds a protected pattern, its bytes are replaced by the plaintext, decrypted with the
    /// pattern's key from the KM. Revoked and deactivated keys are refused (the reply is left as
    /// it is) and logged.
    /// </summary>
    public class DecryptDocFilter : ResponseFilterStream
    {
        private const string EndOfPacket = "</html>\n";
        private readonly string _loginName;
        private readonly List<AclDTO> _aclList;

        public DecryptDocFilter(Stream responseStream, string loginName, List<AclDTO> aclList)
            : base(responseStream)
        {
            _loginName = loginName;
            _aclList = aclList;
        }

        protected override byte[] Transform(byte[] content)
        {
            string reply = content.ToDefaultEncodingString();
            int endOfPacket = reply.IndexOf(EndOfPacket);
            if (!reply.Contains("method=get document") || endOfPacket < 0)
            {
                return content;
            }
            string packet = reply.Substring(0, endOfPacket + EndOfPacket.Length);
            string document = reply.Substring(packet.Length);
            string documentName = Regex.Match(packet, "document_name=([^\n<]*)").Groups[1].Value.Trim();
            FileLog.WriteDebug(DebugLocation.Lens, "DecryptDocFilter", "document_name = " + documentName);
            if (!CPPattern.IsProtected(document) ||
                !_aclList.Any(a => ("/" + documentName).StartsWith(a.ListRelativePath + "/")))
            {
                return content;
            }

            CPPattern pattern = new CPPattern(document);
            string keyString = new DalroFenClient(CPRegistry.KMServer, 5194).WriteTo(new CPMessage
            {
                Command = CPCommand.RequestDEK,
                Message = pattern.KeyGuid
            }.Serialize2String());
            string[] keyParts = string.IsNullOrEmpty(keyString) ? new string[0] : keyString.Split('#');
            if (keyParts.Length != 2)
            {
                KMLog.Write(SPResource.ProductName, Severity.One, "Failed to retrieve encryption key. Cannot decrypt the file\t Object: " + documentName);
                return content;
            }
            if (keyParts[0] == KeyState.Destroyed.ToString() || keyParts[0] == KeyState.Deactivated.ToString())
            {
                KMLog.Write(SPResource.ProductName, Severity.Two, "User: " + _loginName + "\t Request: Denied (Read) to " + keyParts[0] + " data\t Object: " + documentName);
                return content;
            }

            byte[] plain = new Decryptor(Constants.CURRENT_ALGORITHM).Decrypt(pattern.EncryptedString.ToByteArray(), keyParts[1].ToBase64ByteArray(), pattern.IV.ToByteArray());
            KMLog.Write(SPResource.ProductName, Severity.Informational, "User: " + _loginName + "\t Request: Download\t Object: " + documentName);
            return (packet + plain.ToDefaultEncodingString()).ToByteArray();
        }
    }
}
