/*
 * Turns portals into access-control DTOs, each with a usable encryption key. For every portal that
 * has a non-empty ACLKey, it loads that portal's keys, refreshes each key's state through
 * KeyService and takes an active one. If no key is active, it creates a new key and logs that.
 * Portals with no ACLKey, or with no key even after creation, are left out of the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalroFen.Utils;
using DalroFen.Utils.Log;
using DalroFen.Utils.Resources;
using DalroFen.Utils.XmlRepositories.Domains;
using DalroFen.Utils.XmlServices;

namespace BrariTia
{
    public class DTOUtil
    {
        /// <summary>
        /// Throws ArgumentNullException for a null sequence before any logging. Otherwise it
        /// returns a new list with at most one DTO per portal, in input order.
        /// </summary>
        public static List<AclDTO> BuildAccessControlList(IEnumerable<Portal> portals)
        {
            if (portals == null)
                throw new ArgumentNullException("portals");
            FileLog.WriteDebug(DebugLocation.KMService, "DTOUtil->BuildAccessControlList", "Begin");

            // Count() walks the sequence once here and the loop walks it again.
            FileLog.WriteDebug(DebugLocation.KMService, "DTOUtil->BuildAccessControlList", "portals.Count->" + portals.Count()); 
            List<AclDTO> accessControlList = new List<AclDTO>();
            foreach (var item in portals)
            {
                FileLog.WriteDebug(DebugLocation.KMService, "DTOUtil->BuildAccessControlList", "item.Name->" + item.Name); 
                FileLog.WriteDebug(DebugLocation.KMService, "DTOUtil->BuildAccessControlList", "item.ACLKey->" + item.ACLKey); 
                if (!string.IsNullOrEmpty(item.ACLKey))
                {
                    var keys = new KeyService().GetAllKeyByTopo(item.Id);
                    FileLog.WriteDebug(DebugLocation.KMService, "DTOUtil->BuildAccessControlList", "keys.Count->" + keys.Count);
                    Key keyActive = null;
                    // The loop does not stop early, so every key's state is refreshed. If several
                    // keys are active, the last one in the returned order wins.
                    foreach (var key in keys)
                    {
                        FileLog.WriteDebug(DebugLocation.KMService, "DTOUtil->BuildAccessControlList", "before key.State->" + key.State);
                        // The state is refreshed before it is tested, so the Active check sees the
                        // updated value.
                        new KeyService().UpdateKeyState(key);
                        FileLog.WriteDebug(DebugLocation.KMService, "DTOUtil->BuildAccessControlList", "after key.State->" + key.State);
                        if (key.State == KeyState.Active)
                        {
                            keyActive = key;
                        }
                    }
                    FileLog.WriteDebug(DebugLocation.KMService, "DTOUtil->BuildAccessControlList", "keyActive = null ->" + (keyActive == null));
                    if (keyActive == null)
                    {
                        keyActive = new KeyService().CreateNewKeyToEncrypt(item);

                        // The new key may still be null, so the log entry is only written when a
                        // key was actually created.
                        if (keyActive != null)
                        {
                            string message = string.Format("User: " + KMResource.ProductName + ":Service" + " \t Request: " + "Generated new key" + " \tObject: "+ keyActive.KeyGuid);
                            FileLog.WriteDebug(DebugLocation.KMService, "DTOUtil->BuildAccessControlList", "keyActive.KeyGuid->"+keyActive.KeyGuid);
                            new LogService().Insert(KMResource.ProductName, "Application", KMResource.ProductName, Severity.Informational.ToString(), DateTime.Now, message);
                        }
                    }
                    // A portal that still has no key gets no DTO at all, and no error is raised.
                    if (keyActive != null)
                    {
                        // ACLKey is known to be non-empty here, so each conditional always takes
                        // the Split branch. The key must hold at least five '#'-separated fields
                        // or indexing throws. For example, "s#w#l#rel#abs" gives SiteId "s" and
                        // ListAbsolutePath "abs". Users are mapped with UserLoginName becoming
                        // UserName.
                        accessControlList.Add(new AclDTO
                       {
                           AccessType = item.AccessList.AccessType,
                           ActualKey = keyActive.ActualKey,
                           Algorithm = item.Policy.Algorithm,
                           ChangeEvery = item.Policy.ChangeEvery,
                           KeepOldKeys = item.Policy.KeepOldKeys,
                           SiteId = string.IsNullOrEmpty(item.ACLKey) ? string.Empty : item.ACLKey.Split('#')[0],
                           WebId = string.IsNullOrEmpty(item.ACLKey) ? string.Empty : item.ACLKey.Split('#')[1],
                           ListId = string.IsNullOrEmpty(item.ACLKey) ? string.Empty : item.ACLKey.Split('#')[2],
                           ListRelativePath = string.IsNullOrEmpty(item.ACLKey) ? string.Empty : item.ACLKey.Split('#')[3],
                           ListAbsolutePath = string.IsNullOrEmpty(item.ACLKey) ? string.Empty : item.ACLKey.Split('#')[4],
                           KeyGuid = keyActive.KeyGuid,
                           KeyHash = keyActive.Hash,
                           KeyLength = item.Policy.KeyLength,
                           KeyState = keyActive.State.ToString(),
                           Users = item.AccessList.Users.Select(u => new AclUserDTO { UserId = u.UserId, UserName = u.UserLoginName }).ToList(),
                           AllowView = item.AllowView,
                       });
                    }
                }
            }
            FileLog.WriteDebug(DebugLocation.KMService, "DTOUtil->BuildAccessControlList", "End");

            // Empty when no portal qualifies.
            return accessControlList;
        }
    }
}
