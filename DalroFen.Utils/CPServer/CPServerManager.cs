/*
 * Discovers the local IIS server's version and its web sites through the IIS metabase, and runs
 * install and uninstall steps on web application objects. The constructor reads the version first
 * and then builds ExistedWebsites, because the site scan uses the version to decide whether to
 * query each site's application pool pipeline mode. Each site is turned into a
 * CPWebApplicationBase from the factory and filled from metabase properties; any property that
 * fails to read gets a fallback value and a debug log entry instead of stopping the scan. The
 * public methods either forward install or uninstall calls to the given applications or filter the
 * cached site list by port.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;

using DalroFen.Utils.Log;


namespace DalroFen.Utils.CPServer
{
    /// <summary>
    /// A Class that defines the server and IIS management method
    /// </summary>
    public class CPServerManager
    {
        /// <summary>
        /// Names of metabase properties read from DirectoryEntry objects; each lookup takes only
        /// element [0] of the property's value collection.
        /// </summary>
        private const string WEB_APPLICATION_PATH_PROPERTY_NAME = "Path";

        private const string MANAGED_PIPELINE_MODE_PROPERTY_NAME = "ManagedPipelineMode";

        private const string SERVER_BINDINGS_PROPERTY_NAME = "ServerBindings";

        private const string SECURE_BINDINGS_PROPERTY_NAME = "SecureBindings";

        private const string SERVER_STATE_PROPERTY_NAME = "ServerState";

        private const string SERVER_COMMENTS_PROPERTY_NAME = "ServerComment";

        private const string APP_POOL_ID_PROPERTY_NAME = "AppPoolId";

        private const string MAJOR_VERSION_PROPERTY_NAME = "MajorIIsVersionNumber";

        private const string MINOR_VERSION_PROPERTY_NAME = "MinorIIsVersionNumber";

        /// <summary>
        /// Initializes a new instance of the <see cref="CPServerManager"/> class.
        /// </summary>
        public CPServerManager()
        {
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "CPServerManager->Ctor", "Begin");
            
            //The server and IIS management characteristics
            this.GetIISVersion();
            // Must run after GetIISVersion, since the pipeline-mode query depends on IISVersion
            // already being set; an unsupported version throws out of the constructor before any
            // site scan.
            this.GetExistedWebSites();

            FileLog.WriteDebug(DebugLocation.CommonLibraries, "CPServerManager->Ctor", "End");
        }

        /// <summary>
        /// Gets or sets the iis version.
        /// </summary>
        /// <value>
        /// The iis version.
        /// </value>
        public IISVersion IISVersion { get; set; }

        /// <summary>
        /// Gets or sets the existed websites.
        /// </summary>
        /// <value>
        /// The existed websites.
        /// </value>
        public List<CPWebApplicationBase> ExistedWebsites { get; set; }

        #region Internal Method

        /// <summary>
        /// Gets the iis version.
        /// </summary>
        private void GetIISVersion()
        {
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "CPServerManager->GetIISVersion", "Begin");
            
            var iisWebAppServer = new DirectoryEntry("IIS://localhost/w3svc/INFO");
            // Both version parts are read from the INFO node and converted to Int16; a missing
            // property throws here and is not caught.
            var majorVersion = Convert.ToInt16(iisWebAppServer.Properties[MAJOR_VERSION_PROPERTY_NAME][0]);
            var minorVersion = Convert.ToInt16(iisWebAppServer.Properties[MINOR_VERSION_PROPERTY_NAME][0]);
            // Version mapping, traced: 5.1 throws here; 6.x becomes IIS6; 7.5 becomes IIS75; 7.0
            // or any other 7.x becomes IIS7; 8.0 or higher reaches the final else and throws.
            if (majorVersion < 6)
            {
                throw new CPException(
                    "User: Agent:Service\t Request: Failed to install Lens\t Object: Unsupported version of IIS server "
                    + string.Format("{0}.{1}", majorVersion, minorVersion));
            }

            if (majorVersion == 6)
            {
                this.IISVersion = IISVersion.IIS6;
            }
            else if (majorVersion == 7 && minorVersion == 5)
            {
                this.IISVersion = IISVersion.IIS75;
            }
            else if(majorVersion == 7)
            {
                this.IISVersion = IISVersion.IIS7;
            }
            else
            {
                throw new CPException(
                    "User: Agent:Service\t Request: Failed to install Lens\t Object: Unsupported version of IIS server "
                    + string.Format("{0}.{1}", majorVersion, minorVersion));
            }

            FileLog.WriteDebug(DebugLocation.CommonLibraries,
                               "CPServerManager->GetIISVersion",
                               "IISVersion->" + this.IISVersion);

            FileLog.WriteDebug(DebugLocation.CommonLibraries, "CPServerManager->GetIISVersion", "End");
        }

        /// <summary>
        /// Gets the existed web sites.
        /// </summary>
        private void GetExistedWebSites()
        {
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "CPServerManager->GetExistedWebSites", "Begin");
            
            // Replaced with a new list on each call, so sites from an earlier scan are never kept.
            this.ExistedWebsites = new List<CPWebApplicationBase>();

            var iisWebAppServer = new DirectoryEntry("IIS://localhost/W3SVC");
            foreach (DirectoryEntry server in iisWebAppServer.Children)
            {
                // Children of W3SVC include non-site nodes such as the AppPools container; only
                // IIsWebServer entries become web applications.
                if (server.SchemaClassName != "IIsWebServer")
                {
                    continue;
                }

                // The site's ROOT virtual directory holds the physical path and the AppPoolId used
                // below.
                string rootPath = "IIS://localhost/W3SVC/" + server.Name + "/ROOT";

                //Queries if the application pool has Integrated or Classic mode in IIS7 mode
                DirectoryEntry objApp = new DirectoryEntry(rootPath);
                // Classic is the default: IIS6 sites always stay Classic, and on IIS7 or 7.5 it
                // also stays Classic if the pool lookup below fails.
                var pipelineMode = PipelineMode.Classic;
                if (this.IISVersion == IISVersion.IIS7 || this.IISVersion == IISVersion.IIS75)
                {
                    try
                    {
                        var objAppPool = new DirectoryEntry("IIS://localhost/W3SVC/AppPools/" + objApp.Properties[APP_POOL_ID_PROPERTY_NAME][0]);
                        FileLog.WriteDebug(DebugLocation.CommonLibraries,
                                        "CPServerManager->GetExistedWebSites",
                                        "AppPoolId->" + objApp.Properties[APP_POOL_ID_PROPERTY_NAME][0]);

                        // A ManagedPipelineMode value of "0" maps to Classic and every other value
                        // to Integrated.
                        pipelineMode = objAppPool.Properties[MANAGED_PIPELINE_MODE_PROPERTY_NAME][0].ToString() == "0"
                                              ? PipelineMode.Classic : PipelineMode.Integrated;
                    }
                    catch (Exception exception)
                    {
                        FileLog.WriteDebug(DebugLocation.CommonLibraries,
                                         "CPServerManager->GetExistedWebSites",
                                         exception.ToString());
                    }
                }
                
                // The pipeline mode chosen above decides which concrete web application type the
                // factory returns.
                var newWebApp = CPWebApplicationFactory.CreateWebApplication(pipelineMode);
                newWebApp.IISVersion = this.IISVersion;

                try
                {
                    // Title falls back to an empty string when ServerComment is missing or
                    // unreadable.
                    newWebApp.Title = server.Properties[SERVER_COMMENTS_PROPERTY_NAME][0].ToString();
                }
                catch (Exception exception)
                {
                    newWebApp.Title = string.Empty;
                    FileLog.WriteDebug(DebugLocation.CommonLibraries,
                                    "CPServerManager->GetExistedWebSites",
                                    exception.ToString());
                }
               
                try
                {
                    newWebApp.Ports = server.Properties[SERVER_BINDINGS_PROPERTY_NAME][0].ToString().Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                }
                catch (Exception exception)
                {
                    // An empty list is set so the secure-binding Concat and the later string.Join
                    // do not work on a null list.
                    newWebApp.Ports = new List<string>();
                    FileLog.WriteDebug(DebugLocation.CommonLibraries,
                                    "CPServerManager->GetExistedWebSites",
                                    exception.ToString());
                }

                try
                {
                    // Secure bindings are appended to whatever Ports already holds; a site without
                    // SecureBindings throws here and keeps its plain-binding entries only.
                    newWebApp.Ports =   newWebApp.Ports.Concat( server.Properties[SECURE_BINDINGS_PROPERTY_NAME][0].ToString().Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries)).ToList();
                }
                catch (Exception exception)
                {
                    FileLog.WriteDebug(DebugLocation.CommonLibraries,
                                    "CPServerManager->GetExistedWebSites",
                                    exception.ToString());
                }

                try
                {
                    newWebApp.FolderPath = objApp.Properties[WEB_APPLICATION_PATH_PROPERTY_NAME][0].ToString();
                }
                catch (Exception exception)
                {
                    newWebApp.FolderPath = string.Empty;
                    FileLog.WriteDebug(DebugLocation.CommonLibraries,
                                    "CPServerManager->GetExistedWebSites",
                                    exception.ToString());
                }

                try
                {
                    // Enum.Parse accepts either a member name or a numeric string, so the raw
                    // ServerState number is converted directly to WebApplicationStatus.
                    newWebApp.Status =
                        (WebApplicationStatus)
                        Enum.Parse(typeof(WebApplicationStatus), server.Properties[SERVER_STATE_PROPERTY_NAME][0].ToString());
                }
                catch (Exception exception)
                {
                    // Any read or parse failure marks the site Stopped, which also excludes it
                    // from GetWebApplicationByPort.
                    newWebApp.Status = WebApplicationStatus.Stopped;
                    FileLog.WriteDebug(DebugLocation.CommonLibraries,
                                    "CPServerManager->GetExistedWebSites",
                                    exception.ToString());
                }

                FileLog.WriteDebug(DebugLocation.CommonLibraries, "CPServerManager->GetExistedWebSites", "newWebApp.Title->" + newWebApp.Title);
                FileLog.WriteDebug(DebugLocation.CommonLibraries, "CPServerManager->GetExistedWebSites", "newWebApp.Ports->" + string.Join(", ", newWebApp.Ports.ToArray()));
                FileLog.WriteDebug(DebugLocation.CommonLibraries, "CPServerManager->GetExistedWebSites", "newWebApp.FolderPath->" + newWebApp.FolderPath);
                FileLog.WriteDebug(DebugLocation.CommonLibraries, "CPServerManager->GetExistedWebSites", "newWebAppStatus->" + newWebApp.Status);
                FileLog.WriteDebug(DebugLocation.CommonLibraries, "CPServerManager->GetExistedWebSites", "=================================");
                
                // Every IIsWebServer child is added, even when all of its property reads failed
                // and it holds only fallback values.
                this.ExistedWebsites.Add(newWebApp);
            }
            
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "CPServerManager->GetExistedWebSites", "End");
        }
        #endregion

        #region Public Method

        /// <summary>
        /// Installs the lens.
        /// </summary>
        /// <param name="webApplications">The web applications.</param>
        public void InstallLens(IEnumerable<CPWebApplicationBase> webApplications)
        {
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "CPServerManager->InstallLens", "Begin");
            
            // The null check runs before the loop, so a null argument throws before any
            // application is touched.
            if (webApplications == null)
            {
                throw new ArgumentNullException("webApplications is null");
            }

            foreach (var cpWebApplicationBase in webApplications)
            {
                FileLog.WriteDebug(DebugLocation.CommonLibraries,
                               "CPServerManager->InstallLens",
                               "cpWebApplicationBase->" + cpWebApplicationBase.Title);

                // Lens install runs before the output-cache step for each application; an
                // exception from either propagates and stops the loop, leaving earlier
                // applications already installed.
                cpWebApplicationBase.InstallLens();
                cpWebApplicationBase.InstallRemovalOutputCache();
            }

            FileLog.WriteDebug(DebugLocation.CommonLibraries, "CPServerManager->InstallLens", "End");
        }

        /// <summary>
        /// Uninstalls the lens.
        /// </summary>
        /// <param name="webApplications">The web applications.</param>
        public void UninstallLens(IEnumerable<CPWebApplicationBase> webApplications)
        {
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "CPServerManager->UninstallLens", "Begin");
            
            if (webApplications == null)
            {
                throw new ArgumentNullException("webApplications is null");
            }

            foreach (var cpWebApplicationBase in webApplications)
            {
                FileLog.WriteDebug(DebugLocation.CommonLibraries,
                               "CPServerManager->InstallLens",
                               "cpWebApplicationBase->" + cpWebApplicationBase.Title);

                // Same order as install: lens removal first, then output-cache removal, with no
                // catch, so a failure ends the loop early.
                cpWebApplicationBase.UninstallLens();
                cpWebApplicationBase.UninstallRemovalOutputCache();
            }

            FileLog.WriteDebug(DebugLocation.CommonLibraries, "CPServerManager->UninstallLens", "End");
        }

        /// <summary>
        /// Installs the lens.
        /// </summary>
        /// <param name="webApplication">The web application.</param>
        public void InstallLens(CPWebApplicationBase webApplication)
        {
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "CPServerManager->InstallLens", "Begin");
            
            // Unlike the enumerable overload, this one handles a single application, running the
            // same two steps in the same order.
            if (webApplication == null)
            {
                throw new ArgumentNullException("webApplication is null");
            }

            FileLog.WriteDebug(DebugLocation.CommonLibraries,
                               "CPServerManager->InstallLens",
                               "webApplication->" + webApplication.Title);

            webApplication.InstallLens();
            webApplication.InstallRemovalOutputCache();


            FileLog.WriteDebug(DebugLocation.CommonLibraries, "CPServerManager->InstallLens", "End");
        }

        /// <summary>
        /// Uninstalls the lens.
        /// </summary>
        /// <param name="webApplication">The web application.</param>
        public void UninstallLens(CPWebApplicationBase webApplication)
        {
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "CPServerManager->UninstallLens", "Begin");
            
            // Null throws ArgumentNullException before anything is logged or removed.
            if (webApplication == null)
            {
                throw new ArgumentNullException("webApplication is null");
            }

            FileLog.WriteDebug(DebugLocation.CommonLibraries,
                               "CPServerManager->UninstallLens",
                               "webApplication->" + webApplication.Title);
            
            webApplication.UninstallLens();
            webApplication.UninstallRemovalOutputCache();

            FileLog.WriteDebug(DebugLocation.CommonLibraries, "CPServerManager->UninstallLens", "End");
        }

        /// <summary>
        /// Gets the web application by port.
        /// </summary>
        /// <param name="port">The port.</param>
        /// <returns></returns>
        public IEnumerable<CPWebApplicationBase> GetWebApplicationByPort(string port)
        {
            // An empty string is rejected with ArgumentNullException as well as null.
            if (string.IsNullOrEmpty(port))
            {
                throw new ArgumentNullException("The webapplication port is empty");
            }

            FileLog.WriteDebug(DebugLocation.CommonLibraries, "CPServerManager->GetWebApplicationByPort", "Begin");
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "CPServerManager->GetWebApplicationByPort", "port->" + port);


            // The match is an exact string comparison against Ports entries and needs Status
            // Started; e.g. "80" matches a site whose Ports is ["80", "443"] only if that site is
            // Started.
            var webApplications = ExistedWebsites.Where(w => w.Status == WebApplicationStatus.Started && w.Ports.Any(p => p == port));
            // The result is a deferred LINQ query: Count enumerates it here, and the caller
            // enumerates it again over ExistedWebsites as it is at that time.
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "CPServerManager->GetWebApplicationByPort", "found->" + webApplications.Count());

            FileLog.WriteDebug(DebugLocation.CommonLibraries, "CPServerManager->GetWebApplicationByPort", "End");
            return webApplications;
        }
        #endregion
    }
}
