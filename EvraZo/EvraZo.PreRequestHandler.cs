/*
 * Runs before the handler of each SharePoint request. It looks at the request's path, query
 * string, form fields and SOAP or client-object-model bodies to decide whether the target list or
 * library appears in the stored access-control list. For lists that match, it runs the permission
 * check. It also attaches request filters that encrypt uploaded files and form fields, and
 * response filters that decrypt page output, or it writes the response itself (check-out denials,
 * recycle and delete calls). Per-request values such as the key GUID, key state, encryption key
 * and redirect address live in instance fields, so they are reset first. The branches run in a
 * fixed order and only some of them return early, so one request can pass through several
 * branches.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

using System.Reflection;
using Microsoft.Win32;
using DalroFen.Utils;
using DalroFen.Utils.Log;
using System.Xml;
using DalroFen.Utils.CPEncryptionFiles;
using DalroFen.Utils.Crypt;
using DalroFen.Utils.Extension;
using DalroFen.Utils.Resources;
using DalroFen.Utils.SecureComm;
using EvraZo.Filter;
using System.Collections.Generic;
using DalroFen.Utils.XmlRepositories.Domains;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Linq;
using DalroFen.Utils.SPService;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Xml.Schema;
using System.Security.Cryptography;
using Microsoft.SharePoint.Utilities;

namespace DalroFen
{
    #region Class: Filter Domain

    /// <summary>
    /// The class used to do more complex filtering on ACLs than normal SPFolder security allows
    /// </summary>
    #endregion

    public partial class EvraZo : IHttpModule
    {
        #region Utility Methods
        /// <summary>
        /// Handler for the PreRequestHandlerExecute pipeline event. It is not called directly: the
        /// HttpApplication passed as source supplies the request and response. It reads the
        /// protected-list configuration and then walks a series of URL and verb tests. Each test
        /// can call CheckProtectLibraryAndPermissionUser, attach a filter, or end the request.
        /// GC.Collect at the bottom runs only on paths that fall through without returning.
        /// </summary>
        private void Application_PreRequestHandlerExecute(Object source, EventArgs e)
        {
            // reset vars
            _keyState = "";
            spInstallLocation = "";
            _httpMode = "http://";
            _redirectAddress = "";
            // The supported-extension list is stored as one string with '#' between entries. It is
            // split here into the array that IsSupported checks further down.
            _supportedFiles = new CPSupportedFileType().Data.Split('#');

            // _aclList is set to null here and only filled in after the PROPFIND, guest and
            // static-file exits. Code on those early paths must not rely on it.
            _aclList = null;
            // The key ring is a fresh empty list for each request. Nothing in this method adds to
            // it.
            _keyring = new List<AclDTO>();
            _keyGuid = String.Empty;
            _key = String.Empty;
            _encryptionKey = null;

            _authority = "";
            _listUrl = "";
            _fileName = "";
            _showInGrid = "";

            // A license object is created once per request. license.IsValid() gates every branch
            // that changes request content (file and field encryption, InfoPath request filtering,
            // PUT processing). Permission checks run whether or not the license is valid.
            CPLicense license = new CPLicense();

            // The event source is the HttpApplication raising the event. Its Context gives the
            // request and response that every later branch reads or rewrites.
            HttpApplication application = (HttpApplication)source;
            HttpContext context = application.Context;
            HttpRequest req = context.Request;

            // PROPFIND requests are only logged. They still skip every branch below and fall
            // through to the closing log lines and GC.Collect.
            if (req.RequestType.ToUpper() == "PROPFIND")
            {
                // A random thing that IE randomly sends. We can disregard and log this debug output for sanity. 
                FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", "We are ignoring a PROPFIND request.");
            }
            else
            {
                //ignore guest accounts
                if (req.LogonIdentity().Name.ToLower().EndsWith("guest"))
                    return;

                FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", "Version 1.8.0.44");

                // urlDecode is computed only so it can be logged. Later branches decode their own
                // pieces of the URL as needed.
                var urlDecode = SPEncode.UrlDecodeAsUrl(req.RawUrl);

                FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", "req.UrlReferrer = " + req.UrlReferrer);
                FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", "urlDecode = " + urlDecode);

                FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", "req.RequestType = " + req.RequestType);
                FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", "req.ContentLength = " + req.ContentLength);

                // Path fragments that mark static assets under _layouts. A request is skipped only
                // if its path contains "/_layouts/" and also one of these fragments anywhere in
                // the lowercased path. So "/_layouts/15/init.js" is skipped, while a .js file
                // outside _layouts is not.
                string[] arrExclude = {
                                          ".js",
                                          ".css",
                                          ".png",
                                          ".jpeg",
                                          ".jpg",
                                          ".gif",
                                          "1033/styles/themable/",
                                          "/_layouts/images",
                                          "/_layouts/1033/images"
                                      };

                if(req.FilePath.ToLower().Contains("/_layouts/") && arrExclude.Any(s => req.FilePath.ToLower().Contains(s)))
                {
                    return;
                }

                _httpMode = req.Url.AbsoluteUri.Substring(0, req.Url.AbsoluteUri.IndexOf("//") + 2);

                // An empty or missing configuration string gives an empty list, so every
                // isLibraryInList test below fails and most branches do nothing. Otherwise the
                // stored XML is deserialized into AclDTO entries. The configuration object is
                // constructed twice, once for the test and once to read the data.
                _aclList = string.IsNullOrEmpty(new CPAccessControlList().Data)
                                             ? new List<AclDTO>()
                                             : CPSerialization.DeserializeFromString<AclDTO[]>(new CPAccessControlList().Data).ToList();

                List<AclDTO> _protectList = new List<AclDTO>();
                var _allowList = new List<AclDTO>();
                // Entries whose Algorithm is "None" or "Decrypt" go to the allow list. Every other
                // algorithm value goes to _protectList, which the upload, InfoPath, delete and
                // file-download branches test against. Many view branches test against the full
                // _aclList instead.
                foreach (AclDTO ac in _aclList)
                {
                    if (ac.Algorithm == "None" || ac.Algorithm == "Decrypt")
                        _allowList.Add(ac);
                    else
                        _protectList.Add(ac);
                }

                

                
                try
                {
                    _currentLoginName = System.Web.HttpContext.Current.User.Identity.Name.IndexOf("|") > 0 
                                            ? System.Web.HttpContext.Current.User.Identity.Name.Split('|')[System.Web.HttpContext.Current.User.Identity.Name.Split('|').Length - 1] 
                                            : System.Web.HttpContext.Current.User.Identity.Name;
                }
                catch (Exception) { }
                FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", "req.RequestType = " + req.RequestType);
                FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", "req.FilePath = " + req.FilePath);
                FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", "req.ApplicationPath = " + req.ApplicationPath);
                FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", "req.RawUrl = " + req.RawUrl);

                FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", "req.Url.AbsoluteUri: " + req.Url.AbsoluteUri);
                FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", "req.Url.Port = " + req.Url.Port);
                FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", "req.Url.Authority = " + req.Url.Authority);
                FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", "req.Url.Host = " + req.Url.Host);
                FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", "application.Server.MachineName = " + application.Server.MachineName);
                FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", "Dns.GetHostName() = " + Dns.GetHostName());

                // These locals are filled from the query string further down. listId is reused for
                // the "List", "id" and "ListId" parameters in turn.
                var cmd = "";
                var folder = "";
                var listId = "";
                var fileName = "";

                // Requests ending in author.dll are the FrontPage RPC endpoint that Office clients
                // use to open documents.
                if (req.FilePath.ToLower().EndsWith("author.dll"))
                {
                    if (req.RequestType.ToUpper() == "POST")
                    {
                        // In the integrated pipeline the whole response goes through
                        // DecryptDocFilter, which gets the user name and full ACL list. In classic
                        // mode the form's "method" field is inspected instead, and only the
                        // permission check runs.
                        if (HttpRuntime.UsingIntegratedPipeline)
                        {
                            application.Response.Filter = new DecryptDocFilter(application.Response.Filter, _currentLoginName, _aclList);
                        }
                        else
                        {
                            var method = req.Form["method"];
                            if (!String.IsNullOrEmpty(method))
                            {
                                if (method.Contains("get document"))
                                {
                                    var docName = req.Form["document_name"];
                                    if (!String.IsNullOrEmpty(docName))
                                    {
                                        var checkInList = SPContext.Current.Web.GetList(SPContext.Current.Web.Url + "/" + docName);
                                        if (checkInList != null && isLibraryInList(checkInList, _protectList))
                                        {
                                            CheckProtectLibraryAndPermissionUser(checkInList, _aclList, false);
                                        }
                                    }
                                }
                                else if (method.Contains("getDocsMetaInfo"))
                                {
                                    var urlList = req.Form["url_list"];
                                    if (!String.IsNullOrEmpty(urlList))
                                    {
                                        // url_list may hold several URLs separated by ';'. Only
                                        // the last one is used to find the list. For example,
                                        // "a.docx;Docs/b.docx" resolves with "Docs/b.docx".
                                        var tmpUrl = urlList.Split(new[] { ';' });
                                        urlList = tmpUrl[tmpUrl.Length - 1];

                                        var checkInList = SPContext.Current.Web.GetList(urlList);
                                        if (checkInList != null && isLibraryInList(checkInList, _protectList))
                                        {
                                            CheckProtectLibraryAndPermissionUser(checkInList, _aclList, false);
                                        }
                                    }
                                }
                            }
                        }
                            
                    }
                }

                // Support for UploadEx
                if (req.RawUrl.ToLower().Contains("uploadex.aspx") || (req.RawUrl.ToLower().Contains("upload.aspx")))
                {
                    if (req.FilePath.ToLower().EndsWith("/_vti_bin/shtml.dll"))
                    {
                        // Removing the shtml.dll segment from the raw URL leaves the library's
                        // form page path. The library part is whatever comes before "/Forms".
                        var listUrl = req.RawUrl.Replace("/_vti_bin/shtml.dll","");
                        FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", "listUrl = " + listUrl);
                        if (!string.IsNullOrEmpty(listUrl) && listUrl.Contains("/Forms"))
                        {
                            var isProtected = false;
                            //Grab a server admin so we can iterate through the lists.
                            SPSecurity.RunWithElevatedPrivileges(delegate()
                            {
                                using (SPSite elevatedSite = new SPSite(req.Url.ToString()))
                                {
                                    FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", "site.Url->" + elevatedSite.Url);

                                    foreach (AclDTO dto in _protectList)
                                    {
                                        var formsIndex = listUrl.IndexOf("/Forms");
                                        // desUrl is the decoded library path up to "/Forms". For
                                        // example, "/Shared%20Documents/Forms/Upload.aspx" becomes
                                        // "/Shared Documents". It is compared with
                                        // dto.ListAbsolutePath after the site URL is put directly
                                        // in front of it. Both the site ID and that joined path
                                        // must match.
                                        var desUrl = SPEncode.UrlDecodeAsUrl(listUrl.Remove(formsIndex));

                                        FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:isLibraryInList", "key = " + dto.ListAbsolutePath + ", desUrl = " + desUrl);

                                        if (elevatedSite.ID.ToString() == dto.SiteId && dto.ListAbsolutePath == elevatedSite.Url + desUrl)
                                        {
                                            // The first matching entry supplies the key GUID and
                                            // key state. GetEncryptionKey then loads the key into
                                            // _encryptionKey, and the loop stops at that entry.
                                            _keyGuid = dto.KeyGuid;
                                            _keyState = dto.KeyState;

                                            GetEncryptionKey();
                                            isProtected = true;
                                            GC.Collect();

                                            break;
                                        }
                                    }
                                }
                            });
                            
                            // Now we know this is a protected library.
                            if (isProtected)
                            {
                                // Once the library is known to be protected, the permission check
                                // runs first. Only with a valid license are the files in the
                                // request rewritten through UpdateAllFilesDirectly.
                                var list = SPContext.Current.Web.GetList(listUrl);
                                CheckProtectLibraryAndPermissionUser(list, _aclList, false);
                                if (license.IsValid())
                                {
                                    UpdateAllFilesDirectly(application, req);
                                }
                            }
                            else
                            {
                                // If they uploaded something without a key, we don't care.
                                return;
                            }
                        }
                    }

                    // Upload the file
                    listId = req.QueryString["List"];
                    // Upload POSTs carry the library GUID in the "List" parameter. new Guid throws
                    // if the value is not a GUID, and nothing around this call catches it.
                    if (req.RequestType == "POST" && (req.Files.Count > 0) && !string.IsNullOrEmpty(listId))
                    {
                        var checkInList = SPContext.Current.Web.Lists[new Guid(listId)];

                        if (isLibraryInList(checkInList, _protectList))
                        {
                            CheckProtectLibraryAndPermissionUser(checkInList, _aclList, false);

                            //begin encryption file http stream, cp-861 fixed
                            if(license.IsValid())
                            {
                                // Encrypts the uploaded files in the incoming request stream, so
                                // the stored copy is encrypted. This runs only after the
                                // permission check has passed.
                                EncryptFilesInHttpRequest(req, checkInList);
                            }
                        }
                    }
                }

                #region Protect InfoPath Form
                // Every InfoPath, download, viewer and copy branch below applies only to .aspx
                // pages under /_layouts/.
                if (req.FilePath.ToLower().Contains("/_layouts/") && req.FilePath.ToLower().EndsWith(".aspx"))
                {
                    // The install location is looked up and logged. Nothing else in this method
                    // reads it.
                    spInstallLocation = SPUtil.GetSPLocation();
                    FileLog.WriteDebug(DebugLocation.Lens,
                                       "EvraZo:PreRequestHandlerExecute",
                                       "spInstallLocation = " + spInstallLocation);
                    FileLog.WriteDebug(DebugLocation.Lens,
                                       "EvraZo:PreRequestHandlerExecute",
                                       "req.FilePath.ToLower() = " + req.FilePath.ToLower());
                    FileLog.WriteDebug(DebugLocation.Lens,
                                       "EvraZo:PreRequestHandlerExecute",
                                       "req.RequestType = " + req.RequestType);
                    // This test must come before the plain "formserver.aspx" test.
                    // "postback.formserver.aspx" also ends with "formserver.aspx", so a non-POST
                    // postback falls into the next branch.
                    if (req.FilePath.ToLower().EndsWith("postback.formserver.aspx") &&
                        req.RequestType.ToUpper() == "POST")
                    {
                        // The postback request has no form location in its own URL. The locations
                        // are taken from the query string of the page that posted it, through
                        // UrlReferrer.
                        NameValueCollection querystringParameters = HttpUtility.ParseQueryString(req.UrlReferrer.Query);

                        string listUrl = string.Empty;
                        string formFileName = string.Empty;
                        var infoPathXmlLocation = querystringParameters["XmlLocation"];
                        var infoPathXsnLocation = querystringParameters["XsnLocation"];
                        var incompleteInfoListUrl = querystringParameters["List"];
                        // XmlLocation gives both the list URL and the form file name. If
                        // XsnLocation is also present it replaces the list URL but leaves the file
                        // name. For example, XmlLocation "/Forms1/a.xml" plus an XsnLocation give
                        // the XSN path as the list and "a.xml" as the file.
                        if (!string.IsNullOrEmpty(infoPathXmlLocation))
                        {
                            listUrl = infoPathXmlLocation;
                            formFileName = Path.GetFileName(infoPathXmlLocation);
                        }
                        if (!string.IsNullOrEmpty(infoPathXsnLocation))
                        {
                            listUrl = infoPathXsnLocation;
                        }
                        // When the referrer carries a "List" parameter, the method returns at
                        // once. It logs the URL it had before the parameter was assigned, and no
                        // filters are attached.
                        if (!string.IsNullOrEmpty(incompleteInfoListUrl))
                        {
                            FileLog.WriteDebug(DebugLocation.Lens,
                                               "EvraZo:PreRequestHandlerExecute", "listUrl = " + listUrl);
                            listUrl = incompleteInfoListUrl;
                            return;
                        }
                        FileLog.WriteDebug(DebugLocation.Lens,
                                           "EvraZo:PreRequestHandlerExecute", "listUrl = " + listUrl);

                        if (!string.IsNullOrEmpty(listUrl))
                        {
                            SPList checkInList = null;
                            // The location can be either a list GUID or a server-relative URL, and
                            // the matching SPWeb lookup is chosen for each.
                            if (listUrl.CanParseGuid())
                            {
                                checkInList = SPContext.Current.Web.Lists[new Guid(listUrl)];
                            }
                            else
                            {
                                checkInList = SPContext.Current.Web.GetList(listUrl);
                            }
                            if (isLibraryInList(checkInList, _protectList))
                            {
                                FileLog.WriteDebug(DebugLocation.Lens,
                                                   "EvraZo:PreRequestHandlerExecute",
                                                   "The list is protected!");
                                if (license.IsValid())
                                {
                                    // The request filter gets the current key fields, the list and
                                    // the form file name, so that posted form data is encrypted.
                                    // It is attached only with a valid license. The decrypting
                                    // response filter below is attached either way.
                                    application.Request.Filter = new InfoPathEncryptionFilter(
                                                                                application.Request.Filter,
                                                                                _encryptionKey,
                                                                                _keyGuid,
                                                                                _keyState,
                                                                                checkInList, formFileName,
                                                                                _currentLoginName);
                                }

                                // ResponseFilterStream wraps the existing filter and hands the
                                // response text to DecryptInfoPathPostBackResponse before it is
                                // written out.
                                ResponseFilterStream responseFilterStream = new ResponseFilterStream(
                                    application.Response.Filter);
                                responseFilterStream.TransformString +=
                                    new Func<string, string>(DecryptInfoPathPostBackResponse);
                                application.Response.Filter = responseFilterStream;

                                // The authority, list URL and file name go into instance fields
                                // rather than locals, so they are still there after this method
                                // returns and the response is produced.
                                _authority = context.Request.Url.Authority;
                                _listUrl = listUrl;
                                _fileName = formFileName;
                            }
                        }
                    }
                    else if (req.FilePath.ToLower().EndsWith("formserver.aspx"))
                    {
                        string listUrl = string.Empty;
                        string formFileName = string.Empty;
                        var infoPathXmlLocation = req.QueryString["XmlLocation"];
                        var infoPathXsnLocation = req.QueryString["XsnLocation"];
                        // Here XsnLocation replaces both the list URL and the file name, unlike
                        // the postback branch. XsnLocation means a new form is being created from
                        // the template, and that is logged as "Create new document".
                        if (!string.IsNullOrEmpty(infoPathXmlLocation))
                        {
                            listUrl = infoPathXmlLocation;
                            formFileName = Path.GetFileName(infoPathXmlLocation);
                        }
                        if (!string.IsNullOrEmpty(infoPathXsnLocation))
                        {
                            listUrl = infoPathXsnLocation;
                            formFileName = Path.GetFileName(infoPathXsnLocation);
                        }
                        if (!string.IsNullOrEmpty(listUrl))
                        {
                            var checkInList = SPContext.Current.Web.GetList(listUrl);
                            if (isLibraryInList(checkInList, _protectList))
                            {
                                if (!string.IsNullOrEmpty(infoPathXsnLocation))
                                {
                                    KMLog.Write(SPResource.ProductName, Severity.One, 
                                                "User: " + _currentLoginName + "\t Request: Create new document\t Object: " + SPContext.Current.Site.Url + "/" + checkInList.RootFolder.Url);
                                }
                                // AuthorizeForInfoPath does the access decision for the form page.
                                // The response is then routed through the same InfoPath decryption
                                // callback used for postbacks.
                                AuthorizeForInfoPath(checkInList, formFileName, _protectList, false);
                                ResponseFilterStream responseFilterStream = new ResponseFilterStream(
                                    application.Response.Filter);
                                responseFilterStream.TransformString +=
                                    new Func<string, string>(DecryptInfoPathPostBackResponse);
                                application.Response.Filter = responseFilterStream;
                            }
                        }
                    }
                    else if (req.FilePath.ToLower().EndsWith("download.aspx") && (req.RequestType.Equals("GET")))
                    {
                        // File downloads from the pull-down menu are handed over whole to
                        // DownloadViaPulldown, which gets the protected list and the request.
                        DownloadViaPulldown(application, _protectList, req);
                    }
                    else if (req.FilePath.ToLower().EndsWith("xlviewer.aspx") && (req.RequestType.Equals("GET")))
                    {
                        // The Excel viewer names a document through "id" and sometimes through
                        // "Source" as well. Each one that is present is resolved and checked on
                        // its own, so the permission check can run twice.
                        listId = req.QueryString["id"];
                        var xlSource = req.QueryString["Source"];
                        if(!string.IsNullOrEmpty(listId))
                        {
                            var checkInList = SPContext.Current.Web.GetList(listId);
                            if (isLibraryInList(checkInList, _protectList))
                            {
                                CheckProtectLibraryAndPermissionUser(checkInList, _aclList, false);
                            }
                        }
                        if(!string.IsNullOrEmpty(xlSource))
                        {
                            xlSource = SPEncode.UrlDecodeAsUrl(xlSource);
                            var checkInList = SPContext.Current.Web.GetList(xlSource);
                            if (isLibraryInList(checkInList, _protectList))
                            {
                                CheckProtectLibraryAndPermissionUser(checkInList, _aclList, false);
                            }
                        }
                    }
                    else if (req.FilePath.ToLower().EndsWith("attachfile.aspx"))
                    {
                        // attachfile.aspx carries the list GUID in "ListId". The value is passed
                        // to new Guid with no empty check, so a missing or malformed parameter
                        // throws here.
                        listId = req.QueryString["ListId"];

                        var checkInList = SPContext.Current.Web.Lists[new Guid(listId)];

                        if (isLibraryInList(checkInList, _protectList))
                        {
                            CheckProtectLibraryAndPermissionUser(checkInList, _aclList, false);

                            //begin encryption file http stream, cp-861 fixed
                            if (req.RequestType.Equals("POST") && (req.Files.Count > 0)
                             && license.IsValid())
                            {
                                EncryptFilesInHttpRequest(req, checkInList);
                            }
                            // end encryption
                        }
                    }
                    else if (req.FilePath.ToLower().EndsWith("managecopies.aspx"))
                    {
                        // Manage Copies tests the whole ACL list, not only protected entries, so
                        // lists with a "None" or "Decrypt" algorithm are checked too.
                        var checkInList = SPContext.Current.Web.GetList(req.QueryString["ItemUrl"]);
                        if (isLibraryInList(checkInList, _aclList))
                        {
                            CheckProtectLibraryAndPermissionUser(checkInList, _aclList, false);
                        }
                    }
                    else if (req.RawUrl.ToLower().Contains("copyresults.aspx?"))
                    {
                        // The redirect target comes from the copy page's own raw URL. DestUrls may
                        // list several destinations separated by '|', and all of them are passed
                        // to ProcessCopyLocation.
                        _redirectAddress = CreateRedirectAddress(req.RawUrl);
                        FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", "Process copy location for Firefox browser");
                        var srcUrl = req.QueryString["SourceUrl"];
                        var dstUrls = req.QueryString["DestUrls"].Split(new[] { '|' });
                        if (!string.IsNullOrEmpty(srcUrl) && dstUrls.Length > 0)
                        {
                            ProcessCopyLocation(application, _protectList, srcUrl, dstUrls);
                        }
                        // Returns unconditionally for copyresults.aspx, whether or not any copy
                        // was processed.
                        return; //Prevent right click in Firefox
                    }
                }
                #endregion


                // Pages outside /_layouts/ are list and library pages. /lists/ paths are treated
                // as generic lists, and /forms/ paths as document libraries.
                if (!req.FilePath.ToLower().Contains("/_layouts/") && req.FilePath.ToLower().EndsWith(".aspx"))
                {
                    if (req.FilePath.ToLower().Contains("/lists/"))
                    {
                        SPList checkInList = null;
                        try
                        {
                            // SPContext.Current.List can throw on pages that are not bound to a
                            // list. The error is logged and checkInList stays null, which skips
                            // the block.
                            checkInList = SPContext.Current.List;
                        }
                        catch (Exception ex)
                        {
                            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", ex.ToString());
                        }

                        //Determine the list is a generic or issue list and is protected
                        if (checkInList != null && (checkInList.BaseType == SPBaseType.GenericList || checkInList.BaseType == SPBaseType.Issue) &&
                            isLibraryInList(checkInList, _aclList) &&
                            checkInList.BaseTemplate != SPListTemplateType.DiscussionBoard &&
                            checkInList.BaseTemplate != SPListTemplateType.Tasks &&
                            checkInList.BaseTemplate != SPListTemplateType.AdminTasks &&
                            checkInList.BaseTemplate != SPListTemplateType.GanttTasks &&
                            checkInList.BaseTemplate != SPListTemplateType.Survey)
                        {
                            // The item forms call the check with false. Other list pages call it
                            // with true, except when ShowInGrid is "True" (a case-sensitive
                            // compare), which also uses false.
                            if (req.FilePath.ToLower().Contains("dispform.aspx") ||
                                req.FilePath.ToLower().Contains("editform.aspx") ||
                                req.FilePath.ToLower().Contains("newform.aspx"))
                            {
                                CheckProtectLibraryAndPermissionUser(checkInList, _aclList, false);
                            }
                            else
                            {
                                _showInGrid = req.QueryString["ShowInGrid"];
                                if (_showInGrid == "True")
                                {
                                    CheckProtectLibraryAndPermissionUser(checkInList, _aclList, false);
                                }
                                else
                                {
                                    CheckProtectLibraryAndPermissionUser(checkInList, _aclList, true);
                                }
                            }
                            if (req.FilePath.ToLower().Contains("editform.aspx") || req.FilePath.ToLower().Contains("newform.aspx"))
                            {
                                // Field encryption runs only for a POST with a body whose
                                // __EVENTTARGET ends with "SaveItem". Other postbacks, such as
                                // attachment or ribbon actions, leave the form unchanged.
                                if (req.ContentLength > 0 && req.RequestType == "POST")
                                {
                                    // A Rijndael encryptor is created once and reused for every
                                    // field encrypted in this request.
                                    DalroFen.Utils.Crypt.Encryptor encryptor = new DalroFen.Utils.Crypt.Encryptor(DalroFen.Utils.Crypt.EncryptionAlgorithm.Rijndael);
                                    if (req.Form.GetValues("__EVENTTARGET")[0].EndsWith("SaveItem") && license.IsValid())
                                    {
                                        if (req.Files.Count > 0)
                                        {
                                            EncryptFilesInHttpRequest(req, checkInList);
                                        }

                                        // Request.Form is read-only. The form collection is taken
                                        // from HttpRequest's private field, trying "_form" first
                                        // and then "form". Its private IsReadOnly flag is then
                                        // cleared so that field values can be replaced before
                                        // SharePoint reads them.
                                        NameValueCollection nv = (NameValueCollection)(typeof(HttpRequest).GetField("_form", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance) ?? typeof(HttpRequest).GetField("form", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)).GetValue(req);
                                        System.Reflection.PropertyInfo reflectedProperty = typeof(NameValueCollection).GetProperty("IsReadOnly", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                                        reflectedProperty.SetValue(nv, false, null);
                                        bool isSet = false;

                                        foreach (string key in nv.AllKeys)
                                        {
                                            if (!string.IsNullOrEmpty(nv[key]))
                                            {
                                                // By operator precedence this means (TextField and
                                                // not a plain number) or TextField_spSave or
                                                // UrlFieldDescription. For example, a TextField
                                                // holding "12345" that is not a credit-card number
                                                // stays in plain text. A TextField holding card
                                                // digits, or any non-numeric text, is encrypted.
                                                if (key.EndsWith("TextField") && !(nv[key].IsNumber() && !nv[key].IsCreditCard())
                                                    || key.EndsWith("TextField_spSave") | key.EndsWith("UrlFieldDescription"))
                                                {
                                                    // Values that already match the encrypted pattern
                                                    // are skipped. Without this test, re-saving an item
                                                    // would encrypt the ciphertext a second time.
                                                    if ((!CPPattern.IsProtected(nv[key])))
                                                    {
                                                        // Create an intitialization vector.
                                                        string iv = RandomPassword.Generate(16);
                                                        string valueNeedEncrypt = "";
                                                        //check key contains ExternalClass string
                                                        if (key.EndsWith("TextField_spSave") && nv[key].Contains("ExternalClass"))
                                                        {
                                                            // Rich-text values wrapped in an ExternalClass
                                                            // element keep only the text between the first '>'
                                                            // and the last "</". For example, `<div
                                                            // class="ExternalClassX">Hi</div>` yields "Hi". The
                                                            // whole field, wrapper included, is then replaced by
                                                            // the pattern.
                                                            valueNeedEncrypt = nv[key].Substring(nv[key].IndexOf(">") + 1, nv[key].LastIndexOf("</") - nv[key].IndexOf(">") - 1);
                                                        }
                                                        else
                                                        {
                                                            valueNeedEncrypt = nv[key];
                                                        }
                                                        // Encrypt the request
                                                        if (_keyState == KeyState.Active.ToString())
                                                        {

                                                            // With an active key the field becomes a CPPattern
                                                            // string. It holds the key GUID, the IV and the
                                                            // Base64 ciphertext of the UTF-8 value.
                                                            var output = encryptor.Encrypt(valueNeedEncrypt.ToUTF8ByteArray(),
                                                                                           _encryptionKey, iv.ToByteArray());
                                                            nv[key] = new CPPattern()
                                                            {
                                                                KeyGuid = _keyGuid,
                                                                IV = iv,
                                                                EncryptedString = output.ToBase64String(),
                                                            }.ToString();
                                                            isSet = true;
                                                        }
                                                        else if (_keyState == KeyState.Expired.ToString())
                                                        {
                                                            // With an expired key, a new data key is requested
                                                            // from the key-management server for the current key
                                                            // GUID. This happens once per field, because
                                                            // _keyState is not changed here.
                                                            DalroFenClient dalroFenClient =
                                                                new DalroFenClient(CPRegistry.KMServer,
                                                                                      5194);
                                                            var result =
                                                                dalroFenClient.WriteTo(
                                                                    new CPMessage()
                                                                    {
                                                                        Command = CPCommand.RequestNewDEK,
                                                                        Message =
                                                                            _keyGuid
                                                                    }.Serialize2String());

                                                            // The reply must be exactly "guid#base64key". The
                                                            // new key replaces _encryptionKey, but its GUID is
                                                            // written only into this field's pattern, and
                                                            // _keyGuid keeps the old value.
                                                            if (!String.IsNullOrEmpty(result) && result.Split('#').Length == 2)
                                                            {
                                                                string[] keyinfo = result.Split(new[] { '#' });

                                                                if (keyinfo.Length == 2)
                                                                {
                                                                    string keyGuid = keyinfo[0];
                                                                    _encryptionKey =
                                                                        keyinfo[1].ToBase64ByteArray();

                                                                    byte[] output =
                                                                        encryptor.Encrypt(
                                                                            valueNeedEncrypt.ToUTF8ByteArray(),
                                                                            _encryptionKey, iv.ToByteArray());
                                                                    nv[key] = new CPPattern()
                                                                    {
                                                                        KeyGuid = keyGuid,
                                                                        IV = iv,
                                                                        EncryptedString =
                                                                            output.ToBase64String(),
                                                                    }.ToString();
                                                                    isSet = true;
                                                                }
                                                            }
                                                            else
                                                            {
                                                                //Renew _encryptionKey
                                                                KMLog.Write(SPResource.ProductName, Severity.Critical,
                                                                            String.Format(
                                                                                SPResource.RenewKeystates,
                                                                                "/" + checkInList.RootFolder.Url));

                                                                byte[] output =
                                                                    encryptor.Encrypt(
                                                                        valueNeedEncrypt.ToUTF8ByteArray(),
                                                                        _encryptionKey, iv.ToByteArray());
                                                                nv[key] = new CPPattern()
                                                                {
                                                                    KeyGuid = _keyGuid,
                                                                    IV = iv,
                                                                    EncryptedString = output.ToBase64String(),
                                                                }.ToString();
                                                                isSet = true;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        // IsReadOnly is set back only when at least one field was
                                        // replaced. Fields under any key state other than Active
                                        // or Expired are left in plain text.
                                        if (isSet)
                                        {
                                            reflectedProperty.SetValue(nv, true, null);
                                        }

                                        if (req.FilePath.ToLower().Contains("newform.aspx"))
                                        {
                                            KMLog.Write(
                                                    SPResource.ProductName,
                                                    Severity.Informational,
                                                    "User: " + _currentLoginName +
                                                    " \t Request: Create new list item\t Object: " +
                                                    checkInList.ParentWeb.Url + "/" +
                                                    checkInList.RootFolder.Url);
                                        }
                                        else
                                            if (req.FilePath.ToLower().Contains("editform.aspx"))
                                            {

                                                // A missing ID logs item 0. A non-numeric ID makes
                                                // int.Parse throw.
                                                var id = req.QueryString["ID"] == null ? 0 : int.Parse(req.QueryString["ID"]);
                                                KMLog.Write(
                                                    SPResource.ProductName,
                                                    Severity.Informational,
                                                    "User: " + _currentLoginName +
                                                    " \t Request: Update list item\t Object: " +
                                                    checkInList.ParentWeb.Url + "/" +
                                                    checkInList.RootFolder.Url + "/" +
                                                    id);
                                                var removedAttachment = nv["attachmentsToBeRemovedFromServer"];
                                                //cp-1718 logging attachment operations
                                                if (!string.IsNullOrEmpty(removedAttachment))
                                                {
                                                    // attachmentsToBeRemovedFromServer is a
                                                    // ';'-separated list of attachment GUIDs. Empty
                                                    // parts are dropped, so "g1;;g2;" gives two entries.
                                                    var removedIds = removedAttachment.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                                                    if (removedIds.Length > 0)
                                                    {
                                                        var item = checkInList.GetItemById(id);
                                                        foreach (var s in removedIds)
                                                        {
                                                            // SPAttachmentCollection has no public way to look
                                                            // up an attachment by GUID. The private
                                                            // FindIndexById method is called through reflection,
                                                            // and the index it returns is used to log the
                                                            // attachment's URL.
                                                            var mi = typeof(SPAttachmentCollection).GetMethod("FindIndexById", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                                                            var index = (int)mi.Invoke(item.Attachments, new object[]{new Guid(s)});
                                                            KMLog.Write(
                                                                    SPResource.ProductName,
                                                                    Severity.Informational,
                                                                    "User: " + _currentLoginName +
                                                                    " \t Request: try Delete attachment\t Object: " +
                                                                    item.Attachments.UrlPrefix + item.Attachments[index]);
                                                        }

                                                    }
                                                }
                                            }
                                    }
                                }
                            }

                            // Single requires exactly one ACL entry whose list ID and "/"-prefixed
                            // root-folder URL match this list. It throws when there are none or
                            // more than one. The same lookup is repeated in the branches below.
                            AclDTO dto = _aclList.Single(
                                a => a.ListId == checkInList.ID.ToString() && "/" + checkInList.RootFolder.Url ==
                                        a.ListRelativePath);
                            // The decrypting response filter is attached when the entry does not
                            // allow viewing, or when CPAuthenticate passes for the current web.
                            if (!dto.AllowView || CPAuthenticate(checkInList, _aclList, SPContext.Current.Web, false))
                            {
                                ResponseFilterStream responseFilterStream = new ResponseFilterStream(application.Response.Filter);
                                responseFilterStream.TransformString += new Func<string, string>(DecryptResponseList);
                                application.Response.Filter = responseFilterStream;
                            }
                        }
                    }
                    // It might be helpful when analyzing Lists in the future to use:
                    // http://msdn.microsoft.com/en-us/library/microsoft.sharepoint.client.spbasetype(v=office.14).aspx
                    else if (req.FilePath.ToLower().Contains("/forms/"))
                    {
                        // Same null-safe context lookup as the /lists/ branch. Pages that are not
                        // bound to a list end up with a null and are skipped.
                        SPList checkInList = null;
                        try
                        {
                            checkInList = SPContext.Current.List;
                        }
                        catch (Exception ex)
                        {
                            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", ex.ToString());
                        }

                        // Determine the list is a document library and is protected
                        if (checkInList != null && checkInList.BaseType == SPBaseType.DocumentLibrary && isLibraryInList(checkInList, _aclList))
                        {
                            // Let them have permissions to view. An exception for the forms.
                            if (req.FilePath.ToLower().Contains("upload.aspx") || req.FilePath.ToLower().Contains("dispform.aspx") || req.FilePath.ToLower().Contains("editform.aspx") || req.FilePath.ToLower().Contains("thumbnails.aspx"))
                            {
                                CheckProtectLibraryAndPermissionUser(checkInList, _aclList, false);
                            }
                            else
                            {
                                CheckProtectLibraryAndPermissionUser(checkInList, _aclList, true);
                            }
                        }
                    }
                }

                // A RootFolder parameter (a folder being browsed inside a list) is resolved to its
                // list on any page. This also covers _layouts pages that were not handled above.
                folder = req.QueryString["RootFolder"];
                if (!string.IsNullOrEmpty(folder))
                {
                    folder = SPEncode.UrlDecodeAsUrl(folder);
                    SPList checkInList = null;
                    try
                    {
                        checkInList = SPContext.Current.Web.GetList(folder);
                    }
                    catch (Exception ex)
                    {
                        FileLog.WriteDebug(DebugLocation.Lens,
                                           "EvraZo:PreRequestHandlerExecute",
                                           "Unable to load object at " + folder);
                        FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute",
                                           ex.Message);
                        FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute",
                                           ex.StackTrace);
                    }

                    if (checkInList != null && isLibraryInList(checkInList, _aclList))
                    {
                        // The raw URL is saved as the redirect address before the check, so the
                        // check can send the user back to the same folder view.
                        _redirectAddress = CreateRedirectAddress(req.RawUrl);
                        CheckProtectLibraryAndPermissionUser(checkInList, _aclList, true);

                        AclDTO dto = _aclList.Single(
                            a => a.ListId == checkInList.ID.ToString() && "/" + checkInList.RootFolder.Url ==
                                    a.ListRelativePath);
                        if (!dto.AllowView || CPAuthenticate(checkInList, _aclList, SPContext.Current.Web, false))
                        {
                            ResponseFilterStream responseFilterStream = new ResponseFilterStream(application.Response.Filter);
                            responseFilterStream.TransformString += new Func<string, string>(DecryptResponseList);
                            application.Response.Filter = responseFilterStream;
                        }
                    }
                }

                cmd = req.QueryString["Cmd"];
                listId = req.QueryString["List"];
                // Pages named by a "List" GUID are checked here, except wpribbon.aspx and the
                // "Ctx" and "EcbView" commands. "Ctx" has its own branch below.
                if (!string.IsNullOrEmpty(listId) && !req.FilePath.ToLower().EndsWith("wpribbon.aspx") && cmd != "Ctx" && cmd != "EcbView")
                {
                    SPList checkInList = null;
                    try
                    {
                        // A malformed GUID or a missing list throws inside the try and is only
                        // logged. checkInList then stays null and the branch is skipped.
                        checkInList = SPContext.Current.Web.Lists[new Guid(listId)];
                    }
                    catch (Exception ex)
                    {
                        FileLog.WriteDebug(DebugLocation.Lens,
                                           "EvraZo:PreRequestHandlerExecute",
                                           "Unable to load object at " + listId);
                        FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute",
                                           ex.Message);
                        FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute",
                                           ex.StackTrace);
                    }

                    if (checkInList != null && isLibraryInList(checkInList, _aclList))
                    {
                        // Check-in, versions, user, workspace-creation, approval and upload pages
                        // call the check with false. Every other page that carries a "List"
                        // parameter uses true.
                        if (req.FilePath.ToLower().EndsWith("checkin.aspx") || req.FilePath.ToLower().EndsWith("versions.aspx") || req.FilePath.ToLower().EndsWith("user.aspx") || req.FilePath.ToLower().EndsWith("createws.aspx") || req.FilePath.ToLower().EndsWith("approve.aspx") || req.FilePath.ToLower().EndsWith("upload.aspx"))
                        {
                            CheckProtectLibraryAndPermissionUser(checkInList, _aclList, false);
                        }
                        else
                        {
                            CheckProtectLibraryAndPermissionUser(checkInList, _aclList, true);
                        }

                        if ((checkInList.BaseType == SPBaseType.GenericList || checkInList.BaseType == SPBaseType.Issue) &&
                            checkInList.BaseTemplate != SPListTemplateType.DiscussionBoard &&
                            checkInList.BaseTemplate != SPListTemplateType.Tasks &&
                            checkInList.BaseTemplate != SPListTemplateType.AdminTasks &&
                            checkInList.BaseTemplate != SPListTemplateType.GanttTasks &&
                            checkInList.BaseTemplate != SPListTemplateType.Survey)
                        {
                            // This is hackey, but it's the only way I can think of.
                            if (req.FilePath.ToLower().EndsWith("versions.aspx"))
                            {
                                AclDTO dto = _aclList.Single(
                                    a => a.ListId == checkInList.ID.ToString() && "/" + checkInList.RootFolder.Url ==
                                            a.ListRelativePath);
                                if (!dto.AllowView || CPAuthenticate(checkInList, _aclList, SPContext.Current.Web, false))
                                {
                                    ResponseFilterStream responseFilterStream = new ResponseFilterStream(application.Response.Filter);
                                    responseFilterStream.TransformString += new Func<string, string>(DecryptResponseList);
                                    application.Response.Filter = responseFilterStream;
                                }
                            }
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(listId) && cmd == "Ctx")
                {
                    SPList checkInList = null;
                    try
                    {
                        checkInList = SPContext.Current.Web.Lists[new Guid(listId)];
                    }
                    catch (Exception ex)
                    {
                        FileLog.WriteDebug(DebugLocation.Lens,
                                           "EvraZo:PreRequestHandlerExecute",
                                           "Unable to load object at " + listId);
                        FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute",
                                           ex.Message);
                        FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute",
                                           ex.StackTrace);
                    }

                    if (checkInList != null && isLibraryInList(checkInList, _aclList))
                    {
                        if ((checkInList.BaseType == SPBaseType.GenericList || checkInList.BaseType == SPBaseType.Issue) &&
                            checkInList.BaseTemplate != SPListTemplateType.DiscussionBoard &&
                            checkInList.BaseTemplate != SPListTemplateType.Tasks &&
                            checkInList.BaseTemplate != SPListTemplateType.AdminTasks &&
                            checkInList.BaseTemplate != SPListTemplateType.GanttTasks &&
                            checkInList.BaseTemplate != SPListTemplateType.Survey)
                        {
                            AclDTO dto = _aclList.Single(
                                    a => a.ListId == checkInList.ID.ToString() && "/" + checkInList.RootFolder.Url ==
                                            a.ListRelativePath);
                            if (!dto.AllowView || CPAuthenticate(checkInList, _aclList, SPContext.Current.Web, false))
                            {
                                ResponseFilterStream responseFilterStream = new ResponseFilterStream(application.Response.Filter);
                                responseFilterStream.TransformString += new Func<string, string>(DecryptResponseList);
                                application.Response.Filter = responseFilterStream;
                            }
                        }
                    }
                }


                // "ListId" is read separately from "List", so a request carrying both is checked
                // twice. The "Ctx" and "EcbView" commands are skipped here too.
                listId = req.QueryString["ListId"];
                if (!string.IsNullOrEmpty(listId) && cmd != "Ctx" && cmd != "EcbView")
                {
                    SPList checkInList = null;
                    try
                    {
                        checkInList = SPContext.Current.Web.Lists[new Guid(listId)];
                    }
                    catch (Exception ex)
                    {
                        FileLog.WriteDebug(DebugLocation.Lens,
                                           "EvraZo:PreRequestHandlerExecute",
                                           "Unable to load object at " + listId);
                        FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute",
                                           ex.Message);
                        FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute",
                                           ex.StackTrace);
                    }

                    if (checkInList != null && isLibraryInList(checkInList, _aclList))
                    {
                        // socialdataframe.aspx (notes and comments on an item) gets the check with
                        // false, and its callback POST is rewritten below. Every other page with a
                        // ListId gets the check with true.
                        if (req.FilePath.ToLower().EndsWith("socialdataframe.aspx"))
                        {
                            CheckProtectLibraryAndPermissionUser(checkInList, _aclList, false);
                            if (req.RequestType == "POST" && req.Form.Count > 0)
                            {
                                if (license.IsValid())
                                {
                                    // The same reflection unlock of the form collection as for
                                    // list items. Here the only field touched is __CALLBACKPARAM.
                                    NameValueCollection nv = (NameValueCollection)(typeof(HttpRequest).GetField("_form", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance) ?? typeof(HttpRequest).GetField("form", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)).GetValue(req);
                                    System.Reflection.PropertyInfo reflectedProperty = typeof(NameValueCollection).GetProperty("IsReadOnly", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                                    reflectedProperty.SetValue(nv, false, null);
                                    bool isSet = false;
                                    foreach (string key in nv.AllKeys)
                                    {
                                        if (!string.IsNullOrEmpty(nv[key]) && key == "__CALLBACKPARAM")
                                        {
                                            DalroFen.Utils.Crypt.Encryptor encryptor = new DalroFen.Utils.Crypt.Encryptor(DalroFen.Utils.Crypt.EncryptionAlgorithm.Rijndael);

                                            // Create an intitialization vector.
                                            string iv = RandomPassword.Generate(16);

                                            XmlDocument xmldoc = new XmlDocument();
                                            // With XmlResolver set to null, the callback XML is
                                            // parsed without resolving external entities or DTDs.
                                            xmldoc.XmlResolver = null;
                                            xmldoc.LoadXml(nv[key]);

                                            // XDocument.Elements returns only the root element, so
                                            // a value is found only when the callback root is an
                                            // Item element with type="Add". In that case
                                            // RTEContents holds the comment text being added.
                                            XDocument callbackXml = XDocument.Parse(xmldoc.OuterXml);

                                            string oriData = (from v in callbackXml.Elements("Item")
                                                              where v.Attribute("type").Value == "Add" 
                                                              select v.Element("RTEContents").Value).FirstOrDefault();
                                            if(!string.IsNullOrEmpty(oriData))
                                            {
                                                if (_keyState == KeyState.Active.ToString())
                                                {
                                                    byte[] output = encryptor.Encrypt(oriData.ToUTF8ByteArray(), _encryptionKey, iv.ToByteArray());
                                                    // The parser has already decoded entities in
                                                    // RTEContents, while the raw callback string still
                                                    // holds them encoded. The text is HTML-encoded again
                                                    // so it can be found inside the raw string, and the
                                                    // pattern replacing it is encoded the same way.
                                                    nv[key] = nv[key].Replace(SPEncode.HtmlEncode(oriData), SPEncode.HtmlEncode(new CPPattern()
                                                                                                        {
                                                                                                            KeyGuid = _keyGuid,
                                                                                                            IV = iv,
                                                                                                            EncryptedString = output.ToBase64String(),
                                                                                                        }.ToString()));
                                                    isSet = true;
                                                }
                                                else if (_keyState == KeyState.Expired.ToString())
                                                {
                                                    // The expired-key handling matches the list-item
                                                    // branch: a new key is requested for _keyGuid, the
                                                    // reply must be "guid#key", and if it is not usable
                                                    // the current key is used after a critical log
                                                    // entry.
                                                    DalroFenClient dalroFenClient = new DalroFenClient(CPRegistry.KMServer, 5194);
                                                    var result = dalroFenClient.WriteTo(new CPMessage() { Command = CPCommand.RequestNewDEK, Message = _keyGuid }.Serialize2String());

                                                    if (!String.IsNullOrEmpty(result) && result.Split('#').Length == 2)
                                                    {
                                                        string[] keyinfo = result.Split(new[] { '#' });

                                                        if (keyinfo.Length == 2)
                                                        {
                                                            string keyGuid = keyinfo[0];
                                                            _encryptionKey = keyinfo[1].ToBase64ByteArray();

                                                            byte[] output = encryptor.Encrypt(oriData.ToUTF8ByteArray(), _encryptionKey, iv.ToByteArray());
                                                            nv[key] = nv[key].Replace(SPEncode.HtmlEncode(oriData), SPEncode.HtmlEncode(new CPPattern()
                                                                                                                                            {
                                                                                                                                                KeyGuid = keyGuid,
                                                                                                                                                IV = iv,
                                                                                                                                                EncryptedString = output.ToBase64String(),
                                                                                                                                            }.ToString()));
                                                            isSet = true;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        //Renew _encryptionKey
                                                        KMLog.Write(SPResource.ProductName, Severity.Critical,
                                                                    String.Format(SPResource.RenewKeystates,
                                                                                  "/" + checkInList.RootFolder.Url));

                                                        byte[] output = encryptor.Encrypt(oriData.ToUTF8ByteArray(), _encryptionKey, iv.ToByteArray());
                                                        nv[key] = nv[key].Replace(SPEncode.HtmlEncode(oriData), SPEncode.HtmlEncode(new CPPattern()
                                                                                                                                        {
                                                                                                                                            KeyGuid = _keyGuid,
                                                                                                                                            IV = iv,
                                                                                                                                            EncryptedString = output.ToBase64String(),
                                                                                                                                        }.ToString()));
                                                        isSet = true;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    if (isSet)
                                    {
                                        reflectedProperty.SetValue(nv, true, null);
                                    }
                                }

                                // This lookup and the response filter sit inside the POST test, so
                                // only callback posts get the decrypted response. Plain GETs of
                                // this page get the permission check only.
                                AclDTO dto = _aclList.Single(
                                    a => a.ListId == checkInList.ID.ToString() && "/" + checkInList.RootFolder.Url ==
                                            a.ListRelativePath);
                                if (!dto.AllowView || CPAuthenticate(checkInList, _aclList, SPContext.Current.Web, false))
                                {
                                    ResponseFilterStream responseFilterStream = new ResponseFilterStream(application.Response.Filter);
                                    responseFilterStream.TransformString += new Func<string, string>(DecryptResponseList);
                                    application.Response.Filter = responseFilterStream;
                                }
                            }
                        }
                        else
                        {
                            CheckProtectLibraryAndPermissionUser(checkInList, _aclList, true);
                        }
                    }
                }

                // A FileName parameter is decoded and resolved to its list. A protected list gets
                // the check with false.
                fileName = req.QueryString["FileName"];
                if (!string.IsNullOrEmpty(fileName))
                {
                    fileName = SPEncode.UrlDecodeAsUrl(fileName);
                    SPList checkInList = null;
                    try
                    {
                        checkInList = SPContext.Current.Web.GetList(fileName);
                    }
                    catch (Exception ex)
                    {
                        FileLog.WriteDebug(DebugLocation.Lens,
                                           "EvraZo:PreRequestHandlerExecute",
                                           "Unable to load object at " + fileName);
                        FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute",
                                           ex.Message);
                        FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute",
                                           ex.StackTrace);
                    }

                    if (checkInList != null && isLibraryInList(checkInList, _aclList))
                    {
                        CheckProtectLibraryAndPermissionUser(checkInList, _aclList, false);
                    }
                }

                // Calendar service POSTs send the list GUID in the listName form field. A
                // protected entry gets the decrypting response filter under the same AllowView or
                // CPAuthenticate rule as list pages.
                if (req.FilePath.ToLower().Contains("calendarservice.ashx") &&
                         req.RequestType.ToUpper() == "POST")
                {
                    var listName = req.Form["listName"];
                    if (!string.IsNullOrEmpty(listName))
                    {
                        var checkInList = SPContext.Current.Web.Lists[new Guid(listName)];
                        if (isLibraryInList(checkInList, _aclList))
                        {
                            AclDTO dto = _aclList.Single(
                                    a => a.ListId == checkInList.ID.ToString() && "/" + checkInList.RootFolder.Url ==
                                            a.ListRelativePath);
                            if (!dto.AllowView || CPAuthenticate(checkInList, _aclList, SPContext.Current.Web, false))
                            {
                                ResponseFilterStream responseFilterStream = new ResponseFilterStream(application.Response.Filter);
                                responseFilterStream.TransformString += new Func<string, string>(DecryptResponseList);
                                application.Response.Filter = responseFilterStream;
                            }
                        }
                    }
                }
                
                //Desktop support(Checkin, Checkout, UndoCheckout)
                if(req.RawUrl.ToLower().Contains("lists.asmx"))
                {
                    // The SOAP envelope is read from the request body. Only CheckOutFile and
                    // UndoCheckOut operations are handled; any other lists.asmx call falls
                    // through.
                    var xdoc = XDocument.Parse(req.SneakAPeek().OuterXml);
                    var soapEnv = XNamespace.Get("http://schemas.xmlsoap.org/soap/envelope/");
                    XNamespace nspace = "http://schemas.microsoft.com/sharepoint/soap/";

                    var itemCheckOutFile = xdoc.Descendants(soapEnv + "Body").Descendants(nspace + "CheckOutFile").Select(d => new { PageUrl = d.Element(nspace + "pageUrl").Value, CheckoutToLocal = d.Element(nspace + "checkoutToLocal").Value }).ToList();
                    FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", "itemCheckOutFile.Count->" + itemCheckOutFile.Count);
                    if (itemCheckOutFile.Count > 0)
                    {
                        foreach (var item in itemCheckOutFile)
                        {
                            var isBoolean = false;
                            try
                            {
                                // The conversion is used only as a test. A checkoutToLocal of
                                // "true" or "False" passes, while "1" or "yes" throws, is logged,
                                // and that check-out is not checked.
                                Convert.ToBoolean(item.CheckoutToLocal);
                                isBoolean = true;
                            }
                            catch (Exception ex)
                            {
                                FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", ex.ToString());
                            }
                            if (isBoolean)
                            {
                                var responseCheckOut = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"><soap:Body><CheckOutFileResponse xmlns=\"http://schemas.microsoft.com/sharepoint/soap/\"><CheckOutFileResult>{0}</CheckOutFileResult></CheckOutFileResponse></soap:Body></soap:Envelope>";
                                var pageUrl = SPEncode.UrlDecodeAsUrl(item.PageUrl);
                                FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", "pageUrl->" + pageUrl);
                                SPUser user = null;
                                // The site is opened elevated from the page URL, so the library
                                // lookup does not depend on the caller's rights. The
                                // CPAuthenticate call inside then decides for the actual user.
                                SPSecurity.RunWithElevatedPrivileges(delegate()
                                                                         {
                                                                             using (SPSite site = new SPSite(new Uri(pageUrl).ToString()))
                                                                             {
                                                                                 FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", "site.Url->" + site.Url);
                                                                                 using (var web = site.OpenWeb())
                                                                                 {
                                                                                     FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", "web.Url->" + web.Url);
                                                                                     user = GetCurrentSPUser(web);
                                                                                     var fileUrl = pageUrl.Substring(pageUrl.IndexOf("/", 8) + 1);
                                                                                     FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", "fileUrl->" + fileUrl);
                                                                                     SPList checkInList = null;
                                                                                     try
                                                                                     {
                                                                                         // really should parse out the document path from the pageUrl
                                                                                         checkInList = web.GetList(fileUrl);
                                                                                     }
                                                                                     catch (Exception ex)
                                                                                     {
                                                                                         FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", "Unable to load object at " + fileUrl);
                                                                                         FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", ex.Message);
                                                                                         FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", ex.StackTrace);
                                                                                     }
                                                                                     FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", "selectList->" + (checkInList != null ? checkInList.RootFolder.Url : string.Empty));
                                                                                     if (checkInList != null && isLibraryInList(_aclList, checkInList, web, site) && !(CPAuthenticate(checkInList, _aclList, web, false)))
                                                                                     {
                                                                                         FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", "Access denied for " + user + " when attempting to check out file '" + pageUrl + "'");
                                                                                         KMLog.Write(SPResource.ProductName, Severity.One,
                                                                                                                    "User: " + _currentLoginName + "\t Request: Denied (CheckOut) \t Object: " + _httpMode + context.Request.Url.Authority + fileUrl);

                                                                                         // A denial ends the request and writes a SOAP
                                                                                         // CheckOutFileResponse with a result of False.
                                                                                         // string.Format of the bool false produces "False".
                                                                                         // The content type is set to application/json.
                                                                                         application.CompleteRequest();
                                                                                         context.Response.ContentType = "application/json";
                                                                                         context.Response.Write(string.Format(responseCheckOut, false));
                                                                                         application.Response.Flush();
                                                                                         application.Response.End();
                                                                                     }
                                                                                     else
                                                                                     {
                                                                                         KMLog.Write(SPResource.ProductName, Severity.One,
                                                                                                                    "User: " + _currentLoginName + "\t Request: CheckOut\t Object: " + _httpMode + context.Request.Url.Authority + fileUrl);
                                                                                     }
                                                                                 }
                                                                             }
                                                                         });
                            }
                        }
                    }

                    // UndoCheckOut follows the same flow as check-out. The differences: GetList is
                    // not wrapped in a try, and a denial flushes the response without calling
                    // Response.End.
                    var itemUndoCheckOutFile = xdoc.Descendants(soapEnv + "Body").Descendants(nspace + "UndoCheckOut").Select(d => new {PageUrl = d.Element(nspace + "pageUrl").Value}).ToList();
                    FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", "itemUndoCheckOutFile.Count->" + itemUndoCheckOutFile.Count);
                    if (itemUndoCheckOutFile.Count > 0)
                    {
                        foreach (var item in itemUndoCheckOutFile)
                        {
                            var responseCheckOut = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"><soap:Body><UndoCheckOutResponse xmlns=\"http://schemas.microsoft.com/sharepoint/soap/\"><UndoCheckOutResult>{0}</UndoCheckOutResult></UndoCheckOutResponse></soap:Body></soap:Envelope>";
                            var pageUrl = SPEncode.UrlDecodeAsUrl(item.PageUrl);
                            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", "pageUrl->" + pageUrl);
                            SPUser user = null;
                            SPSecurity.RunWithElevatedPrivileges(delegate()
                                                                     {
                                                                         using (SPSite site = new SPSite(new Uri(pageUrl).ToString()))
                                                                         {
                                                                             FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", "site.Url->" + site.Url);
                                                                             using (var web = site.OpenWeb())
                                                                             {
                                                                                 FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", "web.Url->" + web.Url);
                                                                                 user = GetCurrentSPUser(web);
                                                                                 var fileUrl = pageUrl.Substring(pageUrl.IndexOf("/", 8) + 1);
                                                                                 var checkInList = web.GetList(fileUrl);// really should parse out the document path from the pageUrl
                                                                                 FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", "fileUrl->" + fileUrl);
                                                                                 FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", "selectList->" + checkInList.RootFolder.Url);
                                                                                 if (isLibraryInList(_aclList, checkInList, web, site) && !(CPAuthenticate(checkInList, _aclList, web, false)))
                                                                                 {
                                                                                     FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", "Access denied for " + user + " when attempting to check out file '" + pageUrl + "'");
                                                                                     KMLog.Write(SPResource.ProductName, Severity.One,
                                                                                                                    "User: " + _currentLoginName + "\t Request: Denied(UndoCheckOut) \t Object: " + _httpMode + context.Request.Url.Authority + fileUrl);

                                                                                     application.CompleteRequest();
                                                                                     context.Response.ContentType = "application/json";
                                                                                     context.Response.Write(string.Format(responseCheckOut, false));
                                                                                     application.Response.Flush();
                                                                                 }
                                                                                 else
                                                                                 {
                                                                                     KMLog.Write(SPResource.ProductName, Severity.One,
                                                                                                                    "User: " + _currentLoginName + "\t Request: UndoCheckOut \t Object: " + _httpMode + context.Request.Url.Authority + fileUrl);
                                                                                 }
                                                                             }
                                                                         }
                                                                     });
                        }
                    }
                }
                // Client object model batches are handled here only when they contain a Recycle
                // method. Items denied for the user get a hand-built JSON reply in place of
                // SharePoint's.
                if(req.RawUrl.ToLower().Contains("/_vti_bin/client.svc/processquery"))
                {
                    var xdoc = XDocument.Parse(req.SneakAPeek().OuterXml);
                    XNamespace nspace = "http://schemas.microsoft.com/sharepoint/clientquery/2009";

                    var methodRecycle = xdoc.Descendants(nspace + "Actions").Descendants(nspace + "Method").Where(d=>d.Attribute("Name").Value == "Recycle").Select(d => new {Name= d.Attribute("Name").Value, ObjectPathId= d.Attribute("ObjectPathId").Value}).ToList();
                    FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", "methodRecycle.Count->" + methodRecycle.Count);
                    if(methodRecycle.Count>0)
                    {
                        // Item IDs come from Number parameters of GetItemById object paths, keyed
                        // by that path's Id. The list comes from the single String parameter of a
                        // GetById or GetByTitle path. SingleOrDefault().Value throws if no such
                        // parameter exists.
                        var itemID = (from i in xdoc.Descendants(nspace + "ObjectPaths").Descendants(nspace + "Parameter") where i.Attribute("Type").Value == "Number" && i.Parent.Parent.Attribute("Name").Value == "GetItemById" select new {Key= Convert.ToInt32(i.Parent.Parent.Attribute("Id").Value) , Value= (i.Value)}).ToList();
                        var guid = (from i in xdoc.Descendants(nspace + "ObjectPaths").Descendants(nspace + "Parameter") where i.Attribute("Type").Value == "String" && (i.Parent.Parent.Attribute("Name").Value == "GetById" || i.Parent.Parent.Attribute("Name").Value == "GetByTitle") select new { Value = (i.Value) }).SingleOrDefault().Value;
                        
                        _redirectAddress = CreateRedirectAddress(req.RawUrl);

                        // A GUID string selects the list by ID. Any other string is matched
                        // against list titles without regard to case, and First throws if no title
                        // matches.
                        var desList = guid.CanParseGuid() ? SPContext.Current.Web.Lists[new Guid(guid)] : SPContext.Current.Web.Lists.Cast<SPList>().First(l => l.Title.ToLower() == guid.ToLower());
                        FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", "desList->" + desList.RootFolder.Url);
                        if (isLibraryInList(desList, _protectList))
                        {
                            if (!CPAuthenticate(desList, _protectList, SPContext.Current.Web, false))
                            {
                                FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", "Access denied for " + _currentLoginName + " when attempting to access " + desList.RootFolder.Url);

                                KMLog.Write(SPResource.ProductName, Severity.One,
                                                          "User: " + _currentLoginName + "\t Request: Denied\t Object: " + desList.ParentWeb.Url + "/" +
                                                          desList.RootFolder.Url + "\t Action: Delete Item");

                                StringBuilder resultBuilder = new StringBuilder();
                                foreach (var itemId in itemID)
                                {
                                    FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", "itemID->" + itemId);
                                    var items = desList.GetItemById(int.Parse(itemId.Value));
                                    // Each denied item adds response entries under its object-path
                                    // Id and that Id plus one. For example, a GetItemById path
                                    // with Id 10 produces entries 10 and 11 carrying the file name
                                    // and an access-denied error.
                                    resultBuilder.Append(string.Format(",{0},{{\r\"IsNull\":false\r}},{1},{{\r\"_ObjectType_\":\"SP.ListItem\",\"_ObjectIdentity_\":\"740c6a0b-85e2-48a0-a494-e0f1759d4aa7:web:53e1d2f2-5f66-4f08-9447-c4973e27dd94:list:c0b9015f-fe20-4087-9c01-a2d41e553c20:item:222,1\",\"_ObjectVersion_\":\"1\",\"FileLeafRef\":\"{2}\"\r}},20,\"\\/Guid(cad65eef-1bff-4165-89f0-1c2396df2160)\\/\",0,{{\r\"HasException\":true,\"ErrorInfo\":{{\r\"ErrorMessage\":\"Access denied. You do not have permission to perform this action or access this resource.\",\"ErrorValue\":\"Access Denied\"\r}}\r}}", itemId.Key, itemId.Key + 1, items.File.Name));
                                }
                                var result = "[\r{\r\"SchemaVersion\":\"14.0.0.0\",\"LibraryVersion\":\"14.0.4762.1000\",\"ErrorInfo\":null\r},3,{\r\"IsNull\":false\r},5,{\r\"IsNull\":false\r},7,{\r\"IsNull\":false\r},9,{\r\"IsNull\":false\r}" + resultBuilder + "\r]";
                                application.CompleteRequest();
                                context.Response.ContentType = "application/json";
                                context.Response.Write(result);
                                application.Response.Flush();
                            }
                            else
                            {
                                StringBuilder resultBuilder = new StringBuilder();
                                foreach (var itemId in itemID)
                                {
                                    FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", "itemID->" + itemId);
                                    var items = desList.GetItemById(int.Parse(itemId.Value));
                                    resultBuilder.Append(string.Format(",{0},{{\r\"IsNull\":false\r}},{1},{{\r\"_ObjectType_\":\"SP.ListItem\",\"_ObjectIdentity_\":\"740c6a0b-85e2-48a0-a494-e0f1759d4aa7:web:{2}:list:{3}:item:{4},1\",\"_ObjectVersion_\":\"1\",\"FileLeafRef\":\"{5}\"\r}}", itemId.Key, itemId.Key + 1, desList.ParentWeb.ID, desList.ID, items.ID, items.Url.Substring(items.Url.LastIndexOf('/') + 1)));
                                    // When the user passes CPAuthenticate, each item is deleted
                                    // here through DeleteFile. The reply reports success with the
                                    // real web, list and item IDs.
                                    DeleteFile(desList.ID,int.Parse(itemId.Value), true);
                                }
                                var result = "[\r{\r\"SchemaVersion\":\"14.0.0.0\",\"LibraryVersion\":\"14.0.4762.1000\",\"ErrorInfo\":null\r},3,{\r\"IsNull\":false\r},5,{\r\"IsNull\":false\r},7,{\r\"IsNull\":false\r},9,{\r\"IsNull\":false\r}" + resultBuilder + ",0,{\r\"HasException\":false,\"ErrorInfo\":null\r}\r]";
                                application.CompleteRequest();
                                context.Response.ContentType = "application/json";
                                context.Response.Write(result);
                                application.Response.Flush();
                            }
                        }
                    }
                }
                // Support for Recycle bin
                if (req.RequestType.ToLower() == "delete")
                {
                    var fileToDelete = req.RawUrl;

                    FileLog.WriteDebug(DebugLocation.Lens,
                                       "EvraZo:PreRequestHandlerExecute", "fileToDelete = " + fileToDelete);
                    var targetListUrl = fileToDelete.Substring(0, fileToDelete.LastIndexOf('/'));
                    var checkInList = SPContext.Current.Web.GetList(targetListUrl);
                    if (isLibraryInList(checkInList, _protectList))
                    {
                        CheckProtectLibraryAndPermissionUser(checkInList, _protectList, false);
                        FileLog.WriteDebug(DebugLocation.Lens,
                                               "EvraZo:PreRequestHandlerExecute",
                                               "About to delete a file.");
                        try
                        {
                            // Deletion of a protected file is done here after the check. A failure
                            // is only logged, and the method returns either way.
                            DeleteFile(checkInList.ID, SPContext.Current.Web.GetListItem(fileToDelete).ID, true);
                        }
                        catch (Exception ex)
                        {
                            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", "We hit an error on the delete.");
                            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", ex.ToString());
                        }
                        return;
                    }
                }

                // owssvr.dll delete commands return the user to the referring page. UrlReferrer
                // must be present here.
                if (req.RawUrl.ToLower().Contains("/_vti_bin/owssvr.dll") && req.RawUrl.ToLower().Contains("&cmd=delete"))
                {
                    _redirectAddress = req.UrlReferrer.AbsoluteUri;
                    try
                    {
                        FileLog.WriteDebug(DebugLocation.Lens,
                                           "EvraZo:PreRequestHandlerExecute",
                                           "About to delete a file.");
                        var checkInList = SPContext.Current.Web.Lists[new Guid(req.QueryString["List"])];
                        if (isLibraryInList(checkInList, _protectList))
                        {
                            CheckProtectLibraryAndPermissionUser(checkInList, _protectList, false);
                            
                            // Protected lists are deleted with the last argument true and
                            // unprotected ones with false, and both redirect. The method returns
                            // after this block in every case, even when the delete throws.
                            DeleteFile(checkInList.ID, Int32.Parse(req.QueryString["ID"]), true);
                            if (!string.IsNullOrEmpty(_redirectAddress))
                            {
                                FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", "redirect to '" + _redirectAddress + "' when delete finish");
                                try
                                {
                                    // Exceptions thrown while redirecting are caught and logged,
                                    // so they do not leave the delete branch.
                                    context.Response.Redirect(_redirectAddress);
                                }
                                catch (Exception ex)
                                {
                                    FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", ex.ToString());
                                }
                            }
                        }
                        else
                        {
                            DeleteFile(checkInList.ID, int.Parse(req.QueryString["ID"]), false);
                            if (!string.IsNullOrEmpty(_redirectAddress))
                            {
                                FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", "redirect to '" + _redirectAddress + "' when delete finish");
                                try
                                {
                                    context.Response.Redirect(_redirectAddress);
                                }
                                catch (Exception ex)
                                {
                                    FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", ex.ToString());
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", "We hit an error on the delete.");
                        FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute", ex.ToString());
                    }
                    return;
                }

                // Cell storage (co-authoring) requests are logged with their length and left
                // alone.
                if (req.FilePath.ToLower().Contains("/_vti_bin/cellstorage.svc") ||
                    req.FilePath.ToLower().Contains("/_vti_bin/cellstorage.https.svc"))
                {
                    FileLog.WriteDebug(DebugLocation.Lens,
                                       "EvraZo:PreRequestHandlerExecute",
                                       "request length is: " + req.ContentLength);
                    return;
                }
                else
                {
                    //RawUrl is the content linked to the current HttpRequest and will also show the page name
                    FileLog.WriteDebug(DebugLocation.Lens,
                                       "EvraZo:PreRequestHandlerExecute",
                                       "\tThe URL is: " + req.RawUrl);

                    //get the file extension
                    string fileExtension = "";
                    // The extension includes the dot: "/Docs/report.docx" gives ".docx". A dot at
                    // position 0, or no dot at all, leaves the extension empty.
                    if (req.FilePath.LastIndexOf('.') > 0)
                        fileExtension = req.FilePath.Substring(req.FilePath.LastIndexOf('.'));

                    FileLog.WriteDebug(DebugLocation.Lens,
                                       "EvraZo:PreRequestHandlerExecute",
                                       "fileExtension = " + fileExtension);

                    if (IsSupported(fileExtension))
                    {
                        // The raw URL is saved as the redirect address before the list lookup, for
                        // the GET and PUT handlers.
                        _redirectAddress = CreateRedirectAddress(req.RawUrl);
                        int lastSlash = req.FilePath.LastIndexOf('/');
                        // The folder part of the path is decoded and given a leading '/'. For
                        // example, "/Shared%20Documents/report.docx" gives "/Shared Documents",
                        // which is resolved as the list.
                        string urlSite = req.FilePath.Substring(0, lastSlash);
                        urlSite = SPEncode.UrlDecodeAsUrl(urlSite);
                        if (!urlSite.StartsWith("/"))
                        {
                            urlSite = "/" + urlSite;
                        }
                        SPList checkInList = null;
                        try
                        {
                            // really should parse out the document path from the pageUrl
                            checkInList = SPContext.Current.Web.GetList(urlSite);
                        }
                        catch (Exception ex)
                        {
                            FileLog.WriteDebug(DebugLocation.Lens,
                                               "EvraZo:PreRequestHandlerExecute", "ex = " + ex);
                        }
                        
                        if (isLibraryInList(checkInList, _protectList))
                        {
                            if (req.RequestType.Equals("PUT"))
                            {
                                // A PUT is processed only with a valid license and a request body
                                // that AlternateFileData finds non-empty. Otherwise the upload
                                // goes through unchanged.
                                if (license.IsValid() && (AlternateFileData(req, false).Length > 0))
                                {
                                    ProcessPutCommand(application, _protectList, req);
                                }
                            }
                            else if (req.RequestType.ToUpper().Contains("GET"))
                            {
                                FileLog.WriteDebug(DebugLocation.Lens,
                                                   "EvraZo:PreRequestHandlerExecute",
                                                   "We are downloading a file via 'GET' command!");

                                FileLog.WriteDebug(DebugLocation.Lens,
                                                   "EvraZo:PreRequestHandlerExecute",
                                                   _currentLoginName + " is submitting request " + req.RawUrl);


                                ProcessGetCommand(application, _protectList, req);
                            }
                            // Once a supported file in a protected library has been handled, the
                            // method returns and skips the closing log lines and GC.Collect.
                            return;
                        }
                    }
                }

            }

            FileLog.WriteDebug(DebugLocation.Lens,
                               "EvraZo:PreRequestHandlerExecute", "Nothing more to do.\r\n");
            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PreRequestHandlerExecute",
                               "END");
            // A full collection is forced at the end of every request that reaches this point.
            // That includes PROPFIND requests and every request that passed the branches above
            // without returning.
            GC.Collect();
        }
        #endregion
    }
}
