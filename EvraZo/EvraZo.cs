/*
 * An ASP.NET HTTP module for SharePoint that takes over file requests aimed at document libraries
 * named in an access list of AclDTO entries. isLibraryInList matches the request's site, web and
 * list against that list and, on a match, loads the entry's key id and key state into shared
 * fields. CPAuthenticate then asks an SPSecurityService whether the current user may proceed. PUT
 * uploads to a listed library are written through UpdateFileDirectly; GET and "pulldown" downloads
 * are read through ReadTheFile, unwrapped if they carry a property-update header, typed from
 * mediatypes.xml and sent as the whole response. Downloads and denials go to both FileLog and
 * KMLog, and DeleteFile recycles items with unsafe updates briefly allowed.
 */
using System;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Collections.Generic;
using System.Linq;
using DalroFen.Utils;
using DalroFen.Utils.Log;
using DalroFen.Utils.Resources;
using System.Xml.Linq;
using DalroFen.Utils.Extension;
using DalroFen.Utils.XmlRepositories;
using DalroFen.Utils.Security;
using DalroFen.Utils.Security.SharePoint;
using DalroFen.Utils.XmlRepositories.Domains;

namespace DalroFen
{
    public partial class EvraZo : IHttpModule
    {
        /// <summary>
        /// Install path checked by DownloadViaPulldown: an unlisted library is handled only when
        /// this value ends in "12\".
        /// </summary>
        private string spInstallLocation;

        private List<AclDTO> _aclList;

        /// <summary>
        /// Starts null; GetEncryptionKey is called whenever isLibraryInList finds a match.
        /// </summary>
        private byte[] _encryptionKey = null;

        /// <summary>
        /// Holds the security service built by the most recent CPAuthenticate call, so it reflects
        /// the last library checked.
        /// </summary>
        private ICPSecurityService _cpSecurity;

        public string ModuleName
        {
            get
            {
                return "EvraZo";
            }
        }
        /// <summary>
        /// Subscribes once per application instance, so the module's work runs on every request
        /// just before the page or handler executes, when SPContext is available.
        /// </summary>
        public void Init(System.Web.HttpApplication application)
        {
            application.PreRequestHandlerExecute += new EventHandler(Application_PreRequestHandlerExecute);
        }

        /// <summary>
        /// Uses the site and web of SPContext.Current, so it only works inside a SharePoint
        /// request; the other overload takes them as arguments. A null list or an empty access list
        /// gives false.
        /// </summary>
        private bool isLibraryInList(Microsoft.SharePoint.SPList spList, List<AclDTO> aclList)
        {
            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:isLibraryInList", "BEGIN");
            if (spList == null)
            {
                return false;
            }

            bool result = false;
            // Stops at the first entry that matches, so with duplicate entries the key fields come
            // from whichever one appears first.
            foreach (AclDTO aclDTO in aclList)
            {
                FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:isLibraryInList", "key = " + aclDTO.ListAbsolutePath + ", spList.RootFolder.Url = " + spList.RootFolder.Url);
                string webId = SPContext.Current.Web.ID.ToString();
                string siteId = SPContext.Current.Site.ID.ToString();
                // Ids are compared as strings made by Guid.ToString, so the stored SiteId and
                // WebId must be in the same lowercase, hyphenated form to match.
                if (siteId == aclDTO.SiteId && webId == aclDTO.WebId)
                {
                    // The list must match by id and by root-folder path. For a RootFolder.Url of
                    // "Shared Documents", the entry's ListRelativePath must be "/Shared
                    // Documents".
                    if (spList.ID.ToString() == aclDTO.ListId && aclDTO.ListRelativePath == "/" + spList.RootFolder.Url)
                    {
                        // Side effect that later steps depend on: the matched entry's key id and
                        // state become the current key, and GetEncryptionKey is run for it before
                        // true is returned.
                        _keyGuid = aclDTO.KeyGuid;
                        _keyState = aclDTO.KeyState;
                        GetEncryptionKey();
                        result = true;
                        break;
                    }
                }
            }
            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:isLibraryInList", "isLibraryInList = " + result);
            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:isLibraryInList", "END");
            return result;
        }

        /// <summary>
        /// Same matching as the overload above, but against the site and web passed in, so it can
        /// be used where SPContext.Current does not point to the right web.
        /// </summary>
        private bool isLibraryInList(List<AclDTO> list, Microsoft.SharePoint.SPList spList, Microsoft.SharePoint.SPWeb spWeb, Microsoft.SharePoint.SPSite spSite)
        {
            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:isLibraryInList", "BEGIN");
            if (spList == null)
            {
                return false;
            }

            bool result = false;
            foreach (AclDTO aclDTO in list)
            {
                FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:isLibraryInList", "key = " + aclDTO.ListAbsolutePath + ", spList.RootFolder.Url = " + spList.RootFolder.Url);
                if (spSite.ID.ToString() == aclDTO.SiteId && spWeb.ID.ToString() == aclDTO.WebId)
                {
                    if (spList.ID.ToString() == aclDTO.ListId && aclDTO.ListRelativePath == "/" + spList.RootFolder.Url)
                    {
                        _keyGuid = aclDTO.KeyGuid;
                        _keyState = aclDTO.KeyState;
                        GetEncryptionKey();
                        result = true;
                        break;
                    }
                }
            }
            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:isLibraryInList", "isLibraryInList = " + result);
            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:isLibraryInList", "END");
            return result;
        }

        /// <summary>
        /// Maps a version URL to its current file by dropping the "/_vti_history/" segment and the
        /// one folder after it. Example: "/s/Docs/_vti_history/512/a.docx" gives "512/a.docx", then
        /// "/a.docx", and the result is "/s/Docs/a.docx".
        /// </summary>
        private static string GetUrlPrimaryFile(string urlHistoryFile)
        {
            string append = urlHistoryFile.Substring(urlHistoryFile.IndexOf("/_vti_history/") + "/_vti_history/".Length);
            append = append.Substring(append.IndexOf("/"));
            return urlHistoryFile.Substring(0, urlHistoryFile.IndexOf("/_vti_history/")) + append;

        }

        /// <summary>
        /// Drops double quotes, backslashes and control characters so the name can sit inside the
        /// quoted filename of a Content-Disposition header. Example: a"b\c.txt becomes abc.txt.
        /// </summary>
        private static string ToHeaderFileName(string fileName)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(fileName.Length);
            foreach (char c in fileName)
            {
                if (c == '"' || c == '\\' || char.IsControl(c))
                {
                    continue;
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Handles only PUT uploads into a listed library; for any other library it just logs and
        /// returns, leaving the request to SharePoint.
        /// </summary>
        private void ProcessPutCommand(HttpApplication application, List<AclDTO> protectList, HttpRequest req)
        {
            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:ProcessPutCommand", "BEGIN");
            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:ProcessPutCommand", "We are uploading a file via 'PUT' command!");
            // The library is everything between the leading slash and the last slash. For
            // "/sites/a/Docs/f.docx" the last '/' is at 13, so Substring(1, 12) gives
            // "sites/a/Docs", which then becomes "/sites/a/Docs".
            int destLibStartIndex = req.RawUrl.LastIndexOf('/') - 1;
            string destLibName = req.RawUrl.Substring(1, destLibStartIndex);
            // Turns '+' into a space before decoding, so form-style encoded names resolve to the
            // real library path.
            destLibName = Microsoft.SharePoint.Utilities.SPEncode.UrlDecodeAsUrl(destLibName.Replace("+", " "));
            if (!destLibName.StartsWith("/"))
            {
                destLibName = "/" + destLibName;
            }
            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:ProcessPutCommand", "destLib = " + destLibName);

            // GetList resolves the library by its server-relative URL; the match also sets the key
            // fields that UpdateFileDirectly uses.
            if (isLibraryInList(SPContext.Current.Web.GetList(destLibName), protectList))
            {
                FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:ProcessPutCommand", destLibName + " is protected");
                FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:ProcessPutCommand", "The file will be encrypted.");

                // The raw request body is handed over as is and written by UpdateFileDirectly,
                // bypassing SharePoint's own upload handling.
                UpdateFileDirectly(req, req.InputStream);
                FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:ProcessPutCommand", "The file, " + req.RawUrl + ", is encrypted.");
                // CompleteRequest skips the remaining pipeline stages, so the normal PUT handler
                // never stores an unencrypted copy.
                application.CompleteRequest();
                application.Response.StatusCode = 200;
            }

            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:ProcessPutCommand", "END");
        }

        /// <summary>
        /// Serves GET downloads from a listed library itself; for unlisted libraries it does
        /// nothing and SharePoint answers normally.
        /// </summary>
        private void ProcessGetCommand(HttpApplication application, List<AclDTO> protectList, HttpRequest req)
        {
            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:ProcessGetCommand", "BEGIN");
            // Library path is cut from FilePath the same way as in ProcessPutCommand, while the
            // file itself is later read using RawUrl.
            int destLibEndIndex = req.FilePath.LastIndexOf('/') - 1;
            string destLibName = req.FilePath.Substring(1, destLibEndIndex);
            destLibName = Microsoft.SharePoint.Utilities.SPEncode.UrlDecodeAsUrl(destLibName.Replace("+", " "));
            if (!destLibName.StartsWith("/"))
            {
                destLibName = "/" + destLibName;
            }
            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:ProcessGetCommand", "destLib = " + destLibName);
            SPList spList = SPContext.Current.Web.GetList(destLibName);
            if (isLibraryInList(spList, protectList))
            {
                // Passes false for isViewRequest, so the check is made for a download rather than
                // a view.
                if (CPAuthenticate(spList, protectList, SPContext.Current.Web, false))
                {
                    FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:ProcessGetCommand", "The file is being decrypted.");
                    // The site URL and the decoded request URL identify the file. Per the log
                    // lines that follow, the returned bytes are the decrypted content.
                    byte[] theFileData = ReadTheFile(SPContext.Current.Site.Url, Microsoft.SharePoint.Utilities.SPEncode.UrlDecodeAsUrl(req.RawUrl));
                    FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:ProcessGetCommand", req.RawUrl + " has been decrypted for " + _currentLoginName);
                    KMLog.Write(SPResource.ProductName, Severity.Informational, "User: " + _currentLoginName + "\t Request: Download\t Object: " + _httpMode + req.Url.Authority + req.RawUrl);

                    try
                    {
                        // Unwraps content that starts with a property-update XML block. The
                        // characters before the first '<' are read as a hex number n, and the
                        // first n + 32 characters are dropped. Example: a prefix
                        // "000000000000003A" gives n = 58, so the content starts at character 90.
                        // Content shorter than 16 characters or a prefix that is not hex throws;
                        // the error is logged and the bytes stay as read.
                        string strCipherFile = theFileData.Length == 0 ? "" : theFileData.ToDefaultEncodingString();
                        if (!string.IsNullOrEmpty(strCipherFile))
                        {
                            // The first 16 characters are skipped before testing for the XML
                            // header, so content must be at least that long.
                            string strCipherFileStart = strCipherFile.Substring(16);
                            if (strCipherFileStart.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\" ?><D:propertyupdate"))
                            {
                                string str_as_hex = strCipherFile.Substring(0, strCipherFile.IndexOf('<'));
                                int n_as_hex = Int32.Parse(str_as_hex, System.Globalization.NumberStyles.HexNumber);

                                strCipherFile = strCipherFile.Substring(n_as_hex + 32);
                                theFileData = strCipherFile.ToByteArray();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:ProcessGetCommand", ex.Message);
                        FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:ProcessGetCommand", ex.StackTrace);
                    }

                    FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:ProcessGetCommand", "About to start the new code.");
                    string fileName = req.RawUrl;
                    FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:ProcessGetCommand", "fileName = " + fileName);
                    fileName = Microsoft.SharePoint.Utilities.SPEncode.UrlDecodeAsUrl(fileName);
                    FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:ProcessGetCommand", "fileName = " + fileName);
                    // Extract the base file name, just in case it contains 
                    // directory information
                    string baseFileName = fileName.Substring(fileName.LastIndexOf("/") + 1);
                    FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:ProcessGetCommand", "baseFileName = " + baseFileName);


                    // Extract the file extension
                    int index = fileName.LastIndexOf(".");
                    // The extension keeps its dot (".docx"), because that is the form compared
                    // against the fileExtension values in mediatypes.xml. With no dot it stays
                    // empty, so no media type matches.
                    string fileType = "";
                    if (index != -1)
                        fileType = fileName.Substring(index);

                    // Open mediatypes.xml file and find out the Content Type 
                    // associated with this type of file based on its extension.     
                    // Create an XML Document object and load the mediatypes.xml file
                    XDocument doc = XDocument.Load(CPRegistry.InstalledDirPath + "Config\\" + "mediatypes.xml");

                    // Call the descendant elements of this doc through "Descendants" 
                    var contentType = doc.Descendants("mediaType")
                    // For each element find the child elements "fileExtension" and check their values
                    .Where(v => v.Element("fileExtensions").Elements("fileExtension").Any(fe => fe.Value == fileType))
                    // For each element select the child element "contentType" and return its value
                    .Select(v => v.Element("contentType").Value)
                    // return the first one
                    .FirstOrDefault();


                    // Clear discards anything already buffered, so the response holds only the
                    // headers and bytes written below.
                    application.Response.Clear();
                    application.Response.Buffer = true;
                    // When no mediaType in mediatypes.xml lists the extension, FirstOrDefault
                    // yields null and no explicit type is set.
                    application.Response.ContentType = contentType;
                    // Everything except plain text is forced to download as an attachment. Plain
                    // text is shown inline, with nosniff telling the browser not to guess another
                    // type.
                    if (contentType != "text/plain")
                    {
                        application.Response.AddHeader("Content-Disposition", "attachment;filename=\"" + ToHeaderFileName(baseFileName) + "\"");
                        application.Response.AddHeader("Content-Length", theFileData.Length.ToString());
                    }
                    else
                    {
                        application.Response.AddHeader("X-Content-Type-Options", "nosniff");
                        application.Response.AddHeader("Content-Length", theFileData.Length.ToString());
                    }
                    // BinaryWrite is skipped for empty content, while the Content-Length header
                    // (0) is still sent.
                    if (theFileData.Length > 0)
                    {
                        application.Response.BinaryWrite(theFileData);
                    }
                    // Response.End ends the request here, so the SharePoint handler never runs and
                    // cannot send the stored bytes after these.
                    application.Response.End();
                }
                else
                {
                    FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:ProcessGetCommand", "Access denied to " + _currentLoginName + " when attempting to access " + req.RawUrl);
                    KMLog.Write(SPResource.ProductName, Severity.Three, "User: " + _currentLoginName + "\t Request: Denied\t Object: " + _httpMode + req.Url.Authority + req.RawUrl);
                    FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:ProcessGetCommand", "try redirecting to " + _redirectAddress + "/_Layouts/accessdenied.aspx");

                    // Any exception from SPUtility.HandleAccessDenied is only logged; the method
                    // then reaches its end without writing a body.
                    try
                    {
                        SPUtility.HandleAccessDenied(new Exception("You don’t have access rights to see this content"));
                    }
                    catch (Exception ex)
                    {
                        FileLog.WriteDebug(DebugLocation.Lens, ex.ToString());
                    }
                }
            }
            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:ProcessGetCommand", "END");
        }

        /// <summary>
        /// Returns false both when the user is refused and when anything throws, so callers treat
        /// errors as a denial.
        /// </summary>
        private bool CPAuthenticate(SPList destLib, List<AclDTO> protectList, SPWeb web, bool isViewRequest)
        {
            bool result = false;

            try
            {
                // Single throws unless exactly one entry has this list id and root path. Missing
                // or duplicate entries therefore lead to false, not to access. Site and web ids
                // are not part of this match.
                _cpSecurity = new SPSecurityService()
                {
                    Acl = protectList.Single(a => a.ListId == destLib.ID.ToString() && "/" + destLib.RootFolder.Url == a.ListRelativePath),
                    HttpContext = HttpContext.Current,
                    SPWeb = web,
                    IsViewRequest = isViewRequest,
                };
                // The outcome depends on the current HttpContext and web, with the view flag
                // chosen by the caller.
                result = _cpSecurity.Authenticate();
            }
            catch (Exception ex)
            {
                FileLog.WriteDebug(DebugLocation.Lens, ex.ToString());
            }

            return result;
            
        }

        /// <summary>
        /// Handles downloads started from a list item's menu, where the file is named in the
        /// SourceUrl query parameter rather than in the path.
        /// </summary>
        private void DownloadViaPulldown(HttpApplication application, List<AclDTO> protectList, HttpRequest req)
        {
            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:DownloadViaPulldown", "BEGIN");

            // EXTRACT source url from RawUrl

            int destLibStartIndex = req.RawUrl.IndexOf("SourceUrl=") + 13;
            // The start index skips the 10 characters of "SourceUrl=" plus the first three
            // characters of its value. With "SourceUrl=%2Fsites%2FDocs%2Fa.docx", the value starts
            // after "%2F". The appended "&" guarantees the cut below finds one.
            string srcUrl = req.RawUrl.Substring(destLibStartIndex) + "&";
            srcUrl = Microsoft.SharePoint.Utilities.SPEncode.UrlDecodeAsUrl(srcUrl);

            // Extract source URL that is used by the "pulldown" menu download of an office document.
            // It ends at the next parameter ("&Source=", "&source=" or any other) or at the URL's end.
            int pos = srcUrl.IndexOf('&');
            // Keeps only the SourceUrl value: the text up to the next parameter, or up to the "&"
            // added above when SourceUrl is the last one.
            srcUrl = srcUrl.Substring(0, pos);

            // Strip off the file name from the source URL to compare with document library name.
            int destLibEndIndex = srcUrl.LastIndexOf('/');
            // Removes the file name, so "sites/Docs/a.docx" becomes "sites/Docs", and the check
            // below restores the leading slash.
            srcUrl = srcUrl.Substring(0, destLibEndIndex);


            if (!srcUrl.StartsWith("/"))
            {
                srcUrl = "/" + srcUrl;
            }

            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:DownloadViaPulldown", "destLib = " + srcUrl);

            SPList spList = SPContext.Current.Web.GetList(srcUrl);
            // The match sets the key fields before CPAuthenticate and ReadTheFile run.
            if (isLibraryInList(spList, protectList))
            {
                // Unlike the library path, srcFile keeps the whole value, including its leading
                // part. Adding "&" to RawUrl makes IndexOf succeed even when SourceUrl is the
                // final parameter.
                int startIndex = req.RawUrl.IndexOf("SourceUrl=") + 10;
                int count = (req.RawUrl + "&").IndexOf('&', startIndex) - startIndex;
                string srcFile = req.RawUrl.Substring(startIndex, count);
                srcFile = Microsoft.SharePoint.Utilities.SPEncode.UrlDecodeAsUrl(srcFile.Replace("+", " "));

                if (CPAuthenticate(spList, protectList, SPContext.Current.Web, false))
                {
                    FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:DownloadViaPulldown", srcFile + " has been decrypted for " + _currentLoginName);
                    KMLog.Write(SPResource.ProductName, Severity.Informational, "User: " + _currentLoginName + "\t Request: Download\t Object: " + _httpMode + req.Url.Authority + srcFile);

                    // The file is read by the site URL and the decoded SourceUrl path, not by the
                    // request's own path.
                    byte[] theFileData = ReadTheFile(SPContext.Current.Site.Url, srcFile);

                    try
                    {
                        string strCipherFile = theFileData.Length == 0 ? "" : theFileData.ToDefaultEncodingString();
                        if (!string.IsNullOrEmpty(strCipherFile))
                        {
                            string strCipherFileStart = strCipherFile.Substring(16);
                            if (strCipherFileStart.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\" ?><D:propertyupdate"))
                            {
                                string str_as_hex = strCipherFile.Substring(0, strCipherFile.IndexOf('<'));
                                int n_as_hex = Int32.Parse(str_as_hex, System.Globalization.NumberStyles.HexNumber);

                                strCipherFile = strCipherFile.Substring(n_as_hex + 32);
                                theFileData = strCipherFile.ToByteArray();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:DownloadViaPulldown", ex.Message);
                        FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:DownloadViaPulldown", ex.StackTrace);
                    }

                    // When the content decodes to a single space, nothing is written and the
                    // request goes on to SharePoint as usual.
                    if (theFileData.ToDefaultEncodingString() == " ")
                    {
                    }
                    else
                    {
                        #region new code
                        // Extract the base file name, just in case it contains 
                        // directory information
                        string baseFileName = srcFile.Substring(srcFile.LastIndexOf("/") + 1);
                        FileLog.WriteDebug(DebugLocation.Lens, "Lens.DownloadViaPulldown", "baseFileName = " + baseFileName);

                        // Extract the file extension
                        int index = srcFile.LastIndexOf(".");
                        string fileType = "";
                        if (index != -1)
                            fileType = srcFile.Substring(srcFile.LastIndexOf("."));
                        FileLog.WriteDebug(DebugLocation.Lens, "Lens.DownloadViaPulldown", "fileType = " + fileType);

                        // Open mediatypes.xml file and find out the Content Type 
                        // associated with this type of file based on its extension. 

                        // Create an XML Document object and load the mediatypes.xml file
                        XDocument doc = XDocument.Load(CPRegistry.InstalledDirPath + "Config\\" + "mediatypes.xml");

                        // Call the descendant elements of this doc through "Descendants" 
                        var contentType = doc.Descendants("mediaType")
                        // For each element find the child elements "fileExtension" and check their values
                        .Where(v => v.Element("fileExtensions").Elements("fileExtension").Any(fe => fe.Value == fileType))
                        // For each element select the child element "contentType" and return its value
                        .Select(v => v.Element("contentType").Value)
                        // return the first one
                        .FirstOrDefault();


                        application.Response.Clear();
                        application.Response.Buffer = true;
                        application.Response.ContentType = contentType;

                        // Make sure the encoding, encrypting, and sending back 
                        // to the browser of the file name works regardless of 
                        // the browser and operating system combination.
                        HttpBrowserCapabilities browserCapabilities = req.Browser;

                        // For IE only, the name is URL-encoded with '+' turned back into spaces
                        // before quoting. Other browsers get the raw name.
                        if (browserCapabilities.Browser == "IE")
                        {
                            baseFileName = HttpUtility.UrlEncode(baseFileName).Replace("+", " ");
                        }

                        application.Response.AddHeader("Content-Disposition", "attachment;filename=\"" + ToHeaderFileName(baseFileName) + "\"");
                        application.Response.AddHeader("Content-Length", theFileData.Length.ToString());


                        if (theFileData.Length > 0)
                        {
                            application.Response.BinaryWrite(theFileData);
                        }

                        // Flush sends the buffered headers and bytes before End stops the request.
                        application.Response.Flush();
                        application.Response.End();
                        #endregion
                    }
                }
                else
                {
                    FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:DownloadViaPulldown", _currentLoginName + " has been denied access to " + srcFile);
                    KMLog.Write(SPResource.ProductName, Severity.Three, "User: " + _currentLoginName + "\t Request: Denied\t Object: " + _httpMode + req.Url.Authority + srcFile);

                    FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:DownloadViaPulldown", "Redirect to accessdenied.aspx page");
                    SPUtility.HandleAccessDenied(new Exception("You don’t have access rights to see this content"));
                }
            }
            else if (spInstallLocation.EndsWith("12\\"))
            {
                // Reached for unlisted libraries only under the "12\" install path. The file name
                // is parsed from SourceUrl as in the listed branch.
                int startIndex = req.RawUrl.IndexOf("SourceUrl=") + 10;
                int count = (req.RawUrl + "&").IndexOf('&', startIndex) - startIndex;
                string srcFile = req.RawUrl.Substring(startIndex, count);
                srcFile = Microsoft.SharePoint.Utilities.SPEncode.UrlDecodeAsUrl(srcFile.Replace("+", " "));

                byte[] theFileData = ReadTheFile(SPContext.Current.Site.Url, srcFile);
                // Any content at all means the request is left untouched. Only an empty read
                // continues and is sent as an empty attachment with Content-Length 0.
                if (theFileData.Length > 0)
                {
                    return;
                }

                FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:DownloadViaPulldown", "theFileData.Length = " + theFileData.Length);

                if (theFileData.ToDefaultEncodingString() == " ")
                {
                }
                else
                {
                    #region new code
                    // Extract the base file name, just in case it contains 
                    // directory information
                    string baseFileName = srcFile.Substring(srcFile.LastIndexOf("/") + 1);
                    FileLog.WriteDebug(DebugLocation.Lens, "Lens.DownloadViaPulldown", "baseFileName = " + baseFileName);

                    // Extract the file extension
                    int index = srcFile.LastIndexOf(".");
                    string fileType = "";
                    if (index != -1)
                        fileType = srcFile.Substring(srcFile.LastIndexOf("."));
                    FileLog.WriteDebug(DebugLocation.Lens, "Lens.DownloadViaPulldown", "fileType = " + fileType);

                    // Open mediatypes.xml file and find out the Content Type 
                    // associated with this type of file based on its extension.     

                    // Create an XML Document object and load the mediatypes.xml file
                    XDocument doc = XDocument.Load(CPRegistry.InstalledDirPath + "Config\\" + "mediatypes.xml");

                    // Call the descendant elements of this doc through "Descendants" 
                    var contentType = doc.Descendants("mediaType")
                    // For each element find the child elements "fileExtension" and check their values
                    .Where(v => v.Element("fileExtensions").Elements("fileExtension").Any(fe => fe.Value == fileType))
                    // For each element select the child element "contentType" and return its value
                    .Select(v => v.Element("contentType").Value)
                    // return the first one
                    .FirstOrDefault();


                    application.Response.Clear();
                    application.Response.Buffer = true;
                    application.Response.ContentType = contentType;

                    application.Response.AddHeader("Content-Disposition", "attachment;filename=\"" + ToHeaderFileName(baseFileName) + "\"");
                    application.Response.AddHeader("Content-Length", theFileData.Length.ToString());


                    if (theFileData.Length > 0)
                    {
                        application.Response.BinaryWrite(theFileData);
                    }

                    application.Response.Flush();
                    application.Response.End();
                    #endregion
                }
            }

            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:DownloadViaPulldown", "END");
        }


        /// <summary>
        /// Moves a list item to the recycle bin and, when asked, records the deletion in the KM
        /// log.
        /// </summary>
        private void DeleteFile(Guid listId, int itemId, bool isLogToKM)
        {
            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:DeleteFile", "BEGIN");
            // Unsafe updates must be allowed on the current web before an item can be changed
            // during a GET request.
            SPContext.Current.Web.AllowUnsafeUpdates = true;
            SPContext.Current.Web.Update();
            try
            {
                SPList list = SPContext.Current.Web.Lists[listId];
                SPListItem item = list.GetItemById(itemId);
                // The URL is captured before Recycle, because it is needed for the log message
                // afterwards.
                string strItemURL = item.Url;
                item.Recycle();

                if (isLogToKM)
                {
                    FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:DeleteFile", SPContext.Current.Web.Url + "/" + strItemURL + " has been deleted.");
                    string strKMMessage = "";
                    // A library entry is logged by its file URL. Other lists are logged by folder
                    // plus id: "Lists/Tasks/5_.000" with id 5 gives ".../Lists/Tasks/5".
                    if (list.BaseType == SPBaseType.DocumentLibrary)
                    {
                        strKMMessage = "User: " + _currentLoginName + "\t Request: Delete file\t Object: " + SPContext.Current.Web.Url + "/" + strItemURL;
                    }
                    else
                    {
                        strKMMessage = "User: " + _currentLoginName + "\t Request: Delete item\t Object: " + SPContext.Current.Web.Url + "/" + strItemURL.Substring(0, strItemURL.LastIndexOf("/") + 1) + itemId;
                    }
                    KMLog.Write(SPResource.ProductName, Severity.Informational, strKMMessage);
                }
            }
            catch (Exception ex)
            {
                FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:DeleteFile", ex.ToString());
            }
            // Runs whether or not the deletion failed, because the catch above swallows the error,
            // so the web never stays open to unsafe updates.
            SPContext.Current.Web.AllowUnsafeUpdates = false;
            SPContext.Current.Web.Update();
            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:DeleteFile", "END");
        }

    }

}
