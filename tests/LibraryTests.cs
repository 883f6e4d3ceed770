/*
 * Covers registry-backed settings, the AJAX check and form-field flattening, the debug log, the
 * TCP message server and client, and the web.config edits that add and remove the module. The
 * constructor makes sure the product registry key exists and points the install path at a new
 * temporary folder, and Dispose puts the old install path back. The server tests bind port 0 to
 * find a free port, start the product server there and stop it in a finally block. The web.config
 * tests write a small config into the install folder, run the install steps, then check the
 * sections again after the uninstall steps.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using DalroFen.Utils;
using DalroFen.Utils.CPServer;
using DalroFen.Utils.Extension;
using DalroFen.Utils.Log;
using DalroFen.Utils.SecureComm;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The library's registry settings, debug log, message transport and web.config edits.
    /// </summary>
    public class LibraryTests : IDisposable
    {
        /// <summary>
        /// Install path before the test, which Dispose writes back.
        /// </summary>
        private readonly string _oldInstall;
        private readonly string _folder;

        public LibraryTests()
        {
            CPRegistry.CreateDalroFenKey();
            _oldInstall = CPRegistry.InstalledDirPath;
            _folder = Path.Combine(Path.GetTempPath(), "lib" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_folder);
            // The product keeps its install path with a closing backslash (see FileLog).
            CPRegistry.InstalledDirPath = _folder.Replace('/', '\\') + "\\";
        }

        public void Dispose()
        {
            CPRegistry.InstalledDirPath = _oldInstall;
        }

        [Fact]
        public void RegistryKeepsValuesAndTheMekInItsSubkey()
        {
            CPRegistry.KMServer = "127.0.0.1";
            CPRegistry.MekKey = "key-text";
            Assert.Equal("127.0.0.1", CPRegistry.KMServer);
            Assert.Equal("key-text", CPRegistry.MekKey);
            Assert.Equal("false", CPRegistry.AclsIsDirty);
            // Reads the MEK subkey directly to check where MekKey is actually stored.
            using (var mek = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\DalroFen\MEK"))
            {
                Assert.Equal("key-text", mek.GetValue("MekKey"));
            }
        }

        [Fact]
        public void ProductKeyIsDeletedWithItsMekSubkey()
        {
            CPRegistry.MekKey = "key-text";

            // Deleting the product key must also remove its MEK subkey, so the whole tree is gone.
            CPRegistry.DeleteDalroFenKey();

            Assert.Null(Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\DalroFen"));
            // Recreated so later tests, and this class's Dispose, find the key again.
            CPRegistry.CreateDalroFenKey();
        }

        [Fact]
        public void AjaxHeaderIsSeenAndFormFieldsKeepTheirPaths()
        {
            // AjaxRequest sends X-Requested-With: XMLHttpRequest, the header IsAjax looks for.
            Assert.True(new HttpContext(new AjaxRequest()).Request.IsAjax());

            // XmlToList gives one entry per leaf element, keyed by its prefixed path from the
            // root; the group element gets no entry of its own.
            var items = CipherInfopath.XmlToList("<my:form xmlns:my=\"urn:f\"><my:group><my:field /></my:group><my:name>Ann</my:name></my:form>");

            Assert.Equal(new[] { "/my:form/my:group/my:field", "/my:form/my:name" }, items.Select(i => i.Key));
            // An empty leaf gives an empty value.
            Assert.Equal(new[] { "", "Ann" }, items.Select(i => i.Value));
        }

        /// <summary>
        /// A minimal worker request whose only addition is one unknown header.
        /// </summary>
        private class AjaxRequest : System.Web.Hosting.SimpleWorkerRequest
        {
            /// <summary>
            /// Virtual root "/", the temp folder as physical path, no query string, output
            /// discarded.
            /// </summary>
            public AjaxRequest() : base("/", Path.GetTempPath(), "page.aspx", "", TextWriter.Null) { }

            public override string[][] GetUnknownRequestHeaders()
            {
                return new[] { new[] { "X-Requested-With", "XMLHttpRequest" } };
            }
        }

        [Fact]
        public void DebugLogWritesOnlyWhenItsLocationIsSwitchedOn()
        {
            string marker = Guid.NewGuid().ToString();
            // Writes the same marker with the Lens switch off and then on; only the second write
            // may reach the log.
            CPRegistry.IsLensDebugMode = false;
            FileLog.WriteDebug(DebugLocation.Lens, "off " + marker);
            CPRegistry.IsLensDebugMode = true;
            // The three-argument overload writes its second argument followed by ": " before the
            // message.
            FileLog.WriteDebug(DebugLocation.Lens, "test", "on " + marker);
            // Switched off again so that later tests start with logging off.
            CPRegistry.IsLensDebugMode = false;
            // Every file in the install folder ending in " Debug Log.txt" is read and joined, so
            // the first part of the name does not matter.
            string text = string.Concat(Directory.GetFiles(_folder, "* Debug Log.txt").Select(File.ReadAllText));
            Assert.Contains("test: ", text);
            Assert.Contains("on " + marker, text);
            Assert.DoesNotContain("off " + marker, text);
        }

        [Fact]
        public void ServerAnswersASerializedMessageAndAnUnreachableServerGivesAnEmptyReply()
        {
            int port = FreePort();
            var server = new DalroFenServer(port);
            CPMessage received = null;
            string peer = null;
            // The handler gets the message text, the sender's endpoint and the reply by ref;
            // whatever it sets in reply goes back to the client.
            server.MessageReceived += (string message, System.Net.EndPoint remote, ref string reply) =>
            {
                received = CPSerialization.DeserializeFromString<CPMessage>(message);
                peer = remote.ToString();
                reply = "reply to " + received.Message;
            };
            try
            {
                string answer = new DalroFenClient("127.0.0.1", port)
                    .WriteTo(new CPMessage { Command = CPCommand.RequestDEK, Message = "abc" }.Serialize2String());
                Assert.Equal("reply to abc", answer);
                Assert.Equal(CPCommand.RequestDEK, received.Command);
                Assert.StartsWith("127.0.0.1:", peer);
            }
            finally
            {
                server.Stop();
            }
            // Stop must leave IsStopped true before the next call.
            Assert.True(server.IsStopped);
            // With nothing listening, WriteTo returns an empty string rather than throwing.
            Assert.Equal(string.Empty, new DalroFenClient("127.0.0.1", port).WriteTo("x"));
        }

        [Fact]
        public void ServerKeepsServingAfterAHandlerThrows()
        {
            int port = FreePort();
            var server = new DalroFenServer(port);
            server.MessageReceived += (string message, System.Net.EndPoint remote, ref string reply) =>
            {
                // A throwing handler gives the client an empty reply, and the next connection is
                // still answered.
                if (message == "bad") throw new InvalidOperationException();
                reply = "ok";
            };
            try
            {
                Assert.Equal(string.Empty, new DalroFenClient("127.0.0.1", port).WriteTo("bad"));
                Assert.Equal("ok", new DalroFenClient("127.0.0.1", port).WriteTo("good"));
            }
            finally
            {
                server.Stop();
            }
        }

        /// <summary>
        /// Classic mode edits system.web/httpModules; integrated mode edits
        /// system.webServer/modules.
        /// </summary>
        [Theory]
        [InlineData(PipelineMode.Classic, "system.web", "httpModules")]
        [InlineData(PipelineMode.Integrated, "system.webServer", "modules")]
        public void LensIsInstalledIntoAndRemovedFromWebConfig(PipelineMode mode, string section, string modules)
        {
            // Both module sections start with an OutputCache entry, and compilation has an empty
            // assemblies list.
            File.WriteAllText(Path.Combine(_folder, "web.config"),
                "<configuration><system.web><httpModules><add name=\"OutputCache\" type=\"System.Web.Caching.OutputCacheModule\" /></httpModules>" +
                "<compilation><assemblies /></compilation></system.web>" +
                "<system.webServer><modules><add name=\"OutputCache\" type=\"System.Web.Caching.OutputCacheModule\" /></modules></system.webServer></configuration>");
            var app = CPWebApplicationFactory.CreateWebApplication(mode);
            app.FolderPath = _folder;
            // What CPServerManager.InstallLens does for each site (its constructor reads IIS's metabase).
            app.InstallLens();
            // Removing output caching must drop the OutputCache entry and set DisableOutputCache
            // to "true".
            app.InstallRemovalOutputCache();

            var config = System.Xml.Linq.XDocument.Load(Path.Combine(_folder, "web.config"));
            var added = config.Root.Element(section).Element(modules).Elements("add").ToList();
            Assert.Single(added);
            // The only entry left is the lens module, typed by the lens assembly's full name.
            Assert.Equal("EvraZo", (string)added[0].Attribute("name"));
            Assert.Equal(app.LensAssemblyFullName, (string)added[0].Attribute("type"));
            Assert.Equal("true", CPRegistry.DisableOutputCache);

            // A new instance, so uninstalling works from the file alone rather than from state
            // kept since the install.
            app = CPWebApplicationFactory.CreateWebApplication(mode);
            app.FolderPath = _folder;
            // Uninstalling restores OutputCache, leaves compilation's assemblies empty and sets
            // DisableOutputCache back to "false".
            app.UninstallLens();
            app.UninstallRemovalOutputCache();
            config = System.Xml.Linq.XDocument.Load(Path.Combine(_folder, "web.config"));
            Assert.Equal(new[] { "OutputCache" }, config.Root.Element(section).Element(modules).Elements("add").Select(e => (string)e.Attribute("name")));
            Assert.Empty(config.Root.Element("system.web").Element("compilation").Element("assemblies").Elements());
            Assert.Equal("false", CPRegistry.DisableOutputCache);
        }

        [Fact]
        public void AnOlderLensEntryIsReplaced()
        {
            // An older version of the module and its assembly are already registered.
            File.WriteAllText(Path.Combine(_folder, "web.config"),
                "<configuration><system.web><httpModules><add name=\"EvraZo\" type=\"DalroFen.EvraZo, EvraZo, Version=1.7.0.0\" /></httpModules>" +
                "<compilation><assemblies><add assembly=\"DalroFen.EvraZo, EvraZo, Version=1.7.0.0\" /></assemblies></compilation></system.web></configuration>");
            var app = CPWebApplicationFactory.CreateWebApplication(PipelineMode.Classic);
            app.FolderPath = _folder;
            app.InstallLens();
            var config = System.Xml.Linq.XDocument.Load(Path.Combine(_folder, "web.config"));
            // After the install, every add entry names the current full name or assembly name; no
            // reference to the old version is left.
            Assert.Equal(new[] { app.LensAssemblyFullName, app.LensAssemblyName },
                config.Descendants("add").Select(e => (string)(e.Attribute("type") ?? e.Attribute("assembly"))).Distinct());
        }

        /// <summary>
        /// Binding to port 0 lets the OS choose a free loopback port, which is released at once for
        /// the server to take.
        /// </summary>
        private static int FreePort()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
