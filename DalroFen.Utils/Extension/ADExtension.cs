/*
 * Answers Active Directory questions for an ASP.NET host. It checks whether a SID names a group
 * and whether a user SID is a direct member of a group. It checks whether a user is allowed by a
 * SID that is either the user itself or a group holding them. It also checks whether a SAM account
 * name exists under an entry. The group checks run under HostingEnvironment.Impersonate, walk
 * every domain in the given domain's forest and stop at the first match. AuthForCipher relies on
 * GetPrimaryGroup because memberOf does not list a user's primary group.
 */
using System;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Hosting;

namespace DalroFen.Utils.Extension
{
    public static class ADExtension
    {

        /// <summary>
        /// Determines whether the SID belongs to a group in any domain of the active directory forest.
        /// </summary>
        /// <param name="domain">The domain.</param>
        /// <param name="sid">The SID.</param>
        /// <returns><c>true</c> if a group with that SID exists; otherwise, <c>false</c>.</returns>
        public static bool IsGroup(this Domain domain, string sid)
        {
            DalroFen.Utils.Log.FileLog.WriteDebug(DalroFen.Utils.Log.DebugLocation.CommonLibraries, "ADExtension->IsGroup", "Domain -> " + domain.Name);
            DalroFen.Utils.Log.FileLog.WriteDebug(DalroFen.Utils.Log.DebugLocation.CommonLibraries, "ADExtension->IsGroup", "sid -> " + sid);
            // The searches run as the hosting application's identity rather than the caller's,
            // until the using block ends.
            using (HostingEnvironment.Impersonate())
            {
                // Domains are tried in forest order. The first domain holding a group whose
                // objectSid matches returns true, and false comes only after every domain found
                // none.
                foreach (Domain d in domain.Forest.Domains)
                {
                    DalroFen.Utils.Log.FileLog.WriteDebug(DalroFen.Utils.Log.DebugLocation.CommonLibraries, "ADExtension->IsGroup", "d -> " + d.Name);
                    using (DirectorySearcher ds = new DirectorySearcher(d.GetDirectoryEntry(), "(&(objectClass=group)(objectSid=" + sid + "))"))
                    using (SearchResultCollection searchResult = ds.FindAll())
                    {
                        DalroFen.Utils.Log.FileLog.WriteDebug(DalroFen.Utils.Log.DebugLocation.CommonLibraries, "ADExtension->IsGroup", "searchResult.Count -> " + searchResult.Count);
                        if (searchResult.Count > 0)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Checks whether the user is a member of the group, searching all the domains of the active directory forest.
        /// </summary>
        /// <param name="domain">current domain </param>
        /// <param name="userSid">user sid will check</param>
        /// <param name="groupSid">group sid will check</param>
        /// <returns>
        ///   <c>true</c> if [is group exist user specified] [the specified user SID]; otherwise, <c>false</c>.
        /// </returns>
        public static bool ExistUser(this Domain domain, string userSid, string groupSid)
        {
            DalroFen.Utils.Log.FileLog.WriteDebug(DalroFen.Utils.Log.DebugLocation.CommonLibraries, "ADExtension->ExistUser", "domain -> " + domain.Name);
            DalroFen.Utils.Log.FileLog.WriteDebug(DalroFen.Utils.Log.DebugLocation.CommonLibraries, "ADExtension->ExistUser", "userSid -> " + userSid);
            DalroFen.Utils.Log.FileLog.WriteDebug(DalroFen.Utils.Log.DebugLocation.CommonLibraries, "ADExtension->ExistUser", "groupSid -> " + groupSid);
            using (HostingEnvironment.Impersonate())
            {
                foreach (Domain d in domain.Forest.Domains)
                {
                    #region Id check with Access list is group id
                    {
                        DalroFen.Utils.Log.FileLog.WriteDebug(DalroFen.Utils.Log.DebugLocation.CommonLibraries, "ADExtension->ExistUser", "d -> " + d.Name);
                        // This filter has no objectClass term, so any object with this SID is
                        // taken. Only the member attribute is requested.
                        DirectorySearcher dsGroup = new DirectorySearcher(d.GetDirectoryEntry(), "(objectSid=" + groupSid + ")");
                        dsGroup.PropertiesToLoad.Add("member");
                        SearchResult resultGroup = dsGroup.FindOne();
                        string groupName = string.Empty;
                        if (resultGroup != null)
                        {
                            groupName = resultGroup.GetDirectoryEntry().Name;
                            DalroFen.Utils.Log.FileLog.WriteDebug(DalroFen.Utils.Log.DebugLocation.CommonLibraries, "ADExtension->ExistUser", "groupName -> " + groupName);
                            DalroFen.Utils.Log.FileLog.WriteDebug(DalroFen.Utils.Log.DebugLocation.CommonLibraries, "ADExtension->ExistUser", "resultGroup.Properties[\"member\"].Count -> " + resultGroup.Properties["member"].Count);
                            // Only the DNs listed directly in member are compared. Nested groups
                            // are not opened, so a user who belongs only through a nested group
                            // gives false.
                            for (int i = 0; i < resultGroup.Properties["member"].Count; i++)
                            {
                                DalroFen.Utils.Log.FileLog.WriteDebug(DalroFen.Utils.Log.DebugLocation.CommonLibraries, "ADExtension->ExistUser", "resultGroup.Properties[\"member\"][" + i + "] -> " + resultGroup.Properties["member"][i]);
                                // Each member DN is bound on its own to read its binary objectSid.
                                // ToSid turns it into a string, which is compared with userSid by
                                // exact, case-sensitive equality.
                                DirectoryEntry memberEntry = new DirectoryEntry("LDAP://" + resultGroup.Properties["member"][i]);
                                string memberSid = ((byte[])memberEntry.Properties["objectSid"][0]).ToSid();
                                DalroFen.Utils.Log.FileLog.WriteDebug(DalroFen.Utils.Log.DebugLocation.CommonLibraries, "ADExtension->ExistUser", "tempSid -> " + memberSid);
                                DalroFen.Utils.Log.FileLog.WriteDebug(DalroFen.Utils.Log.DebugLocation.CommonLibraries, "ADExtension->ExistUser", "tempSid == userSid -> " + (memberSid == userSid));
                                if (memberSid == userSid)
                                {
                                    DalroFen.Utils.Log.FileLog.WriteDebug(DalroFen.Utils.Log.DebugLocation.CommonLibraries, "ADExtension->ExistUser", "The userid -> " + userSid + " is in group -> " + groupSid);
                                    return true;
                                }
                            }
                        }
                    }
                    #endregion
                }
                // Returns false only after every domain has been checked without finding the user
                // among the group's members.
                return false;
            }
        }

        /// <summary>
        /// Auths for cipher.
        /// </summary>
        /// <param name="domain">The domain.</param>
        /// <param name="userSid">The user SID.</param>
        /// <param name="authenSid">The authentication SID.</param>
        /// <returns></returns>
        public static bool AuthForCipher(this Domain domain, string userSid, string authenSid)
        {
            DalroFen.Utils.Log.FileLog.WriteDebug(DalroFen.Utils.Log.DebugLocation.CommonLibraries, "ADExtension->AuthForCipher", "Domain -> " + domain.Name);
            DalroFen.Utils.Log.FileLog.WriteDebug(DalroFen.Utils.Log.DebugLocation.CommonLibraries, "ADExtension->AuthForCipher", "userSid -> " + userSid);
            DalroFen.Utils.Log.FileLog.WriteDebug(DalroFen.Utils.Log.DebugLocation.CommonLibraries, "ADExtension->AuthForCipher", "authenSid -> " + authenSid);
            // A user SID equal to authenSid is allowed at once, with no directory query. Otherwise
            // authenSid is treated as a group SID.
            if (userSid == authenSid)
            {
                return true;
            }
            else
            {
                string authenGroup = string.Empty;
                using (HostingEnvironment.Impersonate())
                {
                    foreach (Domain d in domain.Forest.Domains)
                    {
                        DalroFen.Utils.Log.FileLog.WriteDebug(DalroFen.Utils.Log.DebugLocation.CommonLibraries, "ADExtension->AuthForCipher", "d -> " + d.Name);
                        try
                        {
                            #region Get the group name from sid
                            // The group and the user are both looked up in domain d, so the user
                            // is found only when stored in the same domain as the group.
                            DirectorySearcher ds = new DirectorySearcher(d.GetDirectoryEntry(), "(&(objectClass=group)(objectSid=" + authenSid + "))");
                            var group = ds.FindOne();
                            if (group != null)
                            {
                                // The group's distinguished name, unique in the forest, not its common name.
                                authenGroup = group.Properties["distinguishedName"][0].ToString();
                                DalroFen.Utils.Log.FileLog.WriteDebug(DalroFen.Utils.Log.DebugLocation.CommonLibraries, "ADExtension->AuthForCipher", "groupName->a -> " + authenGroup);
                                #region Check the user have in that group
                                {
                                    ds = new DirectorySearcher(d.GetDirectoryEntry(), "(&(objectClass=user)(objectSid=" + userSid + "))");//Dont get memberOf and primaryGroupID -> So just loaded.
                                    ds.PropertiesToLoad.Add("memberOf");
                                    ds.PropertiesToLoad.Add("primaryGroupID");
                                    ds.PropertiesToLoad.Add("objectSid");
                                    var userResult = ds.FindOne();
                                    if (userResult != null)
                                    {
                                        // The primary group is checked before memberOf. Both sides
                                        // are distinguished names compared after ToLower, so case
                                        // differences do not matter.
                                        string primaryGroup = GetPrimaryGroup(userResult.GetDirectoryEntry(), d.GetDirectoryEntry());
                                        DalroFen.Utils.Log.FileLog.WriteDebug(DalroFen.Utils.Log.DebugLocation.CommonLibraries, "ADExtension->AuthForCipher", "Primary group -> " + primaryGroup);
                                        if (primaryGroup.ToLower() == authenGroup.ToLower())
                                        {
                                            DalroFen.Utils.Log.FileLog.WriteDebug(DalroFen.Utils.Log.DebugLocation.CommonLibraries, "ADExtension->ExistUser", "The userid -> " + userSid + " is in group -> " + authenGroup);
                                            return true;
                                        }

                                        // memberOf holds the DNs of the groups the user directly
                                        // belongs to. Any one equal to the group's DN, ignoring
                                        // case, returns true.
                                        for (int i = 0; i < userResult.Properties["memberOf"].Count; i++)
                                        {
                                            DalroFen.Utils.Log.FileLog.WriteDebug(DalroFen.Utils.Log.DebugLocation.CommonLibraries, "ADExtension->AuthForCipher", "resultGroup.Properties[\"memberOf\"][" + i + "] -> " + userResult.Properties["memberOf"][i]);
                                            if (userResult.Properties["memberOf"][i].ToString().ToLower() == authenGroup.ToLower())
                                            {
                                                DalroFen.Utils.Log.FileLog.WriteDebug(DalroFen.Utils.Log.DebugLocation.CommonLibraries, "ADExtension->AuthForCipher", "The userid -> " + userSid + " is in group -> " + authenGroup);
                                                return true;
                                            }
                                        }
                                    }
                                }
                                #endregion
                            }
                            #endregion
                        }
                        catch (Exception ex)
                        {
                            // A failure within one domain is logged, and the next domain is tried.
                            // Examples are a missing attribute or GetPrimaryGroup finding no
                            // group.
                            DalroFen.Utils.Log.FileLog.WriteDebug(DalroFen.Utils.Log.DebugLocation.CommonLibraries, "ADExtension->AuthForCipher", "ex -> " + ex);
                        }
                    }
                    // Reached when no domain confirmed membership, including when authenSid
                    // matches no group anywhere.
                    return false;
                }
            }
        }

        /// <summary>
        /// Reading NativeObject forces a bind with the entry's path and credentials, so bad
        /// credentials surface here as an exception. The search then checks that username exists as
        /// a SAMAccountName below the entry, returning false if not.
        /// </summary>
        public static bool IsAuthenticated(this DirectoryEntry entry, string username)
        {            
            DalroFen.Utils.Log.FileLog.WriteDebug(DalroFen.Utils.Log.DebugLocation.CommonLibraries, "ADExtension->IsAuthenticated", "entry -> " + entry.Name);
            DalroFen.Utils.Log.FileLog.WriteDebug(DalroFen.Utils.Log.DebugLocation.CommonLibraries, "ADExtension->IsAuthenticated", "username -> " + username);
            try
            {
                object obj = entry.NativeObject;
                DirectorySearcher search = new DirectorySearcher(entry);
                // The name is escaped so that characters such as * or ( in it are matched
                // literally instead of changing the filter.
                search.Filter = "(SAMAccountName=" + EscapeLdapFilterValue(username) + ")";
                search.PropertiesToLoad.Add("cn");
                SearchResult result = search.FindOne();
                if (result == null)
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any bind or search failure becomes a plain Exception carrying only the original
                // message. The original exception object and its stack trace are not kept.
                throw new Exception("Error authenticating user. " + ex.Message);
            }

            return true;
        }

        /// <summary>
        /// Rebuilds the SID of the user's primary group and returns its distinguished name. The
        /// user's objectSid without its last four bytes, the relative ID, is the domain SID.
        /// Appending primaryGroupID as the relative ID gives the group SID, which is then searched
        /// for.
        /// </summary>
        private static string GetPrimaryGroup(DirectoryEntry aEntry, DirectoryEntry aDomainEntry)
        {
            // Both properties must be present on aEntry. A missing value fails the cast here and
            // ends the caller's attempt for that domain.
            int primaryGroupID = (int)aEntry.Properties["primaryGroupID"].Value;
            byte[] objectSID = (byte[])aEntry.Properties["objectSid"].Value;
            StringBuilder escapedObjectSID = new StringBuilder();

            // Each byte is written as a backslash and two hex digits, the escaped form an LDAP
            // filter needs to match a binary objectSid.
            for (uint index = 0; index < objectSID.Length - 4; index++)
            {
                escapedObjectSID.AppendFormat(@"\{0:x2}", objectSID[index]);
            }

            // The relative ID is written least significant byte first, as a binary SID stores it.
            // For example, primaryGroupID 513 (0x201) gives \01, \02, \00, \00.
            for (uint index = 0; index < 4; index++)
            {
                escapedObjectSID.AppendFormat(@"\{0:x2}", (primaryGroupID & 0xFF));
                primaryGroupID >>= 8;
            }
            DirectorySearcher directorySearcher = new DirectorySearcher();
            //use the DN of the domain if domainEntry is null to search the domain root
            if (aDomainEntry != null) directorySearcher.SearchRoot = aDomainEntry;
            directorySearcher.Filter = @"(&(objectCategory=Group)(objectSID=" + escapedObjectSID + "))";
            directorySearcher.PropertiesToLoad.Add("distinguishedName");
            SearchResult directorySearcherResults = directorySearcher.FindOne();
            // If no group matches, FindOne returns null and this line throws; AuthForCipher's
            // catch absorbs it.
            return directorySearcherResults.Properties["distinguishedName"][0].ToString();
        }

        /// <summary>
        /// active driectory group will return a distinguished name by form string,
        /// Active Director users will return a entry name by form string.
        /// this method only fot group.
        /// </summary>
        /// <param name="distinguishedName"></param>
        /// <returns></returns>
        private static string GetGroupNameFromDistinguishedName(string distinguishedName)
        {
            if (string.IsNullOrEmpty(distinguishedName))
            {
                return string.Empty;
            }
            // Takes the first comma-separated part and the text after its first '='. For example,
            // "CN=Admins,OU=Groups,DC=example,DC=com" gives "Admins". A first part with no '='
            // throws IndexOutOfRangeException.
            var groupName = distinguishedName.Split(',')[0];
            return groupName.Split('=')[1];
        }

        /// <summary>
        /// Escapes the special characters of a value used inside an LDAP search filter.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>The escaped value.</returns>
        private static string EscapeLdapFilterValue(string value)
        {
            // Null or empty input is returned unchanged.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            StringBuilder escaped = new StringBuilder();
            foreach (char c in value)
            {
                // Each of the five filter-special characters becomes a backslash plus its
                // two-digit hex code, so "a*b" becomes "a\2ab". All other characters are copied as
                // they are.
                switch (c)
                {
                    case '\\':
                        escaped.Append(@"\5c");
                        break;
                    case '*':
                        escaped.Append(@"\2a");
                        break;
                    case '(':
                        escaped.Append(@"\28");
                        break;
                    case ')':
                        escaped.Append(@"\29");
                        break;
                    case '\0':
                        escaped.Append(@"\00");
                        break;
                    default:
                        escaped.Append(c);
                        break;
                }
            }
            return escaped.ToString();
        }
    }
}
