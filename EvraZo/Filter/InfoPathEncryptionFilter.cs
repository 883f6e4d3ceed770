/*
 * Replaces an incoming request body with a rewritten copy: the first Read drains the wrapped
 * request stream, EncryptPostback rewrites it as UTF-8 text, and every Read then serves the result
 * from memory. The key, its GUID and its state are fixed at construction, and only an Expired
 * state costs a KM round-trip, once per body. The stream is read-only and forward-only: length,
 * position, seeking and writing throw NotSupportedException.
 */
using System;
using System.IO;
using System.Text;
using System.Web;
using DalroFen.Utils;
using DalroFen.Utils.Crypt;
using DalroFen.Utils.Extension;
using DalroFen.Utils.Log;
using DalroFen.Utils.Resources;
using DalroFen.Utils.SecureComm;
using Microsoft.SharePoint;

namespace EvraZo.Filter
{
    /// <summary>
    /// A request filter for InfoPath postbacks (postback.formserver.aspx) to a protected list:
    /// the body carries the form's changes as space-separated events of ';'-separated parts, and
    /// a value change (event type 0) ends with the field's new value, URL-encoded. Each such value
    /// is encrypted as the Lens encrypts InfoPath fields (empty, boolean and date values stay
    /// plain; the current key when its state is Active; for an Expired key the KM is asked once
    /// for the replacement) and written as "^^+Protected+by+DalroFen+^^guid^^iv^^value", the form
    /// EvraZo's postback response transform decrypts.
    /// </summary>
    public class InfoPathEncryptionFilter : Stream
    {
        /// <summary>
        /// The '+' signs are URL-encoded spaces, because the marker goes into the still-encoded
        /// body; values are checked after UrlDecode, so the check compares them with the marker's
        /// spaced form.
        /// </summary>
        private const string ProtectedMarker = "^^+Protected+by+DalroFen+^^";
        private readonly Stream _stream;
        private readonly byte[] _key;
        private readonly string _keyGuid;
        private readonly string _keyState;
        private readonly SPList _list;
        private readonly string _formFileName;
        private readonly string _loginName;
        /// <summary>
        /// Null until the first Read, then the whole rewritten body.
        /// </summary>
        private MemoryStream _body;

        public InfoPathEncryptionFilter(Stream requestStream, byte[] key, string keyGuid, string keyState, SPList list, string formFileName, string loginName)
        {
            _stream = requestStream;
            _key = key;
            _keyGuid = keyGuid;
            _keyState = keyState;
            _list = list;
            _formFileName = formFileName;
            _loginName = loginName;
        }

        private string EncryptPostback(string body)
        {
            // Any other state string, such as Destroyed or Deactivated, returns the body
            // unchanged, with no KM call and no log entry.
            if (_keyState != KeyState.Active.ToString() && _keyState != KeyState.Expired.ToString())
            {
                return body;
            }
            byte[] key = _key;
            string keyGuid = _keyGuid;
            // For an Expired key the KM's reply "guid#base64key" supplies the replacement key and
            // GUID. Any other reply is logged, and this body is then encrypted with the expired
            // key and its GUID.
            if (_keyState == KeyState.Expired.ToString())
            {
                string reply = new DalroFenClient(CPRegistry.KMServer, 5194).WriteTo(new CPMessage { Command = CPCommand.RequestNewDEK, Message = _keyGuid }.Serialize2String());
                string[] parts = string.IsNullOrEmpty(reply) ? new string[0] : reply.Split('#');
                if (parts.Length == 2)
                {
                    keyGuid = parts[0];
                    key = parts[1].ToBase64ByteArray();
                }
                else
                {
                    KMLog.Write(SPResource.ProductName, Severity.Three, string.Format(SPResource.RenewKeystates, _list.RootFolder.Url));
                }
            }

            Encryptor encryptor = new Encryptor(Constants.CURRENT_ALGORITHM);
            // One IV serves the whole body: every value encrypted in it shares the IV and carries
            // it beside its ciphertext.
            string iv = RandomPassword.Generate(16);
            string[] events = body.Split(' ');
            for (int i = 0; i < events.Length; i++)
            {
                // Example: "0;f1;Hello" splits into three parts of type "0", so "Hello" becomes
                // marker + guid + "^^" + iv + "^^" + the URL-encoded Base64 ciphertext. "1;f1;x"
                // (another event type) and "0;f1;true" (a boolean) stay as they are.
                string[] parts = events[i].Split(';');
                string value = HttpUtility.UrlDecode(parts[parts.Length - 1]);
                // A value that already begins with the marker is skipped, so a resent value is not
                // encrypted twice.
                if (parts.Length < 3 || parts[0] != "0" || string.IsNullOrEmpty(value) || value.StartsWith(ProtectedMarker.Replace('+', ' ')))
                {
                    continue;
                }
                bool isBool;
                DateTime date;
                if (bool.TryParse(value, out isBool) || DateTime.TryParse(value, out date))
                {
                    continue;
                }
                string encrypted = encryptor.Encrypt(value.ToUTF8ByteArray(), key, iv.ToByteArray()).ToBase64String();
                parts[parts.Length - 1] = ProtectedMarker + keyGuid + "^^" + iv + "^^" + HttpUtility.UrlEncode(encrypted);
                events[i] = string.Join(";", parts);
            }
            // Written for every body that gets this far, even when no value was encrypted.
            KMLog.Write(SPResource.ProductName, Severity.Five, "User: " + _loginName + "\t Request: Edit form\t Object: " + _list.ParentWeb.Url + "/" + _list.RootFolder.Url + "/" + _formFileName + "\t KeyGUID: " + keyGuid);
            string result = string.Join(" ", events);
            FileLog.WriteDebug(DebugLocation.Lens, "InfoPathEncryptionFilter", "postback = " + result);
            return result;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // The transform needs the complete text, so the whole request is buffered before the
            // first byte is returned. Later calls continue from _body's position and return 0 once
            // it is exhausted.
            if (_body == null)
            {
                MemoryStream original = new MemoryStream();
                _stream.CopyTo(original);
                _body = new MemoryStream(Encoding.UTF8.GetBytes(EncryptPostback(Encoding.UTF8.GetString(original.ToArray()))));
            }
            return _body.Read(buffer, offset, count);
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return false; } }

        public override long Length
        {
            get { throw new NotSupportedException(); }
        }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }
    }
}
