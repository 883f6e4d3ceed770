/*
 * Encrypts files posted to a SharePoint list before the request is handled, and checks and logs
 * access to protected lists. EncryptFilesInHttpRequest reads each posted file, encrypts supported
 * ones with the shared _encryptionKey, wraps the ciphertext in CPPattern text, collects the
 * results in a new HttpFileCollection built through non-public members, and puts that collection
 * into the request's private field. The shared _keyState picks the path: Active uses the held key
 * and _keyGuid; Expired asks the key server for a key that then replaces _encryptionKey for later
 * uploads; any other state passes files through unchanged. CheckProtectLibraryAndPermissionUser
 * names the action with GetAction and logs it as permitted, or logs a denial and hands over to
 * SharePoint's access-denied handling. AlternateFileData returns the raw request body, and
 * GetCurrentSPUser maps the current identity to a site user.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Web;
using System.Xml;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using System.Web.Security;
using DalroFen.Utils;
using DalroFen.Utils.Crypt;
using DalroFen.Utils.Log;
using DalroFen.Utils.Extension;
using DalroFen.Utils.Resources;
using DalroFen.Utils.XmlRepositories.Domains;
using DalroFen.Utils.SecureComm;
using System.Globalization;

namespace DalroFen
{
    public partial class EvraZo : IHttpModule
    {
        private static SPUser GetCurrentSPUser(SPWeb web)
        {
            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:GetCurrentSPUser", "web.Url->" + web.Url);
            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:GetCurrentSPUser", "HttpContext.Current.User.Identity.Name->" + HttpContext.Current.User.Identity.Name);
            SPUser matchedUser = null;
            SPUser nullSidUser = null;
            // The loop never breaks, so when several users match, the last one in AllUsers wins,
            // and likewise for the S-1-0-0 fallback.
            foreach (SPUser aUser in web.AllUsers)
            {
                FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:GetCurrentSPUser", "aUser.LoginName->" + aUser.LoginName);
                FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:GetCurrentSPUser", "aUser.Sid->" + aUser.Sid);
                string userName =  HttpContext.Current.User.Identity.Name;
                string currentUser = aUser.LoginName.IndexOf("|") > 0 ? aUser.LoginName.Substring(aUser.LoginName.LastIndexOf("|") + 1).ToLower() : aUser.LoginName.ToLower();
                userName = userName.IndexOf("|") > 0 ? userName.Substring(userName.LastIndexOf("|") + 1).ToLower() : userName.ToLower();

                FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:GetCurrentSPUser", "currentUser->" + currentUser );
                FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:GetCurrentSPUser", "userName->" + userName);

                if (currentUser == userName)
                {
                    matchedUser = aUser;
                }

                if (aUser.Sid == "S-1-0-0")
                {
                    nullSidUser = aUser;
                }
            }

            // The S-1-0-0 user is used only when no login matched.
            if (matchedUser == null)
            {
                matchedUser = nullSidUser;
            }

            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:GetCurrentSPUser", "matchedUser->" + (matchedUser == null ? "Null" : matchedUser.LoginName));

            return matchedUser;
        }

        /// <summary>
        /// Goes through the posted files and builds a replacement collection: an encrypted or
        /// rebuilt copy for supported files, and the original for the rest. Zero-length files are
        /// never added, so once the new collection is swapped in they are gone from the request. If
        /// nothing was added, the request keeps its original collection.
        /// </summary>
        private  void EncryptFilesInHttpRequest(HttpRequest req, SPList desList)
        {
            Encryptor encryptor = new Encryptor(EncryptionAlgorithm.Rijndael);

            // HttpFileCollection has no public constructor, so an empty one is made by invoking
            // its non-public parameterless constructor.
            HttpFileCollection files = (HttpFileCollection)typeof(HttpFileCollection).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[0], null).Invoke(new object[0]);

            // Runs from the last file to the first. Each file is added under req.Files.AllKeys[i],
            // so it keeps the form field key it was posted with.
            for (int i = req.Files.Count - 1; i >= 0; i--)
            {
                HttpPostedFile hpf = req.Files[i];
                string fileExtension = Path.GetExtension(hpf.FileName);
                string fileName = Path.GetFileName(hpf.FileName);

                if ((hpf.ContentLength > 0) && IsSupported(fileExtension))
                {
                    // A new IV is drawn per file, and in a form again for each encrypted field;
                    // each pattern records its own IV.
                    string iv = RandomPassword.Generate(16);

                    byte[] fileContent = new byte[hpf.ContentLength];
                    // The buffer is sized from ContentLength and filled from the input stream in
                    // one read.
                    hpf.InputStream.Read(fileContent, 0, (int)hpf.InputStream.Length);

                    // The text decoded with the default encoding is used only to look for the form
                    // schema namespace; the form itself is parsed from the raw bytes.
                    string fileContentString = fileContent.ToDefaultEncodingString();

                    // Only an .xml file whose text contains that namespace is handled field by
                    // field; every other supported file is encrypted whole in the branch below.
                    if (fileExtension == ".xml" && fileContentString.Contains("http://schemas.microsoft.com/office/infopath/2003/myXSD"))    //infopath form
                    {
                        XmlDocument xdoc = new XmlDocument();
                        // With no resolver, loading does not fetch external DTDs or entities.
                        xdoc.XmlResolver = null;

                        xdoc.Load(new MemoryStream(fileContent));
                        // The same content is also parsed into an XDocument for LINQ queries,
                        // while xdoc holds the markup that is rewritten.
                        XDocument d = XDocument.Parse(xdoc.OuterXml);
                        // Single requires exactly one root attribute with local name "my",
                        // normally the namespace declaration; otherwise it throws, and nothing in
                        // this method catches that.
                        var myNamespaceUri = d.Root.Attributes().Single(a => a.Name.LocalName == "my").Value;
                        XNamespace xns = myNamespaceUri;

                        // A form already holding a protected pattern is not encrypted again; it is
                        // added to the new collection as it came.
                        if (!CPPattern.IsProtected(xdoc.OuterXml))
                        {
                            var xelements = d.Root.DescendantNodes().OfType<XElement>();

                            // A field is an element in the form namespace that is either a leaf or
                            // whose first descendant belongs to another namespace, such as
                            // embedded rich text; the latter is encrypted as a whole block. A leaf's
                            // value is taken as it is written in the markup, escaped characters included.
                            var fieldContainers = xelements.Where(x => x.Name.Namespace == xns && (x.HasElements == false || (x.HasElements == true && x.Descendants().First().Name.Namespace != xns)))
                                                            .Select(x => new { X = x, Name = "my:" + x.Name.LocalName, Value = (x.HasElements == false ? xdoc.CreateTextNode(x.Value).OuterXml : x.ToString()) }).Distinct().ToList();

                            // Both stay empty unless the state is Expired and the key server
                            // answered; the later branches test them to choose which key GUID goes
                            // into each pattern.
                            string reply = "";
                            string keyDefaultGuid = "";

                            // In the Expired state the key server is asked once per form for the
                            // current default key; the reply is "guid#base64key", and the fetched
                            // key overwrites the shared _encryptionKey for later uploads too.
                            if (_keyState == KeyState.Expired.ToString())
                            {
                                reply = new DalroFenClient(CPRegistry.KMServer, 5194).WriteTo(new CPMessage { Command = CPCommand.RequestNewDEK, Message = _keyGuid }.Serialize2String());

                                // The reply must split on '#' into exactly two parts; otherwise
                                // _encryptionKey stays as it was and keyDefaultGuid stays empty.
                                if (!String.IsNullOrEmpty(reply) && reply.Split('#').Length == 2)
                                {
                                    string[] parms = reply.Split('#');
                                    keyDefaultGuid = parms[0];
                                    _encryptionKey = parms[1].ToBase64ByteArray();
                                }
                            }

                            foreach (var x in fieldContainers)
                            {
                                if (string.IsNullOrEmpty(x.Value))     //value为空，不需要加密
                                    continue;

                                // A value that parses as a bool or a date stays in plain text:
                                // "true" is kept, "abc" is encrypted. DateTime.Parse uses the
                                // current culture, so which strings count as dates depends on the
                                // server's culture settings.
                                bool isbool = true;
                                bool isdate = true;
                                try
                                {
                                    bool.Parse(x.Value);
                                }
                                catch
                                {
                                    isbool = false;
                                }

                                try
                                {
                                    DateTime.Parse(x.Value);
                                }
                                catch
                                {
                                    isdate = false;
                                }

                                // Only a value that is neither a bool nor a date goes on to
                                // encryption.
                                if (!isdate && !isbool)
                                {
                                    // Each encrypted field gets its own 16-character IV, recorded
                                    // in its pattern.
                                    iv = RandomPassword.Generate(16);
                                    string sEncryptedValue = string.Empty;
                                    string formattedContent = string.Empty;

                                    // A leaf field is replaced by matching its literal name and
                                    // value; a block field is located with a regular expression
                                    // over the markup.
                                    if (x.X.HasElements == false)
                                    {
                                        // 如果是Default状态，使用默认Key,否则使用CipherKeep中的Key加密
                                        if (_keyState == KeyState.Active.ToString())
                                        {
                                            // The value's UTF-8 bytes are encrypted and the
                                            // ciphertext stored as Base64 inside the pattern text.
                                            sEncryptedValue = encryptor.Encrypt(x.Value.ToUTF8ByteArray(), _encryptionKey, iv.ToByteArray()).ToBase64String();
                                            formattedContent = new CPPattern { KeyGuid = _keyGuid, IV = iv, EncryptedString = sEncryptedValue }.ToString();
                                            // Replacement is by literal text over the whole
                                            // document, so every field with the same name and
                                            // value is replaced at once.
                                            xdoc.InnerXml = xdoc.InnerXml.Replace(string.Format("<{0}>{1}</{0}>", x.Name, x.Value), string.Format("<{0}>{1}</{0}>", x.Name, formattedContent));
                                        }
                                        else if (_keyState == KeyState.Expired.ToString())
                                        {
                                            // If the key server gave no usable reply, the field is still
                                            // encrypted with the last held key under _keyGuid and
                                            // a warning asks for the key state to be renewed.
                                            if (!string.IsNullOrEmpty(reply) && !string.IsNullOrEmpty(keyDefaultGuid))
                                            {
                                                // This path uses the key just fetched from the
                                                // server and tags the pattern with the GUID that
                                                // came with it.
                                                sEncryptedValue = encryptor.Encrypt(x.Value.ToUTF8ByteArray(), _encryptionKey, iv.ToByteArray()).ToBase64String();
                                                formattedContent = new CPPattern { KeyGuid = keyDefaultGuid, IV = iv, EncryptedString = sEncryptedValue }.ToString();
                                                xdoc.InnerXml = xdoc.InnerXml.Replace(string.Format("<{0}>{1}</{0}>", x.Name, x.Value), string.Format("<{0}>{1}</{0}>", x.Name, formattedContent));
                                            }
                                            else
                                            {
                                                // The warning names the list's root folder URL;
                                                // encryption then goes ahead with the held key.
                                                KMLog.Write(SPResource.ProductName, Severity.Three, string.Format(SPResource.RenewKeystates, desList.RootFolder.Url));

                                                sEncryptedValue = encryptor.Encrypt(x.Value.ToUTF8ByteArray(), _encryptionKey, iv.ToByteArray()).ToBase64String();
                                                formattedContent = new CPPattern { KeyGuid = _keyGuid, IV = iv, EncryptedString = sEncryptedValue }.ToString();
                                                xdoc.InnerXml = xdoc.InnerXml.Replace(string.Format("<{0}>{1}</{0}>", x.Name, x.Value), string.Format("<{0}>{1}</{0}>", x.Name, formattedContent));
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // The lazy pattern takes the text, over several lines too,
                                        // between the first opening tag of exactly that name whose
                                        // content is not yet protected and its closing tag; only
                                        // that text is replaced.
                                        string pattern = string.Format("<{0}(?:\\s[^>]*)?>(?!ProtectedByDalroFen)(.*?)</{0}>", x.Name);
                                        // Group 1 of the first match is the captured content; its
                                        // Index and Length point into the same InnerXml string
                                        // that is spliced below.
                                        Group catchgroup = Regex.Match(xdoc.InnerXml, pattern, RegexOptions.Singleline).Groups[1];
                                        string catchvalue = catchgroup.Value;

                                        if (_keyState == KeyState.Active.ToString())
                                        {
                                            sEncryptedValue = encryptor.Encrypt(catchvalue.ToUTF8ByteArray(), _encryptionKey, iv.ToByteArray()).ToBase64String();
                                            formattedContent = new CPPattern { KeyGuid = _keyGuid, IV = iv, EncryptedString = sEncryptedValue }.ToString();
                                            // Removing the captured text and inserting the pattern
                                            // at the same index replaces only the content and
                                            // keeps the surrounding tags and attributes.
                                            xdoc.InnerXml = xdoc.InnerXml.Remove(catchgroup.Index, catchgroup.Length).Insert(catchgroup.Index, formattedContent);
                                        }
                                        else if (_keyState == KeyState.Expired.ToString())
                                        {
                                            if (!string.IsNullOrEmpty(reply) && !string.IsNullOrEmpty(keyDefaultGuid))
                                            {
                                                // Same fetched key and GUID as the leaf case,
                                                // applied to the captured block text.
                                                sEncryptedValue = encryptor.Encrypt(catchvalue.ToUTF8ByteArray(), _encryptionKey, iv.ToByteArray()).ToBase64String();
                                                formattedContent = new CPPattern { KeyGuid = keyDefaultGuid, IV = iv, EncryptedString = sEncryptedValue }.ToString();
                                                xdoc.InnerXml = xdoc.InnerXml.Remove(catchgroup.Index, catchgroup.Length).Insert(catchgroup.Index, formattedContent);
                                            }
                                            else
                                            {
                                                // Same fallback as for leaves: log a warning, then
                                                // encrypt with the held key under _keyGuid.
                                                KMLog.Write(SPResource.ProductName, Severity.Three, string.Format(SPResource.RenewKeystates, desList.RootFolder.Url));

                                                sEncryptedValue = encryptor.Encrypt(catchvalue.ToUTF8ByteArray(), _encryptionKey, iv.ToByteArray()).ToBase64String();
                                                formattedContent = new CPPattern { KeyGuid = _keyGuid, IV = iv, EncryptedString = sEncryptedValue }.ToString();
                                                xdoc.InnerXml = xdoc.InnerXml.Remove(catchgroup.Index, catchgroup.Length).Insert(catchgroup.Index, formattedContent);
                                            }
                                        }
                                    }
                                }
                            }

                            // The rewritten form is serialised as UTF-8 into a new posted file
                            // that keeps the original file name and content type.
                            HttpPostedFile xHpf = ConstructHttpPostedFile(xdoc.OuterXml.ToUTF8ByteArray(), hpf.FileName, hpf.ContentType);
                            // AddFile is non-public, so it is found by reflection with its exact
                            // (string, HttpPostedFile) signature.
                            var miAddFile = typeof(HttpFileCollection).GetMethod("AddFile", BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { typeof(string), typeof(HttpPostedFile) }, null);
                            miAddFile.Invoke(files, new object[] { req.Files.AllKeys[i], xHpf });

                            // The log records keyDefaultGuid, which stays empty in the Active
                            // state even though _keyGuid was used.
                            KMLog.Write(SPResource.ProductName, Severity.Five, "User: " + _currentLoginName + "\t Request: Upload file\t Object: " + desList.ParentWeb.Url + "/" + desList + "/" + fileName + "\t KeyGUID: " + keyDefaultGuid);
                        }
                        else
                        {
                            // A form that is already protected is rebuilt from the bytes already
                            // read, without changes.
                            var miAddFile = typeof(HttpFileCollection).GetMethod("AddFile", BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { typeof(string), typeof(HttpPostedFile) }, null);
                            miAddFile.Invoke(files, new object[] { req.Files.AllKeys[i], ConstructHttpPostedFile(fileContent, hpf.FileName, hpf.ContentType) });
                        }

                    }
                    else      //非Infopath文件
                    {
                        // Files other than forms are encrypted whole.
                        if (_keyState == KeyState.Active.ToString())
                        {
                            // The whole file is encrypted with the held key and the IV drawn for
                            // this file.
                            byte[] cipher = encryptor.Encrypt(fileContent, _encryptionKey, iv.ToByteArray());

                            // Here the ciphertext is turned into text with the default encoding
                            // rather than Base64, and the pattern string is converted back to
                            // bytes as the new file body.
                            HttpPostedFile xHpf = ConstructHttpPostedFile(new CPPattern { KeyGuid = _keyGuid, IV = iv, EncryptedString = cipher.ToDefaultEncodingString() }.ToString().ToByteArray(), hpf.FileName, hpf.ContentType);
                            var miAddFile = typeof(HttpFileCollection).GetMethod("AddFile", BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { typeof(string), typeof(HttpPostedFile) }, null);
                            miAddFile.Invoke(files, new object[] { req.Files.AllKeys[i], xHpf });

                            KMLog.Write(SPResource.ProductName, Severity.Five, "User: " + _currentLoginName + "\t Request: Upload encrypt file\t Object: " + desList.ParentWeb.Url + "/" + desList + "/" + fileName + "\t KeyGUID: " + _keyGuid);
                        }
                        else if (_keyState == KeyState.Expired.ToString())
                        {
                            // For whole files the key server is asked once per file, not once per
                            // form, and a new key again replaces the shared _encryptionKey.
                            string reply = new DalroFenClient(CPRegistry.KMServer, 5194).WriteTo(new CPMessage { Command = CPCommand.RequestNewDEK, Message = _keyGuid }.Serialize2String());

                            if (!String.IsNullOrEmpty(reply) && reply.Split('#').Length == 2)
                            {
                                string[] parms = reply.Split('#');
                                if (parms.Length == 2)
                                {
                                    string keyDefaultGuid = parms[0];
                                    // The fetched key is kept for later uploads, so the next
                                    // Expired upload asks the server again but the Active path
                                    // would use this key.
                                    _encryptionKey = parms[1].ToBase64ByteArray();

                                    byte[] cipher = encryptor.Encrypt(fileContent, _encryptionKey, iv.ToByteArray());

                                    HttpPostedFile xHpf = ConstructHttpPostedFile(new CPPattern { KeyGuid = keyDefaultGuid, IV = iv, EncryptedString = cipher.ToDefaultEncodingString() }.ToString().ToByteArray(), hpf.FileName, hpf.ContentType);
                                    var miAddFile = typeof(HttpFileCollection).GetMethod("AddFile", BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { typeof(string), typeof(HttpPostedFile) }, null);
                                    miAddFile.Invoke(files, new object[] { req.Files.AllKeys[i], xHpf });

                                    KMLog.Write(SPResource.ProductName, Severity.Five, "User: " + _currentLoginName + "\t Request: Upload encrypted file\t Object: " + desList.ParentWeb.Url + "/" + desList + "/" + fileName + "\t KeyGUID: " + keyDefaultGuid);
                                }
                            }
                            else
                            {
                                // With no usable reply, a warning is logged and the file is
                                // encrypted with the held key under _keyGuid.
                                KMLog.Write(SPResource.ProductName, Severity.Three, string.Format(SPResource.RenewKeystates, desList.RootFolder.Url));

                                byte[] cipher = encryptor.Encrypt(fileContent, _encryptionKey, iv.ToByteArray());

                                HttpPostedFile xHpf = ConstructHttpPostedFile(new CPPattern { KeyGuid = _keyGuid, IV = iv, EncryptedString = cipher.ToDefaultEncodingString() }.ToString().ToByteArray(), hpf.FileName, hpf.ContentType);
                                var miAddFile = typeof(HttpFileCollection).GetMethod("AddFile", BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { typeof(string), typeof(HttpPostedFile) }, null);
                                miAddFile.Invoke(files, new object[] { req.Files.AllKeys[i], xHpf });

                                KMLog.Write(SPResource.ProductName, Severity.Five, "User: " + _currentLoginName + "\t Request: Upload encrypted file\t Object: " + desList.ParentWeb.Url + "/" + desList + "/" + fileName + "\t KeyGUID: " + _keyGuid);
                            }
                        }
                        else
                        {
                            // In any state other than Active or Expired, the original posted file
                            // is added unchanged and logged as a normal upload.
                            var miAddFile = typeof(HttpFileCollection).GetMethod("AddFile", BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { typeof(string), typeof(HttpPostedFile) }, null);
                            miAddFile.Invoke(files, new object[] { req.Files.AllKeys[i], hpf });

                            KMLog.Write(SPResource.ProductName, Severity.Five, "User: " + _currentLoginName + "\t Request: Upload normal file\t Object: " + desList.ParentWeb.Url + "/" + desList + "/" + fileName + "\t KeyGUID: " + _keyGuid);
                        }
                    }
                }
                else if (hpf.ContentLength > 0)
                {
                    // 不支持加密的文件直接传输
                    var miAddFile = typeof(HttpFileCollection).GetMethod("AddFile", BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { typeof(string), typeof(HttpPostedFile) }, null);
                    // A file with content but an unsupported extension goes into the new
                    // collection as it came.
                    miAddFile.Invoke(files, new object[] { req.Files.AllKeys[i], hpf });
                    KMLog.Write(SPResource.ProductName, Severity.Five, "User: " + _currentLoginName + "\t Request: Upload unsupported file\t Object: " + desList.ParentWeb.Url + "/" + desList + "/" + fileName);
                }
            }

            // The collection is swapped in only if it holds at least one file.
            if (files.Count > 0)
            {
                // The private field of HttpRequest is looked up as "_files" first and then as
                // "files"; setting it makes later reads of req.Files return the new collection.
                FieldInfo rfiFiles = req.GetType().GetField("_files", BindingFlags.Instance | BindingFlags.NonPublic) ?? req.GetType().GetField("files", BindingFlags.Instance | BindingFlags.NonPublic);
                rfiFiles.SetValue(req, files);
            }
        }

        // Hack. Grab the upload request data.
        // HttpRequest.BinaryRead can be invoked a single time as it reads the input stream and never returns it to initial position. Also, can not set the Position property to 0.
        // Also, it looks like the input stream can be read within Request_BeginRequest or Module_PreRequestHandlerExecute method without affecting its initial position.
        private string AlternateFileData(HttpRequest req, bool consume)
        {
            // The starting position is saved so it can be restored when the caller does not
            // consume the stream.
            long oldPosition = req.InputStream.Position;
            string rawContent = "";
            try
            {
                // Reads ContentLength bytes and decodes them with the default encoding. If this
                // throws, the method returns the empty string.
                rawContent = req.BinaryRead(req.ContentLength).ToDefaultEncodingString();

                // The first 16 characters are skipped before the test. Text shorter than 16
                // characters makes Substring throw; the exception is logged and the decoded text
                // is returned as it is.
                if (rawContent.Substring(16).StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\" ?><D:propertyupdate"))
                {
                    // The characters before the first "<" are read as a hex number: a prefix "1F"
                    // gives 31, and the content kept then starts at character 63 (31 + 32).
                    int index = int.Parse(rawContent.Substring(0, rawContent.IndexOf("<")), NumberStyles.HexNumber);
                    rawContent = rawContent.Substring(index + 32);
                }
            }
            catch (Exception ex)
            {
                FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:AlternateFileData", ex.Message);
                FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:AlternateFileData", ex.StackTrace);
            }
            finally
            {
                if (!consume)
                {
                    // Invalidate the request stream.
                    // Seems like input stream changes its position
                    // after multiple reads and cannot be set to zero.
                    req.InputStream.Position = oldPosition;
                }
            }
            // Returns the decoded body, or the trimmed part when the header test matched.
            return rawContent;
        }

        /// <summary>
        /// Checks whether the current user may use a protected list and writes a permitted or
        /// denied entry that names the action taken from the page URL.
        /// </summary>
        private void CheckProtectLibraryAndPermissionUser(SPList desList, List<AclDTO> list, bool isViewRequest)
        {
            // The query string is removed and the URL decoded, so GetAction can match page names
            // at the end of the path.
            string url = SPEncode.UrlDecodeAsUrl((HttpContext.Current.Request.Url.AbsoluteUri.IndexOf("?") != -1) ? HttpContext.Current.Request.Url.AbsoluteUri.Substring(0, HttpContext.Current.Request.Url.AbsoluteUri.IndexOf("?")) : HttpContext.Current.Request.Url.AbsoluteUri);
            string action = this.GetAction(url, desList);

            // Denied when CPAuthenticate returns false for this list, ACL list and current web.
            if (!this.CPAuthenticate(desList, list, SPContext.Current.Web, isViewRequest))
            {
                FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:CheckProtectLibraryAndPermissionUser", "Access denied for " + this._currentLoginName + " when attempting to access /" + desList.RootFolder.Url);

                KMLog.Write(SPResource.ProductName, Severity.Informational, "User: " + this._currentLoginName + "\t Request: Denied\t Object: " + desList.ParentWeb.Url + "/" + desList.RootFolder.Url + "\t Action: " + action);
                try
                {
                    FileLog.WriteDebug(DebugLocation.Lens, SPResource.ProductName, "try redirect to 'accessdenied.aspx' page");
                    // SharePoint's access-denied handling is invoked with a fixed message; any
                    // exception it raises is logged and then rethrown to the caller.
                    SPUtility.HandleAccessDenied(new Exception("You don’t have access rights to see this content"));
                }
                catch (Exception e)
                {
                    FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:CheckProtectLibraryAndPermissionUser", e.ToString());
                    throw;
                }
            }
            else
            {
                KMLog.Write(SPResource.ProductName, Severity.Informational, "User: " + this._currentLoginName + "\t Request: Permitted\t Object: " + desList.ParentWeb.Url + "/" + desList.RootFolder.Url + "\t Action: " + action);
            }
        }

        /// <summary>
        /// Maps a URL to an action label by lowercased suffix tests in a fixed order, and the first
        /// test that matches wins. Because only suffixes are compared, a page such as "myuser.aspx"
        /// also counts as "View permission". "uploadex.aspx" is listed separately because it does
        /// not end with "upload.aspx". A URL that matches nothing gives the empty string.
        /// </summary>
        private string GetAction(string url, SPList desList)
        {

            if (url.ToLower().EndsWith("upload.aspx") || url.ToLower().EndsWith("uploadex.aspx"))
            {
                return "Upload";
            }
            else if (url.ToLower().EndsWith(desList.DefaultViewUrl.ToLower()))
            {
                return "View all items";
            }
            else if (url.ToLower().EndsWith("newform.aspx") || url.ToLower().EndsWith("createws.aspx"))
            {
                return "Create new item";
            }
            else if (url.ToLower().EndsWith("editform.aspx") || url.ToLower().EndsWith("formserver.aspx"))
            {
                return "Edit item";
            }
            else if (url.ToLower().EndsWith("dispform.aspx") || url.ToLower().EndsWith("xlviewer.aspx"))
            {
                return "View item";
            }
            else if (url.ToLower().EndsWith("attachfile.aspx"))
            {
                return "Attach file";
            }
            else if (url.ToLower().EndsWith("managecopies.aspx"))
            {
                return "Copy";
            }
            else if (url.ToLower().EndsWith("thumbnails.aspx"))
            {
                return "View thumbnails";
            }
            else if (url.ToLower().EndsWith("checkin.aspx"))
            {
                return "Check in";
            }
            else if (url.ToLower().EndsWith("versions.aspx"))
            {
                return "View version";
            }
            else if (url.ToLower().EndsWith("user.aspx"))
            {
                return "View permission";
            }
            else if (url.ToLower().EndsWith("approve.aspx"))
            {
                return "Approve";
            }
            else if (url.ToLower().EndsWith("socialdataframe.aspx"))
            {
                return "Tag and Note";
            }

            else
            { return ""; };
        }
    }
}
