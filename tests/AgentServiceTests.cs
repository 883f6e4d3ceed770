using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using DalroFen.Utils;
using DalroFen.Utils.CPEncryptionFiles;
using DalroFen.Utils.Log;
using DalroFen.Utils.SecureComm;
using DalroFen.Utils.XmlRepositories.Domains;
using Microsoft.Win32;
using ValdeRel;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The agent service (ValdeRel): its installer, its start and stop, SSLComm's answers on
    /// TCP 5194, CPWorker and LensWatcher. Each test has its own install folder and farm file.
    /// </summary>
    [Collection("Port5194")]
    public class AgentServiceTests : IDisposable
    {
        /// <summary>
        /// Every listener, client and Peer in these tests uses this one port, which is why the
        /// class sits in a collection whose tests xUnit runs one at a time.
        /// </summary>
        private const int Port = 5194;
        /// <summary>
        /// The farm has two server roles, an admin web application that the tests expect to be left
        /// out, two content web applications on 8080 and 8081, and one site whose Home web holds a
        /// nested Projects web. The users and groups feed the topology-with-users tests.
        /// </summary>
        private const string Farm = @"<farm>
  <server role='SingleServer' />
  <server role='Invalid' />
  <webService name='WSS_Administration' id='812bf3f1-f768-4869-bfe9-e74f84205e54'>
    <webApplication name='Central Administration' url='http://127.0.0.1:2010' admin='true' />
  </webService>
  <webService name='SharePoint Web Services' id='4c8d94ba-e553-40d6-86b7-5e2ee38100df'>
    <webApplication name='SharePoint - 8080' url='http://127.0.0.1:8080'>
      <site id='5da4e24f-b16d-4483-baae-0b1833343e8a' url='/'>
        <user login='SHAREPOINT\system' name='System Account' sid='S-1-0-0' siteAdmin='true' />
        <user login='dom\alice' name='Alice' sid='S-1-5-21-1101' siteAdmin='true' />
        <user login='dom\bob' name='Bob' sid='S-1-5-21-1102' />
        <user login='dom\sales' name='Sales' sid='S-1-5-21-2101' domainGroup='true' />
        <group id='3' name='Home Owners' members='dom\alice' />
        <group id='5' name='Home Members' members='dom\bob;dom\sales' />
        <web id='3367f958-3f8c-4945-8999-1d46c0a2c2b1' title='Home' users='dom\bob' groups='Home Owners;Home Members'>
          <library id='fb7e889d-7b09-43b3-9274-75058216df64' title='Shared Documents' />
          <library id='366cbdbf-ef8b-4dca-9c78-1b8e192ab934' title='Style Library' />
          <library id='d4348863-00e0-42da-b682-b2356f9772df' title='Master Page Gallery' rootFolder='_catalogs/masterpage' catalog='true' hidden='true' />
          <list id='5034d8ae-0ae5-4bf1-b03e-1114534d2827' title='Contacts' />
          <list id='7c3ca800-2645-4000-a17d-8c492db1e9bb' title='Tasks' template='Tasks' />
          <list id='1c7af83c-d539-47c4-adcc-5fec418cbccc' title='Issues' baseType='Issue' template='1100' />
          <web id='17abb28b-5b0a-4675-a781-436d6b3b9bc0' title='Projects' url='/projects' groups='Home Members'>
            <library id='0a797171-2a9d-4d7c-9238-3c5616e95f74' title='Specs' />
          </web>
        </web>
      </site>
    </webApplication>
    <webApplication name='SharePoint - 8081' url='http://127.0.0.1:8081' />
  </webService>
</farm>";

        /// <summary>
        /// A per-test temp folder that serves as the install directory and holds the farm file,
        /// Config and WaitingTransfer.
        /// </summary>
        private readonly string _root;
        /// <summary>
        /// The registry values and the farm variable as they were before the test, so Dispose can
        /// restore the machine's state.
        /// </summary>
        private readonly string _savedInstalledDir, _savedKM, _savedMaster, _savedSlaves, _savedDirty, _savedFarm;
        private readonly bool _savedDebug;

        public AgentServiceTests()
        {
            // CPRegistry's getters and setters need the product key under HKLM\SOFTWARE, so it is
            // created on a machine that lacks it.
            if (Registry.LocalMachine.OpenSubKey(@"SOFTWARE\DalroFen") == null)
            {
                CPRegistry.CreateDalroFenKey();
            }
            _savedInstalledDir = CPRegistry.InstalledDirPath;
            _savedKM = CPRegistry.KMServer;
            _savedMaster = CPRegistry.MasterIp;
            _savedSlaves = CPRegistry.SlaverIps;
            _savedDirty = CPRegistry.AclsIsDirty;
            _savedDebug = CPRegistry.IsAgentServiceDebugMode;
            _savedFarm = Environment.GetEnvironmentVariable("SP_FARM_FILE");

            // A random "N"-format Guid (32 hex digits, no dashes) keeps parallel runs or leftover
            // folders from colliding.
            _root = Path.Combine(Path.GetTempPath(), "agent-" + Guid.NewGuid().ToString("N"));
            // The service code is given Config and WaitingTransfer already present, and QueueLog
            // writes its files straight into WaitingTransfer.
            Directory.CreateDirectory(Path.Combine(_root, "Config"));
            Directory.CreateDirectory(Path.Combine(_root, "WaitingTransfer"));
            File.WriteAllText(Path.Combine(_root, "farm.xml"), Farm);
            Environment.SetEnvironmentVariable("SP_FARM_FILE", Path.Combine(_root, "farm.xml"));
            // The product keeps its install path in Windows form with a closing backslash (FileLog
            // names its file from the last folder name).
            CPRegistry.InstalledDirPath = _root.Replace('/', '\\') + "\\";
            // Starting from empty KM, master and slave addresses means no code under test tries to
            // reach another machine unless a test sets one.
            CPRegistry.KMServer = string.Empty;
            CPRegistry.MasterIp = string.Empty;
            CPRegistry.SlaverIps = string.Empty;
            // The flag is kept as the string "false" or "true", not as a bool, and the tests
            // compare against these strings.
            CPRegistry.AclsIsDirty = "false";
        }

        public void Dispose()
        {
            // The values go back in the reverse role to the constructor, including the debug flag,
            // which Service_StartsUpgradesListensAndStops changes.
            CPRegistry.InstalledDirPath = _savedInstalledDir;
            CPRegistry.KMServer = _savedKM;
            CPRegistry.MasterIp = _savedMaster;
            CPRegistry.SlaverIps = _savedSlaves;
            CPRegistry.AclsIsDirty = _savedDirty;
            CPRegistry.IsAgentServiceDebugMode = _savedDebug;
            Environment.SetEnvironmentVariable("SP_FARM_FILE", _savedFarm);
            // A file still held open by a thread that has not yet ended makes the delete throw
            // IOException. The leftover folder is then left in the temp directory rather than
            // failing the test.
            try
            {
                Directory.Delete(_root, true);
            }
            catch (IOException)
            {
            }
        }

        #region Installer and service

        [Fact]
        public void Install_CreatesTheRegistryKeyAndKeepsTheInstallFolder()
        {
            var installer = new ValdeRel.Installer();
            // TARGETDIR ends in a doubled backslash. For a root of /tmp/agent-x, the value passed
            // is "\tmp\agent-x\\" and the test expects "\tmp\agent-x\" back, so Install must trim
            // it to one closing backslash.
            installer.Context = new InstallContext(null, new[] { "TARGETDIR=" + _root.Replace('/', '\\') + "\\\\" });
            // These values are set dirty on purpose, so the asserts below show that Install resets
            // them rather than leaving them untouched.
            CPRegistry.AclsIsDirty = "true";
            CPRegistry.KMServer = "127.0.0.9";

            installer.Install(new Hashtable());

            Assert.Equal(_root.Replace('/', '\\') + "\\", CPRegistry.InstalledDirPath);
            Assert.Equal("false", CPRegistry.AclsIsDirty);
            Assert.Equal(string.Empty, CPRegistry.KMServer);
        }

        [Fact]
        public void Service_StartsUpgradesListensAndStops()
        {
            string buildFile = Path.Combine(_root, "BuildNumber.txt");
            // A build number older than the service's own lets the test see that starting the
            // service rewrites it as 1.8.0.44.
            File.WriteAllText(buildFile, "1.7.2");
            // Debug mode is set so the test can show that starting the service clears it.
            CPRegistry.IsAgentServiceDebugMode = true;
            var service = new StartableService();

            service.Start();
            try
            {
                Assert.Equal("1.8.0.44", File.ReadAllText(buildFile));
                Assert.False(CPRegistry.IsAgentServiceDebugMode);
                Assert.Equal("Who the heck are you??", Send(CPCommand.RegisterSlaver, null));
                Assert.True(service.Thread("_lensWatcherThread").IsAlive);
                Assert.True(service.Thread("_cpWorkerThread").IsAlive);
            }
            finally
            {
                service.Stop();
            }

            // The threads must end within five seconds of OnStop, so a worker loop that ignores
            // Stop fails here.
            Assert.True(service.Thread("_lensWatcherThread").Join(5000));
            Assert.True(service.Thread("_cpWorkerThread").Join(5000));
            // After the stop the test expects an empty reply, with nothing left answering on the
            // port.
            Assert.Equal(string.Empty, Send(CPCommand.RegisterSlaver, null));
        }

        [Fact]
        public void Service_WithAnAclFile_MarksAclsDirtyAndTellsTheSlaves()
        {
            // Serializing an ACL writes the ACL file into the install folder; its presence at
            // start-up is what the test turns on.
            new CPAccessControlList { Data = "old" }.Serialize();
            // The trailing comma leaves an empty entry in the list, and the single message the
            // slave receives shows it is skipped and not contacted.
            CPRegistry.SlaverIps = "::1,";
            var service = new StartableService();
            // The slave listens on ::1 only, so it does not clash with the service's own listener
            // on the same port.
            using (var slave = new Peer(IPAddress.IPv6Loopback))
            {
                service.Start();
                service.Stop();

                Assert.Equal("true", CPRegistry.AclsIsDirty);
                // Single() demands exactly one message: start-up sends SetAclDirty once per slave
                // and nothing else.
                Assert.Equal(CPCommand.SetAclDirty, slave.Received.Single().Command);
            }
        }

        [Fact]
        public void Service_WithoutAnAclFile_LeavesAclsClean()
        {
            var service = new StartableService();

            service.Start();
            service.Stop();

            // With no ACL file the flag keeps the value the constructor set.
            Assert.Equal("false", CPRegistry.AclsIsDirty);
        }

        #endregion

        #region SSLComm

        [Fact]
        public void RegisterKM_WithoutALicence_IsRefused()
        {
            // Creating SSLComm starts its listener on 5194, and each test stops it in finally so
            // the next test can bind the port again.
            var comm = new SSLComm();
            try
            {
                // With no license in the install folder, RegisterKM is answered with the
                // InvalidLicense command's name and the KM address stays empty.
                Assert.Equal(CPCommand.InvalidLicense.ToString(), Send(CPCommand.RegisterKM, null));
                Assert.Equal(string.Empty, CPRegistry.KMServer);
                // RequestLicense returns the Data of a freshly constructed CPLicense, whatever
                // that class reads by default.
                Assert.Equal(new CPLicense().Data, Send(CPCommand.RequestLicense, null));
            }
            finally
            {
                comm.Stop();
            }
        }

        [Fact]
        public void RegisterSlaver_KeepsARemoteAddressButNotThisMachine()
        {
            // The leading comma makes an empty first entry; the assert below expects the list back
            // unchanged after a registration from this machine.
            CPRegistry.SlaverIps = ",127.0.0.22";
            var comm = new SSLComm();
            try
            {
                Assert.Equal("Who the heck are you??", Send(CPCommand.RegisterSlaver, null));
                Assert.Equal(",127.0.0.22", CPRegistry.SlaverIps);

                // 127.0.0.2 is a part of the address already kept, yet another slave.
                Assert.Equal("Who the heck are you??", SendFrom(IPAddress.Parse("127.0.0.2"), CPCommand.RegisterSlaver));
                Assert.Contains("127.0.0.2", CPRegistry.SlaverIps.Split(','));
            }
            finally
            {
                comm.Stop();
            }
        }

        [Fact]
        public void SendKMIPToSlaver_KeepsANewKMOnlyFromTheMaster()
        {
            CPRegistry.MasterIp = "127.0.0.1";
            var comm = new SSLComm();
            try
            {
                Assert.Equal(string.Empty, SendFrom(IPAddress.Parse("127.0.0.2"), CPCommand.SendKMIPToSlaver, "127.1.2.3"));
                Assert.Equal(string.Empty, CPRegistry.KMServer);

                Assert.Equal("Updated the KM successful.</P>", Send(CPCommand.SendKMIPToSlaver, "127.1.2.3"));
                Assert.Equal("127.1.2.3", CPRegistry.KMServer);
                // Sending the KM already stored gets an empty reply, so only a change is
                // acknowledged.
                Assert.Equal(string.Empty, Send(CPCommand.SendKMIPToSlaver, "127.1.2.3"));
            }
            finally
            {
                comm.Stop();
            }
        }

        [Fact]
        public void RequestTopo_DescribesTheWholeFarmWithUsersToTheKM()
        {
            CPRegistry.KMServer = "127.0.0.1";
            var comm = new SSLComm();
            try
            {
                Assert.Equal(string.Empty, SendFrom(IPAddress.Parse("127.0.0.2"), CPCommand.RequestTopo));
                XElement topo = XElement.Parse(Send(CPCommand.RequestTopo, null));

                // Of the two server elements, one has the role "Invalid", and the test expects
                // only one front-end to be counted.
                Assert.Equal("1", (string)topo.Attribute("numberOfWFEs"));
                // The administration web service, whose only application is marked admin, is
                // expected to be left out.
                Assert.Equal(new[] { "SharePoint Web Services" }, topo.Elements("webService").Select(w => (string)w.Attribute("title")));
                Assert.Equal(new[] { "SharePoint - 8080", "SharePoint - 8081" }, topo.Descendants("webApp").Select(w => (string)w.Attribute("title")));
                XElement home = topo.Descendants("web").Single(w => (string)w.Attribute("title") == "Home");
                // The users are those the Home web names directly and those of its two groups; the
                // system account is absent, and the test pins this exact order.
                Assert.Equal(new[] { "dom\\bob", "dom\\sales", "dom\\alice" }, home.Element("users").Elements("user").Select(u => (string)u.Attribute("loginName")));
                // Style Library and the hidden catalog Master Page Gallery are both expected to be
                // dropped, leaving one library.
                Assert.Equal(new[] { "Shared Documents" }, home.Elements("library").Select(l => (string)l.Attribute("title")));
                // Tasks, the list with template "Tasks", is expected to be dropped, while Issues
                // with its numeric template stays.
                Assert.Equal(new[] { "Contacts", "Issues" }, home.Elements("list").Select(l => (string)l.Attribute("title")));
                // A list with no rootFolder is expected to be described at "/Lists/" plus its
                // title.
                Assert.Equal("/Lists/Contacts", (string)home.Elements("list").First().Attribute("relativePath"));
                XElement projects = topo.Descendants("web").Single(w => (string)w.Attribute("title") == "Projects");
                Assert.Equal(new[] { "Specs" }, projects.Elements("library").Select(l => (string)l.Attribute("title")));
            }
            finally
            {
                comm.Stop();
            }
        }

        [Fact]
        public void RequestTopo_WithoutAFarm_AnswersNothing()
        {
            Environment.SetEnvironmentVariable("SP_FARM_FILE", null);
            CPRegistry.KMServer = "127.0.0.1";
            var comm = new SSLComm();
            try
            {
                Assert.Equal(string.Empty, Send(CPCommand.RequestTopo, null));
            }
            finally
            {
                comm.Stop();
            }
        }

        [Fact]
        public void RequestPartialTopo_DescribesTheFarmDownToTheWebs()
        {
            var comm = new SSLComm();
            try
            {
                XElement topo = XElement.Parse(Send(CPCommand.RequestPartialTopo, null));

                XElement site = topo.Descendants("siteCollection").Single();
                Assert.Equal("8080", (string)site.Attribute("port"));
                // Web URLs are expected to be absolute: the root web at the application URL, and
                // Projects at that URL plus its "/projects" url attribute.
                Assert.Equal(new[] { "http://127.0.0.1:8080", "http://127.0.0.1:8080/projects" }, site.Elements("web").Select(w => (string)w.Attribute("url")));
                // The partial topology stops at the webs, so neither users nor libraries may
                // appear anywhere in it.
                Assert.Empty(topo.Descendants("users"));
                Assert.Empty(topo.Descendants("library"));
            }
            finally
            {
                comm.Stop();
            }
        }

        [Fact]
        public void RequestTopoMiddle_ListsAWebsLibrariesAndLists()
        {
            var comm = new SSLComm();
            try
            {
                // The message is the web's absolute URL; the trailing slash on the root web's URL
                // must still find the Home web.
                XElement home = XElement.Parse(Send(CPCommand.RequestTopoMiddle, "http://127.0.0.1:8080/"));
                XElement projects = XElement.Parse(Send(CPCommand.RequestTopoMiddle, "http://127.0.0.1:8080/projects"));

                // Libraries come before lists, and the same filters as the full topology apply:
                // Style Library, the catalog and Tasks are left out.
                Assert.Equal(new[] { "Shared Documents", "Contacts", "Issues" }, home.Elements().Select(l => (string)l.Attribute("title")));
                Assert.Equal(new[] { "Specs" }, projects.Elements("library").Select(l => (string)l.Attribute("title")));
            }
            finally
            {
                comm.Stop();
            }
        }

        [Fact]
        public void RequestTopoUsers_ListsAWebsUsersToTheKM()
        {
            CPRegistry.KMServer = "127.0.0.1";
            var comm = new SSLComm();
            try
            {
                Assert.Equal(string.Empty, SendFrom(IPAddress.Parse("127.0.0.2"), CPCommand.RequestTopoUsers, "http://127.0.0.1:8080/projects"));
                XElement topo = XElement.Parse(Send(CPCommand.RequestTopoUsers, "http://127.0.0.1:8080/projects"));

                // Projects names no users of its own, so its users come from the Home Members
                // group; Sales is the member flagged domainGroup.
                XElement sales = topo.Element("users").Elements("user").Single(u => (string)u.Attribute("name") == "Sales");
                // The uid is the user's sid attribute, and isDomainGroup mirrors the domainGroup
                // flag as the string "true".
                Assert.Equal("S-1-5-21-2101", (string)sales.Attribute("uid"));
                Assert.Equal("true", (string)sales.Attribute("isDomainGroup"));
                Assert.DoesNotContain(topo.Descendants("user"), u => (string)u.Attribute("loginName") == "SHAREPOINT\\system");
            }
            finally
            {
                comm.Stop();
            }
        }

        [Fact]
        public void SendAcl_KeepsTheAclsWithoutKeysAndForwardsThemToTheSlaves()
        {
            CPRegistry.SlaverIps = "::1";
            // The ListId is the Shared Documents library's id from the Farm XML, so the ACL refers
            // to a library that exists.
            var acls = new[] { new AclDTO { ListId = "fb7e889d-7b09-43b3-9274-75058216df64", KeyGuid = "k1", ActualKey = "c2VjcmV0" } };
            var comm = new SSLComm();
            try
            {
                using (var slave = new Peer(IPAddress.IPv6Loopback))
                {
                    Assert.Equal("<P>Tsend command complete.</P>", Send(CPCommand.SendAcl, CPSerialization.Serialize2String(acls)));

                    // The ACL file written locally keeps the key id but has ActualKey blanked to
                    // an empty string.
                    AclDTO kept = CPSerialization.DeserializeFromString<AclDTO[]>(new CPAccessControlList().Data).Single();
                    Assert.Equal("k1", kept.KeyGuid);
                    Assert.Equal(string.Empty, kept.ActualKey);
                    CPMessage forwarded = slave.Received.Single();
                    Assert.Equal(CPCommand.SendAcl, forwarded.Command);
                    // The copy forwarded to the slave still carries the key as sent, so only the
                    // stored copy loses it.
                    Assert.Equal("c2VjcmV0", CPSerialization.DeserializeFromString<AclDTO[]>(forwarded.Message).Single().ActualKey);
                }
            }
            finally
            {
                comm.Stop();
            }
        }

        [Fact]
        public void SetAclDirty_RaisesTheFlagAndForwardsIt()
        {
            CPRegistry.SlaverIps = "::1";
            var comm = new SSLComm();
            try
            {
                using (var slave = new Peer(IPAddress.IPv6Loopback))
                {
                    // A SetAclDirty from the KM gets this fixed text, sets the flag and is passed
                    // on to each slave.
                    Assert.Equal("Updated acls dirty successful", Send(CPCommand.SetAclDirty, null));

                    Assert.Equal("true", CPRegistry.AclsIsDirty);
                    Assert.Equal(CPCommand.SetAclDirty, slave.Received.Single().Command);
                }
            }
            finally
            {
                comm.Stop();
            }
        }

        #endregion

        #region CPWorker and LensWatcher

        [Fact]
        public void Worker_RegistersWithTheMasterPassesTheKMOnSendsLogsAndFetchesDirtyAcls()
        {
            // The log is queued as not yet transferred; the final assert checks that the worker
            // marked its file as transferred.
            string queued = QueueLog("Agent", "Disk full", false);
            CPRegistry.KMServer = "127.0.0.1";
            CPRegistry.MasterIp = "127.0.0.2";
            CPRegistry.SlaverIps = "127.0.0.3";
            CPRegistry.AclsIsDirty = "true";
            using (var peers = new Peer(IPAddress.Any))
            {
                var worker = new CPWorker();
                RunOneRound(worker.DoWork, worker.Stop);

                Assert.Equal("false", CPRegistry.AclsIsDirty);

                // The order is what one round does: register with the master, pass the KM address
                // to the slave, send the queued log, then fetch ACLs because they were dirty.
                Assert.Equal(new[] { CPCommand.RegisterSlaver, CPCommand.SendKMIPToSlaver, CPCommand.EnterLog, CPCommand.RequestAcl }, peers.Received.Select(m => m.Command).ToArray());
                Assert.Equal("127.0.0.1", peers.Received[1].Message);
                // The log travels as Base64 of UTF-16 text: source, severity name, creation time
                // in sortable form and message, joined by ";#".
                Assert.Equal("Agent;#Critical;#2014-05-06T07:08:09;#Disk full", Encoding.Unicode.GetString(Convert.FromBase64String(peers.Received[2].Message)));
                Assert.True(LogInfoSerializeUtil.Deserialize(queued).IsTransferred);
            }
        }

        [Fact]
        public void Worker_SendsOnlyLogsNotYetTransferred()
        {
            QueueLog("Agent", "sent before", true);
            string queued = QueueLog("Agent", "new", false);
            // A truncated XML file sits in the queue, so the round must get past a log it cannot
            // read and still send the others.
            File.WriteAllText(Path.Combine(_root, "WaitingTransfer", "broken.xml"), "<LogInfo");
            CPRegistry.KMServer = "127.0.0.1";
            using (var km = new Peer(IPAddress.Any))
            {
                var worker = new CPWorker();
                RunOneRound(worker.DoWork, worker.Stop);

                Assert.True(LogInfoSerializeUtil.Deserialize(queued).IsTransferred);

                // Single() shows that the log already marked as transferred and the broken file
                // were not sent, leaving only "new".
                string log = Encoding.Unicode.GetString(Convert.FromBase64String(km.Received.Single().Message));
                Assert.EndsWith(";#new", log);
            }
        }

        [Fact]
        public void Worker_WhenTheKMDoesNotAnswer_KeepsLogsQueuedAndAclsDirty()
        {
            // No peer is started, so every connection the worker makes fails during this test.
            string queued = QueueLog("Agent", "Disk full", false);
            CPRegistry.KMServer = "127.0.0.1";
            CPRegistry.AclsIsDirty = "true";

            var worker = new CPWorker();
            RunOneRound(worker.DoWork, worker.Stop);

            // When sending fails, the log must stay unmarked so a later round tries it again.
            Assert.False(LogInfoSerializeUtil.Deserialize(queued).IsTransferred);
            // The ACL fetch also fails, so the flag must stay raised for the next round.
            Assert.Equal("true", CPRegistry.AclsIsDirty);
        }

        [Fact]
        public void LensWatcher_FindsTheContentWebApplicationsPortsAndStops()
        {
            // The Central Administration application on port 2010 is expected to be left out,
            // leaving the two content ports in file order.
            Assert.Equal(new[] { "8080", "8081" }, LensWatcher.GetWebApplicationPorts());

            var watcher = new LensWatcher();
            // No assert follows; RunOneRound itself fails if the watcher's thread does not end
            // within ten seconds of Stop.
            RunOneRound(watcher.DoWork, watcher.Stop);
        }

        #endregion

        #region Test plumbing

        private string QueueLog(string source, string message, bool transferred)
        {
            // The creation time is fixed, so the text sent for the log can be compared exactly.
            var logInfo = new LogInfo { Source = source, Severity = Severity.Critical, Message = message, CreatedDate = new DateTime(2014, 5, 6, 7, 8, 9), IsTransferred = transferred };
            // Each file gets a fresh Guid name in WaitingTransfer, so several logs can be queued
            // in one test.
            string file = Path.Combine(_root, "WaitingTransfer", Guid.NewGuid() + ".xml");
            LogInfoSerializeUtil.Serialize(logInfo, file);
            return file;
        }

        /// <summary>Runs a worker's thread body and stops it at once: its first round runs whole, then it ends.</summary>
        private static void RunOneRound(ThreadStart doWork, Action stop)
        {
            var thread = new Thread(doWork);
            thread.Start();
            // Stop is called right after Start, perhaps before the thread has begun, so the worker
            // must check for the stop between rounds, not only before the first.
            stop();
            // The ten-second bound turns a worker that never sees the stop into a failure rather
            // than a hung test.
            Assert.True(thread.Join(10000));
        }

        private static bool WaitUntil(Func<bool> condition)
        {
            // 100 checks 50 ms apart give the condition about five seconds before this returns
            // false.
            for (int i = 0; i < 100; i++)
            {
                if (condition())
                {
                    return true;
                }
                Thread.Sleep(50);
            }
            return false;
        }

        private static string Send(CPCommand command, string message)
        {
            return new DalroFenClient("127.0.0.1", Port).WriteTo(CPSerialization.Serialize2String(new CPMessage { Command = command, Message = message }));
        }

        /// <summary>Sends from a given local address, as another machine would.</summary>
        private static string SendFrom(IPAddress local, CPCommand command, string message = null)
        {
            // Binding the client to the given address with port 0 picks any free local port, so
            // the listener sees that address as the sender.
            using (var client = new TcpClient(new IPEndPoint(local, 0)))
            {
                client.Connect(IPAddress.Loopback, Port);
                var stream = client.GetStream();
                // BinaryWriter.Write(string) sends a length prefix and then the UTF-8 bytes, and
                // BinaryReader.ReadString reads one reply in the same framing.
                var writer = new BinaryWriter(stream, Encoding.UTF8);
                writer.Write(CPSerialization.Serialize2String(new CPMessage { Command = command, Message = message }));
                writer.Flush();
                return new BinaryReader(stream, Encoding.UTF8).ReadString();
            }
        }

        /// <summary>Another party on port 5194 (a KM, a master or a slave agent): keeps what it is sent and answers "ok".</summary>
        private sealed class Peer : IDisposable
        {
            private readonly DalroFenServer _server;
            private readonly TcpListener _listener;
            private readonly List<CPMessage> _received = new List<CPMessage>();

            /// <summary>
            /// IPAddress.Any needs the product's own server, which listens on every address; any
            /// other address gets a plain listener bound to that address only, such as a slave on
            /// ::1 beside the listener under test.
            /// </summary>
            public Peer(IPAddress address)
            {
                if (address.Equals(IPAddress.Any))
                {
                    _server = new DalroFenServer(Port);
                    _server.MessageReceived += Keep;
                    return;
                }
                _listener = new TcpListener(address, Port);
                _listener.Start();
                // The accept loop runs on a background thread, so it cannot keep the test process
                // alive, and it ends when Stop makes the blocking accept throw.
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            using (TcpClient client = _listener.AcceptTcpClient())
                            {
                                var stream = client.GetStream();
                                string reply = null;
                                // Keep has the same shape as the server's MessageReceived handler,
                                // so one method records messages for both kinds of peer.
                                Keep(new BinaryReader(stream, Encoding.UTF8).ReadString(), client.Client.RemoteEndPoint, ref reply);
                                var writer = new BinaryWriter(stream, Encoding.UTF8);
                                writer.Write(reply);
                                writer.Flush();
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // The listener was stopped.
                    }
                }) { IsBackground = true }.Start();
            }

            public List<CPMessage> Received
            {
                // A copy is taken under the lock because the accept thread may still be adding
                // messages while a test reads them.
                get { lock (_received) return _received.ToList(); }
            }

            private void Keep(string message, EndPoint remote, ref string reply)
            {
                lock (_received)
                {
                    // Each message is deserialized as it arrives, so a test sees command and text
                    // rather than raw XML.
                    _received.Add(CPSerialization.DeserializeFromString<CPMessage>(message));
                }
                reply = "ok";
            }

            public void Dispose()
            {
                if (_server != null)
                {
                    _server.Stop();
                }
                else
                {
                    _listener.Stop();
                }
            }
        }

        /// <summary>
        /// Opens up the service's protected start and stop so a test can run the service in-process
        /// without the service manager.
        /// </summary>
        private sealed class StartableService : DalroFenService
        {
            /// <summary>OnStart, then waits for the heartbeat's first tick to have started both threads.</summary>
            public void Start()
            {
                OnStart(null);
                // The threads start on the heartbeat's first tick, not in OnStart itself, so Start
                // waits up to about five seconds for both threads to be running.
                Assert.True(WaitUntil(() => Alive("_lensWatcherThread") && Alive("_cpWorkerThread")));
            }

            /// <summary>
            /// The new keyword hides an inherited Stop so the test calls OnStop directly.
            /// </summary>
            public new void Stop()
            {
                OnStop();
            }

            private bool Alive(string field)
            {
                // The field stays null until the heartbeat creates the thread, so null counts as
                // not yet alive.
                return Thread(field) != null && Thread(field).IsAlive;
            }

            public Thread Thread(string field)
            {
                // The thread fields are private to DalroFenService, so they are read by reflection
                // from that type rather than from this subclass.
                return (Thread)typeof(DalroFenService).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this);
            }
        }

        #endregion
    }
}
