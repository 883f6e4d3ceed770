#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.IO;
using System.Reflection;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using DalroFen.Utils;
using DalroFen.Utils.Log;
using DalroFen.Utils.Extension;
using System.Net.Sockets;
using DalroFen.Utils.SecureComm;
using DalroFen.Utils.CPEncryptionFiles;
using DalroFen.Utils.XmlRepositories.Domains;
using System.Security.Principal;

#endregion

namespace DalroFen
{
    public partial class EvraZo : IHttpModule
    {
        #region Private Fields

        private string _keyState = "";
        private string _httpMode = "http://";
        private string _redirectAddress = "";
        /// <summary>
        /// The supported list is one '#'-separated string; an empty string yields a single empty
        /// entry, which matches only an empty fileType.
        /// </summary>
        private string[] _supportedFiles = new CPSupportedFileType().Data.Split(new char[] { '#' });

        private List<AclDTO> _keyring = new List<AclDTO>();

        private string _keyGuid = string.Empty;
        private string _key = string.Empty;
        private string _authority = "";
        private string _listUrl = "";
        private string _fileName = "";
        private string _showInGrid = "";

        #endregion

        #region Public Fields

        /// <summary>
        /// Despite its underscore prefix this field is public and can be set from outside the
        /// module.
        /// </summary>
        public string _currentLoginName = string.Empty;

        #endregion

        /// <summary>
        /// Determines whether is file protected.
        /// </summary>
        /// <param name="fileData">The file data.</param>
        /// <param name="fileName">Name of the file.</param>
        /// <returns>
        /// 	<c>true</c> if is file protected; otherwise, <c>false</c>.
        /// </returns>
        private static bool IsFileProtected(string fileData, string fileName, out FileType fileType)
        {
            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:IsFileProtected", "BEGIN");
            bool result = false;
            fileType = FileType.None;

            try
            {
                FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:IsFileProtected", "About to open file " + fileName);
                // The extension keeps its leading dot, so ".xml" compares against the text from
                // the last '.' onward; a name with no '.' skips both the protection and InfoPath
                // checks and returns false.
                int endPos = fileName.LastIndexOf('.');
                if (endPos > -1)
                {
                    string extension = fileName.Substring(endPos);
                    const string encryptedDataString = "<EncryptedData";

                    // The marker at the very start marks any protected file; in .xml files the
                    // marker may appear anywhere, with spaces turned to '+', or as an XML
                    // encryption element.
                    if (fileData.StartsWith("^^ Protected by DalroFen ^^")
                        || (extension.ToLower() == ".xml" && (fileData.Contains("^^ Protected by DalroFen ^^")
                                                            || fileData.Contains("^^ Protected by DalroFen ^^".Replace(" ", "+"))
                                                            || fileData.Contains(encryptedDataString))))
                    {
                        result = true;
                    }

                    // InfoPath detection is independent of protection, so fileType can be InfoPath
                    // on an unprotected file.
                    if (fileData.Contains("http://schemas.microsoft.com/office/infopath/2003/myXSD"))
                    {
                        fileType = FileType.Infopath;
                    }
                }

                if (result)
                {
                    FileLog.WriteDebug(DebugLocation.Lens, "EvraZo", "The file is protected!");
                }
                else
                {
                    FileLog.WriteDebug(DebugLocation.Lens, "EvraZo", "The file is unprotected");
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a null fileData or fileName, is logged and reported as
                // unprotected rather than thrown.
                FileLog.WriteDebug(DebugLocation.Lens, "EvraZo", ex.Message);
                FileLog.WriteDebug(DebugLocation.Lens, "EvraZo", ex.StackTrace);
            }
            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo", "END");
            return result;
        }

        /// <summary>
        /// Determines whether is file protected.
        /// </summary>
        /// <param name="version">A file version.</param>
        /// <returns>
        /// 	<c>true</c> if is file protected; otherwise, <c>false</c>.
        /// </returns>
        private bool IsFileProtected(SPFileVersion version)
        {
            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:IsFileProtected", "BEGIN");
            bool result = false;
            try
            {
                // The whole version is loaded into memory and decoded with the default encoding
                // before the marker search.
                string fileContent = version.OpenBinary().ToDefaultEncodingString();

                int endPos = version.Url.LastIndexOf(".");
                if (endPos > -1)
                {
                    string extension = version.Url.Substring(endPos);
                    const string encryptedDataString = "<EncryptedData";
                    // This mirrors the static overload but checks the URL-encoded marker instead
                    // of the '+' form; UrlEncode also turns spaces into '+', so the '^' characters
                    // are escaped too and the two checks are not equal.
                    if (fileContent.StartsWith("^^ Protected by DalroFen ^^")
                        || (extension.ToLower() == ".xml" && (fileContent.Contains("^^ Protected by DalroFen ^^")
                                                            || fileContent.Contains(System.Web.HttpUtility.UrlEncode("^^ Protected by DalroFen ^^"))
                                                            || fileContent.Contains(encryptedDataString))))
                    {
                        result = true;
                    }
                }

                FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:IsFileProtected", "END");

            }
            catch (Exception ex)
            {
                // Read or decoding errors make the version count as unprotected.
                FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:IsFileProtected", ex.Message);
                FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:IsFileProtected", ex.StackTrace);
            }
            return result;
        }

        /// <summary>
        /// Determines whether the specified file type is supported.
        /// </summary>
        /// <param name="fileType">Type of the file.</param>
        /// <returns>
        /// 	<c>true</c> if the specified file type is supported; otherwise, <c>false</c>.
        /// </returns>
        private bool IsSupported(string fileType)
        {
            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:IsSupported", "BEGIN");
            bool result = false;
            foreach (string supportedType in _supportedFiles)
            {
                // Matching is case-insensitive and exact, so entries in _supportedFiles must be
                // written the same way callers pass fileType, for example with or without the dot.
                // A null fileType throws here.
                if (fileType.ToLower().Equals(supportedType.ToLower()))
                {
                    FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:IsSupported", "The file type " + fileType + " is supported.");
                    result = true;
                }
            }
            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:IsSupported", "END");
            return result;
        }

        /// <summary>
        /// Gets the encryption key.
        /// </summary>
        private void GetEncryptionKey()
        {
            // SingleOrDefault throws if the keyring holds two entries with the same KeyGuid, so
            // the keyring must keep GUIDs unique; a local hit skips the network call to the key
            // server.
            AclDTO acl = _keyring.SingleOrDefault(k => k.KeyGuid == _keyGuid);
            if (acl != null)
            {
                _keyState = acl.KeyState;
                _encryptionKey = acl.ActualKey.ToBase64ByteArray();
                return;
            }

            DalroFenClient kmClient = new DalroFenClient(CPRegistry.KMServer, 5194);
            string reply = kmClient.WriteTo(new CPMessage
            {
                Command = CPCommand.RequestDEK,
                Message = _keyGuid
            }.Serialize2String());
            if (!string.IsNullOrEmpty(reply))
            {
                // The key server reply must be exactly "state#key"; a reply with no '#' or with
                // extra '#' characters falls through and clears the key state.
                if (reply.Split('#').Count() == 2)
                {
                    string[] parts = reply.Split('#');
                    _keyState = parts[0];
                    _encryptionKey = parts[1].ToBase64ByteArray();
                    return;
                }
            }
            // Clearing _keyState is the only failure signal; _encryptionKey keeps whatever value
            // it held before, so callers should check _keyState before using the key.
            _keyState = string.Empty;
        }

        /// <summary>
        /// Gets the encryption key in form of string.
        /// </summary>
        /// <param name="keyGuid">GUID of the key.</param>
        /// <returns>string representation of the key</returns>
        private string GetEncryptionKeyString(string keyGuid)
        {
            AclDTO acl = _keyring.SingleOrDefault(k => k.KeyGuid == keyGuid);
            if (acl != null)
            {
                // The local result is "state#key", the shape of the server's reply.
                return string.Format("{0}#{1}", acl.KeyState, acl.ActualKey);
            }
            
            DalroFenClient kmClient = new DalroFenClient(CPRegistry.KMServer, 5194);
            string reply = kmClient.WriteTo(new CPMessage
            {
                Command = CPCommand.RequestDEK,
                Message = keyGuid
            }.Serialize2String());

            // An empty or null reply is returned as is; no format check is made here.
            return reply;
        }

        #region IHttpModule Members

        /// <summary>
        /// Disposes of the resources (other than memory) used by the module that implements <see cref="T:System.Web.IHttpModule"></see>.
        /// </summary>
        public void Dispose()
        {
        }

        #endregion

        #region Helper Functions

        /// <summary>
        /// Constructs the HTTP posted file.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="filename">The filename.</param>
        /// <param name="contentType">Type of the content.</param>
        /// <returns></returns>
        public HttpPostedFile ConstructHttpPostedFile(byte[] data, string filename, string contentType)
        {
            // Mono's System.Web has neither of the two internal classes below; its HttpPostedFile
            // is built over any stream, from an offset and a length.
            ConstructorInfo monoPostedFile = typeof(HttpPostedFile).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { typeof(String), typeof(String), typeof(Stream), typeof(Int64), typeof(Int64) }, null);
            if (monoPostedFile != null)
                return (HttpPostedFile)monoPostedFile.Invoke(new object[] { filename, contentType, new MemoryStream(data), 0L, (long)data.Length });

            // Get the System.Web assembly
            Assembly systemWebAssembly = typeof(HttpPostedFile).Assembly;

            // Get the types of the two internal classes we need
            Type HttpRawUploadedContentType = systemWebAssembly.GetType("System.Web.HttpRawUploadedContent");
            // HttpRawUploadedContent and HttpInputStream are internal to System.Web, so GetType
            // returns null if a runtime lacks them; the GetConstructor calls below then throw
            // NullReferenceException rather than a clear error.
            Type HttpInputStreamType = systemWebAssembly.GetType("System.Web.HttpInputStream");

            // Get the constructors we need to use
            Type[] HttpRawUploadedContentConstructorArgs = new Type[] { typeof(Int32), typeof(Int32) };
            // The stream spans offset 0 to data.Length of the raw content, so the posted file
            // exposes exactly the bytes passed in; an empty array gives a zero-length file.
            Type[] HttpInputStreamConstructorArgs = new Type[] { HttpRawUploadedContentType, typeof(Int32), typeof(Int32) };
            Type[] HttpPostedFileConstructorArgs = new Type[] { typeof(String), typeof(String), HttpInputStreamType };

            // Call the internal constructors

            // Construct HttpRawUploadedContent
            object HttpRawUploadedContentInstance = HttpRawUploadedContentType.GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic,
                null, HttpRawUploadedContentConstructorArgs, null).Invoke(new object[] { data.Length, data.Length });

            // We have to call an additional method to add the data, for some reason it isn't part of the constructor
            HttpRawUploadedContentType.GetMethod("AddBytes", BindingFlags.Instance | BindingFlags.NonPublic).
                Invoke(HttpRawUploadedContentInstance, new object[] { data, 0, data.Length });
            // AddBytes only appends; DoneAddingBytes must follow before the content is wrapped in
            // an HttpInputStream, and both run before the stream is built so it covers the whole
            // buffer.
            HttpRawUploadedContentType.GetMethod("DoneAddingBytes", BindingFlags.Instance | BindingFlags.NonPublic).
                Invoke(HttpRawUploadedContentInstance, new object[] { });

            // Construct HttpInputStream
            Stream HttpInputStreamInstance = (Stream)HttpInputStreamType.GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic,
                null, HttpInputStreamConstructorArgs, null).Invoke(new object[] { HttpRawUploadedContentInstance, 0, data.Length });

            // Construct HttpPostedFile
            return (HttpPostedFile)typeof(HttpPostedFile).
                GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null, HttpPostedFileConstructorArgs, null).
                Invoke(new object[] { filename, contentType, HttpInputStreamInstance });
        }

        #endregion
    }
}
