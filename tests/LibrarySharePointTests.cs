/*
 * Exercises SPUtil and the SharePoint access policies against a farm written as XML. The
 * constructor saves the registry install path and the SP_FARM_FILE environment variable, writes
 * the farm XML into a temporary folder and points both at that folder. Dispose puts the saved
 * values back and deletes the folder. The farm has a Central Administration application and one
 * content application on port 8080, holding a site, a root web, a sub-web at /projects with its
 * Specs library, and one user.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Web;
using DalroFen.Utils;
using DalroFen.Utils.SPService;
using DalroFen.Utils.Security.SharePoint;
using DalroFen.Utils.XmlRepositories.Domains;
using Microsoft.SharePoint;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The library's SharePoint helpers (SPUtil) and access policies, on a farm file of their own.
    /// </summary>
    public class LibrarySharePointTests : IDisposable
    {
        /// <summary>
        /// These ids link the farm XML to the keys and guids the tests build.
        /// </summary>
        private const string SiteId = "5da4e24f-b16d-4483-baae-0b1833343e8a";
        private const string RootWebId = "3367f958-3f8c-4945-8999-1d46c0a2c2b1";
        private const string SubWebId = "17abb28b-5b0a-4675-a781-436d6b3b9bc0";
        /// <summary>
        /// Only the content application on 8080 is expected back from the web-application queries;
        /// the admin one is not.
        /// </summary>
        private const string Farm = @"<farm>
  <webService name='WSS_Administration'>
    <webApplication name='Central Administration' url='http://127.0.0.1:2010' admin='true' />
  </webService>
  <webService name='SharePoint Web Services'>
    <webApplication name='SharePoint - 8080' url='http://127.0.0.1:8080'>
      <site id='" + SiteId + @"' url='/'>
        <user login='dom\bob' name='Bob' sid='S-1-5-21-1102' />
        <web id='" + RootWebId + @"' title='Home'>
          <web id='" + SubWebId + @"' title='Projects' url='/projects'>
            <library id='0a797171-2a9d-4d7c-9238-3c5616e95f74' title='Specs' />
          </web>
        </web>
      </site>
    </webApplication>
  </webService>
</farm>";

        /// <summary>
        /// Temporary root, and the farm variable and install path in force before the test.
        /// </summary>
        private readonly string _root, _savedFarm, _savedInstall;

        public LibrarySharePointTests()
        {
            CPRegistry.CreateDalroFenKey();
            _savedInstall = CPRegistry.InstalledDirPath;
            // Saved even when null, so Dispose can restore the process's environment exactly.
            _savedFarm = Environment.GetEnvironmentVariable("SP_FARM_FILE");
            _root = Path.Combine(Path.GetTempPath(), "sp-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_root);
            // The debug log names its file from the install path (closing backslash).
            CPRegistry.InstalledDirPath = _root.Replace('/', '\\') + "\\";
            File.WriteAllText(Path.Combine(_root, "farm.xml"), Farm);
            // Points SP_FARM_FILE at the farm written just above.
            Environment.SetEnvironmentVariable("SP_FARM_FILE", Path.Combine(_root, "farm.xml"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("SP_FARM_FILE", _savedFarm);
            CPRegistry.InstalledDirPath = _savedInstall;
            Directory.Delete(_root, true);
        }

        [Fact]
        public void WebApplicationsAreReadFromTheSharePointAssemblyInstalled()
        {
            // SharePoint's install folder holds its assembly under ISAPI.
            string isapi = Directory.CreateDirectory(Path.Combine(_root, "sp", "ISAPI")).FullName;
            // Copies the referenced SharePoint assembly into ISAPI under the folder passed as
            // SharePoint's location.
            File.Copy(typeof(SPWeb).Assembly.Location, Path.Combine(isapi, "Microsoft.SharePoint.dll"));
            // Passed with backslashes, like the product's other paths.
            string spLocation = Path.Combine(_root, "sp").Replace('/', '\\');

            // Both the singular and the plural method must return the same one-row table: the
            // name, the port as text, and a full path that ends in the port.
            foreach (DataTable table in new[] { SPUtil.GetAllSPWebApplication(spLocation), SPUtil.GetAllSPWebApplications(spLocation) })
            {
                DataRow row = table.Rows.Cast<DataRow>().Single();
                Assert.Equal("SharePoint - 8080", row["Name"]);
                Assert.Equal("8080", row["Ports"]);
                Assert.EndsWith("8080", (string)row["FullPath"]);
            }
        }

        [Fact]
        public void UrlUnderASubWebIsFoundWhateverTheOrderOfTheSiteKeys()
        {
            // Two keys of the same site that include sub-webs: one protects the sub-web's library,
            // the other a library elsewhere. The two tables list their keys in opposite orders
            // (Mono's string hashes).
            string other = SiteId + "#" + RootWebId + "#/other#true";
            // Runs once with the library path in lower case and once in upper case; the request
            // path is mixed case, so the match must ignore case.
            foreach (string specs in new[] { SiteId + "#" + RootWebId + "#/projects/specs#true", SiteId + "#" + RootWebId + "#/PROJECTS/SPECS#true" })
            {
                // Each key is siteId#webId#path#true; the other key covers /other, so it must
                // never be picked.
                var keys = new Hashtable { { specs, "x,true" }, { other, "x,true" } };
                // The request comes from the sub-web while both keys carry the root web's id.
                Assert.True(SPUtil.IsProtected(keys, "/projects/Specs/a.docx", new Guid(SiteId), new Guid(SubWebId)));
                Assert.Equal(specs, SPUtil.FindKey(keys, "/projects/Specs/a.docx", new Guid(SiteId), new Guid(SubWebId)));
                // Forms sits beside Specs, not under it, so neither key covers the URL.
                Assert.False(SPUtil.IsProtected(keys, "/projects/Forms/a.docx", new Guid(SiteId), new Guid(SubWebId)));
            }
        }

        [Fact]
        public void AnonymousVisitorGetsEachPolicysDecision()
        {
            // No signed-in user: the web has no current user.
            SPWeb web = new SPSite(new Guid(SiteId)).OpenWeb(new Guid(SubWebId));
            // An identity with an empty name, so the request has no signed-in user.
            var http = new HttpContext(new HttpRequest("", "http://127.0.0.1:8080/projects/Specs/a.docx", ""), new HttpResponse(TextWriter.Null))
            {
                User = new GenericPrincipal(new GenericIdentity(""), new string[0])
            };
            // Builds an ACL naming the farm's one user by SID and login, with AllowView set per
            // call.
            Func<bool, AclDTO> acl = allowView => new AclDTO { AllowView = allowView, Users = new List<AclUserDTO> { new AclUserDTO { UserId = "S-1-5-21-1102", UserName = "dom\\bob" } } };

            // With no current user, the block-admin policy follows AllowView: true here and false
            // on the next line.
            Assert.True(new SPBlockAdminPolicy { SPWeb = web, Acl = acl(true), IsViewRequest = true }.Authenticate());
            Assert.False(new SPBlockAdminPolicy { SPWeb = web, Acl = acl(false), IsViewRequest = true }.Authenticate());
            // The include and exclude policies both let the anonymous view through when the ACL
            // allows viewing.
            Assert.True(new SPIncludeSecurity { SPWeb = web, HttpContext = http, Acl = acl(true), IsViewRequest = true }.Authenticate());
            Assert.True(new SPExcludeSecurity { SPWeb = web, HttpContext = http, Acl = acl(true), IsViewRequest = true }.Authenticate());
        }
    }
}
