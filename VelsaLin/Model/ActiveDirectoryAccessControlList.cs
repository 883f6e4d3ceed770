/*
 * Lists and loads access entries drawn from Active Directory. LoadLocations offers each domain in
 * the current forest as a location. LoadDomainItemsWorker queries the selected domain for its
 * groups and people and fills DomainItems. Load rebuilds a saved list and its live user entries
 * from the repository by id. Each entry's value joins the account's SID string and its
 * sAMAccountName with ";#".
 */
using System;
using DalroFen.Utils;
using DalroFen.Utils.Extension;
using DalroFen.Utils.Log;
using DalroFen.Utils.XmlRepositories;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;

namespace VelsaLin.Model
{
    public class ActiveDirectoryAccessControlList : AccessControlList
    {
        
        public override void LoadDomainItemsWorker()
        {
            var domain = GetSelectedLocation().DataValue;
            var root = new DirectoryEntry("LDAP://" + domain);           
            var search = new DirectorySearcher(root);
            search.Filter = "(objectClass=group)";
            search.PropertiesToLoad.Add("cn");
            search.PropertiesToLoad.Add("sAMAccountName");
            search.PropertiesToLoad.Add("objectSid");
            //Must ensure that all the results are returned:
            search.PageSize = 100000;
            // An error from either search, or from reading an entry, is logged and swallowed.
            // Items added before it stay in DomainItems, and they stay unsorted if the failure
            // came before the sort.
            try
            {
                var result = search.FindAll();

                
                foreach (SearchResult entry in result)
                {
                    // Indexing [0] throws when an entry lacks the property, which ends the whole
                    // load through the catch below.
                    var groupName = entry.Properties["cn"][0].ToString();
                    var sAMAccountName = entry.Properties["sAMAccountName"][0].ToString();
                    var sidByteArray = (byte[])entry.Properties["objectSid"][0];
                    var sidString = sidByteArray.ToSid();
                    DomainItems.Add(new AccessControlListItem(domain + "\\" + groupName, sidString + ";#" + sAMAccountName, UserType.Group, domain));
                }

                //load user
                search.Filter = "(&(objectClass=user)(objectcategory=person))";
                // The searcher is reused with only its filter changed, so the same three
                // properties and page size apply to the user query.
                result = search.FindAll();

                foreach (SearchResult entry in result)
                {
                    var name = entry.Properties["cn"][0].ToString();
                    var sAMAccountName = entry.Properties["sAMAccountName"][0].ToString();
                    var sidByteArray = (byte[])entry.Properties["objectSid"][0];
                    var sidString = sidByteArray.ToSid();
                    DomainItems.Add(new AccessControlListItem(domain + "\\" + name, sidString + ";#" + sAMAccountName, UserType.User, domain));
                }

                // Groups and users end up in one list, ordered by culture-aware comparison of
                // their "domain\name" display text.
                DomainItems.Sort(delegate(AccessControlListItem a, AccessControlListItem b)
                {
                    return string.Compare(a.DisplayName, b.DisplayName);
                });
            }
            catch (System.Exception ex)
            {
                FileLog.WriteDebug(DebugLocation.KMConsole, "ActiveDirectoryAccessControlList:LoadDomainItemsWorker", ex.ToString());
            }
        }

        public override void LoadLocations()
        {
            var currentDomain = Domain.GetCurrentDomain();
            try
            {
                // A domain already present, with its name as both text and value, is not added
                // twice.
                foreach (Domain d in currentDomain.Forest.Domains)
                {
                    if (!Locations.Any(e => e.DisplayName == d.Name && e.DataValue == d.Name))
                    {
                        Locations.Add(new LocationItem(d.Name, d.Name, false));
                    }
                }
            }
            catch (Exception)
            {
                // If walking the forest fails, only the current domain is offered; a failure in
                // GetCurrentDomain itself happens before the try and reaches the caller.
                Locations.Add(new LocationItem(currentDomain.Name, currentDomain.Name, false));
            } 
        }

        public override void Load(int id)
        {
            var acl = UnitOfWork.AccessListRepository.GetOne(e => e.Attribute("Id").ToInt() == id);
            if (null == acl)
            {
                throw (new Exception(string.Format("An access control list with the id {0} does not exist", id)));
            }
            ID = id;
            Name = acl.Name;
            PolicyType = acl.Inclusion;
            InUse = acl.InUse;
            CreatedDate = acl.CreatedDate;
            DeletedDate = acl.DeletedDate;
            UserSourceType = acl.UserSourceType;
            // Only users whose DeletedDate reads as DateTime.MinValue are kept; Enum.Parse throws
            // ArgumentException for a stored type name that UserType lacks.
            foreach (var user in UnitOfWork.AccessUserRepository.GetAll(e => e.Attribute("AccessListId").ToInt() == acl.Id
                && e.Attribute("DeletedDate").ToDateTime() == DateTime.MinValue))
            {
                Items.Add(new AccessControlListItem(user.UserName, user.UserId + ";#" + user.UserLoginName, (UserType)Enum.Parse(typeof(UserType), user.UserType), user.Location));
            }         
        }
    }
}
