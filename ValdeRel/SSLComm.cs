/*
 * Runs a listener on a fixed TCP port that takes serialized command messages from peer hosts,
 * answers each through a reply string, and describes the local SharePoint farm as XML for them.
 * The message handler checks the sender's IP against values kept in CPRegistry (the registered KM,
 * the master and a comma-separated slaver list) before it changes that state or returns topology.
 * Topology requests are served by four builders that walk web services, web applications, site
 * collections, webs, users and lists, catching errors at each level so a partial document still
 * comes back. ACL messages are stored with their keys cleared, written with keys into a named
 * shared-memory block, and forwarded unchanged to each known slaver on the same port.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using DalroFen.Utils;
using DalroFen.Utils.Log;
using DalroFen.Utils.SecureComm;
using DalroFen.Utils.CPEncryptionFiles;
using DalroFen.Utils.Resources;
using DalroFen.Utils.XmlRepositories.Domains;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Xml.Linq;
using DalroFen.Utils.Extension;

namespace ValdeRel
{
    /// <summary>
    /// One instance both receives messages and, for ACL and dirty-flag commands, sends them on to
    /// slavers. It keeps no per-client state, so every routing decision comes from CPRegistry
    /// values read again on each message.
    /// </summary>
    public class SSLComm
    {
        /// <summary>
        /// Created in the constructor; IsDown and Stop both allow it to be null.
        /// </summary>
        private DalroFenServer _server = null;
        /// <summary>
        /// Used for listening and also as the destination port when forwarding to slavers, so every
        /// host in the group has to listen on this same value.
        /// </summary>
        private int _port = 5194;
        /// <summary>
        /// Stays null if opening the block fails in the constructor. UpdateSharedMemory then throws
        /// a NullReferenceException inside its own try, which is logged, so the shared-memory write
        /// is skipped and the handler keeps running.
        /// </summary>
        private ShareMemory _sharedMemory;

        /// <summary>
        /// Reports down when no server exists or the server says it has stopped; nothing in this
        /// class restarts it.
        /// </summary>
        public bool IsDown { get { return _server == null ? true : _server.IsStopped; } }

        public SSLComm()
        {
            // Server creation sits outside the try, so a failure here reaches the caller, unlike a
            // shared-memory failure, which is only logged.
            _server = new DalroFenServer(_port);
            _server.MessageReceived += MessageReceived;

            try
            {
                // The Global\\ prefix puts the mapping in the global kernel namespace, so
                // processes in other sessions can open it by the same name. At 65536 bytes it
                // holds at most 32767 UTF-16 characters plus the terminator that
                // UpdateSharedMemory appends.
                _sharedMemory = new ShareMemory("Global\\DalroFenMap", 65536);
            }
            catch (Exception ex)
            {
                FileLog.WriteDebug(DebugLocation.SPService, "SSLComm.SSLComm", ex.ToString());
            }
        }
           
        /// <summary>
        /// Stops only the server; the shared-memory block stays open.
        /// </summary>
        public void Stop()
        {
            if (_server != null)
                _server.Stop();
        }

        /// <summary>
        /// Handles one decoded command. reply comes in from the server and goes back as given
        /// unless a branch assigns it, so an empty message, an unknown command or a sender that
        /// fails an IP check leaves the caller's value unchanged.
        /// </summary>
        private void MessageReceived(string message, EndPoint remoteEndpoint, ref string reply)
        {
            FileLog.WriteDebug(DebugLocation.SPService, "SSLComm:MessageReceived", "BEGIN");
            var remoteIp = remoteEndpoint.ToString().Substring(0, remoteEndpoint.ToString().LastIndexOf(":"));

            FileLog.WriteDebug(DebugLocation.SPService, "SSLComm:MessageReceived", "We are talking to: " + remoteEndpoint);
            FileLog.WriteDebug(DebugLocation.SPService, "SSLComm:MessageReceived", "The client sent a message of " + (message ?? String.Empty).Length + " characters.");
            // Null or empty input returns before deserialization. The length log above uses ?? so
            // that it cannot throw on null.
            if (string.IsNullOrEmpty(message))
                return;

            string[] ips = null;
            // msg.Command selects the branch, and msg.Message carries that branch's argument: a KM
            // address, a web URL or a serialized AclDTO array.
            var msg = CPSerialization.DeserializeFromString<CPMessage>(message);
            FileLog.WriteDebug(DebugLocation.SPService, "SSLComm->MessageReceived", String.Format("Message have command '{0}'", msg.Command));
            // Read by the RegisterKM and RequestLicense branches; the SendAcl branch builds its
            // own instance.
            var spLicense = new CPLicense();
            switch (msg.Command)
            {
                case CPCommand.RegisterKM:
                    // Without a valid license the sender gets the InvalidLicense command name as
                    // text, and nothing is registered.
                    if (!spLicense.IsValid())
                    {
                        reply = CPCommand.InvalidLicense.ToString();
                        return;
                    }
                    // The first registrant wins. When no KM is stored, the sender's IP is saved.
                    // After that, a different IP is answered with the SPWasRegistered name and the
                    // already registered IP gets the other text; the stored value stays unchanged
                    // in both cases.
                    if (String.IsNullOrEmpty(CPRegistry.KMServer))
                    {
                        CPRegistry.KMServer = remoteIp;
                        reply = "Hello, " + CPRegistry.KMServer + ", you are now registered as the KM.";
                    }
                    else
                        reply = (CPRegistry.KMServer != remoteIp) ? CPCommand.SPWasRegistered.ToString() : "Who the heck are you??";
                    break;
                case CPCommand.RegisterSlaver:
                    if (!CPRegistry.SlaverIps.Split(',').Contains(remoteIp) && remoteIp.CanBeSlaver())
                    {
                        CPRegistry.SlaverIps= CPRegistry.SlaverIps +  "," + remoteIp;
                    }
                    // Every sender gets this same reply, whether it was added or not.
                    reply = "Who the heck are you??";
                    break;
                case CPCommand.SendKMIPToSlaver:
                    // Only the registered master can change the KM, and only when none is stored
                    // or the new value differs. Sending the same address again leaves reply
                    // unassigned.
                    if (CPRegistry.MasterIp == remoteIp && ((String.IsNullOrEmpty(CPRegistry.KMServer)) || (CPRegistry.KMServer != msg.Message)))
                    {
                        CPRegistry.KMServer = msg.Message;
                        reply = "Updated the KM successful.</P>";
                    }
                    break;
                case CPCommand.RequestTopo:
                    // The full topology, with users and lists for every web, goes only to the
                    // registered KM. Other senders get no reply text from this branch.
                    if (CPRegistry.KMServer == remoteIp)
                        reply = GetTopo();
                    break;
                case CPCommand.RequestPartialTopo:
                    // Structure only, without users or lists, served to any sender.
                    reply = GetTopoTop();
                    break;
                case CPCommand.RequestTopoMiddle:
                    // msg.Message is the URL of the web whose lists are described; served to any
                    // sender without an IP check.
                    reply = GetTopoLibs(msg.Message);
                    break;
                case CPCommand.RequestTopoUsers:
                    // Users of the web at the URL in msg.Message, returned only to the registered
                    // KM.
                    if (CPRegistry.KMServer == remoteIp)
                        reply = GetTopoUsers(msg.Message);
                    break;
                case CPCommand.SendAcl:
                    try
                    {
                        //Во первых мы должны почистить ключ там, чтобы тому человеку быт неопасен файл
                        var accessRights = CPSerialization.DeserializeFromString<AclDTO[]>(msg.Message).ToList();
                        // Changes the deserialized objects in place. Because these same objects
                        // are then serialized into acl.Data, the copy handed to acl.Serialize
                        // carries empty ActualKey values.
                        accessRights.ForEach(a =>
                            {
                                a.ActualKey = String.Empty;
                            });
                        var acl = new CPAccessControlList();
                        // The text stored through CPAccessControlList is the key-cleared array,
                        // not the incoming message.
                        acl.Data = CPSerialization.Serialize2String(accessRights.ToArray());
                        acl.Serialize();

                        // Deserializes the original message again because the objects above were
                        // changed in place. This fresh list still holds the keys, and it is what
                        // goes to shared memory.
                        accessRights = CPSerialization.DeserializeFromString<AclDTO[]>(msg.Message).ToList();
                        UpdateSharedMemory(CPSerialization.Serialize2String(accessRights.ToArray()));

                        var license = new CPLicense();
                        // A valid StandAlone license ends the handler here, before reply is set
                        // and before the closing log. The caller's reply value goes back unchanged
                        // and no slaver receives the ACL.
                        if (license.IsValid() && license.CurrentEdition == CPEdition.StandAlone)
                        {
                            FileLog.WriteDebug(DebugLocation.SPService, "SSLComm:MessageReceived", "'spLicense.CurrentEdition = " + license.CurrentEdition + "' don't send ACL to slavers");
                            return;
                        }

                        // Reads the registry list as it stands now. Slavers are contacted one
                        // after another on the handler's thread, each through a new client.
                        ips = CPRegistry.SlaverIps.Split(',');
                        foreach (var ip in ips.Where(ip => !String.IsNullOrEmpty(ip)))
                        {
                            FileLog.WriteDebug(DebugLocation.SPService, "SSLComm:MessageReceived", "Sending the ACL entry to = " + ip);
                            var theReply = String.Empty;
                            try
                            {
                                // Forwards the raw incoming text, not the key-cleared copy, so
                                // each slaver runs this same SendAcl branch with the keys present.
                                // A failure for one slaver is logged and the loop moves on to the
                                // next.
                                theReply = new DalroFenClient(ip, _port).WriteTo(message);
                            }
                            catch (Exception ex)
                            {
                                FileLog.WriteDebug(DebugLocation.SPService, "SSLComm:MessageReceived", ex.ToString());
                            }
                            FileLog.WriteDebug(DebugLocation.SPService, "SSLComm:MessageReceived", "theReply = " + theReply);
                        }
                    }
                    catch (Exception ex)
                    {
                        // An error while deserializing, storing or writing memory lands here and
                        // skips the forwarding, but it still falls through to the completion reply
                        // below.
                        FileLog.WriteDebug(DebugLocation.SPService, "Exception: " + ex);
                    }
                    // Set after the try finishes or throws; only the StandAlone return skips it.
                    reply = "<P>Tsend command complete.</P>";
                    break;
                case CPCommand.SetAclDirty:
                    // The flag is set locally before forwarding, so it is set even if every slaver
                    // is unreachable.
                    CPRegistry.AclsIsDirty = "true";
                    ips = CPRegistry.SlaverIps.Split(',');
                    foreach (var ip in ips.Where(ip => !String.IsNullOrEmpty(ip)))
                    {
                        FileLog.WriteDebug(DebugLocation.SPService, "SSLComm:MessageReceived", "Sending the ACL dirty to " + ip);
                        try
                        {
                            // Sends the original message, so each slaver sets its own flag and
                            // forwards it to its own slaver list. Replies are not read.
                            new DalroFenClient(ip, _port).WriteTo(message);
                        }
                        catch (Exception ex)
                        {
                            FileLog.WriteDebug(DebugLocation.SPService, "SSLComm:MessageReceived", ex.ToString());
                        }
                    }
                    reply = "Updated acls dirty successful";
                    break;
                case CPCommand.RequestLicense:
                    // Returned to any sender, without the IP checks that the topology branches
                    // use.
                    reply = spLicense.Data;
                    break;
            }
            // Not reached after the empty-message return or the StandAlone return.
            FileLog.WriteDebug(DebugLocation.SPService, "SSLComm:MessageReceived", "theReply = " + reply);
        }

        /// <summary>
        /// Builds a topo element with a numberOfWFEs count and one webService element for each farm
        /// web service except WSS_Administration. Each webService holds its non-administration web
        /// applications, their site collections and their webs. A failing web is dropped, a failing
        /// site collection is dropped with an access-denied KMLog entry, and any other failure
        /// leaves the document without a root.
        /// </summary>
        public string GetTopoTop()
        {
            FileLog.WriteDebug(DebugLocation.SPService, "SSLComm->GetTopoTop", "BEGIN");
            var myXML = new XDocument();
            FileLog.WriteDebug(DebugLocation.SPService, "SSLComm->GetTopoTop", "XML document created.");
            try
            {
                var top = new XElement("topo");

                var farm = SPFarm.Local;
                // A missing local farm returns an empty string at once instead of XML, so callers
                // receive either empty text or a document.
                if (farm == null)
                {
                    FileLog.WriteDebug(DebugLocation.SPService, "SSLComm->GetTopoTop", "Unable to verify topology build. If this issue persists, please contact your administrator.");
                    KMLog.Write(SPResource.ProductName, Severity.One, "Cannot build topology. Unable to communicate with SharePoint. Please verify that the service identity is 'system account'.");
                    return string.Empty;
                }

                FileLog.WriteDebug(DebugLocation.SPService, "SSLComm->GetTopoTop", "Starting to build the XML file.");

                // Counts servers whose role is WebFrontEnd, Application or SingleServer. For
                // example, two WebFrontEnd servers, one Application server and one server with
                // another role give 3.
                top.Add(new XAttribute("numberOfWFEs", farm.Servers.Count(spserver => spserver.Role == SPServerRole.WebFrontEnd || spserver.Role == SPServerRole.Application || spserver.Role == SPServerRole.SingleServer)));

                // The type test keeps only SPWebService instances, which the cast in the
                // web-application loop depends on.
                foreach (var service in farm.Services.Where(s => (s is SPWebService) && !s.Name.Equals("WSS_Administration")))
                {
                    FileLog.WriteDebug(DebugLocation.SPService, "SSLComm->GetTopoTop", "webService title = " + service.Name);
                    var webService = new XElement("webService", new XAttribute("title", service.Name), new XAttribute("guid", service.Id));
                    foreach (var webApp in ((SPWebService)service).WebApplications)
                    {
                        // Administration web applications are skipped, in addition to the
                        // WSS_Administration service filtered above.
                        if (!webApp.IsAdministrationWebApplication)
                        {
                            FileLog.WriteDebug(DebugLocation.SPService, "SSLComm->GetTopoTop", "\twebApp title = " + webApp.Name);
                            var webAppXml = new XElement("webApp", new XAttribute("title", webApp.Name), new XAttribute("info", webApp.ToString()));
                            // Each SPSite from the collection is disposed in the finally block.
                            // The siteCollection element is attached only after all of its webs
                            // have been walked, so an exception partway through drops the whole
                            // site collection.
                            foreach (SPSite spSite in webApp.Sites)
                            {
                                try
                                {
                                    FileLog.WriteDebug(DebugLocation.SPService, "SSLComm->GetTopoTop", "\t\tspSite title = " + spSite.Url);
                                    var spSiteXml = new XElement("siteCollection");
                                    spSiteXml.Add(new XAttribute("title", spSite.Url));
                                    spSiteXml.Add(new XAttribute("guid", spSite.ID));
                                    spSiteXml.Add(new XAttribute("port", spSite.Port));

                                    // Each web from AllWebs is disposed in finally. An error on
                                    // one web skips only that web.
                                    foreach (SPWeb spWeb in spSite.AllWebs)
                                    {
                                        try
                                        {

                                            FileLog.WriteDebug(DebugLocation.SPService, "SSLComm->GetTopoTop", "\t\tspWeb title = " + spWeb.Url);
                                            var spWebXml = new XElement("web",
                                                                        new XAttribute("title", spWeb.Title),
                                                                        new XAttribute("url", spWeb.Url),
                                                                        new XAttribute("id", spWeb.ID));
                                            spSiteXml.Add(spWebXml);

                                        }
                                        catch (Exception ex)
                                        {
                                            FileLog.WriteDebug(DebugLocation.SPService, "SSLComm->GetTopoTop", ex.ToString());
                                        }
                                        finally
                                        {
                                            if (spWeb != null) spWeb.Dispose();
                                        }
                                    }
                                    webAppXml.Add(spSiteXml);

                                }
                                catch (Exception ex)
                                {
                                    FileLog.WriteDebug(DebugLocation.SPService, "SSLComm->GetTopoTop", ex.ToString());
                                    // Any exception for a site collection is reported to KMLog as
                                    // a permissions problem, with the site URL, whatever its
                                    // actual type.
                                    KMLog.Write(SPResource.ProductName, Severity.One, "Access denied. Please verify that the agent service account has the correct permissions. See the product user guide for more information.\t Object: " + spSite.Url);
                                }
                                finally
                                {
                                    if (spSite != null) spSite.Dispose();
                                }
                            }
                            webService.Add(webAppXml);

                        }
                    }
                    top.Add(webService);
                }


                // The root is attached only after the whole walk. An outer exception leaves myXML
                // without a root element.
                myXML.Add(top);
                FileLog.WriteDebug(DebugLocation.SPService, "SSLComm->GetTopoTop", "XML complete.");
            }
            catch (Exception ex)
            {
                FileLog.WriteDebug(DebugLocation.SPService, "SSLComm->GetTopoTop", ex.ToString());
            }
            FileLog.WriteDebug(DebugLocation.SPService, "SSLComm->GetTopoTop", "END");
            return myXML.ToString();
        }
        /// <summary>
        /// Returns a flat topo element listing the chosen lists of the single web at webUrl.
        /// Sub-webs are not walked.
        /// </summary>
        public string GetTopoLibs(string webUrl)
        {
            FileLog.WriteDebug(DebugLocation.SPService, "SSLComm->GetTopoLibs", "BEGIN");

            // Titles are compared with ==, so the match is exact and case-sensitive; a library
            // renamed away from these titles is no longer skipped.
            var skipListNames = new[] { "Style Library", "Site Assets", "SiteCollectionImages", "PublishingImages", "Site Pages" };
            var myXML = new XDocument();
            var top = new XElement("topo");
            FileLog.WriteDebug(DebugLocation.SPService, "SSLComm->GetTopoLibs", "XML document created.");
            try
            {
                // Runs the SharePoint calls with elevated privileges. top is captured by the
                // delegate and filled inside it, then attached to the document after the delegate
                // returns.
                SPSecurity.RunWithElevatedPrivileges(() =>
                    {
                        // new Uri throws on a malformed or relative webUrl, and the outer catch
                        // logs it, leaving the document empty. OpenWeb with no arguments opens the
                        // web that the URL points to.
                        using (SPSite spSite = new SPSite(new Uri(webUrl).ToString()))
                        {
                            using (SPWeb web = spSite.OpenWeb())
                            {
                                // The query is lazy, so Hidden and Title are read for each list
                                // while the foreach below enumerates.
                                var listsToScan = from SPList oList in web.Lists
                                                  where !oList.Hidden &&
                                                        !skipListNames.Any(s => s == oList.Title)
                                                  select oList;

                                foreach (SPList list in listsToScan)
                                {
                                    switch (list.BaseType)
                                    {
                                        case SPBaseType.DocumentLibrary:
                                            SPDocumentLibrary docLib = (SPDocumentLibrary)list;
                                            // Catalog libraries are dropped. Of the rest, only
                                            // plain document libraries and form libraries become
                                            // library elements.
                                            if (!docLib.IsCatalog)
                                                if (docLib.BaseTemplate == SPListTemplateType.DocumentLibrary ||
                                                    docLib.BaseTemplate == SPListTemplateType.XMLForm)
                                                {
                                                    FileLog.WriteDebug(DebugLocation.SPService, "SSLComm->GetTopoLibs", "\t\t\t\t\toList title = " + list.Title);
                                                    // relativePath puts a slash before the root folder
                                                    // URL, so 'Shared Documents' becomes '/Shared
                                                    // Documents'.
                                                    var listXml = new XElement("library", new XAttribute("title", list.Title), new XAttribute("relativePath", "/" + list.RootFolder.Url), new XAttribute("id", list.ID));
                                                    top.Add(listXml);
                                                }
                                            break;
                                        // Generic lists become list elements unless they are
                                        // discussion boards, any of the three task templates, or
                                        // surveys.
                                        case SPBaseType.GenericList:
                                            if (
                                                list.BaseTemplate != SPListTemplateType.DiscussionBoard &&
                                                list.BaseTemplate != SPListTemplateType.Tasks &&
                                                list.BaseTemplate != SPListTemplateType.AdminTasks &&
                                                list.BaseTemplate != SPListTemplateType.GanttTasks &&
                                                list.BaseTemplate != SPListTemplateType.Survey)
                                            {//GenericList
                                                FileLog.WriteDebug(DebugLocation.SPService, "SSLComm->GetTopoLibs", "\t\t\t\t\toList title = " + list.Title);
                                                top.Add(new XElement("list", new XAttribute("title", list.Title), new XAttribute("relativePath", "/" + list.RootFolder.Url), new XAttribute("id", list.ID)));
                                            }
                                            break;
                                        // Every visible Issue list that is not skipped becomes a
                                        // list element, with no template check.
                                        case SPBaseType.Issue:
                                            FileLog.WriteDebug(DebugLocation.SPService, "SSLComm->GetTopoLibs", "\t\t\t\t\toList title = " + list.Title);
                                            top.Add(new XElement("list", new XAttribute("title", list.Title), new XAttribute("relativePath", "/" + list.RootFolder.Url), new XAttribute("id", list.ID)));
                                            break;
                                        // Other base types are only logged.
                                        default:
                                            FileLog.WriteDebug(DebugLocation.SPService, "\t" + list.Title + " is a " + list.BaseType + " we are not interested in it.");
                                            break;
                                    }
                                }
                            }
                        }
                        return;
                    });
                // Reached only when the delegate finished without throwing.
                myXML.Add(top);
                FileLog.WriteDebug(DebugLocation.SPService, "SSLComm->GetTopoLibs", "XML complete.");
            }
            catch (Exception ex)
            {
                FileLog.WriteDebug(DebugLocation.SPService, "SSLComm->GetTopoLibs", ex.ToString());
            }
            FileLog.WriteDebug(DebugLocation.SPService, "SSLComm->GetTopoLibs", "END");
            
            return myXML.ToString();
        }

        /// <summary>
        /// Returns topo/users with one user element for each distinct account of the web at webUrl.
        /// Accounts are gathered in three passes: members of the web's groups, then the web's
        /// Users, then AllUsers. An account counts as already seen when both LoginName and Sid
        /// match.
        /// </summary>
        public string GetTopoUsers(string webUrl)
        {
            FileLog.WriteDebug(DebugLocation.SPService, "SSLComm->GetTopoUsers", "BEGIN");

            var myXML = new XDocument();
            var top = new XElement("topo");
            FileLog.WriteDebug(DebugLocation.SPService, "SSLComm->GetTopoUsers", "XML document created.");
            try
            {
                SPSecurity.RunWithElevatedPrivileges(() =>
                {
                    using (SPSite spSite = new SPSite(new Uri(webUrl).ToString()))
                    using (SPWeb web = spSite.OpenWeb())
                    {
                        // Holds every account already written. All three passes check it, so the
                        // order of the passes decides which pass writes a given user.
                        List<SPUser> lstUser = new List<SPUser>();
                        var usersNode = new XElement("users");
                        top.Add(usersNode);
                        // Group pass. It excludes site admins, site auditors and two system
                        // logins, comparing lower-cased names so the match ignores case. The Where
                        // clauses run lazily for each item, so an account added earlier in this
                        // same loop is caught too; a user in two groups is written once.
                        foreach (SPUser spUser in web.Groups.Cast<SPGroup>().SelectMany(spGroup => spGroup.Users.Cast<SPUser>(), (spGroup, spUser) => new { spGroup, spUser }).Where(a => (!a.spUser.IsSiteAdmin && !a.spUser.IsSiteAuditor &&
                                                                                           a.spUser.LoginName.ToLower() != "sharepoint\\system" && a.spUser.LoginName.ToLower() != "nt authority\\local service")).Where(a => !lstUser.Any(d => d.LoginName == a.spUser.LoginName && d.Sid == a.spUser.Sid)).Select(a => a.spUser))
                        {
                            lstUser.Add(spUser);
                            FileLog.WriteDebug(DebugLocation.SPService, "SSLComm:GetTopoUsers", "\t\t\t\tspUser name = " + spUser.Name);
                            usersNode.Add(new XElement("user", new XAttribute("name", spUser.Name),
                                                          new XAttribute("uid", spUser.Sid),
                                                          new XAttribute("loginName", spUser.LoginName),
                                                          new XAttribute("isDomainGroup", spUser.IsDomainGroup)));
                        }

                        // Users pass. There is no admin or auditor filter here, so a site admin
                        // excluded in the group pass can still be written from this collection.
                        foreach (SPUser spUser in web.Users.Cast<SPUser>().Where(
                            (spUser => spUser.LoginName.ToLower() != "sharepoint\\system" && spUser.LoginName.ToLower() != "nt authority\\local service")).Where(spUser => !lstUser.Any(d => d.LoginName == spUser.LoginName && d.Sid == spUser.Sid)))
                        {
                            lstUser.Add(spUser);
                            FileLog.WriteDebug(DebugLocation.SPService, "SSLComm:GetTopoUsers", "\t\t\t\tspUser name = " + spUser.Name);
                            usersNode.Add(new XElement("user", new XAttribute("name", spUser.Name),
                                                          new XAttribute("uid", spUser.Sid),
                                                          new XAttribute("loginName", spUser.LoginName),
                                                          new XAttribute("isDomainGroup", spUser.IsDomainGroup)));
                        }

                        // AllUsers pass. It also excludes a third system login, and only accounts
                        // not written by the earlier passes remain.
                        foreach (SPUser spUser in web.AllUsers.Cast<SPUser>().Where(
                           (spUser => spUser.LoginName.ToLower() != "sharepoint\\system" && spUser.LoginName.ToLower() != "nt authority\\local service" && spUser.LoginName.ToLower() != "nt authority\\system")).Where(spUser => !lstUser.Any(d => d.LoginName == spUser.LoginName && d.Sid == spUser.Sid)))
                        {
                            lstUser.Add(spUser);
                            FileLog.WriteDebug(DebugLocation.SPService, "SSLComm:GetTopoUsers", "\t\t\t\tspUser name = " + spUser.Name);
                            usersNode.Add(new XElement("user", new XAttribute("name", spUser.Name),
                                                          new XAttribute("uid", spUser.Sid),
                                                          new XAttribute("loginName", spUser.LoginName),
                                                          new XAttribute("isDomainGroup", spUser.IsDomainGroup)));
                        }
                    }
                });
                // As in GetTopoLibs, the root is attached only if the elevated block completed.
                myXML.Add(top);
                FileLog.WriteDebug(DebugLocation.SPService, "SSLComm->GetTopoUsers", "XML complete.");
            }
            catch (Exception ex)
            {
                FileLog.WriteDebug(DebugLocation.SPService, "SSLComm->GetTopoUsers", ex.ToString());
            }
            FileLog.WriteDebug(DebugLocation.SPService, "SSLComm->GetTopoUsers", "END");

            return myXML.ToString();
        }

        /// <summary>
        /// Combines the walk of GetTopoTop with, for each web, the user passes of GetTopoUsers and
        /// the list selection of GetTopoLibs, nesting the users and list elements inside each web
        /// element. Error handling matches GetTopoTop, so a web whose user or list scan throws is
        /// left out of its site collection.
        /// </summary>
        public string GetTopo()
        {
            FileLog.WriteDebug(DebugLocation.SPService, "SSLComm:GetTopo", "BEGIN");

            // Same titles as in GetTopoLibs; changing only one makes the full and per-web list
            // results differ.
            var skipListNames = new[] { "Style Library", "Site Assets", "SiteCollectionImages", "PublishingImages", "Site Pages" };
            var myXML = new XDocument();
            FileLog.WriteDebug(DebugLocation.SPService, "SSLComm:GetTopo", "XML document created.");
            try
            {
                var top = new XElement("topo");

                var farm = SPFarm.Local;
                // As in GetTopoTop, a missing farm gives an empty string; only the KMLog text
                // differs.
                if (farm == null)
                {
                    FileLog.WriteDebug(DebugLocation.SPService, "SSLComm:GetTopo", "Unable to verify topology build. If this issue persists, please contact your administrator.");
                    KMLog.Write(SPResource.ProductName, Severity.One, "Can not build topology. Unable to communicate with SharePoint. Please verify that the service identity is farm owner.");
                    return string.Empty;
                }

                FileLog.WriteDebug(DebugLocation.SPService, "SSLComm:GetTopo", "Starting to build the XML file.");

                top.Add(new XAttribute("numberOfWFEs", farm.Servers.Count(spserver => spserver.Role == SPServerRole.WebFrontEnd || spserver.Role == SPServerRole.Application || spserver.Role == SPServerRole.SingleServer)));

                foreach (var service in farm.Services.Where(s => (s is SPWebService) && !s.Name.Equals("WSS_Administration")))
                {
                    FileLog.WriteDebug(DebugLocation.SPService, "SSLComm:GetTopo", "webService title = " + service.Name);
                    var webService = new XElement("webService", new XAttribute("title", service.Name), new XAttribute("guid", service.Id));
                    foreach (var webApp in ((SPWebService)service).WebApplications)
                    {
                        if (!webApp.IsAdministrationWebApplication)
                        {
                            FileLog.WriteDebug(DebugLocation.SPService, "SSLComm:GetTopo", "\twebApp title = " + webApp.Name);
                            var webAppXml = new XElement("webApp", new XAttribute("title", webApp.Name), new XAttribute("info", webApp.ToString()));

                            foreach (SPSite spSite in webApp.Sites)
                            {
                                try
                                {

                                    FileLog.WriteDebug(DebugLocation.SPService, "SSLComm:GetTopo", "\t\tspSite title = " + spSite.Url);
                                    var spSiteXml = new XElement("siteCollection");
                                    spSiteXml.Add(new XAttribute("title", spSite.Url));
                                    spSiteXml.Add(new XAttribute("guid", spSite.ID));
                                    spSiteXml.Add(new XAttribute("port", spSite.Port));

                                    foreach (SPWeb spWeb in spSite.AllWebs)
                                    {
                                        try
                                        {

                                            FileLog.WriteDebug(DebugLocation.SPService, "SSLComm:GetTopo", "\t\t\tspWeb title = " + spWeb.Title);
                                            var spWebXml = new XElement("web",
                                                                        new XAttribute("title", spWeb.Title),
                                                                        new XAttribute("url", spWeb.Url),
                                                                        new XAttribute("id", spWeb.ID));



                                            // The seen-list is created for each web, so an account
                                            // appears under every web it belongs to.
                                            List<SPUser> lstUser = new List<SPUser>();
                                            var usersNode = new XElement("users");
                                            // users is added before it is filled and before any
                                            // list element, so it is the first child of each web
                                            // element even when it is empty.
                                            spWebXml.Add(usersNode);
                                            // Same group-pass filters as in GetTopoUsers, scoped
                                            // to spWeb.
                                            foreach (SPUser spUser in spWeb.Groups.Cast<SPGroup>().SelectMany(spGroup => spGroup.Users.Cast<SPUser>(), (spGroup, spUser) => new { spGroup, spUser }).Where(a => (!a.spUser.IsSiteAdmin && !a.spUser.IsSiteAuditor &&
                                                                                           a.spUser.LoginName.ToLower() != "sharepoint\\system" && a.spUser.LoginName.ToLower() != "nt authority\\local service")).Where(a => !lstUser.Any(d => d.LoginName == a.spUser.LoginName && d.Sid == a.spUser.Sid)).Select(a => a.spUser))
                                            {
                                                lstUser.Add(spUser);
                                                FileLog.WriteDebug(DebugLocation.SPService, "SSLComm:GetTopo", "\t\t\t\tspUser name = " + spUser.Name);
                                                usersNode.Add(new XElement("user", new XAttribute("name", spUser.Name),
                                                                              new XAttribute("uid", spUser.Sid),
                                                                              new XAttribute("loginName", spUser.LoginName),
                                                                              new XAttribute("isDomainGroup", spUser.IsDomainGroup)));
                                            }

                                            // Same Users pass as in GetTopoUsers, without the
                                            // admin and auditor filter.
                                            foreach (SPUser spUser in spWeb.Users.Cast<SPUser>().Where(
                                                (spUser => spUser.LoginName.ToLower() != "sharepoint\\system" && spUser.LoginName.ToLower() != "nt authority\\local service")).Where(spUser => !lstUser.Any(d => d.LoginName == spUser.LoginName && d.Sid == spUser.Sid)))
                                            {
                                                lstUser.Add(spUser);
                                                FileLog.WriteDebug(DebugLocation.SPService, "SSLComm:GetTopo", "\t\t\t\tspUser name = " + spUser.Name);
                                                usersNode.Add(new XElement("user", new XAttribute("name", spUser.Name),
                                                                              new XAttribute("uid", spUser.Sid),
                                                                              new XAttribute("loginName", spUser.LoginName),
                                                                              new XAttribute("isDomainGroup", spUser.IsDomainGroup)));
                                            }

                                            // Same AllUsers pass as in GetTopoUsers, with the
                                            // third excluded login.
                                            foreach (SPUser spUser in spWeb.AllUsers.Cast<SPUser>().Where(
                                               (spUser => spUser.LoginName.ToLower() != "sharepoint\\system" && spUser.LoginName.ToLower() != "nt authority\\local service" && spUser.LoginName.ToLower() != "nt authority\\system")).Where(spUser => !lstUser.Any(d => d.LoginName == spUser.LoginName && d.Sid == spUser.Sid)))
                                            {
                                                lstUser.Add(spUser);
                                                FileLog.WriteDebug(DebugLocation.SPService, "SSLComm:GetTopo", "\t\t\t\tspUser name = " + spUser.Name);
                                                usersNode.Add(new XElement("user", new XAttribute("name", spUser.Name),
                                                                              new XAttribute("uid", spUser.Sid),
                                                                              new XAttribute("loginName", spUser.LoginName),
                                                                              new XAttribute("isDomainGroup", spUser.IsDomainGroup)));
                                            }

                                            // Same list filter as GetTopoLibs, but the elements go
                                            // into the web element instead of a flat root.
                                            var listsToScan = from SPList oList in spWeb.Lists
                                                              where !oList.Hidden &&
                                                                    !skipListNames.Any(s => s == oList.Title)
                                                              select oList;

                                            foreach (SPList list in listsToScan)
                                            {
                                                switch (list.BaseType)
                                                {
                                                    case SPBaseType.DocumentLibrary:
                                                        SPDocumentLibrary docLib = (SPDocumentLibrary)list;
                                                        if (!docLib.IsCatalog)
                                                            if (docLib.BaseTemplate == SPListTemplateType.DocumentLibrary ||
                                                                docLib.BaseTemplate == SPListTemplateType.XMLForm)
                                                            {
                                                                FileLog.WriteDebug(DebugLocation.SPService, "SSLComm:GetTopo", "\t\t\t\t\toList title = " + list.Title);
                                                                var listXml = new XElement("library",
                                                                                           new XAttribute("title", list.Title),
                                                                                           new XAttribute("relativePath",
                                                                                                          "/" +
                                                                                                          list.RootFolder.
                                                                                                              Url),
                                                                                           new XAttribute("id", list.ID));
                                                                spWebXml.Add(listXml);
                                                            }
                                                        break;
                                                    case SPBaseType.GenericList:
                                                        if (
                                                            list.BaseTemplate != SPListTemplateType.DiscussionBoard &&
                                                            list.BaseTemplate != SPListTemplateType.Tasks &&
                                                            list.BaseTemplate != SPListTemplateType.AdminTasks &&
                                                            list.BaseTemplate != SPListTemplateType.GanttTasks &&
                                                            list.BaseTemplate != SPListTemplateType.Survey)
                                                        {//GenericList

                                                            FileLog.WriteDebug(DebugLocation.SPService, "SSLComm:GetTopo", "\t\t\t\t\toList title = " + list.Title);
                                                            spWebXml.Add(new XElement("list", new XAttribute("title", list.Title), new XAttribute("relativePath", "/" + list.RootFolder.Url), new XAttribute("id", list.ID)));
                                                        }
                                                        break;
                                                    case SPBaseType.Issue:
                                                        FileLog.WriteDebug(DebugLocation.SPService, "SSLComm:GetTopo", "\t\t\t\t\toList title = " + list.Title);
                                                        spWebXml.Add(new XElement("list", new XAttribute("title", list.Title), new XAttribute("relativePath", "/" + list.RootFolder.Url), new XAttribute("id", list.ID)));
                                                        break;
                                                    default:
                                                        FileLog.WriteDebug(DebugLocation.SPService, "\t" + list.Title + " is a " + list.BaseType + " we are not interested in it.");
                                                        break;
                                                }
                                            }
                                            // The web element joins its site collection only once
                                            // its users and lists are complete.
                                            spSiteXml.Add(spWebXml);
                                        }
                                        catch (Exception ex)
                                        {
                                            FileLog.WriteDebug(DebugLocation.SPService, "SSLComm:GetTopo", ex.ToString());
                                        }
                                        finally
                                        {
                                            // Webs from AllWebs are disposed here whether or not
                                            // the scan succeeded.
                                            if (spWeb != null) spWeb.Dispose();
                                        }
                                    }
                                    webAppXml.Add(spSiteXml);

                                }
                                catch (Exception ex)
                                {
                                    FileLog.WriteDebug(DebugLocation.SPService, "SSLComm:GetTopo", ex.ToString());
                                    KMLog.Write(SPResource.ProductName, Severity.One, "Access denied. Please verify that the agent service account has the correct permissions. See the product user guide for more information.\t Object: " + spSite.Url);
                                }
                                finally
                                {
                                    // Site collections are disposed here even when they were
                                    // dropped after an exception.
                                    if (spSite != null) spSite.Dispose();
                                }
                            }
                            webService.Add(webAppXml);

                        }
                    }
                    top.Add(webService);
                }


                myXML.Add(top);
                FileLog.WriteDebug(DebugLocation.SPService, "SSLComm:GetTopo", "XML complete.");
            }
            catch (Exception ex)
            {
                FileLog.WriteDebug(DebugLocation.SPService, "SSLComm:GetTopo", ex.ToString());
            }
            FileLog.WriteDebug(DebugLocation.SPService, "SSLComm:GetTopo", "END");

            // Returns whatever root was attached; after an outer failure the document has none.
            return myXML.ToString();
        }

        /// <summary>
        /// Writes the serialized ACL text, with keys, into the shared block for another process to
        /// read. Any failure, including a block that was never opened, is logged with only the
        /// exception message.
        /// </summary>
        private void UpdateSharedMemory(string message)
        {
            try
            {
                // The appended NUL lets a reader find where the text ends inside the fixed-size
                // block.
                message += '\0';
                // Encoding.Unicode is UTF-16 little-endian, and GetBytes adds no byte-order mark,
                // so each character takes two bytes. A 1000-character ACL plus the NUL becomes
                // 2002 bytes.
                byte[] messageBytes = Encoding.Unicode.GetBytes(message);
                // The whole array is passed, starting at its first byte. The block is 65536 bytes,
                // so text longer than 32767 characters does not fit.
                _sharedMemory.Write(messageBytes, 0, messageBytes.Length);

                FileLog.WriteDebug(DebugLocation.SPService, "SSLComm:Memory Mapped File",
                                       String.Format("A message of {0} bytes is written to the view.", messageBytes.Length));

                FileLog.WriteDebug(DebugLocation.SPService, "SSLComm:Memory Mapped File", "Press ENTER to clean up resources and quit");
            }
            catch (Exception ex)
            {
                FileLog.WriteDebug(DebugLocation.SPService, "SSLComm:Memory Mapped File", string.Format("The process throws the error: {0}", ex.Message));
            }
        }
    }
}
