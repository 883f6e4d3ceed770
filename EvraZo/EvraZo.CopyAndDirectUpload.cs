/*
 * Handles requests for protected document libraries in an HTTP module. It audits and can deny
 * access to InfoPath items, builds redirect targets, and performs "copy to location" requests
 * between protected and unprotected libraries. It also writes uploaded files straight into
 * libraries. Uploads arrive either as multipart form posts (UpdateAllFilesDirectly) or as raw
 * request bodies (UpdateFileDirectly). Both send InfoPath XML to PutXmlInfoPathFile, which
 * encrypts field values before saving, and send all other content to PutAllFileDirectly. Instance
 * state such as _currentLoginName, _keyGuid, _keyState, _encryptionKey and _httpMode is read here
 * but not set, except that PutXmlInfoPathFile can replace _encryptionKey.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Xml;
using DalroFen.Utils;
using DalroFen.Utils.Crypt;
using DalroFen.Utils.Extension;
using DalroFen.Utils.Log;
using DalroFen.Utils.Resources;
using DalroFen.Utils.SecureComm;
using DalroFen.Utils.XmlRepositories.Domains;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Xml.Linq;

namespace DalroFen
{
    public partial class EvraZo : IHttpModule
    {
        /// <summary>
        /// Checks the caller against the protect list for a named item in desList and writes a
        /// Permitted or Denied audit record. When name is null or empty, nothing is checked or
        /// logged. On denial it first tries SharePoint's access-denied handling and falls back to a
        /// bare 403 if that throws.
        /// </summary>
        private void AuthorizeForInfoPath(SPList desList, string name, List<AclDTO> list, bool isViewRequest)
        {
            var path = "/" + desList.RootFolder.Url;
            // Strips the query string before decoding, so GetAction sees only the page address.
            // For example, ".../Forms/AllItems.aspx?RootFolder=x" becomes
            // ".../Forms/AllItems.aspx".
            var requestURL = SPEncode.UrlDecodeAsUrl((HttpContext.Current.Request.Url.AbsoluteUri.IndexOf("?") != -1) ?
                                            HttpContext.Current.Request.Url.AbsoluteUri.Substring(0, HttpContext.Current.Request.Url.AbsoluteUri.IndexOf("?")) : HttpContext.Current.Request.Url.AbsoluteUri);
            var action = GetAction(requestURL, desList);
            if (!string.IsNullOrEmpty(name))
            {
                // Gives "/<root folder url>/<name>". It is used only in the debug and audit
                // messages below.
                path = path + "/" + name;
                if (!CPAuthenticate(desList, list, SPContext.Current.Web, isViewRequest))
                {


                    FileLog.WriteDebug(DebugLocation.Lens,
                                   "EvraZo:CheckProtectLibraryAndPermissionUser" ,
                                   "Access denied for " +
                                    _currentLoginName +
                                   " when attempting to access " + path );
                    // The audit line is tab-separated: user, outcome, full object URL (web URL
                    // plus path) and the action found from the request page.
                    KMLog.Write(SPResource.ProductName, Severity.One, "User: " + _currentLoginName + "\t Request: Denied\t Object: " + desList.ParentWeb.Url + path + "\t Action: " + action);
                    try
                    {
                        FileLog.WriteDebug(DebugLocation.Lens, SPResource.ProductName, "try redirect to 'accessdenied.aspx' page");
                        // HandleAccessDenied ends the current response with a redirect, so
                        // reaching the catch blocks below is the exceptional path.
                        SPUtility.HandleAccessDenied(new Exception("You don’t have access rights to see this content"));
                    }
                    catch (ThreadAbortException)
                    {
                        // Rethrown so that the abort ending the response is not mistaken for a
                        // failure, and no 403 is written over the redirect.
                        throw;
                    }
                    catch (Exception exc)
                    {
                        FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:CheckProtectLibraryAndPermissionUser", exc.ToString());
                        // Fallback when the redirect itself failed: status 403, and
                        // CompleteRequest makes ASP.NET skip the remaining pipeline events for
                        // this request.
                        HttpContext.Current.Response.StatusCode = 403;
                        HttpContext.Current.ApplicationInstance.CompleteRequest();
                    }
                }
                else
                {
                    KMLog.Write(SPResource.ProductName, Severity.One, "User: " + _currentLoginName + "\t Request: Permitted\t Object: " + desList.ParentWeb.Url + path + "\t Action: " + action);
                }
            }
        }

        /// <summary>
        /// Derives a redirect base from the Source= query value, or the Using= value if Source= is
        /// absent, by keeping the first three '/'-terminated pieces of the decoded text. Everything
        /// after the parameter name is taken, including later parameters, but only the leading
        /// pieces survive. With neither parameter it returns the current site collection URL.
        /// </summary>
        private string CreateRedirectAddress(string requestUrl)
        {
            string redirectTo = string.Empty;
            if (requestUrl.IndexOf("Source=") > -1)
            {
                string urlTmp = SPEncode.UrlDecodeAsUrl(requestUrl.Substring(requestUrl.IndexOf("Source=") + 7));
                for (int i = 0; i < 3; i++)
                {
                    redirectTo += urlTmp.Substring(0, urlTmp.IndexOf("/") + 1);
                    urlTmp = urlTmp.Substring(urlTmp.IndexOf("/") + 1);
                }
                redirectTo = redirectTo.Substring(0, redirectTo.Length - 1);
            }
            else if (requestUrl.IndexOf("Using=") > -1)
            {
                // Same three-piece extraction as the Source= branch, offset by the six characters
                // of "Using=".
                string urlTmp = SPEncode.UrlDecodeAsUrl(requestUrl.Substring(requestUrl.IndexOf("Using=") + 6));
                for (int i = 0; i < 3; i++)
                {
                    redirectTo += urlTmp.Substring(0, urlTmp.IndexOf("/") + 1);
                    urlTmp = urlTmp.Substring(urlTmp.IndexOf("/") + 1);
                }
                redirectTo = redirectTo.Substring(0, redirectTo.Length - 1);
            }
            else
            {
                // No hint in the URL, so the redirect target is the current site collection.
                redirectTo = SPContext.Current.Site.Url;
            }
            return redirectTo;
        }

        /// <summary>
        /// For each destination URL, copies sourceUrl by one of three routes, chosen by the file
        /// extension and by which side is in protectList. It writes a success script or an error
        /// page to the response for each destination, so several destinations produce several
        /// outputs in one response.
        /// </summary>
        private void ProcessCopyLocation(HttpApplication app, List<AclDTO> protectList, string sourceUrl, string[] destUrls)
        {
            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:ProcessCopyLocation", "BEGIN");
            // isSuccess is declared once for the whole loop and only ever set to true inside it.
            bool isSuccess = false;
            // Site and web are reopened by ID from the current context and disposed by the using
            // blocks. AllowUnsafeUpdates is switched on for the writes and reset after the loop.
            using (SPSite sourceSite = new SPSite(SPContext.Current.Site.ID))
            {
                using (SPWeb sourceWeb = sourceSite.OpenWeb(SPContext.Current.Web.ID))
                {
                    sourceWeb.AllowUnsafeUpdates = true;
                    sourceWeb.Update();
                    foreach (var des in destUrls)
                    {
                        string destFileName = des.Substring(des.LastIndexOf('/') + 1);
                        // The extension keeps its dot, for example ".docx" from
                        // "/sites/a/Lib/f.docx". sourceFolder is then "/sites/a/Lib".
                        string fileExtension = sourceUrl.Substring(sourceUrl.LastIndexOf("."));
                        string sourceFolder = sourceUrl.Substring(0, sourceUrl.LastIndexOf('/'));
                        string destFolder = des.Substring(0, des.LastIndexOf('/')).Replace(_httpMode + app.Request.Url.Authority, string.Empty);
                        if (IsSupported(fileExtension))
                        {
                            var sourceList = SPContext.Current.Web.GetList(sourceFolder);
                            // Protected source to unprotected destination: content leaves the
                            // protected library only after CPAuthenticate passes for the source
                            // list.
                            if (isLibraryInList(sourceList, protectList) &&
                               !isLibraryInList(SPContext.Current.Web.GetList(destFolder), protectList))
                            {
                                // authenticate permision
                                if (CPAuthenticate(sourceList, protectList, SPContext.Current.Web, false))
                                {
                                    byte[] fileData = null;
                                    try
                                    {
                                        // A read failure is only logged, which leaves fileData
                                        // null so this destination ends on the failure page.
                                        fileData = ReadTheFile(SPContext.Current.Site.Url, sourceUrl);
                                    }
                                    catch (Exception exc)
                                    {
                                        FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:ProcessCopyLocation", exc.ToString());
                                    }
                                    if (fileData != null)
                                    {
                                        SPFolder folder = null;
                                        try
                                        {
                                            folder = sourceWeb.GetFolder(destFolder);
                                            // Nothing is written when the destination folder does
                                            // not exist or has an empty URL, and isSuccess keeps
                                            // its value.
                                            if (folder.Exists && !string.IsNullOrEmpty(folder.Url))
                                            {
                                                try
                                                {
                                                    // Overwrite is on, so a file with the same name in
                                                    // the destination folder is replaced.
                                                    folder.Files.Add(destFileName, fileData, true);
                                                    isSuccess = true;
                                                }
                                                catch (Exception exc)
                                                {
                                                    FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:ProcessCopyLocation", exc.ToString());
                                                }
                                            }
                                        }
                                        catch (Exception exc)
                                        {
                                            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:ProcessCopyLocation", exc.ToString());
                                        }
                                    }
                                }
                            }
                            else if (!isLibraryInList(SPContext.Current.Web.GetList(sourceFolder), protectList) &&
                                     isLibraryInList(SPContext.Current.Web.GetList(destFolder), protectList))
                            {
                                SPFile sourceFileIn = sourceWeb.GetFile(sourceUrl);
                                FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:ProcessCopyLocation", "sourceFile.Url = " + sourceFileIn.Url);
                                // OpenBinary runs outside the try block, so a failure here
                                // propagates out of the method. In that case the reset of
                                // AllowUnsafeUpdates after the loop is not reached.
                                byte[] sourceData = sourceFileIn.OpenBinary();
                                try
                                {
                                    PutAllFileDirectly(sourceData, app.Request, SPContext.Current.Site, destFolder, destFileName);
                                    isSuccess = true;
                                }
                                catch (Exception exc)
                                {
                                    FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:ProcessCopyLocation", exc.ToString());
                                }
                            }
                            else
                            {
                                // Both lists protected or neither protected: SharePoint's own
                                // CopyTo with the full destination URL and overwrite on, after the
                                // folder check.
                                SPFile sourceFileOut = sourceWeb.GetFile(sourceUrl);
                                FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:ProcessCopyLocation", "sourceFile.Url = " + sourceFileOut.Url);
                                SPFolder folder = null;
                                try
                                {
                                    folder = sourceWeb.GetFolder(destFolder);
                                    if (folder.Exists && !string.IsNullOrEmpty(folder.Url))
                                    {
                                        try
                                        {
                                            sourceFileOut.CopyTo(des, true);
                                            isSuccess = true;
                                        }
                                        catch (Exception exc)
                                        {
                                            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:ProcessCopyLocation", exc.ToString());
                                        }
                                    }
                                }
                                catch (Exception exc)
                                {
                                    FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:ProcessCopyLocation", exc.ToString());
                                }
                            }
                        }
                        else
                        {
                            // Extensions that IsSupported rejects are always copied with CopyTo,
                            // whatever the protection of either library.
                            SPFile sourceFileOut = sourceWeb.GetFile(sourceUrl);
                            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:ProcessCopyLocation", "sourceFile.Url = " + sourceFileOut.Url);
                            SPFolder folder = null;
                            try
                            {
                                folder = sourceWeb.GetFolder(destFolder);
                                if (folder.Exists && !string.IsNullOrEmpty(folder.Url))
                                {
                                    try
                                    {
                                        sourceFileOut.CopyTo(des, true);
                                        isSuccess = true;
                                    }
                                    catch (Exception exc)
                                    {
                                        FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:ProcessCopyLocation", exc.ToString());
                                    }
                                }
                            }
                            catch (Exception exc)
                            {
                                FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:ProcessCopyLocation", exc.ToString());
                            }
                        }
                        // CompleteRequest only tells ASP.NET to skip the remaining pipeline
                        // events. Later loop iterations still run and write to the same response.
                        app.CompleteRequest();
                        if (isSuccess)
                        {
                            KMLog.Write(SPResource.ProductName, Severity.Two, "User: " + _currentLoginName + "\t Request: Copy \t Object: " + "From: " + _httpMode + app.Request.Url.Authority + sourceUrl + ", To: " + _httpMode + app.Request.Url.Authority + des);
                            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:ProcessCopyLocation", "Copy sucess from location '" + sourceUrl + "' to location '" + des + @"'");
                            app.Response.StatusCode = 200;
                            // The script calls commitPopup on the hosting frame, which closes the
                            // SharePoint dialog that started the copy.
                            app.Response.Write("<script type='text/javascript'>window.frameElement.commitPopup();</script>");
                            app.Response.Flush();
                        }
                        else
                        {
                            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:ProcessCopyLocation", "Copy location failure '" + sourceUrl + "' to location '" + des + @"'");
                            var template = Constants.CreateErrorPageCopyLocation();
                            // The template fills {0} with the current web URL, {1} with the
                            // destination and {2} with the message. The plain-text line below is
                            // written only if the formatted result is empty.
                            var errorPage = string.Format(template.ToString(), SPContext.Current.Web.Url, des, "Copy location failure!!!");
                            if (!string.IsNullOrEmpty(errorPage))
                            {
                                app.Response.Output.WriteLine(errorPage);
                            }
                            else
                            {
                                app.Response.Output.WriteLine("Copy failure location '" + sourceUrl + "' to location '" + des + @"'");
                            }
                            app.Response.Flush();
                        }
                    }
                    // Restores AllowUnsafeUpdates once every destination has been handled.
                    sourceWeb.AllowUnsafeUpdates = false;
                    sourceWeb.Update();
                }
            }
            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:ProcessCopyLocation", "END");
        }

        /// <summary>
        /// Handles a multipart upload whose "destination" form field names the target folder. Files
        /// are processed from last to first, each is written and audited, and then the request is
        /// completed with status 200. When the field is missing or empty, nothing is written and
        /// the request is not completed here.
        /// </summary>
        private void UpdateAllFilesDirectly(HttpApplication application, HttpRequest req)
        {
            var destination = req.Form["destination"];
            FileLog.WriteDebug(DebugLocation.Lens, "UpdateAllFilesDirectly", "daFolderUpload->" + destination);
            if (!string.IsNullOrEmpty(destination))
            {
                // Only the first comma-separated entry is used, with line breaks removed. For
                // example, "/sites/a/Docs,/sites/a/Other" becomes "/sites/a/Docs".
                destination = destination.Split(',')[0].Replace(Environment.NewLine, string.Empty);
                for (int i = req.Files.Count - 1; i >= 0; i--)
                {
                    HttpPostedFile postedFile = req.Files[i];
                    var fileExtensionPart = Path.GetExtension(postedFile.FileName);
                    var fileName = Path.GetFileName(postedFile.FileName);
                    FileLog.WriteDebug(DebugLocation.Lens, "UpdateAllFilesDirectly", "fileName->" + fileName);
                    // The buffer is sized from ContentLength and filled by a single Read of the
                    // stream's full length.
                    byte[] fileData = new byte[postedFile.ContentLength];
                    postedFile.InputStream.Read(fileData, 0, (int)postedFile.InputStream.Length);
                    // The decoded text is used only for the InfoPath namespace test. The original
                    // bytes are what get uploaded.
                    string xmlDocument = fileData.ToDefaultEncodingString();
                    // GetExtension keeps the original case, so only a lowercase ".xml" takes the
                    // InfoPath route here, unlike UpdateFileDirectly, which lower-cases the
                    // extension.
                    if (fileExtensionPart == ".xml" && xmlDocument.Contains("http://schemas.microsoft.com/office/infopath/2003/myXSD"))
                    {
                        FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:WriteTheFile", "About upload infopath xml file!");
                        PutXmlInfoPathFile(fileData, req, SPContext.Current.Site, destination, fileName);
                    }
                    else
                    {
                        PutAllFileDirectly(fileData, req, SPContext.Current.Site, destination, fileName);
                    }
                    // One audit record per file, carrying the full site URL, destination folder,
                    // file name and the current key GUID.
                    KMLog.Write(SPResource.ProductName, Severity.Four, "User: " + _currentLoginName + "\t Request: Upload\t Object: " + SPContext.Current.Site.Url + destination + "/" + fileName + "\t KeyGUID: " + _keyGuid);
                }
                application.CompleteRequest();
                application.Response.StatusCode = 200;
            }
        }

        /// <summary>
        /// Writes a raw request body to the location in req.RawUrl. The folder is everything before
        /// the last '/' and the file name everything after it. Errors are logged and rethrown, and
        /// the audit record is written only after a successful write.
        /// </summary>
        private void UpdateFileDirectly(HttpRequest req, Stream inputStream)
        {
            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:UpdateFileDirectly", "BEGIN");
            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:UpdateFileDirectly", "inputStream.Length = " + inputStream.Length);
            var fileData = new byte[inputStream.Length];
            inputStream.Read(fileData, 0, (int)inputStream.Length);
            var packageString = fileData.ToDefaultEncodingString();
            // Detects a body that starts with a 16-character hexadecimal length followed by a
            // WebDAV propertyupdate XML block. That prefix is parsed, and byteLength + 32
            // characters are skipped to reach the file content. For example, a prefix
            // "00000000000000A0" gives 160, so the content starts at character 192.
            if (packageString.Length > 16 && packageString.Substring(16).StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\" ?><D:propertyupdate"))
            {
                var byteLength = Int32.Parse(packageString.Substring(0, packageString.IndexOf("<")), NumberStyles.HexNumber);
                packageString = packageString.Substring(byteLength + 32);
            }
            // The bytes are re-encoded from the decoded string in every case, not only when a
            // prefix was stripped.
            fileData = packageString.ToByteArray();
            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:UpdateFileDirectly", "About to upload directly to " + _httpMode + req.Url.Authority + req.RawUrl);
            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:UpdateFileDirectly", _currentLoginName + " is uploading " + req.RawUrl);
            try
            {
                FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:UpdateFileDirectly", "site = " + SPContext.Current.Site);
                // Example: RawUrl "/sites/a/Docs/form.xml" gives libraryUrl "/sites/a/Docs" and
                // fileName "form.xml".
                var libraryUrl = req.RawUrl.Substring(0, req.RawUrl.LastIndexOf('/'));
                var fileName = req.RawUrl.Substring(req.RawUrl.LastIndexOf('/') + 1);
                // Lower-cased, so ".XML" also counts as XML. A file name without a dot makes this
                // Substring throw, which the catch block logs and rethrows.
                var fileExtensionPart = fileName.Substring(fileName.LastIndexOf(".")).ToLower();
                if (fileExtensionPart == ".xml" && packageString.Contains("http://schemas.microsoft.com/office/infopath/2003/myXSD"))
                {
                    FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:WriteTheFile", "About upload infopath xml file!");
                    PutXmlInfoPathFile(fileData, req, SPContext.Current.Site, libraryUrl, fileName);
                }
                else
                {
                    PutAllFileDirectly(fileData, req, SPContext.Current.Site, libraryUrl, fileName);
                }
            }
            catch (Exception exc)
            {
                FileLog.WriteDebug(DebugLocation.Lens, exc.ToString());
                // Rethrown after logging so the caller sees the failure, and the upload audit
                // below is skipped.
                throw;
            }
            KMLog.Write(SPResource.ProductName, Severity.Four, "User: " + _currentLoginName + "\t Request: Upload\t Object: " + _httpMode + req.Url.Authority + req.RawUrl + "\t KeyGUID: " + _keyGuid);
            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:UpdateFileDirectly", "Data updated.");
            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:UpdateFileDirectly", "END");
        }

        /// <summary>
        /// Saves InfoPath XML to libraryUrl/fileName, first encrypting field values in place unless
        /// CPPattern.IsProtected reports the document as already protected. Leaf fields whose text
        /// parses as a bool or a date stay in clear text. An existing file is found by a
        /// case-insensitive name scan and overwritten with SaveBinary, otherwise a new file is
        /// added.
        /// </summary>
        private void PutXmlInfoPathFile(byte[] fileData, HttpRequest req, SPSite site, string libraryUrl, string fileName)
        {
            var encryptor = new Encryptor(EncryptionAlgorithm.Rijndael);
            using (SPSite reopenedSite = new SPSite(site.ID))
            {
                using (SPWeb web = reopenedSite.OpenWeb())
                {
                    web.AllowUnsafeUpdates = true;
                    web.Update();
                    FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PutAllFileDirectly", "Attempting to open folder: " + libraryUrl);
                    SPFolder folder = web.GetFolder(libraryUrl);
                    SPFile fileToUpdate = null;
                    var ivStr = RandomPassword.Generate(16);
                    FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PutAllFileDirectly", "We are looking for: " + libraryUrl + " with " + folder.Files.Count + " files.");
                    // Linear scan of the folder's files, matching names without regard to case,
                    // and stopping at the first match.
                    foreach (SPFile candidate in folder.Files)
                    {
                        FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PutAllFileDirectly", "In da loop");
                        FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PutAllFileDirectly", candidate.ToString().ToLower());
                        if (candidate.Name.ToLower() == fileName.ToLower())
                        {
                            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PutAllFileDirectly", candidate.ToString());
                            fileToUpdate = candidate;
                            break;
                        }
                    }
                    // With XmlResolver set to null, no external DTDs or entities are fetched while
                    // the bytes are loaded.
                    var xmlDoc = new XmlDocument { XmlResolver = null };
                    xmlDoc.Load(new MemoryStream(fileData));
                    var xRoot = XDocument.Parse(xmlDoc.OuterXml);
                    // The field namespace comes from the root's xmlns:my declaration. Single
                    // throws unless exactly one root attribute has the local name "my".
                    var myNamespace = (XNamespace)xRoot.Root.Attributes().Single(a => a.Name.LocalName == "my").Value;
                    if (!CPPattern.IsProtected(xmlDoc.OuterXml))
                    {
                        // Fields are elements in the my namespace that are either leaves or whose
                        // first descendant is in another namespace, such as rich-text content. For
                        // leaves, realvalue is the text escaped by CreateTextNode, so "a&b"
                        // becomes "a&amp;b", matching how it appears in InnerXml. Otherwise it is
                        // the element's whole XML.
                        var fields = xRoot.Root.DescendantNodes().OfType<XElement>().Where(x =>
                        x.Name.Namespace == myNamespace
                        && (!x.HasElements
                        || x.HasElements && x.Descendants().First().Name.Namespace != myNamespace)
                        ).Select(x => new
                            {
                                x,
                                prefixedName = "my:" + x.Name.LocalName,
                                realvalue = !x.HasElements ? xmlDoc.CreateTextNode(x.Value).OuterXml : x.ToString()
                            }).Distinct().ToList();
                        var reply = "";
                        var kmKeyGuid = "";
                        // With an expired key, a new key is requested once per document. A reply
                        // of exactly two '#'-separated parts, a GUID and a Base64 key, replaces
                        // the shared _encryptionKey and supplies kmKeyGuid for tagging.
                        if (_keyState == KeyState.Expired.ToString())
                        {
                            reply = new DalroFenClient(CPRegistry.KMServer, 5194).WriteTo(CPSerialization.Serialize2String(new CPMessage { Command = CPCommand.RequestNewDEK, Message = _keyGuid }));
                            if (!string.IsNullOrEmpty(reply) && reply.Split('#').Length == 2)
                            {
                                var keyParts = reply.Split('#');
                                kmKeyGuid = keyParts[0];
                                _encryptionKey = keyParts[1].ToBase64ByteArray();
                            }
                        }
                        foreach (var node in fields)
                        {
                            // Empty values are left as they are.
                            if (!string.IsNullOrEmpty(node.realvalue))
                            {
                                // Values that parse as a bool, such as "True", or as a date under
                                // the current culture are not encrypted. Only values failing both
                                // parses go on.
                                var isBool = true;
                                var isDate = true;
                                try
                                {
                                    bool.Parse(node.realvalue);
                                }
                                catch
                                {
                                    isBool = false;
                                }
                                try
                                {
                                    DateTime.Parse(node.realvalue);
                                }
                                catch
                                {
                                    isDate = false;
                                }
                                if (!isDate && !isBool)
                                {
                                    // A fresh 16-character IV is generated for each field. Its
                                    // bytes feed Encrypt and the string is stored in the CPPattern
                                    // beside the ciphertext.
                                    ivStr = RandomPassword.Generate(16);
                                    string encryptedValue = string.Empty;
                                    string encodedString = string.Empty;
                                    if (!node.x.HasElements)
                                    {
                                        // Only the Active and Expired key states encrypt. Any
                                        // other _keyState leaves the field unchanged.
                                        if (_keyState == KeyState.Active.ToString())
                                        {
                                            encryptedValue = encryptor.Encrypt(node.realvalue.ToUTF8ByteArray(), _encryptionKey, ivStr.ToByteArray()).ToBase64String();
                                            encodedString = new CPPattern
                                            {
                                                KeyGuid = _keyGuid,
                                                IV = ivStr,
                                                EncryptedString = encryptedValue
                                            }.ToString();
                                            // Text replacement over the whole document: every
                                            // exact "<my:Name>value</my:Name>" occurrence is
                                            // swapped for the encoded pattern. Elements that carry
                                            // attributes or use a different prefix do not match
                                            // and stay as they are.
                                            xmlDoc.InnerXml = xmlDoc.InnerXml.Replace(string.Format("<{0}>{1}</{0}>", node.prefixedName, node.realvalue), string.Format("<{0}>{1}</{0}>", node.prefixedName, encodedString));
                                        }
                                        else if (_keyState == KeyState.Expired.ToString())
                                        {
                                            // When the key request succeeded, the field is tagged
                                            // with the new GUID. Otherwise the current
                                            // _encryptionKey is used with the old _keyGuid.
                                            if (!string.IsNullOrEmpty(reply) && !string.IsNullOrEmpty(kmKeyGuid))
                                            {
                                                encryptedValue = encryptor.Encrypt(node.realvalue.ToUTF8ByteArray(), _encryptionKey, ivStr.ToByteArray()).ToBase64String();
                                                encodedString = new CPPattern
                                                {
                                                    KeyGuid = kmKeyGuid,
                                                    IV = ivStr,
                                                    EncryptedString = encryptedValue
                                                }.ToString();
                                                xmlDoc.InnerXml = xmlDoc.InnerXml.Replace(string.Format("<{0}>{1}</{0}>", node.prefixedName, node.realvalue), string.Format("<{0}>{1}</{0}>", node.prefixedName, encodedString));
                                            }
                                            else
                                            {
                                                encryptedValue = encryptor.Encrypt(node.realvalue.ToUTF8ByteArray(), _encryptionKey, ivStr.ToByteArray()).ToBase64String();
                                                encodedString = new CPPattern
                                                {
                                                    KeyGuid = _keyGuid,
                                                    IV = ivStr,
                                                    EncryptedString = encryptedValue
                                                }.ToString();
                                                xmlDoc.InnerXml = xmlDoc.InnerXml.Replace(string.Format("<{0}>{1}</{0}>", node.prefixedName, node.realvalue), string.Format("<{0}>{1}</{0}>", node.prefixedName, encodedString));
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // For fields with child content, the regex finds the first
                                        // "<my:Name ...>" whose content does not already begin
                                        // with the protection marker and captures the inner XML
                                        // lazily. Singleline lets '.' cross line breaks. Because
                                        // fields already encrypted now start with the marker, a
                                        // later field of the same name matches its own element.
                                        var pattern = string.Format("<{0}(?:\\s[^>]*)?>(?!ProtectedByDalroFen)(.*?)</{0}>", node.prefixedName);
                                        var fieldGroup = Regex.Match(xmlDoc.InnerXml, pattern, RegexOptions.Singleline).Groups[1];
                                        var fieldContent = fieldGroup.Value;
                                        if (_keyState == KeyState.Active.ToString())
                                        {
                                            encryptedValue = encryptor.Encrypt(fieldContent.ToUTF8ByteArray(), _encryptionKey, ivStr.ToByteArray()).ToBase64String();
                                            encodedString = new CPPattern
                                            {
                                                KeyGuid = _keyGuid,
                                                IV = ivStr,
                                                EncryptedString = encryptedValue
                                            }.ToString();
                                            // The captured inner XML, not realvalue, is encrypted
                                            // and spliced back at the group's position, which
                                            // leaves the element's tags and attributes in place.
                                            xmlDoc.InnerXml = xmlDoc.InnerXml.Remove(fieldGroup.Index, fieldGroup.Length).Insert(fieldGroup.Index, encodedString);
                                        }
                                        else if (_keyState == KeyState.Expired.ToString())
                                        {
                                            if (!string.IsNullOrEmpty(reply) && !string.IsNullOrEmpty(kmKeyGuid))
                                            {
                                                encryptedValue = encryptor.Encrypt(fieldContent.ToUTF8ByteArray(), _encryptionKey, ivStr.ToByteArray()).ToBase64String();
                                                encodedString = new CPPattern
                                                {
                                                    KeyGuid = kmKeyGuid,
                                                    IV = ivStr,
                                                    EncryptedString = encryptedValue
                                                }.ToString();
                                                // Same splice as the Active branch, but tagged with
                                                // the newly issued key GUID.
                                                xmlDoc.InnerXml = xmlDoc.InnerXml.Remove(fieldGroup.Index, fieldGroup.Length).Insert(fieldGroup.Index, encodedString);
                                            }
                                            else
                                            {
                                                encryptedValue = encryptor.Encrypt(fieldContent.ToUTF8ByteArray(), _encryptionKey, ivStr.ToByteArray()).ToBase64String();
                                                encodedString = new CPPattern
                                                {
                                                    KeyGuid = _keyGuid,
                                                    IV = ivStr,
                                                    EncryptedString = encryptedValue
                                                }.ToString();
                                                // Fallback when no new key was obtained: the current
                                                // _encryptionKey and the old _keyGuid are used.
                                                xmlDoc.InnerXml = xmlDoc.InnerXml.Remove(fieldGroup.Index, fieldGroup.Length).Insert(fieldGroup.Index, encodedString);
                                            }

                                        }
                                    }
                                }
                            }
                        }
                    }
                    // The saved bytes are the UTF-8 encoding of the possibly modified document's
                    // OuterXml, not the uploaded bytes.
                    if (fileToUpdate != null)
                    {
                        fileToUpdate.SaveBinary(xmlDoc.OuterXml.ToUTF8ByteArray());
                    }
                    else
                    {
                        // With no existing match, the file is added with overwrite on.
                        fileToUpdate = folder.Files.Add(fileName, xmlDoc.OuterXml.ToUTF8ByteArray(), true);
                    }
                    // Restores AllowUnsafeUpdates on the reopened web after the save.
                    web.AllowUnsafeUpdates = false;
                    web.Update();
                }
            }
        }
    }
}
