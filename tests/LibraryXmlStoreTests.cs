/*
 * Exercises the XML-backed repositories and services: access lists and their users, KM admin
 * logins, keys and their ageing, logs, policies, portals, topology and agent contacts. Each test
 * gets a new MEK and a fresh install folder holding copies of the Config and WaitingTransfer
 * folders shipped beside the test binaries, with the registry install path pointed at it. Dispose
 * puts back the install path and MEK values and deletes the folder. Stores are saved as
 * SecureXDocument files, and tests open them directly to check what was stored. Helpers write the
 * topology file, add a library portal with its list and policy, and date a stored key back.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using DalroFen.Utils;
using DalroFen.Utils.Crypt;
using DalroFen.Utils.XmlRepositories;
using DalroFen.Utils.XmlRepositories.Domains;
using DalroFen.Utils.XmlServices;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The library's XML stores and their services, each on a fresh install folder of its own.
    /// </summary>
    public class LibraryXmlStoreTests : IDisposable
    {
        /// <summary>
        /// These ids link the topology file, the portal and its ACL key.
        /// </summary>
        private const string SiteId = "0b6e3c1e-0a4f-4a5e-9a53-2f1a5b6c7d01";
        private const string WebId = "5d1f7a2b-3c4e-4f60-8a71-92b3c4d5e602";
        private const string WebUrl = "http://sp.example";
        private const string LibraryId = "9a8b7c6d-5e4f-4a3b-8c2d-1e0f9a8b7c03";

        private readonly string _oldInstall, _oldMekKey, _oldMekIv;
        private readonly string _folder;

        public LibraryXmlStoreTests()
        {
            CPRegistry.CreateDalroFenKey();
            _oldInstall = CPRegistry.InstalledDirPath;
            _oldMekKey = CPRegistry.MekKey;
            _oldMekIv = CPRegistry.MekIV;
            // The MEK is written before any store is saved, so the stores are encrypted from their
            // first write.
            LibraryCryptoTests.NewMek();
            _folder = Path.Combine(Path.GetTempPath(), "xmlstore" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_folder);
            // A fresh install holds the folders the library ships beside the binaries.
            foreach (string shipped in new[] { "Config", "WaitingTransfer" })
            {
                string target = Directory.CreateDirectory(Path.Combine(_folder, shipped)).FullName;
                // Copied from the test output folder, so the shipped files have to be deployed
                // with the tests.
                foreach (string file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, shipped)))
                {
                    File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
                }
            }
            // The product keeps its install path with a closing backslash (FileLog names its file
            // from it); MONO_IOMAP maps the backslashes.
            CPRegistry.InstalledDirPath = _folder.Replace('/', '\\') + "\\";
        }

        public void Dispose()
        {
            CPRegistry.InstalledDirPath = _oldInstall;
            CPRegistry.MekKey = _oldMekKey;
            CPRegistry.MekIV = _oldMekIv;
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void AccessListKeepsItsUsersUntilDeleted()
        {
            var lists = new AccessListService();
            lists.Insert("Partners", AccessControlListType.SpecifyUsers);
            lists.Insert("Admins", AccessControlListType.BlockAdmins);
            AccessList partners = lists.GetAll().Single(l => l.Name == "Partners");
            AccessList admins = lists.GetAll().Single(l => l.Name == "Admins");
            // The same user is added to both lists through the repository.
            var users = new UnitOfWork().AccessUserRepository;
            foreach (AccessList list in new[] { partners, admins })
            {
                users.Insert(new AccessUser { AccessListId = list.Id, UserId = "S-1-5-21-7", UserLoginName = "corp\\ann", Location = "corp", UserName = "Ann", UserType = "User", CreatedDate = DateTime.Now });
            }

            // The user store is a SecureXDocument whose root element is "root".
            Assert.Equal("root", SecureXDocument.Load(Path.Combine(_folder, XmlFileNames.ACCESS_USER)).Root.Name.LocalName);
            // A SpecifyUsers list is stored with access type 2.
            Assert.Equal(2, partners.AccessType);
            Assert.Equal("corp\\ann", partners.Users.Single().UserLoginName);
            // Both lists got the user, but only the SpecifyUsers list reports it; the BlockAdmins
            // list's Users stay empty.
            Assert.Empty(admins.Users);
            // Exist finds the name in another case.
            Assert.True(lists.Exist("partners"));

            // Deleting the list takes it out of GetAll and empties its Users.
            lists.Delete(partners.Id);
            Assert.DoesNotContain(lists.GetAll(), l => l.Name == "Partners");
            Assert.Empty(partners.Users);
            // One user is left: the one inserted for the other list.
            Assert.Single(new AccessUserService().GetAll());
        }

        [Fact]
        public void KmAdminLogsInUntilDeleted()
        {
            var admins = new KMAdminService();
            admins.Insert("admin", "secret", "first admin");

            // Validate is true only for the matching name and password.
            Assert.True(admins.Validate("admin", "secret"));
            Assert.False(admins.Validate("admin", "wrong"));
            Assert.Equal(1, admins.GetCount());

            // After Delete, both Validate and ExistAdmin report false.
            admins.Delete("admin");
            Assert.False(admins.Validate("admin", "secret"));
            Assert.False(admins.ExistAdmin("admin"));
            // The file stays behind with its root element.
            Assert.Equal("root", SecureXDocument.Load(Path.Combine(_folder, XmlFileNames.KMLOGIN)).Root.Name.LocalName);
        }

        [Fact]
        public void StoreIsWrittenPlainUntilTheRegistryHoldsAMekAndUnderItFromThen()
        {
            // The KM service can run before the console's first start writes the MEK.
            CPRegistry.MekKey = string.Empty;
            // With MekKey empty, the first insert is saved as plain XML and the password text is
            // readable in the file.
            var admins = new KMAdminService();
            admins.Insert("ann", "first-secret", "");
            string path = Path.Combine(_folder, XmlFileNames.KMLOGIN);
            Assert.Contains("first-secret", File.ReadAllText(path));

            // From the next save on, the whole file is written encrypted, the earlier admin
            // included.
            LibraryCryptoTests.NewMek();
            admins.Insert("bob", "second-secret", "");

            string stored = File.ReadAllText(path);
            Assert.StartsWith("^^Protected by DalroFen^^", stored);
            Assert.DoesNotContain("secret", stored);
            // Both admins validate, so the plain file was read before being rewritten under the
            // MEK.
            Assert.True(admins.Validate("ann", "first-secret"));
            Assert.True(admins.Validate("bob", "second-secret"));
        }

        [Fact]
        public void KeyAgesByItsPolicyIntervalsAndNoNewKeyIsMadeWithoutALicence()
        {
            // A change interval of 1 and 2 old keys kept become the key's expiration and
            // deactivation intervals.
            Portal portal = InsertLibraryPortal(changeEvery: 1, keepOldKeys: 2);
            var keys = new KeyService();
            Key key = keys.GetAllKeyByTopo(portal.Id).Single();
            Assert.Equal(KeyState.Active, key.State);
            Assert.Equal(1, key.ExpirationInterval);
            Assert.Equal(2, key.DeactivationInterval);
            // An active key has no replacement: GetNewKey returns an empty string.
            Assert.Equal("", keys.GetNewKey(key.KeyGuid));

            // One year and a day old is past the one-year expiration interval, so UpdateKeyState
            // marks the key Expired.
            SetKeyCreatedDate(key.KeyGuid, DateTime.Now.AddYears(-1).AddDays(-1));
            keys.UpdateKeyState(keys.GetOne(key.KeyGuid));
            Assert.Equal(KeyState.Expired, keys.GetOne(key.KeyGuid).State);
            // The new state is written to key.xml, not kept only in memory.
            Assert.Equal("Expired", SecureXDocument.Load(Path.Combine(_folder, XmlFileNames.KEY)).Root.Element("key").Attribute("State").Value);
            // GetActualKey puts the state and '#' in front of an expired key.
            Assert.Equal("Expired#" + key.ActualKey, keys.GetActualKey(key.KeyGuid));

            // An expired key asks for its replacement: without a licence none is made.
            Assert.Null(keys.GetNewKey(key.KeyGuid));
            // CreateNewKeyToEncrypt returns null too, and the portal keeps its one key.
            Assert.Null(keys.CreateNewKeyToEncrypt(portal));
            Assert.Single(keys.GetAllKeyByTopo(portal.Id));

            // Three years and a day old is past both intervals, so the key becomes Deactivated.
            SetKeyCreatedDate(key.KeyGuid, DateTime.Now.AddYears(-3).AddDays(-1));
            keys.UpdateKeyState(keys.GetOne(key.KeyGuid));
            Assert.Equal(KeyState.Deactivated, keys.GetOne(key.KeyGuid).State);

            // A one-day-old key is Active again, so the state follows CreatedDate in both
            // directions.
            SetKeyCreatedDate(key.KeyGuid, DateTime.Now.AddDays(-1));
            keys.UpdateKeyState(keys.GetOne(key.KeyGuid));
            Assert.Equal(KeyState.Active, keys.GetOne(key.KeyGuid).State);
        }

        [Fact]
        public void LogsAreSearchedBySourceAndKeywordPageByPageAndDeleted()
        {
            var logs = new LogService();
            logs.Insert("KM", "Application", "Console", "Informational", DateTime.Now, "Admin ann logged in");
            // The pauses give the three entries distinct timestamps, so their order is fixed.
            Thread.Sleep(20);
            logs.Insert("KM", "Application", "Agent", "Error", DateTime.Now, "Topology failed");
            Thread.Sleep(20);
            logs.Insert("KM", "Application", "Console", "Informational", DateTime.Now, "Admin bob logged in");

            // Source and keyword matching ignore case, and results come newest first.
            Assert.Equal(new[] { "Admin bob logged in", "Admin ann logged in" }, logs.GetLogs("console", "LOGGED").Select(l => l.Message));
            Assert.Empty(logs.GetLogs("Agent", "logged"));
            // The third argument is the page size and the fourth a 1-based page: with three
            // entries, size 2 page 2 holds only the oldest, and size 2 page 1 holds two.
            Assert.Equal(new[] { "Admin ann logged in" }, logs.GetLogs("", "", 2, 2).Select(l => l.Message));
            // Null filters match everything, like empty ones.
            Assert.Equal(2, logs.GetLogs(null, null, 2, 1).Count);
            // GetAllLogSource lists each source once.
            Assert.Equal(new[] { "Console", "Agent" }, logs.GetAllLogSource());

            // Deleting the only Agent entry removes Agent from the source list.
            logs.Delete(logs.GetLogs("Agent", "").Single().Id);
            Assert.Equal(2, logs.GetLogs("", "").Count);
            Assert.Equal(new[] { "Console" }, logs.GetAllLogSource());
        }

        [Fact]
        public void PolicyIsInsertedUpdatedAndDeletedAndTheBuiltInPoliciesExistOnce()
        {
            var policies = new PolicyService();
            // The last two numbers are the change interval and the number of old keys kept; the
            // update below sets KeepOldKeys to 3.
            policies.Insert("Yearly", "AES", "256 bits", 1, 2);
            Policy yearly = policies.GetAll().Single();
            // Update returns the policy as it was before the change.
            Policy before = policies.Update(yearly.Id, "Two-yearly", "AES", false, "256 bits", 2, 3);
            Assert.Equal("Yearly", before.PolicyName);
            Assert.Equal(3, policies.GetById(yearly.Id).KeepOldKeys);

            // Adding the built-in policies twice still leaves one of each beside the user's
            // policy.
            policies.ActionPolicyKeyDefault(ActionPolicy.Add);
            policies.ActionPolicyKeyDefault(ActionPolicy.Add);
            Assert.Equal(new[] { "Decrypt", "None", "Two-yearly" }, policies.GetAll().Select(p => p.PolicyName).OrderBy(n => n));

            // Remove takes out None but leaves Decrypt, so after the user's policy is deleted only
            // Decrypt is left.
            policies.ActionPolicyKeyDefault(ActionPolicy.Remove);
            policies.Delete(yearly.Id);
            Assert.Equal(new[] { "Decrypt" }, policies.GetAll().Select(p => p.PolicyName));
        }

        [Fact]
        public void PortalOnALibraryHoldsItsAclKeyAndReleasesItsListAndPolicyWhenDeleted()
        {
            Portal portal = InsertLibraryPortal(changeEvery: 1, keepOldKeys: 1);
            var portals = new PortalService();

            Assert.Equal((int)PortalType.Library, portal.Type);
            // The ACL key joins site, web, library id, library path and portal name with '#'; the
            // path comes from the topology.
            Assert.Equal(SiteId + "#" + WebId + "#" + LibraryId + "#/Shared Documents#Finance", portal.ACLKey);
            // Assigning the list and policy to a portal marks both as in use.
            Assert.True(portal.AccessList.InUse);
            Assert.True(portal.Policy.InUse);
            // GetType gives Web for the topology's web id and CustomList for an unknown id.
            Assert.Equal((int)PortalType.Web, portals.GetType(WebId));
            Assert.Equal((int)PortalType.CustomList, portals.GetType(Guid.NewGuid().ToString()));

            // A disabled portal is left out of GetActivePortal.
            portals.UpdateStatus(portal.Id, false);
            Assert.Empty(portals.GetActivePortal());
            portals.UpdateStatus(portal.Id, true);
            Assert.Single(portals.GetActivePortal());

            // Delete goes by portal name and frees the portal's list and policy.
            portals.Delete("Finance");
            Assert.False(portals.Exist("Finance"));
            Assert.False(new AccessListService().GetAll().Single().InUse);
            Assert.False(new PolicyService().GetAll().Single().InUse);
        }

        [Fact]
        public void PortalChangesKeepTheInUseFlagsOfItsListsAndPolicies()
        {
            Portal portal = InsertLibraryPortal(changeEvery: 1, keepOldKeys: 1);
            var portals = new PortalService();

            // Disabling the portal clears InUse on its list and policy, and enabling sets it
            // again.
            portals.UpdateStatus(portal.Id, false);
            Assert.False(new AccessListService().GetAll().Single().InUse);
            Assert.False(new PolicyService().GetAll().Single().InUse);
            portals.UpdateStatus(portal.Id, true);
            Assert.True(new AccessListService().GetAll().Single().InUse);

            new AccessListService().Insert("Staff", AccessControlListType.SpecifyUsers);
            new PolicyService().Insert("Monthly", "AES", "256 bits", 1, 1);
            int staff = new AccessListService().GetAll().Single(l => l.Name == "Staff").Id;
            int monthly = new PolicyService().GetAll().Single(p => p.PolicyName == "Monthly").Id;
            // Moving the portal to another list and policy moves InUse with it: only the new ones
            // stay marked.
            portals.Update(portal.Id, "Finance", staff, monthly, LibraryId, true, true, false);
            Assert.Equal(new[] { "Staff" }, new AccessListService().GetAll().Where(l => l.InUse).Select(l => l.Name));
            Assert.Equal(new[] { "Monthly" }, new PolicyService().GetAll().Where(p => p.InUse).Select(p => p.PolicyName));
        }

        [Fact]
        public void DeletedListsUsersAndPoliciesStayDeletedWhenUpdated()
        {
            var lists = new AccessListService();
            lists.Insert("Partners", AccessControlListType.SpecifyUsers);
            var unitOfWork = new UnitOfWork();
            // The repository reads back the list the service stored.
            AccessList partners = unitOfWork.AccessListRepository.GetAll().Single();
            unitOfWork.AccessUserRepository.Insert(new AccessUser { AccessListId = partners.Id, UserId = "S-1-5-21-7", UserLoginName = "corp\\ann", Location = "corp", UserName = "Ann", UserType = "User", CreatedDate = DateTime.Now });
            new PolicyService().Insert("Yearly", "AES", "256 bits", 1, 2);
            lists.Delete(partners.Id);
            new PolicyService().Delete(new PolicyService().GetAll().Single().Id);

            // The repositories still return deleted records, which the services leave out.
            AccessList list = unitOfWork.AccessListRepository.GetAll().Single();
            AccessUser user = unitOfWork.AccessUserRepository.GetAll().Single();
            Policy policy = unitOfWork.PolicyRepository.GetAll().Single();
            // Deletion is marked by a DeletedDate on the record.
            Assert.NotEqual(DateTime.MinValue, user.DeletedDate);
            // Writing the deleted records back through Update must not bring them back.
            unitOfWork.AccessListRepository.Update(list);
            unitOfWork.AccessUserRepository.Update(user);
            unitOfWork.PolicyRepository.Update(policy);

            Assert.Empty(lists.GetAll());
            Assert.Empty(new AccessUserService().GetAll());
            Assert.Empty(new PolicyService().GetAll());

            // An update keeps the list's creation date too.
            var created = new DateTime(2020, 1, 2, 3, 4, 5);
            unitOfWork.AccessListRepository.Insert(new AccessList { Name = "Everyone", Type = AccessControlListType.None, CreatedDate = created });
            // Update changes the name and type but keeps the CreatedDate of the stored list.
            lists.Update(lists.GetAll().Single().Id, "Everyone else", AccessControlListType.None);
            Assert.Equal(created, lists.GetAll().Single().CreatedDate);
        }

        [Fact]
        public void LibrariesAndListsOfAWebMissingFromTheTopologyKeepTheirWebUrl()
        {
            WriteTopology();
            // Saved so the finally block can return to it.
            string cwd = Directory.GetCurrentDirectory();
            // The console runs in the install folder, where topo.xml is.
            Directory.SetCurrentDirectory(_folder);
            try
            {
                // FullUrl is the entity's own WebUrl plus RelativePath, even when the topology's
                // web with that id has another URL.
                Assert.Equal("http://sp.example:8080/Shared Documents", new TopoLibrary { WebId = WebId, WebUrl = "http://sp.example:8080", RelativePath = "/Shared Documents" }.FullUrl);
                Assert.Equal("https://sp.example/sub/Lists/Tasks", new TopoList { WebId = WebId, WebUrl = "https://sp.example/sub", RelativePath = "/Lists/Tasks" }.FullUrl);
                Assert.Equal(WebUrl + "/Lists/Tasks", new TopoList { WebId = WebId, WebUrl = WebUrl, RelativePath = "/Lists/Tasks" }.FullUrl);
            }
            finally
            {
                Directory.SetCurrentDirectory(cwd);
            }
        }

        [Fact]
        public void AgentContactIsKeptInSpContactXml()
        {
            var contacts = new SPContactService();
            // An empty store reports no contact, and GetTheFirstSPContact returns null.
            Assert.False(contacts.ExistAnySPContact());
            Assert.Null(contacts.GetTheFirstSPContact());

            contacts.Insert("127.0.0.5", 5194);

            // A new service instance reads the contact back from the file.
            SPContact contact = new SPContactService().GetTheFirstSPContact();
            Assert.Equal("127.0.0.5", contact.Address);
            Assert.Equal(5194, contact.Port);
            // The contact is stored as an spContact element with an Address attribute.
            Assert.Equal("127.0.0.5", SecureXDocument.Load(Path.Combine(_folder, XmlFileNames.SPCONTACT)).Root.Element("spContact").Attribute("Address").Value);
        }

        [Fact]
        public void TopologyKeepsWebsWithTheirLibrariesListsAndUsers()
        {
            // Before topo.xml exists the service finds no webs.
            Assert.Empty(new TopoService().GetAllTopoWeb());
            WriteTopology();

            var topo = new TopoService();
            TopoWeb web = topo.GetAllTopoWeb().Single();
            Assert.Equal(SiteId, web.SiteId);
            Assert.Equal(WebUrl, web.SiteUrl);
            topo.InsertLibrary(new TopoLibrary { Guid = LibraryId, Title = "Documents", RelativePath = "/Shared Documents", WebId = WebId });
            topo.InsertList(new TopoList { Guid = Guid.NewGuid().ToString(), Title = "Tasks", RelativePath = "/Lists/Tasks", WebId = WebId });
            topo.InsertUser(new TopoUser { DisplayName = "Ann", Uid = "7", LoginName = "corp\\ann", WebId = WebId, IsDomainGroup = false });
            // Save writes the inserts so that a new service instance sees them.
            topo.Save();

            var reread = new TopoService();
            Assert.Equal("/Shared Documents", reread.GetAllLibrariesByWebId(WebId, WebUrl).Single().RelativePath);
            Assert.Equal(WebUrl, reread.GetAllListsByWebId(WebId, WebUrl).Single().SiteUrl);
            Assert.Equal("corp\\ann", reread.GetAllUsersByWebId(WebId, WebUrl).Single().LoginName);
            // Lookups need both the web id and the URL; another URL finds nothing.
            Assert.Empty(reread.GetAllLibrariesByWebId(WebId, "http://other"));
            Assert.True(reread.ExistWeb(WebId, WebUrl));
            // A library id is not taken for a web.
            Assert.False(reread.ExistWeb(LibraryId, WebUrl));
        }

        /// <summary>
        /// Dates a stored key back, as key.xml holds it in an install that has run that long (the
        /// repository never rewrites CreatedDate).
        /// </summary>
        private void SetKeyCreatedDate(string keyGuid, DateTime createdDate)
        {
            // Loading and saving through SecureXDocument keeps key.xml encrypted under the current
            // MEK.
            string path = Path.Combine(_folder, XmlFileNames.KEY);
            SecureXDocument keys = SecureXDocument.Load(path);
            // Single fails if the key guid is missing or appears twice.
            keys.Root.Elements("key").Single(k => k.Attribute("KeyGuid").Value == keyGuid).SetAttributeValue("CreatedDate", createdDate);
            keys.Save(path);
        }

        /// <summary>
        /// The topology as the agent reports it (topo > webService > webApp > siteCollection > web).
        /// </summary>
        private void WriteTopology()
        {
            // Written with a plain XDocument, unencrypted; the topology service reads it in this
            // form.
            new XDocument(new XElement("topo", new XAttribute("numberOfWFEs", 1),
                new XElement("webService", new XAttribute("title", "WSS"), new XAttribute("guid", Guid.NewGuid()),
                    new XElement("webApp", new XAttribute("title", "SharePoint - 80"), new XAttribute("info", "SPWebApplication"),
                        new XElement("siteCollection", new XAttribute("title", WebUrl), new XAttribute("guid", SiteId), new XAttribute("port", 80),
                            new XElement("web", new XAttribute("title", "Home"), new XAttribute("url", WebUrl), new XAttribute("id", WebId)))))))
                .Save(Path.Combine(_folder, XmlFileNames.TOPO));
        }

        /// <summary>
        /// A portal "Finance" on a library of the topology, as the console makes one.
        /// </summary>
        private Portal InsertLibraryPortal(int changeEvery, int keepOldKeys)
        {
            // The library goes into the topology first; its path then becomes part of the portal's
            // ACL key.
            WriteTopology();
            var topo = new TopoService();
            // Reads the webs so the topology is loaded before the library is added to it.
            topo.GetAllTopoWeb();
            topo.InsertLibrary(new TopoLibrary { Guid = LibraryId, Title = "Documents", RelativePath = "/Shared Documents", WebId = WebId });
            topo.Save();

            new AccessListService().Insert("Partners", AccessControlListType.SpecifyUsers);
            new PolicyService().Insert("Yearly", "AES", "256 bits", changeEvery, keepOldKeys);
            int accessId = new AccessListService().GetAll().Single().Id;
            int policyId = new PolicyService().GetAll().Single().Id;
            // Returns the new portal with its list, policy and ACL key filled in.
            return new PortalService().Insert("Finance", accessId, policyId, LibraryId, true, true, 256, false);
        }
    }
}
