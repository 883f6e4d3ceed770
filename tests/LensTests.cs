/*
 * End-to-end tests of the Lens HTTP module (EvraZo) running in a separate LensHost process over a
 * file-backed farm. LensHostFixture builds an install folder with mediatypes.xml and an access
 * list, writes a farm file on a free port, points SP_FARM_FILE at it, starts a fake KM on 5194
 * that answers from KeyStates and RenewalReply, then launches LensHost.exe under mono and waits
 * for its first output line. Tests either send real HTTP requests through Send, or build an EvraZo
 * in process with Lens, set its private fields with Set and call private methods with Call; they
 * then check the files under the farm's documents folder. A key is the SHA-256 of its GUID, so
 * test, fake KM and host agree on keys without any store. The fixture is shared by the class, so
 * each test's constructor resets the ACL, KeyStates and RenewalReply.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Xml.Linq;
using DalroFen.Utils;
using DalroFen.Utils.CPEncryptionFiles;
using DalroFen.Utils.Crypt;
using DalroFen.Utils.Extension;
using DalroFen.Utils.SecureComm;
using DalroFen.Utils.XmlRepositories.Domains;
using EvraZo.Filter;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.Win32;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The Lens's world for one test class: an install folder (Config\mediatypes.xml and the
    /// access list Config\acls.cpf, as a registered agent holds them), a farm file, a KM on TCP
    /// 5194 that answers key requests as the KM service does ("state#key", "guid#key"), and the
    /// example host (examples/LensHost) started as the README starts it.
    /// </summary>
    public sealed class LensHostFixture : IDisposable
    {
        /// <summary>
        /// These ids match the farm XML below; the fake KM and the ACL refer to libraries by them.
        /// </summary>
        public const string SiteId = "6a1d0c55-1c2f-4b7e-9d0e-2f1f8f3e0a01";
        public const string WebId = "0c7e5a3b-5a55-4d2c-8a5b-7f3d2e1c0b02";
        public const string DocsId = "9b2f3c4d-0e1f-4a5b-8c7d-6e5f4a3b2c13";
        public const string FormsId = "2e3f4051-6b7c-4d8e-9fa0-1b2c3d4e5f35";
        public const string ContactsId = "3f405162-7c8d-4e9f-a0b1-2c3d4e5f6a46";
        /// <summary>
        /// The Docs key also protects the Contacts list in WriteAcl.
        /// </summary>
        public const string DocsKey = "11111111-1111-1111-1111-111111111111";
        public const string FormsKey = "22222222-2222-2222-2222-222222222222";

        /// <summary>
        /// PORT is replaced with the chosen port; Public has no ACL entry, so it is the unprotected
        /// library, and only the admin user is a site admin.
        /// </summary>
        private const string Farm = @"<farm documents='documents'>
  <webApplication name='SharePoint - PORT' url='http://127.0.0.1:PORT'>
    <site id='6a1d0c55-1c2f-4b7e-9d0e-2f1f8f3e0a01' url='/'>
      <user login='DALROFEN\alice' name='Alice' sid='S-1-5-21-1101' />
      <user login='DALROFEN\bob' name='Bob' sid='S-1-5-21-1102' />
      <user login='DALROFEN\admin' name='Administrator' sid='S-1-5-21-500' siteAdmin='true' />
      <web id='0c7e5a3b-5a55-4d2c-8a5b-7f3d2e1c0b02' title='Team Site' url='/'>
        <library id='9b2f3c4d-0e1f-4a5b-8c7d-6e5f4a3b2c13' title='Shared Documents' />
        <library id='1d2e3f40-5a6b-4c7d-8e9f-0a1b2c3d4e24' title='Public' />
        <library id='2e3f4051-6b7c-4d8e-9fa0-1b2c3d4e5f35' title='Forms Library' template='XMLForm' />
        <list id='3f405162-7c8d-4e9f-a0b1-2c3d4e5f6a46' title='Contacts' />
      </web>
    </site>
  </webApplication>
</farm>";

        public readonly string Folder;
        public readonly int Port;
        /// <summary>
        /// Maps a key GUID to the state the fake KM reports; a GUID not in the map is reported
        /// Active.
        /// </summary>
        public readonly Dictionary<string, string> KeyStates = new Dictionary<string, string>();
        /// <summary>When set, the KM's reply to every request for a new key.</summary>
        public string RenewalReply;
        private readonly DalroFenServer _km;
        private readonly Process _host;
        private readonly string _savedInstalledDir, _savedKM, _savedFarm;

        public LensHostFixture()
        {
            // The registry key is created only when missing, so an existing one is kept.
            if (Registry.LocalMachine.OpenSubKey(@"SOFTWARE\DalroFen") == null)
            {
                CPRegistry.CreateDalroFenKey();
            }
            _savedInstalledDir = CPRegistry.InstalledDirPath;
            _savedKM = CPRegistry.KMServer;
            _savedFarm = Environment.GetEnvironmentVariable("SP_FARM_FILE");

            Folder = Path.Combine(Path.GetTempPath(), "lens" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Folder, "Config"));
            // mediatypes.xml comes from the test output folder.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "mediatypes.xml"), Path.Combine(Folder, "Config", "mediatypes.xml"));
            CPRegistry.InstalledDirPath = Folder.Replace('/', '\\') + "\\";
            CPRegistry.KMServer = "127.0.0.1";
            // Port 0 lets the OS choose a free port for the host; it is released before the host
            // binds it.
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string farm = Path.Combine(Folder, "farm.xml");
            File.WriteAllText(farm, Farm.Replace("PORT", Port.ToString()));
            Environment.SetEnvironmentVariable("SP_FARM_FILE", farm);
            // Access type 2 is the default the constructor of LensTests writes back before each
            // test.
            WriteAcl(2);

            // Mono's XmlSerializer reads its settings once, through ASP.NET's configuration when a request context is set.
            CPSerialization.DeserializeFromString<CPMessage>(new CPMessage().Serialize2String());
            // Binds the fixed port 5194 for the whole class, which is why LensTests sits in the
            // Port5194 collection.
            _km = new DalroFenServer(5194);
            _km.MessageReceived += AnswerKeyRequest;

            // The host gets the site folder and port as arguments; standard output is redirected
            // so its start-up line can be read.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LensHost.exe") + "\" \"" + Path.Combine(Folder, "site") + "\" " + Port)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.EnvironmentVariables["SP_FARM_FILE"] = farm;
            _host = Process.Start(start);
            // Standard error is read and dropped so a full pipe never blocks the host.
            _host.ErrorDataReceived += (s, e) => { };
            _host.BeginErrorReadLine();
            // Blocks until the host writes its first line; null means it exited before writing
            // any.
            string started = _host.StandardOutput.ReadLine();
            if (started == null || !started.StartsWith("Serving"))
            {
                throw new InvalidOperationException("The example host did not start: " + started);
            }
        }

        /// <summary>A key is the SHA-256 of its GUID; its state is Active unless the test says otherwise.</summary>
        public static byte[] Key(string keyGuid)
        {
            // SHA-256 gives 32 bytes, a 256-bit key matching the ACL's key length of 256.
            return SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(keyGuid));
        }

        private void AnswerKeyRequest(string message, EndPoint remote, ref string reply)
        {
            // RequestDEK gets "state#key"; RequestNewDEK gets RenewalReply when set, otherwise a
            // fresh "guid#key" only for a GUID recorded Expired; any other request leaves reply as
            // it came.
            var request = CPSerialization.DeserializeFromString<CPMessage>(message);
            string state;
            if (request.Command == CPCommand.RequestDEK)
            {
                reply = (KeyStates.TryGetValue(request.Message, out state) ? state : "Active") + "#" + Convert.ToBase64String(Key(request.Message));
            }
            else if (request.Command == CPCommand.RequestNewDEK && RenewalReply != null)
            {
                reply = RenewalReply;
            }
            else if (request.Command == CPCommand.RequestNewDEK && KeyStates.TryGetValue(request.Message, out state) && state == "Expired")
            {
                string renewed = Guid.NewGuid().ToString();
                reply = renewed + "#" + Convert.ToBase64String(Key(renewed));
            }
        }

        /// <summary>The access list the agent keeps: Shared Documents, Forms Library and Contacts protected, alice listed.</summary>
        public void WriteAcl(int accessType)
        {
            // Every entry uses the same access type and lists the same single user.
            Func<string, string, string, AclDTO> acl = (listId, path, keyGuid) => new AclDTO
            {
                SiteId = SiteId, WebId = WebId, ListId = listId, ListRelativePath = path, ListAbsolutePath = Url(path),
                Algorithm = "AES", KeyLength = "256", AccessType = accessType, KeyGuid = keyGuid, KeyState = "Active",
                Users = new List<AclUserDTO> { new AclUserDTO { UserName = @"DALROFEN\alice" } }
            };
            new CPAccessControlList
            {
                // Contacts reuses DocsKey, so one key serves two lists.
                Data = CPSerialization.Serialize2String(new[] { acl(DocsId, "/Shared Documents", DocsKey), acl(FormsId, "/Forms Library", FormsKey), acl(ContactsId, "/Lists/Contacts", DocsKey) })
            }.Serialize();
        }

        public string Url(string path)
        {
            return "http://127.0.0.1:" + Port + path;
        }

        public string Document(string path)
        {
            // Maps a site path into the farm's storage: "/Shared Documents/a.txt" becomes
            // Folder/documents/<port>/Shared Documents/a.txt.
            return Path.Combine(Folder, "documents", Port.ToString(), path.TrimStart('/'));
        }

        public Reply Send(string user, string method, string path, byte[] body = null, string contentType = null, string referer = null)
        {
            // Mono's System.Net reads its settings through ASP.NET's configuration while a request context is set.
            HttpContext.Current = null;
            var request = (HttpWebRequest)WebRequest.Create(Url(path));
            request.Method = method;
            request.Proxy = null;
            // Redirects are not followed, so a test can read a 302 and its Location header.
            request.AllowAutoRedirect = false;
            if (user != null)
            {
                // Basic credentials with the farm's domain prefix and a fixed password; a null
                // user sends none, giving the unauthenticated cases.
                request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(@"DALROFEN\" + user + ":x"));
            }
            if (referer != null)
            {
                request.Referer = referer;
            }
            if (body != null)
            {
                request.ContentType = contentType;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
            }
            HttpWebResponse response;
            // A non-success status throws WebException; its Response is used so 401 and 403
            // replies still come back, while failures with no response propagate.
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                response = (HttpWebResponse)e.Response;
            }
            using (response)
            {
                var content = new MemoryStream();
                response.GetResponseStream().CopyTo(content);
                return new Reply { Status = (int)response.StatusCode, Headers = response.Headers, Body = content.ToArray() };
            }
        }

        /// <summary>A Lens in the state isLibraryInList leaves it in for a protected library, on a request to url.</summary>
        public DalroFen.EvraZo Lens(string url, string keyGuid, string keyState)
        {
            // Sets a static request context for url with an authenticated principal; the tests
            // then read HttpContext.Current.Request and SPContext.Current after calling Lens.
            HttpContext.Current = new HttpContext(new HttpRequest("", url, ""), new HttpResponse(TextWriter.Null))
            {
                User = new System.Security.Principal.GenericPrincipal(new System.Security.Principal.GenericIdentity(@"DALROFEN\alice", "Basic"), new string[0])
            };
            var lens = new DalroFen.EvraZo();
            Set(lens, "_keyGuid", keyGuid);
            Set(lens, "_keyState", keyState);
            // The same key the fake KM derives for this GUID, so data encrypted here decrypts
            // through the host.
            Set(lens, "_encryptionKey", Key(keyGuid));
            return lens;
        }

        public static void Set(object target, string field, object value)
        {
            // Reaches a private instance field by name; GetField returns null for a wrong name, so
            // the call fails.
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
        }

        public static object Call(object target, string method, params object[] args)
        {
            try
            {
                // Unwraps TargetInvocationException and rethrows the inner exception with its
                // stack, so Assert.Throws sees the real type; the bare throw after it is never
                // reached.
                return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        /// <summary>What PutAllFileDirectly stores for an upload to a protected library (behind the licence check).</summary>
        public void StoreEncrypted(string library, string name, byte[] content, string keyGuid)
        {
            DalroFen.EvraZo lens = Lens(Url(library + "/" + name), keyGuid, "Active");
            // Stores the file through the Lens in process, using the site and library of the
            // context Lens() just set.
            Call(lens, "PutAllFileDirectly", content, HttpContext.Current.Request, SPContext.Current.Site, library, name);
        }

        public void Dispose()
        {
            try
            {
                // Kill throws InvalidOperationException when the host has already exited, which is
                // ignored so the rest of the cleanup still runs.
                _host.Kill();
                _host.WaitForExit(5000);
            }
            catch (InvalidOperationException)
            {
            }
            _km.Stop();
            HttpContext.Current = null;
            // Restores the registry and environment values saved in the constructor, then removes
            // the temp folder and everything in it.
            CPRegistry.InstalledDirPath = _savedInstalledDir;
            CPRegistry.KMServer = _savedKM;
            Environment.SetEnvironmentVariable("SP_FARM_FILE", _savedFarm);
            Directory.Delete(Folder, true);
        }
    }

    public class Reply
    {
        public int Status;
        public WebHeaderCollection Headers;
        public byte[] Body;

        public string Text
        {
            // Decodes the body as UTF-8 whatever the response's charset.
            get { return Encoding.UTF8.GetString(Body); }
        }
    }

    /// <summary>
    /// The Lens (002, EvraZo) in the example host: requests it leaves alone, access checks,
    /// encryption on the way in (past the licence check, which refuses here), decryption on the
    /// way out, check-out, recycle, delete and key renewal.
    /// </summary>
    [Collection("Port5194")]
    public class LensTests : IClassFixture<LensHostFixture>, IDisposable
    {
        /// <summary>
        /// The non-ASCII characters check that text survives encryption and decryption byte for
        /// byte.
        /// </summary>
        private const string Plain = "Quarterly numbers: revenue 42, costs 17. Ünïcödé.";
        private readonly LensHostFixture _f;

        public LensTests(LensHostFixture fixture)
        {
            _f = fixture;
            // The fixture outlives each test, so the ACL and the fake KM's answers are reset to
            // their defaults here.
            _f.WriteAcl(2);
            _f.KeyStates.Clear();
            _f.RenewalReply = null;
        }

        public void Dispose()
        {
            HttpContext.Current = null;
        }

        private static string Name(string extension)
        {
            // Eight hex digits plus the extension, so tests never reuse a file name in the shared
            // site.
            return Guid.NewGuid().ToString("N").Substring(0, 8) + extension;
        }

        [Fact]
        public void LeavesAlonePropfindGuestsStaticFilesAndUnprotectedLibraries()
        {
            string name = Name(".txt");
            _f.StoreEncrypted("/Shared Documents", name, Encoding.UTF8.GetBytes(Plain), LensHostFixture.DocsKey);

            // PROPFIND on a protected file is passed on, even for a user the ACL does not list.
            Assert.Equal(200, _f.Send("bob", "PROPFIND", "/Shared%20Documents/" + name).Status);
            // A user who is not in the farm gets 200 with an empty body.
            Reply guest = _f.Send("guest", "GET", "/Shared%20Documents/" + name);
            Assert.Equal(200, guest.Status);
            Assert.Empty(guest.Body);
            // A static file under _layouts needs no credentials.
            Assert.Equal(200, _f.Send(null, "GET", "/_layouts/images/blank.gif").Status);
            Assert.Equal(200, _f.Send("bob", "GET", "/Public/Forms/AllItems.aspx").Status);
            // A file at the site root belongs to no protected library.
            File.WriteAllText(_f.Document("/" + name), Plain);
            Assert.Equal(200, _f.Send("bob", "GET", "/" + name).Status);
        }

        /// <summary>
        /// Rows per access type: 0 refuses an anonymous request; 1 refuses the site admin; 2 lets
        /// only the listed user in; 3 refuses the listed user and lets others in.
        /// </summary>
        [Theory]
        [InlineData(0, null, 401)]
        [InlineData(0, "bob", 200)]
        [InlineData(1, "admin", 403)]
        [InlineData(1, "bob", 200)]
        [InlineData(2, "alice", 200)]
        [InlineData(2, "bob", 403)]
        [InlineData(3, "alice", 403)]
        [InlineData(3, "bob", 200)]
        public void EachAccessTypeAllowsAndDenies(int accessType, string user, int status)
        {
            _f.WriteAcl(accessType);
            Assert.Equal(status, _f.Send(user, "GET", "/Shared%20Documents/Forms/AllItems.aspx").Status);
        }

        [Theory]
        [InlineData("/Shared%20Documents/Forms/EditForm.aspx?ID=1")]
        [InlineData("/Lists/Contacts/DispForm.aspx?ID=1")]
        [InlineData("/Lists/Contacts/AllItems.aspx")]
        [InlineData("/_layouts/versions.aspx?list=%7B" + LensHostFixture.DocsId + "%7D&FileName=%2FShared%20Documents%2Fa.docx")]
        [InlineData("/_layouts/xlviewer.aspx?id=%2FShared%20Documents%2Fbook.xlsx")]
        [InlineData("/_layouts/managecopies.aspx?ItemUrl=%2FShared%20Documents%2Fa.docx")]
        [InlineData("/_layouts/FormServer.aspx?XmlLocation=%2FForms%20Library%2Fform1.xml")]
        [InlineData("/_layouts/viewlsts.aspx?RootFolder=%2FShared%20Documents")]
        [InlineData("/_layouts/listedit.aspx?List=%7B" + LensHostFixture.DocsId + "%7D")]
        [InlineData("/_layouts/socialdataframe.aspx?ListId=%7B" + LensHostFixture.DocsId + "%7D")]
        [InlineData("/_vti_bin/shtml.dll/Shared%20Documents/Forms/upload.aspx")]
        [InlineData("/_vti_bin/shtml.dll/_layouts/upload.aspx?List=%7B" + LensHostFixture.DocsId + "%7D")]
        public void PagesFormsViewsAndLinksOfAProtectedListAreChecked(string path)
        {
            // Each path names a protected list through its URL or a query parameter; the unlisted
            // user gets 403 with an "Access denied." body, the listed user 200.
            Reply denied = _f.Send("bob", "GET", path);
            Assert.Equal(403, denied.Status);
            Assert.StartsWith("Access denied.", denied.Text);
            Assert.Equal(200, _f.Send("alice", "GET", path).Status);
        }

        [Fact]
        public void WithoutALicenceAnUploadGoesOnAsItCame()
        {
            // The temp install folder holds no licence file.
            Assert.False(new CPLicense().IsValid());
            string boundary = "----lens";
            // A hand-built multipart body with a single text file part.
            byte[] form = Encoding.UTF8.GetBytes("--" + boundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"up.txt\"\r\nContent-Type: text/plain\r\n\r\n" + Plain + "\r\n--" + boundary + "--\r\n");
            string upload = "/_layouts/upload.aspx?List=%7B" + LensHostFixture.DocsId + "%7D";

            Reply allowed = _f.Send("alice", "POST", upload, form, "multipart/form-data; boundary=" + boundary);
            Assert.Equal(200, allowed.Status);
            // The allowed upload is passed on, and the host answers it with an empty body.
            Assert.Empty(allowed.Body);
            Assert.Equal(403, _f.Send("bob", "POST", upload, form, "multipart/form-data; boundary=" + boundary).Status);
        }

        [Fact]
        public void UploadedFilesAreEncryptedPastTheLicenceCheck()
        {
            // Four fields; the last one is empty.
            string form = "<?xml version=\"1.0\" encoding=\"utf-8\"?><my:myFields xmlns:my=\"http://schemas.microsoft.com/office/infopath/2003/myXSD/2012-01-01\">"
                          + "<my:Customer>Contoso Ltd</my:Customer><my:Due>2012-05-01</my:Due><my:Paid>true</my:Paid><my:Note></my:Note></my:myFields>";
            DalroFen.EvraZo lens = _f.Lens(_f.Url("/_layouts/upload.aspx"), LensHostFixture.DocsKey, "Active");
            HttpRequest request = HttpContext.Current.Request;
            // AddFile is non-public, so files are placed in the request's collection by
            // reflection.
            MethodInfo addFile = typeof(HttpFileCollection).GetMethod("AddFile", BindingFlags.Instance | BindingFlags.NonPublic);
            addFile.Invoke(request.Files, new object[] { "file0", lens.ConstructHttpPostedFile(Encoding.UTF8.GetBytes(Plain), "report.txt", "text/plain") });
            addFile.Invoke(request.Files, new object[] { "file1", lens.ConstructHttpPostedFile(Encoding.UTF8.GetBytes(form), "form.xml", "text/xml") });
            // The bytes of the .exe part are expected back unchanged.
            addFile.Invoke(request.Files, new object[] { "file2", lens.ConstructHttpPostedFile(new byte[] { 1, 2, 3 }, "tool.exe", "application/octet-stream") });

            // Encrypts the request's files against the Docs list, the one the ACL protects with
            // DocsKey.
            LensHostFixture.Call(lens, "EncryptFilesInHttpRequest", request, SPContext.Current.Web.Lists[new Guid(LensHostFixture.DocsId)]);

            // Each posted file is read back in full by its content length.
            var posted = request.Files.AllKeys.ToDictionary(key => key, key =>
            {
                HttpPostedFile file = request.Files[key];
                var data = new byte[file.ContentLength];
                file.InputStream.Read(data, 0, data.Length);
                return data;
            });
            string document = posted["file0"].ToDefaultEncodingString();
            Assert.StartsWith("ProtectedByDalroFen", document);
            // The encrypted text parses as a CPPattern carrying the Docs key GUID.
            Assert.Equal(LensHostFixture.DocsKey, new CPPattern(document).KeyGuid);
            XDocument fields = XDocument.Parse(posted["file1"].ToUTF8EncodingString());
            Assert.StartsWith("ProtectedByDalroFen", fields.Root.Elements().First().Value);
            // Only the form's first field is encrypted here; the remaining values, including the
            // empty one, stay as posted.
            Assert.Equal(new[] { "2012-05-01", "true", "" }, fields.Root.Elements().Skip(1).Select(e => e.Value));
            Assert.Equal(new byte[] { 1, 2, 3 }, posted["file2"]);

            // SharePoint stores the posted files; the Lens gives them back decrypted.
            string name = Name(".txt"), formName = Name(".xml");
            // The encrypted bytes are stored through the object model, then fetched over HTTP,
            // where the Lens decrypts them.
            SPFolder folder = SPContext.Current.Web.GetFolder("/Shared Documents");
            folder.Files.Add(name, posted["file0"], true);
            folder.Files.Add(formName, posted["file1"], true);
            Assert.Equal(Plain, _f.Send("alice", "GET", "/Shared%20Documents/" + name).Text);
            Assert.Equal("Contoso Ltd", XDocument.Parse(_f.Send("alice", "GET", "/Shared%20Documents/" + formName).Text).Root.Elements().First().Value);
        }

        [Fact]
        public void WebDavPutIsEncryptedPastTheLicenceCheck()
        {
            string name = Name(".docx");
            // i * 7 cast to byte cycles through all 256 byte values in the first 256 entries,
            // since 7 and 256 share no factor.
            byte[] document = Enumerable.Range(0, 600).Select(i => (byte)(i * 7)).ToArray();
            DalroFen.EvraZo lens = _f.Lens(_f.Url("/Shared%20Documents/" + name), LensHostFixture.DocsKey, "Active");

            // UpdateFileDirectly is the Lens's WebDAV PUT path; the stored file must carry the
            // marker.
            LensHostFixture.Call(lens, "UpdateFileDirectly", HttpContext.Current.Request, new MemoryStream(document));

            Assert.StartsWith("ProtectedByDalroFen", File.ReadAllBytes(_f.Document("/Shared Documents/" + name)).ToDefaultEncodingString());
            Reply download = _f.Send("alice", "GET", "/_layouts/download.aspx?SourceUrl=%2FShared%20Documents%2F" + name + "&Source=" + HttpUtility.UrlEncode(_f.Url("/Shared Documents/Forms/AllItems.aspx")));
            Assert.Equal(document, download.Body);
            // The content type follows the .docx extension, and the name is sent quoted in an
            // attachment header.
            Assert.Equal("application/vnd.openxmlformats-officedocument.wordprocessingml.document", download.Headers["Content-Type"]);
            Assert.Equal("attachment;filename=\"" + name + "\"", download.Headers["Content-Disposition"]);
        }

        /// <summary>
        /// No trailing parameter, an empty source and an empty FldUrl must all download the same
        /// way.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("&source=")]
        [InlineData("&FldUrl=")]
        public void DownloadThroughThePulldownMenuNeedsNoTrailingSource(string tail)
        {
            string name = Name(".txt");
            _f.StoreEncrypted("/Shared Documents", name, Encoding.UTF8.GetBytes(Plain), LensHostFixture.DocsKey);
            string download = "/_layouts/download.aspx?SourceUrl=%2FShared%20Documents%2F" + name + tail;

            Assert.Equal(Plain, _f.Send("alice", "GET", download).Text);
            Assert.Equal(403, _f.Send("bob", "GET", download).Status);
        }

        [Fact]
        public void AnInfoPathFormPutIsEncryptedFieldByField()
        {
            string name = Name(".xml");
            string form = "<?xml version=\"1.0\" encoding=\"utf-8\"?><my:myFields xmlns:my=\"http://schemas.microsoft.com/office/infopath/2003/myXSD/2012-01-01\">"
                          + "<my:Customer>Contoso Ltd</my:Customer><my:Amount>1200 EUR</my:Amount><my:Due>2012-05-01</my:Due></my:myFields>";
            DalroFen.EvraZo lens = _f.Lens(_f.Url("/Forms%20Library/" + name), LensHostFixture.FormsKey, "Active");

            LensHostFixture.Call(lens, "UpdateFileDirectly", HttpContext.Current.Request, new MemoryStream(Encoding.UTF8.GetBytes(form)));

            XElement stored = XDocument.Load(_f.Document("/Forms Library/" + name)).Root;
            // Customer and Amount are encrypted while the date field stays readable on disk.
            Assert.All(stored.Elements().Take(2), e => Assert.StartsWith("ProtectedByDalroFen", e.Value));
            Assert.Equal("2012-05-01", stored.Elements().Last().Value);
            Assert.Equal(new[] { "Contoso Ltd", "1200 EUR", "2012-05-01" },
                XDocument.Parse(_f.Send("alice", "GET", "/Forms%20Library/" + name).Text).Root.Elements().Select(e => e.Value));
        }

        /// <summary>
        /// true sends the form as an upload through EncryptFilesInHttpRequest; false sends it as a
        /// WebDAV PUT.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void FormFieldsWithEscapedOrRichTextAreEncryptedEachUnderItsOwnIV(bool upload)
        {
            string name = Name(".xml");
            string form = "<?xml version=\"1.0\" encoding=\"utf-8\"?><my:myFields xmlns:my=\"http://schemas.microsoft.com/office/infopath/2003/myXSD/2012-01-01\">"
                          + "<my:NotesExtra>Contoso Ltd</my:NotesExtra><my:Customer>Smith &amp; Sons &lt;UK&gt;</my:Customer><my:Amount>1200 EUR</my:Amount>"
                          + "<my:Notes><div xmlns=\"http://www.w3.org/1999/xhtml\">first line\nsecond line</div></my:Notes></my:myFields>";
            if (upload)
            {
                // A copy whose first field already carries the marker, which must come back byte
                // for byte unchanged.
                byte[] kept = Encoding.UTF8.GetBytes(form.Replace("Contoso Ltd", "ProtectedByDalroFen7;a[^]b[^]c"));
                DalroFen.EvraZo lens = _f.Lens(_f.Url("/_layouts/upload.aspx"), LensHostFixture.FormsKey, "Active");
                HttpRequest request = HttpContext.Current.Request;
                MethodInfo addFile = typeof(HttpFileCollection).GetMethod("AddFile", BindingFlags.Instance | BindingFlags.NonPublic);
                addFile.Invoke(request.Files, new object[] { "form", lens.ConstructHttpPostedFile(Encoding.UTF8.GetBytes(form), "form.xml", "text/xml") });
                addFile.Invoke(request.Files, new object[] { "kept", lens.ConstructHttpPostedFile(kept, "kept.xml", "text/xml") });

                LensHostFixture.Call(lens, "EncryptFilesInHttpRequest", request, SPContext.Current.Web.Lists[new Guid(LensHostFixture.FormsId)]);

                Func<string, byte[]> posted = key => new BinaryReader(request.Files[key].InputStream).ReadBytes(request.Files[key].ContentLength);
                Assert.Equal(kept, posted("kept"));
                SPContext.Current.Web.GetFolder("/Forms Library").Files.Add(name, posted("form"), true);
            }
            else
            {
                DalroFen.EvraZo lens = _f.Lens(_f.Url("/Forms%20Library/" + name), LensHostFixture.FormsKey, "Active");
                LensHostFixture.Call(lens, "UpdateFileDirectly", HttpContext.Current.Request, new MemoryStream(Encoding.UTF8.GetBytes(form)));
            }

            XElement[] stored = XDocument.Load(_f.Document("/Forms Library/" + name)).Root.Elements().ToArray();
            Assert.All(stored, e => Assert.StartsWith("ProtectedByDalroFen", e.Value));
            // Four fields give four distinct IVs, one per field.
            Assert.Equal(4, stored.Select(e => new CPPattern(e.Value).IV).Distinct().Count());
            // Decryption gives back the unescaped text of each field, line break included.
            Assert.Equal(new[] { "Contoso Ltd", "Smith & Sons <UK>", "1200 EUR", "first line\nsecond line" },
                XDocument.Parse(_f.Send("alice", "GET", "/Forms%20Library/" + name).Text).Root.Elements().Select(e => e.Value));
        }

        [Fact]
        public void AWebDavPutThatCannotBeSavedFails()
        {
            // The target folder does not exist in the library.
            DalroFen.EvraZo lens = _f.Lens(_f.Url("/Shared%20Documents/missing/" + Name(".txt")), LensHostFixture.DocsKey, "Active");

            // Call rethrows the inner exception, so the host's DirectoryNotFoundException is what
            // the test sees.
            Assert.Throws<DirectoryNotFoundException>(() => LensHostFixture.Call(lens, "UpdateFileDirectly", HttpContext.Current.Request, new MemoryStream(Encoding.UTF8.GetBytes(Plain))));
        }

        [Fact]
        public void AnUploadReplacesOnlyTheFileOfItsOwnName()
        {
            string name = Name(".doc");
            // The upload is named with a trailing "x", so the older file's name is a prefix of it.
            DalroFen.EvraZo lens = _f.Lens(_f.Url("/Public/" + name + "x"), LensHostFixture.DocsKey, "Active");
            SPContext.Current.Web.GetFolder("/Public").Files.Add(name, Encoding.UTF8.GetBytes("older document"), true);

            LensHostFixture.Call(lens, "PutAllFileDirectly", Encoding.UTF8.GetBytes(Plain), HttpContext.Current.Request, SPContext.Current.Site, "/Public", name + "x");

            // The older file keeps its plaintext; only the ".docx" file is written, encrypted.
            Assert.Equal("older document", File.ReadAllText(_f.Document("/Public/" + name)));
            Assert.StartsWith("ProtectedByDalroFen", File.ReadAllText(_f.Document("/Public/" + name + "x")));
        }

        [Fact]
        public void AnExpiredKeyIsRenewedFromTheKMBeforeEncrypting()
        {
            string oldKey = Guid.NewGuid().ToString(), name = Name(".txt");
            // Recorded Expired so the fake KM answers RequestNewDEK with a new GUID and key.
            _f.KeyStates[oldKey] = "Expired";
            DalroFen.EvraZo lens = _f.Lens(_f.Url("/Shared%20Documents/" + name), oldKey, "Expired");

            LensHostFixture.Call(lens, "PutAllFileDirectly", Encoding.UTF8.GetBytes(Plain), HttpContext.Current.Request, SPContext.Current.Site, "/Shared Documents", name);

            var pattern = new CPPattern(File.ReadAllBytes(_f.Document("/Shared Documents/" + name)).ToDefaultEncodingString());
            // The stored pattern carries the renewed GUID, not the expired one.
            Assert.NotEqual(oldKey, pattern.KeyGuid);
            Assert.Equal(Plain, _f.Send("alice", "GET", "/Shared%20Documents/" + name).Text);
        }

        [Fact]
        public void AnExpiredKeyWhoseRenewalReplyIsNoKeyStillStoresTheUpload()
        {
            string oldKey = Guid.NewGuid().ToString(), name = Name(".txt");
            // A renewal reply that is not "guid#key".
            _f.RenewalReply = "Who the heck are you??";
            DalroFen.EvraZo lens = _f.Lens(_f.Url("/Shared%20Documents/" + name), oldKey, "Expired");

            LensHostFixture.Call(lens, "PutAllFileDirectly", Encoding.UTF8.GetBytes(Plain), HttpContext.Current.Request, SPContext.Current.Site, "/Shared Documents", name);

            // The file is still stored, under the old key, and decrypts for the listed user.
            Assert.Equal(oldKey, new CPPattern(File.ReadAllBytes(_f.Document("/Shared Documents/" + name)).ToDefaultEncodingString()).KeyGuid);
            Assert.Equal(Plain, _f.Send("alice", "GET", "/Shared%20Documents/" + name).Text);
        }

        [Fact]
        public void InfoPathPostbackValuesAreEncryptedAndTheReplyDecrypted()
        {
            DalroFen.EvraZo lens = _f.Lens(_f.Url("/_layouts/Postback.FormServer.aspx"), LensHostFixture.FormsKey, "Active");
            SPList forms = SPContext.Current.Web.Lists[new Guid(LensHostFixture.FormsId)];
            // Events are separated by spaces and fields by semicolons; the fourth field of the
            // third event holds the Customer value.
            string body = "1\n11\nFormControl1268\n1 8;0;abc;0;; 0;V1_I1_T1;;Contoso+Ltd 0;V1_I1_T2;1;2012-05-01 0;V1_I1_T3;;true 1;V1_I1_B4;";
            var filter = new InfoPathEncryptionFilter(new MemoryStream(Encoding.UTF8.GetBytes(body)), LensHostFixture.Key(LensHostFixture.FormsKey), LensHostFixture.FormsKey, "Active", forms, "form1.xml", "alice");

            string sent = new StreamReader(filter, Encoding.UTF8).ReadToEnd();

            string[] events = sent.Split(' ');
            // After the filter that value starts with the protected marker, the forms key GUID and
            // a separator.
            string encrypted = events[2].Split(';')[3];
            Assert.StartsWith("^^+Protected+by+DalroFen+^^" + LensHostFixture.FormsKey + "^^", encrypted);
            // Every event after the encrypted one passes through unchanged.
            Assert.Equal(new[] { "0;V1_I1_T2;1;2012-05-01", "0;V1_I1_T3;;true", "1;V1_I1_B4;" }, events.Skip(3));
            // The form server keeps the value and sends it back in its script reply.
            string reply = "[0,\"" + SPHttpUtility.EcmaScriptStringLiteralEncode(encrypted) + "\"]";
            Assert.Equal("[0,\"Contoso Ltd\"]", (string)LensHostFixture.Call(lens, "DecryptInfoPathPostBackResponse", reply));
            // A script literal may carry any character of the IV as an escape.
            string iv = encrypted.Split(new[] { "^^" }, StringSplitOptions.None)[3];
            string escaped = reply.Replace("^^" + iv + "^^", "^^\\u00" + ((int)iv[0]).ToString("x2") + iv.Substring(1) + "^^");
            Assert.Equal("[0,\"Contoso Ltd\"]", (string)LensHostFixture.Call(lens, "DecryptInfoPathPostBackResponse", escaped));
        }

        [Fact]
        public void TheDebugLogKeepsNoPlaintextOfFormsOrCellStorageBodies()
        {
            DalroFen.EvraZo lens = _f.Lens(_f.Url("/_layouts/Postback.FormServer.aspx"), LensHostFixture.FormsKey, "Active");
            // A 16-character IV, encoded to bytes for the encryptor.
            string iv = RandomPassword.Generate(16);
            string encrypted = new Encryptor(Constants.CURRENT_ALGORITHM).Encrypt("Contoso Ltd".ToUTF8ByteArray(), LensHostFixture.Key(LensHostFixture.FormsKey), iv.ToByteArray()).ToBase64String();
            // The same ciphertext in both forms the reply may carry: the postback form with a
            // URL-encoded payload, and the stored CPPattern form.
            string postback = "^^+Protected+by+DalroFen+^^" + LensHostFixture.FormsKey + "^^" + iv + "^^" + HttpUtility.UrlEncode(encrypted);
            string stored = new CPPattern { KeyGuid = LensHostFixture.FormsKey, IV = iv, EncryptedString = encrypted }.ToString();
            CPRegistry.IsLensDebugMode = true;
            try
            {
                foreach (string value in new[] { postback, stored })
                {
                    Assert.Equal("[0,\"Contoso Ltd\"]", (string)LensHostFixture.Call(lens, "DecryptInfoPathPostBackResponse", "[0,\"" + SPHttpUtility.EcmaScriptStringLiteralEncode(value) + "\"]"));
                }
                // A cell storage POST whose body holds plaintext, to check the debug log does not
                // keep it.
                Assert.Equal(200, _f.Send("alice", "POST", "/_vti_bin/cellstorage.svc/CellStorageService", Encoding.UTF8.GetBytes("Contoso cell"), "application/octet-stream").Status);
            }
            finally
            {
                CPRegistry.IsLensDebugMode = false;
            }

            // The log must name both paths it went through without holding any of the plaintext.
            string log = string.Concat(Directory.GetFiles(_f.Folder, "* Debug Log.txt").Select(File.ReadAllText));
            Assert.Contains("InfoPathDecryptionFilter", log);
            Assert.Contains("cellstorage.svc", log);
            Assert.DoesNotContain("Contoso", log);
        }

        [Fact]
        public void AProtectedDocumentIsDecryptedForAnAllowedUserOnly()
        {
            string name = Name(".txt");
            _f.StoreEncrypted("/Shared Documents", name, Encoding.UTF8.GetBytes(Plain), LensHostFixture.DocsKey);

            Reply alice = _f.Send("alice", "GET", "/Shared%20Documents/" + name);
            Assert.Equal(Plain, alice.Text);
            Assert.Equal("text/plain", alice.Headers["Content-Type"]);
            // The decrypted reply keeps its content type and forbids MIME sniffing.
            Assert.Equal("nosniff", alice.Headers["X-Content-Type-Options"]);
            Assert.Equal(403, _f.Send("bob", "GET", "/Shared%20Documents/" + name).Status);
        }

        [Theory]
        [InlineData("Destroyed")]
        [InlineData("Deactivated")]
        public void ARevokedOrDeactivatedKeyIsRefused(string state)
        {
            string key = Guid.NewGuid().ToString(), name = Name(".txt");
            _f.StoreEncrypted("/Shared Documents", name, Encoding.UTF8.GetBytes(Plain), key);
            // The state is set after storing, so the file was encrypted while the key was Active.
            _f.KeyStates[key] = state;

            // The refusal is a body of a single space.
            Assert.Equal(" ", _f.Send("alice", "GET", "/Shared%20Documents/" + name).Text);
            // The same refusal when the key is held in the Lens's keyring.
            _f.KeyStates.Clear();
            DalroFen.EvraZo lens = _f.Lens(_f.Url("/Shared%20Documents/" + name), key, "Active");
            // A keyring entry carries the refused state while the fake KM would report Active.
            LensHostFixture.Set(lens, "_keyring", new List<AclDTO> { new AclDTO { KeyGuid = key, KeyState = state, ActualKey = Convert.ToBase64String(LensHostFixture.Key(key)) } });
            Assert.Equal(" ", ((byte[])LensHostFixture.Call(lens, "ReadTheFile", _f.Url("/"), "/Shared Documents/" + name)).ToDefaultEncodingString());
        }

        [Theory]
        [InlineData("")]
        [InlineData("True")]
        public void ListViewsAndGridsAreDecryptedByTheResponseTransform(string showInGrid)
        {
            DalroFen.EvraZo lens = _f.Lens(_f.Url("/Lists/Contacts/AllItems.aspx"), LensHostFixture.DocsKey, "Active");
            LensHostFixture.Set(lens, "_showInGrid", showInGrid);
            string iv = RandomPassword.Generate(16);
            string pattern = new CPPattern
            {
                KeyGuid = LensHostFixture.DocsKey,
                IV = iv,
                EncryptedString = new Encryptor(Constants.CURRENT_ALGORITHM).Encrypt("Contoso Ltd".ToUTF8ByteArray(), LensHostFixture.Key(LensHostFixture.DocsKey), iv.ToByteArray()).ToBase64String()
            }.ToString();
            // For grids the HTML-encoded pattern is also script-literal encoded; for plain views
            // it is only HTML-encoded.
            string cell = showInGrid == "True" ? SPHttpUtility.EcmaScriptStringLiteralEncode(SPHttpUtility.HtmlEncode(pattern)) : SPHttpUtility.HtmlEncode(pattern);

            string page = (string)LensHostFixture.Call(lens, "DecryptResponseList", "<html><body><td>" + cell + "</td></body></html>");

            // The whole encoded pattern in the cell is replaced by its plaintext.
            Assert.Equal("<html><body><td>Contoso Ltd</td></body></html>", page);
        }

        [Fact]
        public void FrontPageGetDocumentRepliesAreDecrypted()
        {
            string iv = RandomPassword.Generate(16);
            byte[] plain = Encoding.UTF8.GetBytes(Plain);
            string document = new CPPattern
            {
                KeyGuid = LensHostFixture.DocsKey,
                IV = iv,
                EncryptedString = new Encryptor(Constants.CURRENT_ALGORITHM).Encrypt(plain, LensHostFixture.Key(LensHostFixture.DocsKey), iv.ToByteArray()).ToDefaultEncodingString()
            }.ToString();
            // A get document reply header with the document bytes following it.
            string packet = "<html><head><title>vermeer RPC packet</title></head>\n<body>\n<p>method=get document:14.0.0.4762\n<p>document=\n<ul>\n<li>document_name=FOLDER/a.txt\n</ul>\n</body>\n</html>\n";
            // Only Shared Documents is treated as protected by this filter.
            var acls = new List<AclDTO> { new AclDTO { ListRelativePath = "/Shared Documents" } };
            Func<string, byte[]> filtered = folder =>
            {
                var output = new MemoryStream();
                var filter = new DecryptDocFilter(output, "alice", acls);
                byte[] reply = (packet.Replace("FOLDER", folder) + document).ToByteArray();
                filter.Write(reply, 0, reply.Length);
                filter.Close();
                return output.ToArray();
            };

            // Under Shared Documents the header is kept and the body after it decrypted; under
            // Public the reply passes unchanged.
            Assert.Equal(packet.Replace("FOLDER", "Shared Documents").ToByteArray().Concat(plain).ToArray(), filtered("Shared Documents"));
            Assert.Equal((packet.Replace("FOLDER", "Public") + document).ToByteArray(), filtered("Public"));
            // This host's ASP.NET runs the classic pipeline, where the Lens checks the user's access to the document instead.
            byte[] rpc = Encoding.UTF8.GetBytes("method=get+document%3a14.0.0.4762&service_name=%2f&document_name=Shared+Documents%2fa.txt");
            Assert.Equal(403, _f.Send("bob", "POST", "/_vti_bin/_vti_aut/author.dll", rpc, "application/x-www-form-urlencoded").Status);
            Assert.Equal(200, _f.Send("alice", "POST", "/_vti_bin/_vti_aut/author.dll", rpc, "application/x-www-form-urlencoded").Status);
        }

        [Fact]
        public void CopyFromAProtectedToAnUnprotectedLibraryCopiesThePlaintext()
        {
            string name = Name(".txt");
            _f.StoreEncrypted("/Shared Documents", name, Encoding.UTF8.GetBytes(Plain), LensHostFixture.DocsKey);
            string copy = "/_layouts/copyresults.aspx?SourceUrl=%2FShared%20Documents%2F" + name + "&DestUrls=" + HttpUtility.UrlEncode(_f.Url("/Public/" + name))
                          + "&Source=" + HttpUtility.UrlEncode(_f.Url("/Shared Documents/Forms/AllItems.aspx"));

            // The unlisted user gets no commit page and no file is copied.
            Assert.DoesNotContain("commitPopup", _f.Send("bob", "GET", copy).Text);
            Assert.False(File.Exists(_f.Document("/Public/" + name)));
            Assert.Contains("commitPopup", _f.Send("alice", "GET", copy).Text);
            // The listed user's copy lands in Public as plaintext.
            Assert.Equal(Plain, File.ReadAllText(_f.Document("/Public/" + name)));
        }

        [Fact]
        public void CopyFromAnUnprotectedToAProtectedLibraryStoresItEncrypted()
        {
            string name = Name(".txt");
            // The source file is stored in Public directly through the object model, unencrypted.
            new SPSite(_f.Url("/")).OpenWeb().GetFolder("/Public").Files.Add(name, Encoding.UTF8.GetBytes(Plain), true);
            string copy = "/_layouts/copyresults.aspx?SourceUrl=%2FPublic%2F" + name + "&DestUrls=" + HttpUtility.UrlEncode(_f.Url("/Shared Documents/" + name))
                          + "&Source=" + HttpUtility.UrlEncode(_f.Url("/Public/Forms/AllItems.aspx"));

            Assert.Contains("commitPopup", _f.Send("alice", "GET", copy).Text);
            // The copy in Shared Documents is stored encrypted and decrypts for the listed user.
            Assert.StartsWith("ProtectedByDalroFen", File.ReadAllText(_f.Document("/Shared Documents/" + name)));
            Assert.Equal(Plain, _f.Send("alice", "GET", "/Shared%20Documents/" + name).Text);
        }

        [Fact]
        public void CheckOutAndUndoCheckOutThroughListsAsmxAreRefusedToADeniedUser()
        {
            string name = Name(".txt");
            _f.StoreEncrypted("/Shared Documents", name, Encoding.UTF8.GetBytes(Plain), LensHostFixture.DocsKey);
            // A SOAP envelope for the named lists.asmx call on the stored file.
            Func<string, byte[]> soap = call => Encoding.UTF8.GetBytes(
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><" + call
                + " xmlns=\"http://schemas.microsoft.com/sharepoint/soap/\"><pageUrl>" + _f.Url("/Shared%20Documents/" + name) + "</pageUrl><checkoutToLocal>true</checkoutToLocal></" + call + "></soap:Body></soap:Envelope>");

            // A refused call gets a False result rather than an HTTP error.
            Assert.Contains("<CheckOutFileResult>False</CheckOutFileResult>", _f.Send("bob", "POST", "/_vti_bin/lists.asmx", soap("CheckOutFile"), "text/xml").Text);
            Assert.Contains("<UndoCheckOutResult>False</UndoCheckOutResult>", _f.Send("bob", "POST", "/_vti_bin/lists.asmx", soap("UndoCheckOut"), "text/xml").Text);
            // The listed user's call is passed on, and the host answers with an empty body.
            Assert.Empty(_f.Send("alice", "POST", "/_vti_bin/lists.asmx", soap("CheckOutFile"), "text/xml").Body);
        }

        [Theory]
        [InlineData("GetById", "{" + LensHostFixture.DocsId + "}")]
        [InlineData("GetByTitle", "Shared Documents")]
        public void RecycleThroughClientSvcRecyclesForAnAllowedUserOnly(string getList, string list)
        {
            string name = Name(".txt");
            _f.StoreEncrypted("/Shared Documents", name, Encoding.UTF8.GetBytes(Plain), LensHostFixture.DocsKey);
            // The item id the client query asks to recycle.
            int id = new SPSite(_f.Url("/")).OpenWeb().GetListItem("/Shared Documents/" + name).ID;
            // The query recycles the item found by GetItemById on a list got by id or by title.
            byte[] query = Encoding.UTF8.GetBytes(
                "<Request xmlns=\"http://schemas.microsoft.com/sharepoint/clientquery/2009\" SchemaVersion=\"14.0.0.0\" LibraryVersion=\"14.0.4762.1000\" ApplicationName=\"Javascript Library\">"
                + "<Actions><Method Name=\"Recycle\" Id=\"13\" ObjectPathId=\"11\" /></Actions><ObjectPaths>"
                + "<Method Id=\"11\" ParentId=\"7\" Name=\"GetItemById\"><Parameters><Parameter Type=\"Number\">" + id + "</Parameter></Parameters></Method>"
                + "<Method Id=\"7\" ParentId=\"5\" Name=\"" + getList + "\"><Parameters><Parameter Type=\"String\">" + list + "</Parameter></Parameters></Method>"
                + "</ObjectPaths></Request>");

            // The refused query answers "Access Denied" and the file stays in place.
            Assert.Contains("Access Denied", _f.Send("bob", "POST", "/_vti_bin/client.svc/ProcessQuery", query, "text/xml").Text);
            Assert.True(File.Exists(_f.Document("/Shared Documents/" + name)));
            string recycled = _f.Send("alice", "POST", "/_vti_bin/client.svc/ProcessQuery", query, "text/xml").Text;
            Assert.Contains("\"HasException\":false", recycled);
            // The reply must hold the host's result for object path 11 and the recycled item's
            // list, id and file name.
            Assert.Contains(",11,{\r\"IsNull\":false\r},12,{", recycled);
            Assert.Contains(":list:" + LensHostFixture.DocsId + ":item:" + id + ",1\",\"_ObjectVersion_\":\"1\",\"FileLeafRef\":\"" + name + "\"", recycled);
            Assert.False(File.Exists(_f.Document("/Shared Documents/" + name)));
            // The recycled file moves under the farm's .recycle folder.
            Assert.Single(Directory.GetFiles(Path.Combine(_f.Folder, "documents", ".recycle"), name, SearchOption.AllDirectories));
        }

        [Fact]
        public void DeleteAndOwssvrDeleteRecycleTheDocument()
        {
            string deleted = Name(".txt"), owssvr = Name(".txt");
            _f.StoreEncrypted("/Shared Documents", deleted, Encoding.UTF8.GetBytes(Plain), LensHostFixture.DocsKey);
            _f.StoreEncrypted("/Shared Documents", owssvr, Encoding.UTF8.GetBytes(Plain), LensHostFixture.DocsKey);
            int id = new SPSite(_f.Url("/")).OpenWeb().GetListItem("/Shared Documents/" + owssvr).ID;
            string referer = _f.Url("/Shared%20Documents/Forms/AllItems.aspx");

            Assert.Equal(403, _f.Send("bob", "DELETE", "/Shared%20Documents/" + deleted).Status);
            Assert.Equal(200, _f.Send("alice", "DELETE", "/Shared%20Documents/" + deleted).Status);
            // An owssvr.dll Delete with a referer, as a list view's delete link would send it.
            Reply redirect = _f.Send("alice", "GET", "/_vti_bin/owssvr.dll?List=%7B" + LensHostFixture.DocsId + "%7D&Cmd=Delete&ID=" + id, referer: referer);
            Assert.Equal(302, redirect.Status);
            // The delete redirects back to the referer page.
            Assert.Equal(referer, redirect.Headers["Location"]);

            // Both deleted files must be gone from the library and found once each under .recycle.
            string recycle = Path.Combine(_f.Folder, "documents", ".recycle");
            Assert.False(File.Exists(_f.Document("/Shared Documents/" + deleted)));
            Assert.False(File.Exists(_f.Document("/Shared Documents/" + owssvr)));
            Assert.Single(Directory.GetFiles(recycle, deleted, SearchOption.AllDirectories));
            Assert.Single(Directory.GetFiles(recycle, owssvr, SearchOption.AllDirectories));
        }
    }
}
