/*
 * Turns a stored access list record into the matching access control list object, or builds a
 * fresh one for a given user source. Load looks the record up by id, reads its type and source,
 * creates the object and has it load itself again by the same id. Make maps a numeric source to a
 * name and the name to a concrete class, which it marks as new.
 */
using System;
using DalroFen.Utils;
using DalroFen.Utils.Extension;
using DalroFen.Utils.XmlRepositories;
using DalroFen.Utils.XmlRepositories.Domains;

namespace VelsaLin.Model
{
    public class AccessControlListFactory
    {
        public static IAccessControlList Load(int id)
        {
            AccessList accessList = new UnitOfWork().AccessListRepository.GetOne(e => e.Attribute("Id").ToInt() == id);

            // Stays null, and is returned as null, when no record has the id or the record's type
            // matches no case.
            IAccessControlList acl = null;
            if (null != accessList)
            {
                switch (accessList.Type)
                {
                    case AccessControlListType.None:
                        acl = new NoneAccessControlList();
                        acl.Load(id);
                        break;
                    case AccessControlListType.BlockAdmins:
                        acl = new BlockAdminsAccessControlList();
                        acl.Load(id);
                        break;
                    case AccessControlListType.SpecifyUsers:
                        // Records whose source reads as "0" get the None list instead of a
                        // user-source list.
                        if (accessList.UserSourceType.ToString() == "0")
                        {
                            acl = new NoneAccessControlList();
                            acl.Load(id);
                        }
                        else
                        {
                            // Traced: a source value of 3 maps to "Local Users" and so to a
                            // LocalUserAccessControlList.
                            acl = Make((int)accessList.UserSourceType);
                            acl.Load(id);
                        }
                        
                        break;
                    default:
                        break;
                }
            }
            return acl;
        }

        public static AccessControlList Make(int userDataSourceType)
        {
            // Any number other than 1, 2 or 3 keeps this default, so for example 7 yields a
            // SharePoint list.
            string type = "SharePoint";

            switch (userDataSourceType)
            {
                case 1:
                    type = "SharePoint";
                    break;
                case 2:
                    type = "Active Directory Groups";
                    break;
                case 3:
                    type = "Local Users";
                    break;

                default:
                    break;
            }

            return Make(type);
        }

        public static AccessControlList Make(string userDataSourceType)
        {
            AccessControlList acl = null;

            switch (userDataSourceType)
            {
                case "SharePoint":
                    acl = new SharePointAccessControlList();
                    acl.UserSourceType = DataSourceType.SharePoint;
                    break;
                case "Active Directory Groups":
                    acl = new ActiveDirectoryAccessControlList();
                    acl.UserSourceType = DataSourceType.ActiveDirectory;
                    break;
                case "Local Users":
                    acl = new LocalUserAccessControlList();
                    acl.UserSourceType = DataSourceType.LocalMachine;
                    break;
                default:
                    break;
            }

            // An unrecognised name leaves acl null, so this assignment throws
            // NullReferenceException.
            acl.IsNew = true;
            return acl;
        }
    }
}
