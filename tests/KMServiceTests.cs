/*
 * xUnit tests for a key-management server (KMServer), its poller, the BrariTia service start and
 * stop, and the installer. Each test class derives from KMInstallFolder, which points CPRegistry's
 * install path and MEK values at a new temp folder and puts the old values back in Dispose, so
 * every test reads and writes its own XML stores. ProtectLibrary writes topo.xml and inserts a
 * policy, an access list and a portal through the XML services, and KeyOf reads back the single
 * key that portal got. Tests then drive the server over TCP with Send, age keys by rewriting
 * key.xml, and check the results through the log and key services. Classes that bind the fixed
 * port 5194 share the "Port5194" collection, so xUnit does not run them in parallel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using BrariTia;
using DalroFen.Utils;
using DalroFen.Utils.Crypt;
using DalroFen.Utils.Resources;
using DalroFen.Utils.SecureComm;
using DalroFen.Utils.XmlRepositories.Domains;
using DalroFen.Utils.XmlServices;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// An install folder of the test's own (set as CPRegistry's InstalledDirPath, restored after),
    /// with a protected library as the console would have stored it.
    /// </summary>
    public abstract class KMInstallFolder : IDisposable
    {
        protected readonly string Folder;
        /// <summary>
        /// Registry values captured before the constructor overwrites them; Dispose writes them
        /// back so later test classes see the values they had before.
        /// </summary>
        private readonly string _oldInstall, _oldMekKey, _oldMekIv;
        protected const string SiteId = "11111111-1111-1111-1111-111111111111";
        protected const string WebId = "22222222-2222-2222-2222-222222222222";
        protected const string LibraryId = "33333333-3333-3333-3333-333333333333";
        protected const string ArchiveId = "44444444-4444-4444-4444-444444444444";
        protected const string PortalName = "http://sp/Docs";

        protected KMInstallFolder()
        {
            CPRegistry.CreateDalroFenKey();
            _oldInstall = CPRegistry.InstalledDirPath;
            _oldMekKey = CPRegistry.MekKey;
            _oldMekIv = CPRegistry.MekIV;
            // Runs after the MEK key and IV are saved, so Dispose can restore them whatever NewMek
            // stores.
            LibraryCryptoTests.NewMek();
            // The "N" format gives 32 hex digits with no dashes, so each instance gets its own
            // folder and parallel classes share no files.
            Folder = Path.Combine(Path.GetTempPath(), "km" + Guid.NewGuid().ToString("N"));
            // A fresh install's folders (the library ships them beside the program).
            Directory.CreateDirectory(Path.Combine(Folder, "Config"));
            Directory.CreateDirectory(Path.Combine(Folder, "WaitingTransfer"));
            // Stored with backslashes and a trailing separator: a temp path such as /tmp/kmab12
            // becomes \tmp\kmab12\.
            CPRegistry.InstalledDirPath = Folder.Replace('/', '\\') + "\\";
        }

        /// <summary>
        /// Both debug flags are reset because some tests switch them on; the temp folder itself is
        /// left on disk.
        /// </summary>
        public virtual void Dispose()
        {
            CPRegistry.IsConsoleServiceDebugMode = false;
            CPRegistry.IsLensDebugMode = false;
            CPRegistry.InstalledDirPath = _oldInstall;
            CPRegistry.MekKey = _oldMekKey;
            CPRegistry.MekIV = _oldMekIv;
        }

        /// <summary>
        /// The agent's topology (topo.xml) with the libraries Docs and Archive, and a portal on one
        /// of them, as the console stores it.
        /// </summary>
        protected Portal ProtectLibrary(string libraryId = LibraryId, bool active = true)
        {
            // One web holding both libraries; the portal inserted below links to one of them
            // through libraryId.
            new XElement("topo",
                new XElement("webService", new XAttribute("guid", Guid.NewGuid()),
                    new XElement("webApp",
                        new XElement("siteCollection", new XAttribute("guid", SiteId),
                            new XElement("web", new XAttribute("id", WebId),
                                new XElement("library", new XAttribute("id", LibraryId), new XAttribute("title", "Docs"), new XAttribute("relativePath", "/Docs")),
                                new XElement("library", new XAttribute("id", ArchiveId), new XAttribute("title", "Archive"), new XAttribute("relativePath", "/Archive")))))))
                .Save(Path.Combine(Folder, "topo.xml"));
            // Policy and access list are inserted only on the first call in a folder, so
            // protecting a second library reuses them, and the Single() calls below rely on there
            // being exactly one access list.
            if (!new PolicyService().GetAll().Any(p => p.PolicyName == "Yearly"))
            {
                new PolicyService().Insert("Yearly", "AES", "256 bits", 1, 1);
                new AccessListService().Insert("Admins blocked", AccessControlListType.BlockAdmins);
            }
            // LibraryId maps to PortalName; any other id, such as ArchiveId, gets the Archive
            // portal name.
            return new PortalService().Insert(libraryId == LibraryId ? PortalName : "http://sp/Archive", new AccessListService().GetAll().Single().Id,
                new PolicyService().GetAll().Single(p => p.PolicyName == "Yearly").Id, libraryId, false, active, 256, true);
        }

        protected static Key KeyOf(Portal portal)
        {
            // Single() throws unless the portal has exactly one key, which every caller expects.
            return new KeyService().GetAllKeyByTopo(portal.Id).Single();
        }

        /// <summary>
        /// Ages a key in key.xml (the store keeps a key's creation date on update), against its
        /// policy's intervals (1 year active, 1 more year kept): 18 months old is Expired.
        /// </summary>
        protected void Age(Key key, int months)
        {
            string path = Path.Combine(Folder, "key.xml");
            SecureXDocument keys = SecureXDocument.Load(path);
            // Only the date changes; the stored State stays until something recomputes it, which
            // is why tests follow Age with UpdateKeyState.
            keys.Root.Elements().Single(e => e.Attribute("KeyGuid").Value == key.KeyGuid).SetAttributeValue("CreatedDate", DateTime.Now.AddMonths(-months));
            keys.Save(path);
        }

        protected static IList<Log> Logs(string keyword)
        {
            // A null keyword is passed by tests that want every log entry.
            return new LogService().GetLogs(null, keyword);
        }

        protected static string Send(CPCommand command, string message, int port = 5194)
        {
            // Wraps command and message in a CPMessage, serializes it and returns the server's
            // reply string; the default port is the one KMServer listens on.
            return new DalroFenClient("127.0.0.1", port).WriteTo(new CPMessage { Command = command, Message = message }.Serialize2String());
        }

        protected static int FreePort()
        {
            // Port 0 lets the OS choose a free loopback port; it is read and released at once, so
            // another process could still take it before the caller binds.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Waits until the poller's thread sleeps, the only time it may be aborted here: an abort
        /// inside Mono's file-backed registry (every log line reads it) leaves values.xml locked
        /// for the rest of the run.
        /// </summary>
        protected static void WaitAsleep(Func<Thread> thread)
        {
            // ThreadState is a flag set, so the WaitSleepJoin bit is tested with a mask; the
            // delegate is called on every poll because the thread may still be null.
            Assert.True(WaitFor(() => thread() != null && (thread().ThreadState & ThreadState.WaitSleepJoin) != 0, 30));
        }

        protected static bool WaitFor(Func<bool> condition, int seconds)
        {
            // The condition is checked before the deadline, so a condition that already holds
            // returns true at once; otherwise it polls every 200 ms.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Thread.Sleep(200);
            }
            return true;
        }
    }

    /// <summary>
    /// KMServer, listening on the fixed port 5194 for the tests of this class; it starts with an
    /// install folder of its own, as FileLog needs one the first time it is used.
    /// </summary>
    public class KMServerFixture : KMInstallFolder
    {
        /// <summary>
        /// One server for all tests of KMServerTests; Dispose stops it before the base restores the
        /// registry.
        /// </summary>
        internal readonly KMServer Server;

        public KMServerFixture()
        {
            // Constructed after the base constructor has set the install folder, as C# runs base
            // constructors first.
            Server = new KMServer();
        }

        public override void Dispose()
        {
            Server.Stop();
            base.Dispose();
        }
    }

    [Collection("Port5194")]
    public class KMServerTests : KMInstallFolder, IClassFixture<KMServerFixture>
    {
        /// <summary>
        /// Each test instance gets a fresh install folder from its own base constructor, replacing
        /// the fixture's; the fixture parameter only makes xUnit create and keep the shared server.
        /// </summary>
        public KMServerTests(KMServerFixture fixture)
        {
        }

        [Fact]
        public void RequestDEK_RepliesStateAndKeyOfAKnownKey()
        {
            Key key = KeyOf(ProtectLibrary());
            // A known key is answered as its state and key joined by '#'.
            Assert.Equal("Active#" + key.ActualKey, Send(CPCommand.RequestDEK, key.KeyGuid));
        }

        [Fact]
        public void RequestNewDEK_GivesTheActiveSuccessorOfAnExpiredKey()
        {
            Portal portal = ProtectLibrary();
            Key old = KeyOf(portal);
            Age(old, 18);
            // Recomputes and stores the key's state from the aged date, so the old key is Expired
            // before the request.
            new KeyService().UpdateKeyState(new KeyService().GetOne(old.KeyGuid));
            // The key a licensed KM made when the old one expired, as key.xml holds it.
            string successor = Guid.NewGuid().ToString();
            string path = Path.Combine(Folder, "key.xml");
            SecureXDocument keys = SecureXDocument.Load(path);
            // A copy of the only key element, so the successor keeps every other attribute of the
            // old key, including its link to the portal.
            var next = new XElement(keys.Root.Elements().Single());
            next.SetAttributeValue("Id", 2);
            next.SetAttributeValue("KeyGuid", successor);
            next.SetAttributeValue("ActualKey", "c3VjY2Vzc29yLWtleQ==");
            next.SetAttributeValue("State", KeyState.Active);
            next.SetAttributeValue("CreatedDate", DateTime.Now);
            keys.Root.Add(next);
            keys.Save(path);

            // A successor is answered as its GUID and key joined by '#'.
            Assert.Equal(successor + "#c3VjY2Vzc29yLWtleQ==", Send(CPCommand.RequestNewDEK, old.KeyGuid));
        }

        [Fact]
        public void RequestNewDEK_MakesNoNewKeyWithoutALicence()
        {
            Key old = KeyOf(ProtectLibrary());
            Age(old, 18);
            new KeyService().UpdateKeyState(new KeyService().GetOne(old.KeyGuid));

            // Without a licence the reply is empty and key.xml still holds just the one key.
            Assert.Equal("", Send(CPCommand.RequestNewDEK, old.KeyGuid));
            Assert.Single(new KeyService().GetAll());
        }

        [Fact]
        public void RequestNewDEK_GivesNothingForAKeyStillActive()
        {
            Key key = KeyOf(ProtectLibrary());
            // A key that is still Active has no successor to give, so the reply is empty.
            Assert.Equal("", Send(CPCommand.RequestNewDEK, key.KeyGuid));
        }

        [Fact]
        public void EnterLog_WritesTheLensEntryToTheLog()
        {
            // Fields are separated by ";#": source, severity, date and message; the entry is sent
            // as Base64 of its UTF-16 bytes.
            string entry = "SharePoint Lens;#Three;#2024-03-04 05:06:07;#User: bob \t Request: Denied\t Object: http://sp/Docs/a.docx";
            string reply = Send(CPCommand.EnterLog, Convert.ToBase64String(Encoding.Unicode.GetBytes(entry)));

            Assert.Equal("Write log ok", reply);
            Log log = Logs("Request: Denied").Single();
            Assert.Equal("SharePoint Lens", log.Source);
            Assert.Equal("Three", log.Severity);
            Assert.Equal(new DateTime(2024, 3, 4, 5, 6, 7), log.SPCreatedDate);
        }

        [Fact]
        public void EnterLog_WithTooFewFields_IsAcknowledgedAndNotLogged()
        {
            // Only three fields: the reply is the same acknowledgement, but nothing reaches the
            // log.
            string reply = Send(CPCommand.EnterLog, Convert.ToBase64String(Encoding.Unicode.GetBytes("SharePoint Lens;#Three;#2024-03-04")));

            Assert.Equal("Write log ok", reply);
            Assert.Empty(Logs(null));
        }

        [Fact]
        public void DecryptedComplete_LogsAndRemovesThePortal()
        {
            ProtectLibrary();
            // The fifth field names the portal, which the reply quotes back and which is then
            // removed.
            string reply = Send(CPCommand.DecryptedComplete, "SharePoint Lens;#Three;#2024-03-04 05:06:07;#Decrypted all files;#" + PortalName);

            Assert.Equal("Write log decrypt all file of library '" + PortalName + "' ok", reply);
            Assert.Single(Logs("Decrypted all files"));
            Assert.Empty(new PortalService().GetActivePortal());
        }

        [Fact]
        public void DecryptedComplete_WithoutTheLibrary_KeepsThePortal()
        {
            ProtectLibrary();
            // Without the fifth field the reply is empty, nothing is logged and the portal stays
            // active.
            string reply = Send(CPCommand.DecryptedComplete, "SharePoint Lens;#Three;#2024-03-04 05:06:07;#Decrypted all files");

            Assert.Equal("", reply);
            Assert.Empty(Logs(null));
            Assert.Single(new PortalService().GetActivePortal());
        }

        [Fact]
        public void EnterLicense_FromAnotherAddressThanTheAgent_IsNotStored()
        {
            // The registered agent contact has a different address from the loopback one Send
            // connects from, so the licence text is not written.
            new SPContactService().Insert("127.99.0.2", 5194);
            Send(CPCommand.EnterLicense, "not a licence");

            Assert.False(File.Exists(Path.Combine(Folder, "Config", "license.cpf")));
        }

        [Fact]
        public void AnUnknownCommand_IsRefused()
        {
            // RegisterKM is not a command this server answers, so it gets the refusal text.
            Assert.Equal("Who the heck are you??", Send(CPCommand.RegisterKM, ""));
        }

        /// <summary>
        /// The KM answers RequestAcl by connecting back to the requester's address on 5194 with
        /// SendAcl. Here the requester's 5194 is the KM itself (one network stack), so the answer
        /// passed back is the KM's own refusal of SendAcl, and its debug log shows the ACL set.
        /// </summary>
        [Fact]
        public void RequestAcl_ConnectsBackToTheRequesterWithTheAclSet()
        {
            Key key = KeyOf(ProtectLibrary());
            // Debug mode is on only around the request, so the debug log holds the outgoing
            // SendAcl message.
            CPRegistry.IsConsoleServiceDebugMode = true;

            string reply = Send(CPCommand.RequestAcl, "");

            CPRegistry.IsConsoleServiceDebugMode = false;
            Assert.Equal("Who the heck are you??", reply);
            // Debug logs are written into the install folder under names ending in " Debug
            // Log.txt"; every match is read and joined.
            string debug = string.Concat(Directory.GetFiles(Folder, "* Debug Log.txt").Select(File.ReadAllText));
            Assert.Contains("Message have command 'SendAcl'", debug);
            // The serialized ACL is written into the debug log XML-escaped, hence the escaped tags
            // around the key GUID.
            Assert.Contains("&lt;KeyGuid&gt;" + key.KeyGuid + "&lt;/KeyGuid&gt;", debug);
        }
    }

    public class DTOUtilTests : KMInstallFolder
    {
        [Fact]
        public void BuildAccessControlList_OneEntryPerActivePortalWithAnActiveKey()
        {
            Portal portal = ProtectLibrary();
            // The Archive portal is inserted inactive, so GetActivePortal returns only the Docs
            // portal.
            ProtectLibrary(ArchiveId, false);
            Key key = KeyOf(portal);

            AclDTO acl = DTOUtil.BuildAccessControlList(new PortalService().GetActivePortal()).Single();

            Assert.Equal(SiteId, acl.SiteId);
            Assert.Equal(WebId, acl.WebId);
            Assert.Equal(LibraryId, acl.ListId);
            Assert.Equal("/Docs", acl.ListRelativePath);
            Assert.Equal(PortalName, acl.ListAbsolutePath);
            Assert.Equal(key.KeyGuid, acl.KeyGuid);
            Assert.Equal(key.ActualKey, acl.ActualKey);
            Assert.Equal("Active", acl.KeyState);
            Assert.Equal((int)AccessControlListType.BlockAdmins, acl.AccessType);
            Assert.Equal("256 bits", acl.KeyLength);
        }

        [Fact]
        public void BuildAccessControlList_LeavesOutAPortalMissingFromTheTopology()
        {
            ProtectLibrary();
            // With topo.xml gone the portal's library cannot be found in the topology, so it gets
            // no entry.
            File.Delete(Path.Combine(Folder, "topo.xml"));

            Assert.Empty(DTOUtil.BuildAccessControlList(new PortalService().GetActivePortal()));
        }

        [Fact]
        public void BuildAccessControlList_MakesNoNewKeyForAnExpiredOneWithoutALicence()
        {
            Key key = KeyOf(ProtectLibrary());
            // Age is not followed by UpdateKeyState here; the assertions show that building the
            // list itself marks the key Expired, and with no licence it makes no successor, so the
            // portal is left out.
            Age(key, 18);

            Assert.Empty(DTOUtil.BuildAccessControlList(new PortalService().GetActivePortal()));
            Assert.Equal(KeyState.Expired, new KeyService().GetOne(key.KeyGuid).State);
            Assert.Single(new KeyService().GetAll());
        }
    }

    /// <summary>KMPoller against a fake agent (the library's DalroFenServer) named in spContact.xml.</summary>
    public class KMPollerTests : KMInstallFolder
    {
        /// <summary>
        /// Created only when RunPoller is given a reply; Dispose stops it.
        /// </summary>
        private DalroFenServer _agent;
        /// <summary>
        /// Filled from the server's handler threads and read from the test thread, so every access
        /// locks it.
        /// </summary>
        private readonly List<CPMessage> _received = new List<CPMessage>();

        /// <summary>Runs the poller until done; registerReply null: no agent listens.</summary>
        private void RunPoller(string registerReply, Func<bool> done)
        {
            int port = FreePort();
            if (registerReply != null)
            {
                _agent = new DalroFenServer(port);
                // Records every message; RegisterKM gets the reply given to RunPoller and any
                // other command a fixed completion text.
                _agent.MessageReceived += (string message, EndPoint remote, ref string reply) =>
                {
                    CPMessage msg = CPSerialization.DeserializeFromString<CPMessage>(message);
                    lock (_received)
                    {
                        _received.Add(msg);
                    }
                    reply = msg.Command == CPCommand.RegisterKM ? registerReply : "<P>Tsend command complete.</P>";
                };
            }
            // Points the poller at the fake agent's port; with a null reply nothing listens there,
            // giving the connection-failure case.
            new SPContactService().Insert("127.0.0.1", port);
            var poller = new KMPoller();
            poller.Init();
            // The library is protected after Init; the first poller test expects its ACL to be
            // pushed as SendAcl.
            ProtectLibrary();
            var thread = new Thread(poller.Poll);
            thread.Start();
            try
            {
                Assert.True(WaitFor(done, 30));
            }
            finally
            {
                // Stop is not waited on: the thread is aborted once asleep, then joined so no
                // poller outlives the test.
                poller.Stop();
                WaitAsleep(() => thread);
                thread.Abort();
                thread.Join();
            }
        }

        private CPMessage[] Received()
        {
            lock (_received)
            {
                return _received.ToArray();
            }
        }

        public override void Dispose()
        {
            if (_agent != null)
            {
                _agent.Stop();
            }
            base.Dispose();
        }

        [Fact]
        public void Poll_RegistersLogsTheRefusalAndPushesTheChangedAcl()
        {
            // The run ends as soon as a SendAcl arrives.
            RunPoller(CPCommand.InvalidLicense.ToString(), () => Received().Any(m => m.Command == CPCommand.SendAcl));

            Assert.Equal(CPCommand.RegisterKM, Received()[0].Command);
            Assert.Single(Logs(CommonResource.LicenseInvalidMessage));
            // The SendAcl message body is a serialized AclDTO array; only the Docs portal is in
            // it.
            AclDTO[] pushed = CPSerialization.DeserializeFromString<AclDTO[]>(Received().First(m => m.Command == CPCommand.SendAcl).Message);
            Assert.Equal(LibraryId, pushed.Single().ListId);
        }

        [Fact]
        public void Poll_LogsThatTheAgentHasAnotherKM()
        {
            // The run ends once anything has been logged.
            RunPoller(CPCommand.SPWasRegistered.ToString(), () => Logs(null).Any());

            Assert.Equal(KMResource.KMExistInSP, Logs(null).Single().Message);
        }

        [Fact]
        public void Poll_LogsThatTheAgentDoesNotAnswer()
        {
            RunPoller(null, () => Logs(null).Any());

            Assert.Contains("Request: Failed to connect to", Logs(null).Single().Message);
        }
    }

    [Collection("Port5194")]
    public class KMServiceStartTests : KMInstallFolder
    {
        private static void Call(ServiceBase service, string name, params object[] args)
        {
            // OnStart and OnStop are protected on ServiceBase, so they are reached by reflection
            // as a service host would call them; their exceptions arrive wrapped in
            // TargetInvocationException.
            typeof(ServiceBase).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, args);
        }

        /// <summary>
        /// As mono-service does: OnStart, then (after the 10 s heartbeat) the build stamp, the
        /// one-time upgrade of a 1.7 install and KMServer answering on 5194; OnStop closes it.
        /// </summary>
        [Fact]
        public void Start_UpgradesA17Install_Answers5194_AndStopCloses()
        {
            Key key = KeyOf(ProtectLibrary());
            // Intervals 5 and 2 are passed in Update's argument order; after the upgrade the test
            // expects ExpirationInterval 2 and DeactivationInterval 5.
            new KeyService().Update(key.KeyGuid, DateTime.MinValue, 5, 2);
            // A 1.7 build stamp marks the folder as an install the start-up must upgrade once.
            File.WriteAllText(Path.Combine(Folder, "BuildNumber.txt"), "1.7.2.10");
            // Set so the test can check that the upgrade switches Lens debug mode off.
            CPRegistry.IsLensDebugMode = true;

            var service = new BrariTia.BrariTia();
            Call(service, "OnStart", new object[] { new string[0] });
            try
            {
                // Polled for up to 30 s because the server is started on a heartbeat tick, not
                // directly by OnStart.
                Assert.True(WaitFor(() => Send(CPCommand.RequestDEK, key.KeyGuid) != "", 30));
                Assert.Equal("1.8.0.44", File.ReadAllText(Path.Combine(Folder, "BuildNumber.txt")));
                Key upgraded = new KeyService().GetOne(key.KeyGuid);
                Assert.Equal(2, upgraded.ExpirationInterval);
                Assert.Equal(5, upgraded.DeactivationInterval);
                Assert.False(File.Exists(Path.Combine(Folder, "topo.xml")));
                Assert.False(CPRegistry.IsLensDebugMode);
            }
            finally
            {
                // The private _pollerThread field is read by reflection on every poll, since it
                // may not be set yet.
                WaitAsleep(() => (Thread)typeof(BrariTia.BrariTia).GetField("_pollerThread", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(service));
                Call(service, "OnStop");
            }
            // After OnStop the port no longer answers, so Send returns an empty string.
            Assert.Equal("", Send(CPCommand.RequestDEK, key.KeyGuid));
        }

        /// <summary>
        /// Two heartbeat ticks at once, as the timer's pool threads run them when a tick outlasts
        /// the 10 s period: one server, one poller and one polling thread are started.
        /// </summary>
        [Fact]
        public void OverlappingTicks_StartOneServerAndOnePoller()
        {
            ProtectLibrary();
            CPRegistry.IsConsoleServiceDebugMode = true;
            var service = new BrariTia.BrariTia();
            Call(service, "OnStart", new object[] { new string[0] });
            // A barrier of two releases both tick threads together, so the two heartbeat calls
            // overlap.
            var start = new Barrier(2);
            var errors = new List<Exception>();
            Thread[] ticks = Enumerable.Range(0, 2).Select(n => new Thread(() =>
            {
                start.SignalAndWait();
                try
                {
                    // The tick is invoked with a null state argument, as a timer callback is; an
                    // exception is recorded by its inner exception.
                    typeof(BrariTia.BrariTia).GetMethod("heartBeat_Tick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, new object[] { null });
                }
                catch (TargetInvocationException ex)
                {
                    lock (errors) errors.Add(ex.InnerException);
                }
            })).ToArray();
            Array.ForEach(ticks, t => t.Start());
            Array.ForEach(ticks, t => t.Join());
            WaitAsleep(() => (Thread)typeof(BrariTia.BrariTia).GetField("_pollerThread", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(service));
            Call(service, "OnStop");

            Assert.Empty(errors);
            string[] debug = Directory.GetFiles(Folder, "* Debug Log.txt").SelectMany(File.ReadAllLines).ToArray();
            // One "Open port'5194'" line and one poller BEGIN line show that only one server and
            // one polling loop were started.
            Assert.Single(debug.Where(l => l.Contains("Open port'5194'")));
            Assert.Single(debug.Where(l => l.Contains("KMPoller->Poll") && l.EndsWith("BEGIN")));
        }
    }

    public class KMInstallerTests : KMInstallFolder
    {
        [Fact]
        public void Install_CreatesTheRegistryKeyAndKeepsTheTargetDir()
        {
            // Set non-empty so the test can see that installing clears it.
            CPRegistry.KMServer = "127.0.0.5";
            // TARGETDIR ends in two backslashes; the stored value is expected with one.
            var installer = new ProjectInstaller { Context = new InstallContext(null, new[] { @"TARGETDIR=c:\program files\dalrofen\\" }) };

            installer.Install(new Hashtable());

            // Mono's InstallContext gives the value in lower case.
            Assert.Equal(@"c:\program files\dalrofen\", CPRegistry.InstalledDirPath);
            Assert.Equal("", CPRegistry.KMServer);
        }
    }
}
