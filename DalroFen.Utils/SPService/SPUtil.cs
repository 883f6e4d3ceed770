/*
 * Static helpers for SharePoint on the local server. GetSPLocation reads the install folder from
 * the registry. The reflection-based web application listings load Microsoft.SharePoint.dll from
 * that folder and read each property through GetPropertyValue. The other methods use the
 * SharePoint object model directly to find a site name by port, find a user by SID, test admin
 * rights and decide whether a destination URL falls under a protected-list key. Keys have the form
 * siteGuid#webGuid#urlPrefix#includeSubs; when includeSubs is "true", the Hashtable and single-key
 * methods open the key's web under elevated privileges and hand it to the recursive SPWeb
 * overloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.Reflection;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;
using System.Data;
using System.Security.Principal;
using DalroFen.Utils.Log;
using System.Collections;
using System.DirectoryServices;

namespace DalroFen.Utils.SPService
{
    public class SPUtil
    {
        #region Web Application

        /// <summary>
        /// Get SharePoint location
        /// </summary>
        /// <returns>Path to SharePoint</returns>
        public static string GetSPLocation()
        {
            string spLocation = string.Empty;
            // OpenSubKey returns null when the Web Server Extensions key is absent; the
            // null-conditional calls below then leave spVersionKey null and the method returns an
            // empty string.
            using (RegistryKey spRegistrykey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions"))
            {
                // The 14.0 key is tried first and 12.0 only when 14.0 is absent, so a server with
                // both reports the 14.0 location.
                RegistryKey spVersionKey = spRegistrykey?.OpenSubKey("14.0");
                if (spVersionKey == null)
                {
                    spVersionKey = spRegistrykey?.OpenSubKey("12.0");
                }

                if (spVersionKey == null)
                {
                    return string.Empty;
                }

                // A version key with no Location value makes GetValue return null, and ToString
                // then throws NullReferenceException.
                spLocation = spVersionKey.GetValue("Location").ToString();
            }

            return spLocation;
        }

        /// <summary>
        /// Get all web application
        /// </summary>
        public static DataTable GetAllSPWebApplication(string spLocation)
        {
            // DataColumn(name) creates string columns, so values stored below are kept as text; a
            // port of 80 is stored as "80".
            DataTable resultTable = new System.Data.DataTable();
            resultTable.Columns.Add(new DataColumn("Name"));
            resultTable.Columns.Add(new DataColumn("Ports"));
            resultTable.Columns.Add(new DataColumn("FullPath"));
            resultTable.Columns.Add(new DataColumn("ManagedPipelineMode"));

            // Load assemblies
            Assembly spAssembly = Assembly.LoadFrom(string.Format(@"{0}\ISAPI\Microsoft.SharePoint.dll", spLocation));
            // The assembly path is built from spLocation, e.g. "C:\SP" gives
            // "C:\SP\ISAPI\Microsoft.SharePoint.dll", and the type is resolved by name; GetType
            // returns null for an unknown name and the next line then throws.
            Type spClass = spAssembly.GetType("Microsoft.SharePoint.Administration.SPWebService");
            // ContentService is a static property, so GetValue is given a null target.
            var spWebService = spClass.GetProperty("ContentService").GetValue(null, null);

            // Every object below is read only through GetPropertyValue, so a missing property
            // yields null at that step instead of an exception.
            IEnumerable webApplications = GetPropertyValue("WebApplications", spWebService) as IEnumerable;
            foreach (var extWebApplication in webApplications)
            {
                DataRow webApplication = resultTable.NewRow();
                // The IIS settings of the Default zone (SPUrlZone 0)
                var iisSettings = GetPropertyValue("IisSettings", extWebApplication) as IDictionary;
                // Picks the IisSettings entry whose key converts to integer 0; First throws
                // InvalidOperationException when a web application has no such entry, which aborts
                // the whole listing.
                var webSite = iisSettings[iisSettings.Keys.Cast<object>().First(z => Convert.ToInt32(z) == 0)];
                webApplication["Name"] = GetPropertyValue("DisplayName", extWebApplication);
                // Only the first server binding's port is recorded; a site bound to 80 and then
                // 8080 yields 80. A null ServerBindings makes the [0] indexer throw.
                webApplication["Ports"] = GetPropertyValue("Port", (GetPropertyValue("ServerBindings", webSite) as IList)[0]);
                // Path is read as a plain object and FullName taken from it; a null Path makes the
                // outer lookup return null as well.
                webApplication["FullPath"] = GetPropertyValue("FullName", GetPropertyValue("Path", webSite));
                resultTable.Rows.Add(webApplication);
            }

            return resultTable;
        }
        #endregion

        #region Sites (Web Application)
        /// <summary>
        /// Get all web application
        /// </summary>
        public static DataTable GetAllSPWebApplications(string spLocation)
        {
            // Builds the same four-column table as GetAllSPWebApplication, by the same reflection
            // steps and with the same failure cases.
            DataTable resultTable = new DataTable();
            resultTable.Columns.Add(new DataColumn("Name"));
            resultTable.Columns.Add(new DataColumn("Ports"));
            resultTable.Columns.Add(new DataColumn("FullPath"));
            resultTable.Columns.Add(new DataColumn("ManagedPipelineMode"));

            // Load assemblies
            Assembly spAssembly = Assembly.LoadFrom(string.Format(@"{0}\ISAPI\Microsoft.SharePoint.dll", spLocation));
            Type spClass = spAssembly.GetType("Microsoft.SharePoint.Administration.SPWebService");
            var spWebService = spClass.GetProperty("ContentService").GetValue(null, null);

            IEnumerable webApplications = GetPropertyValue("WebApplications", spWebService) as IEnumerable;
            foreach (var extWebApplication in webApplications)
            {
                DataRow webApplication = resultTable.NewRow();
                // The IIS settings of the Default zone (SPUrlZone 0)
                var iisSettings = GetPropertyValue("IisSettings", extWebApplication) as IDictionary;
                var webSite = iisSettings[iisSettings.Keys.Cast<object>().First(z => Convert.ToInt32(z) == 0)];
                webApplication["Name"] = GetPropertyValue("DisplayName", extWebApplication);
                webApplication["Ports"] = GetPropertyValue("Port", (GetPropertyValue("ServerBindings", webSite) as IList)[0]);
                webApplication["FullPath"] = GetPropertyValue("FullName", GetPropertyValue("Path", webSite));
                resultTable.Rows.Add(webApplication);
            }

            return resultTable;
        }
        #endregion

        #region General SharePoint Methods

        /// <summary>
        /// Get site name from port
        /// </summary>
        public static string GetSiteName(int port)
        {
            // Web applications are walked in the order ContentService returns them and the loop
            // stops at the first match, so when two share a port only the first name is returned.
            foreach (SPWebApplication aSitewebApp in SPWebService.ContentService.WebApplications)
            {
                // Only the Default zone's first binding is compared; a port bound in another zone,
                // or as a later binding, is not found.
                if (aSitewebApp.IisSettings[SPUrlZone.Default].ServerBindings[0].Port == port) 
                {
                    return aSitewebApp.DisplayName;
                }
            }
            // An empty string means no web application has that port.
            return string.Empty;
        }
        #endregion

        #region Reflection Support
        /// <summary>
        /// Gets the value of a public property of an object.
        /// </summary>
        /// <param name="name">The name of the property, e.g. "Title".</param>
        /// <param name="obj">The object.</param>
        /// <returns>The property value, or null if the object or property is missing.</returns>
        public static object GetPropertyValue(string name, object obj)
        {
            // A null target returns null, which lets callers chain lookups such as Path and then
            // FullName without checking each step.
            if (obj == null)
            {
                return null;
            }
            // get this type's public properties, find name, get value
            Type t = obj.GetType();
            // Searches public static and instance properties by exact, case-sensitive name; an
            // overloaded name such as an indexer makes GetProperty throw AmbiguousMatchException.
            PropertyInfo info = t.GetProperty(name);

            if (info == null)
            {
                
                return null;
            }

            // A null index array reads a non-indexed property; an exception thrown by the getter
            // comes back wrapped in TargetInvocationException.
            return info.GetValue(obj, null);
        }
        #endregion

        #region SharePoint Object Utilities
        /// <summary>
        /// Get the SharePoint user object by computer name and SID 
        /// </summary>
        /// <param name="anSID"></param>
        public static SPUser GetSPUser(string hostName, SecurityIdentifier anSID)
        {
            SPSecurity.CodeToRunElevated adminBlock = null;
            SPUser theUser = null;
            SPUser systemAccount = null;
            
            // Both sides of every SID comparison are uppercased, so matching ignores letter case.
            string stringSID = anSID.ToString().ToUpper();
            try
            {
                // The host site is opened only to learn its ID; the elevated block reopens it by
                // that ID so the SPSite used for the search is created under the elevated
                // identity.
                SPSite hostSite = new SPSite("http://" + hostName + "/");
                {
                    if (adminBlock == null)
                    {
                        adminBlock = delegate
                        {
                            using (SPSite site = new SPSite(hostSite.ID))
                            {
                                // Opens the site's default web to get its ID, then opens that web
                                // again by ID.
                                using (SPWeb aRootWeb = site.OpenWeb(site.OpenWeb().ID))
                                {
                                    SPUserCollection users = aRootWeb.AllUsers;
                                    // No break: every user is scanned, and if several share a SID
                                    // the last one wins. The user with SID S-1-0-0 is kept
                                    // separately as a fallback.
                                    foreach (SPUser u in users)
                                    {
                                        if (u.Sid.ToUpper() == stringSID)
                                        {
                                            theUser = u;
                                        }

                                        if (u.Sid.ToUpper() == "S-1-0-0")
                                        {
                                            systemAccount = u;
                                        }
                                    }
                                }
                            }
                        };
                    }
                    // RunWithElevatedPrivileges runs the delegate before returning, so theUser and
                    // systemAccount are set once it returns.
                    SPSecurity.RunWithElevatedPrivileges(adminBlock);
                    hostSite.Close();
                }
            }
            catch (Exception)
            {
            }

            // Any exception while opening or searching is swallowed and the method returns
            // whatever was found before it. With no SID match the S-1-0-0 user is returned
            // instead, or null when that user is absent too.
            if (theUser == null)
            {
                theUser = systemAccount;
            }

            return theUser;
        }

        /// <summary>
        /// To determine if the SPUser is an Administrator or not
        /// </summary>
        public static bool IsAdmin(SPUser aUser)
        {
            // first see if the user is the computer admin
            bool isAdmin = false;

            // The checks run in order and stop at the first that succeeds: the S-1-0-0 SID, then
            // IsSiteAdmin, then group membership. aUser must not be null, because Sid is read at
            // once.
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "ACLFileUtil:IsAdmin", "aUser.Sid.ToUpper() == " + aUser.Sid.ToUpper());
            if (aUser.Sid.ToUpper() == "S-1-0-0")
            {
                isAdmin = true;
            }
            else if (aUser.IsSiteAdmin)
            {
                FileLog.WriteDebug(DebugLocation.CommonLibraries, "ACLFileUtil:IsAdmin", "aUser.IsSiteAdmin = " + aUser.IsSiteAdmin);
                isAdmin = true;
            }
            // if still false then check if the user is in the local administrators group for this computer
            else
            {
                // Looks at the user's SharePoint groups, not a Windows group. Only a group named
                // "administrator" in any letter case counts, so a group named "Administrators"
                // does not match.
                foreach (SPGroup aGroup in aUser.Groups)
                {
                    if (aGroup.Name.ToLower() == "administrator")
                    {
                        FileLog.WriteDebug(DebugLocation.CommonLibraries, "ACLFileUtil:IsAdmin", "aGroup.Name.ToLower() = " + aGroup.Name.ToLower());
                        isAdmin = true;
                        break;
                    }
                }
            }

            return isAdmin;
        }

 

        /// <summary>
        /// Translate the Url of an historical document to the Url of the primary document
        /// </summary>
        /// <returns>URL of the primary document</returns>
        public static string GetUrlPrimaryFile(string historyFileUrl)
        {
            string tempUrl = historyFileUrl.Substring(historyFileUrl.IndexOf("/_vti_history/") + 14);
            // Drops the version segment up to the next slash, leaving "/Docs/a.docx"; with no
            // slash after that segment IndexOf returns -1 and Substring throws.
            tempUrl = tempUrl.Substring(tempUrl.IndexOf("/"));

            return historyFileUrl.Substring(0, historyFileUrl.IndexOf("/_vti_history/")) + tempUrl;
        }

        /// <summary>
        /// To determine if a destination folder is protected by an Access List
        /// </summary>
        public static bool IsProtected(Hashtable protectedList, string destUrl, Guid currentSiteId, Guid currentWebId)
        {
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPUtil:isLibraryInList", "BEGIN");
            bool isLibraryInList = false;
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPUtil:isLibraryInList", "destUrl=" + destUrl);
            // Check if destUrl is a historical document
            if (destUrl.ToLower().Contains("/_vti_history/"))
            {
                // Translate destUrl from historical url to original file
                destUrl = GetUrlPrimaryFile(destUrl);
            }
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPUtil:isLibraryInList", "destUrl=" + destUrl);

            // Hashtable key order is unspecified; it decides only which key ends the loop, not the
            // true or false answer.
            foreach (var key in protectedList.Keys)
            {
                FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPUtil:isLibraryInList", "key = " + key + ", aDestLib = " + destUrl);

                // A key with fewer than four '#' parts throws IndexOutOfRangeException below, and
                // a malformed GUID part throws FormatException.
                string[] keyparts = ((string)key).Split('#');
                // Logs the text after the last comma of the key's value; the value itself plays no
                // part in the decision.
                FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPUtil:isLibraryInList", "include subs bit = " + protectedList[key].ToString().Substring(protectedList[key].ToString().LastIndexOf(',') + 1));
                // Keys for other site collections are skipped.
                if (currentSiteId.Equals(new Guid(keyparts[0])))
                {
                    if (keyparts[3].ToLower() != "true")
                    {
                        // Without subwebs, the current web must be the key's web. The destination
                        // must also start with the URL prefix, compared ignoring case, unless the
                        // prefix is "empty", which covers the whole web. A prefix of
                        // "/Sites/A/Docs" matches "/sites/a/docs/x.txt".
                        if (currentWebId.Equals(new Guid(keyparts[1])) && (((keyparts[2].ToLower() == "empty") || destUrl.ToLower().StartsWith(keyparts[2].ToLower()))))
                        {
                            isLibraryInList = true;
                            break;
                        }
                    }
                    else
                    {
                        bool isProtected = false;
                        // With subwebs, the key's web is opened under elevated privileges and
                        // searched recursively. The answer leaves the delegate through the
                        // captured isProtected local.
                        SPSecurity.RunWithElevatedPrivileges(delegate()
                        {
                            using (SPSite site = new SPSite(new Guid(keyparts[0])))
                            {
                                using (SPWeb rootWeb = site.OpenWeb(new Guid(keyparts[1])))
                                {
                                    isProtected = IsProtected(keyparts, rootWeb, destUrl, currentWebId);
                                }
                            }
                        });

                        // Do not check the other keys if protected already
                        if (isProtected)
                        {
                            isLibraryInList = true;
                            break;
                        }
                    }
                }
            }          
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPUtil:isLibraryInList", "isLibraryInList = " + isLibraryInList);
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPUtil:isLibraryInList", "END");
            return isLibraryInList;
        }

        /// <summary>
        /// Searches spWeb and all its descendants depth-first for the web whose ID is currentWebId
        /// and applies the same prefix-or-"empty" test there. A web whose ID matches but whose
        /// prefix test fails does not end the search; its subwebs are still visited.
        /// </summary>
        public static bool IsProtected(string[] keyParts, SPWeb spWeb, string destUrl, Guid currentWebId)
        {
            if (currentWebId.Equals(spWeb.ID))
            {
                if (keyParts[2].ToLower() == "empty" || destUrl.ToLower().StartsWith(keyParts[2].ToLower()))
                {
                    return true;
                }
            }

            // If empty if false
            if (spWeb.Webs.Count == 0)
            {
                // A leaf web ends this branch; the loop below would also give false.
                return false;
            }

            foreach (SPWeb subWeb in spWeb.Webs)
            {
                // Returns at the first descendant that matches, so later siblings are not opened.
                if(IsProtected(keyParts, subWeb, destUrl, currentWebId)) return true;
            }

            return false;
        }

        /// <summary>
        /// Tests one key with the same parsing and tests as the Hashtable overload. It returns
        /// false at once for another site collection, and the subweb branch returns its result
        /// directly, without the closing log entries.
        /// </summary>
        public static bool IsProtected(string key, string destUrl, Guid currentSiteId, Guid currentWebId)
        {
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPUtil:isLibraryInList", "BEGIN");
            bool isLibraryInList = false;
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPUtil:isLibraryInList", "destUrl=" + destUrl);
            // Check if destUrl is a historical document
            if (destUrl.ToLower().Contains("/_vti_history/"))
            {
                // Translate destUrl from historical url to original file
                destUrl = GetUrlPrimaryFile(destUrl);
            }
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPUtil:isLibraryInList", "destUrl=" + destUrl);
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPUtil:isLibraryInList", "key = " + key + ", aDestLib = " + destUrl);

            string[] keyparts = key.Split('#');
            if (!currentSiteId.Equals(new Guid(keyparts[0])))
            {
                return false;
            }

            if (keyparts[3].ToLower() != "true")
            {
                if (currentWebId.Equals(new Guid(keyparts[1])) && (((keyparts[2].ToLower() == "empty") || destUrl.ToLower().StartsWith(keyparts[2].ToLower()))))
                {
                    isLibraryInList = true;
                }
            }
            else
            {
                bool isProtected = false;
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    using (SPSite site = new SPSite(new Guid(keyparts[0])))
                    {
                        using (SPWeb rootWeb = site.OpenWeb(new Guid(keyparts[1])))
                        {
                            isProtected = IsProtected(keyparts, rootWeb, destUrl, currentWebId);
                        }
                    }
                });

                return isProtected;
            }
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPUtil:isLibraryInList", "isLibraryInList = " + isLibraryInList);
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPUtil:isLibraryInList", "END");
            return isLibraryInList;
        }

        /// <summary>
        /// Walks the keys the same way as the Hashtable IsProtected but returns the first matching
        /// key, or an empty string when none matches, so callers learn which entry covers destUrl.
        /// </summary>
        public static string FindKey(Hashtable protectedList, string destUrl, Guid currentSiteId, Guid currentWebId)
        {
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPUtil:FindKey", "BEGIN");
            string foundKey = string.Empty;
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPUtil:FindKey", "destUrl=" + destUrl);
            // Check if destUrl is a historical document
            if (destUrl.ToLower().Contains("/_vti_history/"))
            {
                // Translate destUrl from historical url to original file
                destUrl = GetUrlPrimaryFile(destUrl);
            }
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPUtil:FindKey", "destUrl=" + destUrl);

            foreach (string key in protectedList.Keys)
            {
                // Declared inside the loop, so a fresh delegate capturing this key's keyparts is
                // built for each key that reaches the subweb branch.
                SPSecurity.CodeToRunElevated adminBlock = null;
                {
                    FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPUtil:FindKey", "key = " + key + ", aDestLib = " + destUrl);

                    string[] keyparts = key.Split('#');
                    FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPUtil:FindKey", "include subs bit = " + protectedList[key].ToString().Substring(protectedList[key].ToString().LastIndexOf(',') + 1));
                    if (currentSiteId.Equals(new Guid(keyparts[0])))
                    {
                        if (keyparts[3].ToLower() != "true")
                        {
                            if (currentWebId.Equals(new Guid(keyparts[1])) && (((keyparts[2].ToLower() == "empty") || destUrl.ToLower().StartsWith(keyparts[2].ToLower()))))
                            {
                                foundKey = key;
                                break;
                            }
                        }
                        else
                        {
                            if (adminBlock == null)
                            {
                                adminBlock = delegate
                                {
                                    using (SPSite site = new SPSite(new Guid(keyparts[0])))
                                    {
                                        using (SPWeb rootWeb = site.OpenWeb(new Guid(keyparts[1])))
                                        {
                                            // foundKey is written inside the elevated delegate and
                                            // read after RunWithElevatedPrivileges returns; it
                                            // stays empty when no web in the tree matches.
                                            foundKey = FindKey(keyparts, rootWeb, destUrl, currentWebId);
                                        }
                                    }
                                };
                            }
                            SPSecurity.RunWithElevatedPrivileges(adminBlock);
                            // A non-empty result stops the scan; otherwise the next key is tried.
                            if (!string.IsNullOrEmpty(foundKey))
                            {
                                break;
                            }
                        }
                    }
                }
            }
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPUtil:isLibraryInList", "isLibraryInList = " + foundKey);
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPUtil:isLibraryInList", "END");
            return foundKey;
        }

        /// <summary>
        /// Works like the SPWeb IsProtected overload but returns the key instead of true. Joining
        /// the split parts with "#" rebuilds the original key text, so "S#W#empty#true" comes back
        /// unchanged.
        /// </summary>
        public static string FindKey(string[] keyParts, SPWeb spWeb, string destUrl, Guid currentWebId)
        {
            if (currentWebId.Equals(spWeb.ID))
            {
                if (keyParts[2].ToLower() == "empty" || destUrl.ToLower().StartsWith(keyParts[2].ToLower()))
                {
                    return string.Join("#", keyParts);
                }
            }
            
            if (spWeb.Webs.Count != 0)
            {
                foreach (SPWeb subWeb in spWeb.Webs)
                {
                    string result = FindKey(keyParts, subWeb, destUrl, currentWebId);
                    if (!string.IsNullOrEmpty(result))
                    {
                        return result;
                    }
                }
            }

            // An empty string means no web in this subtree matched.
            return string.Empty;
        }
        #endregion
    }
}
