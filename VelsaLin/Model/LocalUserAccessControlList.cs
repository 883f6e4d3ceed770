/*
 * Supplies the local machine as the only location and fills the user list from the machine's own
 * accounts. LocationItem adds a selected flag to a list item, and the flag can be set only inside
 * the assembly. The list class loads a saved list by id the same way the directory-based list
 * does. LoadDomainItemsWorker enumerates the selected location's children through the WinNT
 * provider.
 */
using System;
using System.DirectoryServices;
using System.Linq;
using DalroFen.Utils;
using DalroFen.Utils.Extension;
using DalroFen.Utils.XmlRepositories;
using DalroFen.Utils.XmlRepositories.Domains;

namespace VelsaLin.Model
{
    public class LocationItem : AccessControlListItem
    {
        public LocationItem(string displayName, string dataValue, bool selected)
            : base(displayName, dataValue)
        {
            Selected = selected;
        }

        public bool Selected { get; internal set; }
    }

    public class LocalUserAccessControlList : AccessControlList
    {
        public override void LoadLocations()
        {
            // Adds the machine name at most once, however often locations are loaded.
            if (!Locations.Any(d => d.DisplayName == System.Environment.MachineName))
            {
                Locations.Add(new LocationItem(System.Environment.MachineName, System.Environment.MachineName, false));
            }
                 
        }

        public override void Load(int id)
        {
            // Looks the record up through a new UnitOfWork, while the user entries below come from
            // the instance's own.
            AccessList acl = new UnitOfWork().AccessListRepository.GetOne(e => e.Attribute("Id").ToInt() == id);
            if (null == acl)
            {
                throw (new Exception(string.Format("An access control list with the id {0} does not exist", id)));
            }
            this.ID = id;
            this.Name = acl.Name;
            this.PolicyType = acl.Inclusion;
            this.InUse = acl.InUse;
            this.CreatedDate = acl.CreatedDate;
            this.DeletedDate = acl.DeletedDate;
            this.UserSourceType = acl.UserSourceType;
            foreach (var user in this.UnitOfWork.AccessUserRepository.GetAll(e => e.Attribute("AccessListId").ToInt() == acl.Id
                && e.Attribute("DeletedDate").ToDateTime() == DateTime.MinValue))
            {
                this.Items.Add(new AccessControlListItem(user.UserName, user.UserId + ";#" + user.UserLoginName, (UserType)Enum.Parse(typeof(UserType), user.UserType), user.Location));
            }         
        }

        public override void LoadDomainItemsWorker()
        {
            var rootPath = "WinNT://" + GetSelectedLocation();
            var root = new DirectoryEntry(rootPath);
            var domain = GetSelectedLocation().DataValue;
            
            // Children are sorted by schema class suffix: names ending "User" become users and
            // names ending "Group" become groups; any other class is skipped.
            foreach (DirectoryEntry child in root.Children)
            {
                if (child.SchemaClassName.EndsWith("User"))
                {
                    string sidString = ((byte[])child.Properties["objectSid"].Value).ToSid();
                    var username = child.Name;
                    // The display prefix is always this machine's name, while the location stored
                    // with the item is the selected location's value.
                    DomainItems.Add(new AccessControlListItem(System.Environment.MachineName + "\\" + username, sidString + ";#" + username, UserType.User, domain));
                }
                else if (child.SchemaClassName.EndsWith("Group"))
                {
                    string sidString = ((byte[])child.Properties["objectSid"].Value).ToSid();
                    var username = child.Name;
                    DomainItems.Add(new AccessControlListItem(System.Environment.MachineName + "\\" + username, sidString + ";#" + username, UserType.Group, domain));
                }
            }
            

            // Unlike the directory version there is no catch here, so enumeration or SID errors
            // reach the caller.
            DomainItems.Sort(delegate(AccessControlListItem a, AccessControlListItem b)
                {
                    return string.Compare(a.DisplayName, b.DisplayName);
                });
        }
    }
}
