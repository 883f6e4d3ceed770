/*
 * Answers questions about local accounts through a DirectoryEntry whose children are groups and
 * users: whether a SID names a group, whether a user SID is a member of a group SID, and whether a
 * named user is in the built-in Administrators group. Groups are recognised by a schema class name
 * ending in "Group". They are matched by converting their objectSid bytes with ToSid and comparing
 * the strings exactly. AuthForCipher combines IsGroup and ExistUser, so it can walk the children
 * twice.
 */
using System.DirectoryServices;
using DalroFen.Utils.Log;

namespace DalroFen.Utils.Extension
{
    public static class LocalAccountExtension
    {
        //Check group contains sid
        public static bool IsGroup(this DirectoryEntry entry, string sid)
        {
            // Only direct children are examined; the first group child whose SID string equals sid
            // gives true, and no match, including an entry with no children, gives false.
            FileLog.WriteDebug(DebugLocation.CommonLibraries,
                "IsGroup",
                "sid = " + sid);
            foreach (DirectoryEntry child in entry.Children)
            {
                FileLog.WriteDebug(DebugLocation.CommonLibraries, "IsGroup", "child.SchemaClassName = " + child.SchemaClassName);
                // Logs (none) for a child without objectSid, so this log line does not fail on
                // such a child.
                FileLog.WriteDebug(DebugLocation.CommonLibraries, "IsGroup", "((byte[])child.Properties[\"objectSid\"].Value).ToSid() = " + (child.Properties["objectSid"].Value == null ? "(none)" : ((byte[])child.Properties["objectSid"].Value).ToSid()));
                if (child.SchemaClassName.EndsWith("Group") &&
                        ((byte[])child.Properties["objectSid"].Value).ToSid() == sid)
                {
                    return true;
                }
            }
            return false;

        }
        //Check user contains in group
        public static bool ExistUser(this DirectoryEntry entry, string userSid, string groupSid)
        {
            foreach (DirectoryEntry child in entry.Children)
            {
                if (child.SchemaClassName.EndsWith("Group") &&
                    ((byte[]) child.Properties["objectSid"].Value).ToSid() == groupSid)
                {
                    // Each native member object is wrapped in a DirectoryEntry, which is disposed
                    // after its SID is compared with userSid.
                    foreach (var user in child.Invoke("Members") as System.Collections.IEnumerable)
                    {
                        using (DirectoryEntry childObject = new DirectoryEntry(user))
                        {
                            if (((byte[]) childObject.Properties["objectSid"].Value).ToSid() == userSid)
                                return true;
                        }

                    }
                }

            }
            return false;
        }
        //Check to authentication.
        public static bool AuthForCipher(this DirectoryEntry entry, string userSid, string authenSid)
        {
            // If authenSid names a local group, the user passes only as a member; otherwise
            // authenSid is taken as a single account and must equal userSid exactly.
            if (entry.IsGroup(authenSid))
            {
                return entry.ExistUser(userSid, authenSid);
            }
            return userSid == authenSid;
        }
        public static bool IsAdministrator(this DirectoryEntry entry,string username)
        {
            FileLog.WriteDebug(DebugLocation.CommonLibraries,
                "IsAdministrator",
                "Name=" + username);
            
            try
            {
                foreach (DirectoryEntry child in entry.Children)
                {
                    try
                    {
                        // S-1-5-32-544 is the well-known SID of the built-in Administrators group.
                        if (child.SchemaClassName.EndsWith("Group") && ((byte[])child.Properties["objectSid"].Value).ToSid() == "S-1-5-32-544")
                        {
                            foreach (var member in child.Invoke("Members") as System.Collections.IEnumerable)
                            {
                                using (DirectoryEntry childObject = new DirectoryEntry(member))
                                {
                                    string propertyNames = string.Empty;
                                    foreach (PropertyValueCollection property in childObject.Properties)
                                    {
                                        propertyNames += property.PropertyName + ";#";
                                    }
                                    FileLog.WriteDebug(DebugLocation.CommonLibraries, "IsAdministrator",propertyNames);
                                    
                                    // Names are compared case-insensitively through ToLower, so
                                    // "Admin" matches "admin".
                                    if (childObject.Properties["Name"].Value.ToString().ToLower() == username.ToLower())
                                        return true;
                                }

                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // Errors are wrapped here and again by the outer catch, giving "Unable to
                        // access DirectoryEntry: Error handling user: " followed by the original
                        // message.
                        throw new System.Exception("Error handling user: " + ex.Message);
                    }
                }
            }
            catch (System.Exception ex)
            {
                throw new System.Exception("Unable to access DirectoryEntry: " + ex.Message);
            }
            return false;
        }
    }
}
