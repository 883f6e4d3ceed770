/*
 * A SharePoint topology version of the access control list. Locations come from the topology webs,
 * and a saved list is loaded back from the repositories. LoadDomainItemsWorker reads the users
 * cached for the selected web. When none are cached, it asks the first SPContactService contact
 * over a DalroFenClient, parses the XML reply, stores the users in the topology and turns them
 * into sorted DomainItems.
 */
using System;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Linq;
using System.Collections.Generic;

using DalroFen.Utils;
using DalroFen.Utils.Log;
using DalroFen.Utils.Resources;
using DalroFen.Utils.XmlServices;
using DalroFen.Utils.XmlRepositories.Domains;
using DalroFen.Utils.Extension;
using DalroFen.Utils.SecureComm;

namespace VelsaLin.Model
{
    public class SharePointAccessControlList : AccessControlList
    {
        /// <summary>
        /// Each instance creates its own TopoService on first use of the property.
        /// </summary>
        private TopoService _topoService;

        public SharePointAccessControlList()
            : base()
        {

        }

        public TopoService TopoService
        {
            get
            {
                if (_topoService == null)
                {
                    _topoService = new TopoService();
                }
                return _topoService;
            }
        }

        /// <summary>
        /// Adds each web as an unselected (Url, Guid) location, skipping pairs already present so
        /// repeated calls add no duplicates. Any exception shows a message box instead of
        /// propagating, and Locations keeps whatever was added so far.
        /// </summary>
        public override void LoadLocations()
        {
            try
            {
                foreach (var web in TopoService.GetAllTopoWeb())
                {
                    if (!Locations.Any(d => d.DisplayName == web.Url && d.DataValue == web.Guid))
                    {
                        Locations.Add(new LocationItem(web.Url, web.Guid, false));
                    }
                }
            }
            catch (Exception)
            {
                MessageBox.Show("Unable to read topology information. Please cancel this policy and check that there is topology information in the 'Portals' tab.\r\n\r\nIf there is no topology information on the 'Portals' tab, please check that both the KM and SP services are running, then wait 30 to 60 seconds for the topology to be compiled.", "Topology Appears to be Blank");
            }
        }

        /// <summary>
        /// Load all users of the selected WebId, if no topo information, 
        /// then fetch date from OSS and insert them into local *.xml.
        /// </summary>
        public override void LoadDomainItemsWorker()
        {
            // Without a selected location the method throws at the end, and the completed event
            // reports that as its error.
            LocationItem selected = Locations.Find(l => l.Selected);
            if (selected != null)
            {
                #region 请求数据

                List<TopoUser> users = TopoService.GetAllUsersByWebId(selected.DataValue,
                                                                      selected.DataValue);
                bool isNewUser = false;
                // The remote request is made only when the cache holds no users for this web.
                if (users.Count() == 0)
                {
                    var spContact = new SPContactService().GetTheFirstSPContact();
                    if (spContact== null)
                    {
                        // With no contact, the method returns early, DomainItems stays empty and
                        // the completed event carries no error.
                        return;
                    }

                    var client = new DalroFenClient(spContact.Address, spContact.Port);
                    // The request identifies the location by its DisplayName, the web URL set in
                    // LoadLocations.
                    var reply = client.WriteTo(CPSerialization.Serialize2String(new CPMessage() { Command = CPCommand.RequestTopoUsers, Message = selected.DisplayName }));
                    if (string.IsNullOrEmpty(reply))
                    {
                        // An empty reply is logged, and the method returns without filling
                        // DomainItems.
                        new LogService().Insert(KMResource.ProductName, "Application", KMResource.ConsoleName, Severity.One.ToString(), DateTime.Now,
                            "The Topo is empty. Please check your network connection and your SharePoint server.");
                        return;
                    }

                    // The reply must be XML whose "user" elements carry uid, loginName, name and
                    // isDomainGroup attributes. A missing attribute throws.
                    XDocument doc = XDocument.Parse(reply);
                    users = doc.Descendants("user")
                                .Select(u => new TopoUser()
                                {
                                    Uid = u.Attribute("uid").Value,
                                    LoginName = u.Attribute("loginName").Value,
                                    DisplayName = u.Attribute("name").Value,
                                    IsDomainGroup = (bool)u.Attribute("isDomainGroup"),
                                    WebId = selected.DataValue
                                }).ToList();
                    // Only users that came from the reply are inserted into the topology below.
                    // Cached users are not inserted again.
                    if (users.Count() > 0)
                    {
                        isNewUser = true;
                    }
                }
                #endregion

                foreach (TopoUser user in users)
                {
                    if (isNewUser)
                    {
                        TopoService.InsertUser(user);
                    }
                    if (user.IsDomainGroup)
                    {
                        // The DataValue uses the "uid;#login" form that Save and Update split, and
                        // the location's DisplayName becomes the item's Location.
                        DomainItems.Add(new AccessControlListItem(user.DisplayName, user.Uid + ";#" + user.LoginName, UserType.Group,
                                              selected.DisplayName));
                    }
                    else
                    {
                        DomainItems.Add(new AccessControlListItem(user.DisplayName, user.Uid + ";#" + user.LoginName, UserType.User,
                                              selected.DisplayName));
                    }
                }
                // Saves the topology even when nothing was inserted.
                TopoService.Save();
                // string.Compare sorts by display name using culture-sensitive, case-aware
                // comparison.
                DomainItems.Sort((a, b) => string.Compare(a.DisplayName, b.DisplayName));
            }
            else
                throw new Exception("No locations were selected.");
        }

        public override void Load(int id)
        {

            // This lookup has no DeletedDate filter, so a deleted list still loads, unlike the
            // live-only lookups in Delete and Update.
            var acl = UnitOfWork.AccessListRepository.GetOne(e => e.Attribute("Id").ToInt() == id);

            if (acl == null)
                throw new Exception(string.Format("An access control list with the id {0} does not exist", id));
            this.ID = id;
            this.Name = acl.Name;
            this.PolicyType = acl.Inclusion;
            this.InUse = acl.InUse;
            this.CreatedDate = acl.CreatedDate;
            this.DeletedDate = acl.DeletedDate;
            this.UserSourceType = acl.UserSourceType;

            foreach (AccessUser user in UnitOfWork.AccessUserRepository.GetAll(e => e.Attribute("AccessListId").ToInt() == acl.Id && e.Attribute("DeletedDate").ToDateTime() == DateTime.MinValue))
            {
                // Enum.Parse reads back the UserType text that Save and Update stored with
                // ToString, and it throws on an unknown name. Items are appended to any entries
                // already present.
                this.Items.Add(new AccessControlListItem(user.UserName, user.UserId + ";#" + user.UserLoginName, (UserType)Enum.Parse(typeof(UserType), user.UserType), user.Location));
            }
        }
    }
}
