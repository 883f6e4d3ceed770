/*
 * Manages portal records and their keys in the XML store through the unit of work's repositories.
 * A portal is live while its DeletedDate is DateTime.MinValue. Access lists and policies carry an
 * InUse flag for whether an active live portal refers to them, and Insert, Delete, UpdateStatus
 * and Update adjust it after each portal change. Insert also sets the portal type from the
 * topology document, then stores an AES key and a SHA-256 hash of a new GUID as a key record tied
 * to the portal's Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using DalroFen.Utils.Extension;
using DalroFen.Utils.CPEncryptionFiles;
using DalroFen.Utils.XmlRepositories.Domains;
using DalroFen.Utils.Log;

namespace DalroFen.Utils.XmlServices
{
    public class PortalService : XmlServiceBase
    {
        public void Delete(string portalName)
        {
            if (string.IsNullOrEmpty(portalName))
            {
                throw new ArgumentNullException("Portal name");
            }
            String[] parts = portalName.Split('#');            
            // The name must match exactly and the portal must be live. If none matches, portal is
            // null and the log line throws NullReferenceException.
            Portal portal = this.UnitOfWork.PortalRepository.GetOne(e => (e.Attribute("DeletedDate").ToDateTime() == DateTime.MinValue) && (e.Attribute("Name").Value == portalName));
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "PortalService:Delete", "portal.Id=" + portal.Id);
            this.Delete(portal.Id);
        }

        public void Delete(int portalId)
        {
            // The lookup ignores DeletedDate, so an already deleted portal is found again and its
            // DeletedDate is reset to now.
            Portal portal = this.UnitOfWork.PortalRepository.GetOne(e => e.Attribute("Id").ToInt() == portalId);
            
            UnitOfWork.PortalRepository.Delete(portal);

            // This check runs after the soft delete, so the portal just removed no longer counts.
            // InUse is only cleared here, never set.
            if (!this.UnitOfWork.PortalRepository.Any(e => e.Attribute("AccessId").ToInt() == portal.AccessId && e.Attribute("DeletedDate").ToDateTime() == DateTime.MinValue && e.Attribute("Active").ToBoolean()))
            {
                // A deleted access list is not found here, and the null check then leaves it
                // untouched.
                var accessList = this.UnitOfWork.AccessListRepository.GetOne(e => e.Attribute("Id").ToInt() == portal.AccessId && (e.Attribute("DeletedDate").ToDateTime() == DateTime.MinValue));
                if (accessList != null)
                {
                    accessList.InUse = false;
                    UnitOfWork.AccessListRepository.Update(accessList);
                }
            }

            if (!this.UnitOfWork.PortalRepository.Any(e => e.Attribute("PolicyId").ToInt() == portal.PolicyId && e.Attribute("DeletedDate").ToDateTime() == DateTime.MinValue && e.Attribute("Active").ToBoolean()))
            {
                var policy = this.UnitOfWork.PolicyRepository.GetOne(e => (e.Attribute("Id").ToInt() == portal.PolicyId) && (e.Attribute("DeletedDate").ToDateTime() == DateTime.MinValue));
                if (policy != null)
                {
                    policy.InUse = false;
                    UnitOfWork.PolicyRepository.Update(policy);
                }
            }
        }

        public List<Portal> GetAll()
        {
            // Inactive portals are included; only deleted ones are dropped, and the list is sorted
            // by name.
            return this.UnitOfWork.PortalRepository.GetAll(e => (e.Attribute("DeletedDate").ToDateTime() == DateTime.MinValue)).OrderBy(d => d.Name).ToList();
        }

        /// <summary>
        /// An id found in the topology as a web is a Web, then as a library a Library; anything
        /// else falls back to CustomList (a list).
        /// </summary>
        public int GetType(string itemGuid)
        {
            if (TopoDocument.Descendants("web").Any(w => w.Attribute("id").Value == itemGuid))
            {
                return (int) PortalType.Web;
            }

            if (TopoDocument.Descendants("library").Any(l => l.Attribute("id").Value == itemGuid))
            {
                return (int)PortalType.Library;
            }

            return (int)PortalType.CustomList;
        }

        public Portal Insert(string name, int accessId, int policyId, string itemGuid, bool includeSub, bool active, int keyLength, bool allowView)
        {
            int assignedObjectType = (int)PortalType.CustomList;
            if (TopoDocument.Descendants("web").Any(w => w.Attribute("id").Value == itemGuid))
            {
                assignedObjectType = (int)PortalType.Web;
            }

            // The library test runs second, so an id found under both a web and a library ends up
            // Library. An id in neither stays CustomList.
            if (TopoDocument.Descendants("library").Any(l => l.Attribute("id").Value == itemGuid))
            {
                assignedObjectType = (int)PortalType.Library;
            }

            // Generate the key.
            AesCryptoServiceProvider cryptoProvider = new AesCryptoServiceProvider();
            // AES accepts only 128, 192 or 256 bits. Any other keyLength makes this setter throw
            // CryptographicException before anything is written.
            cryptoProvider.KeySize = keyLength;
            cryptoProvider.GenerateKey();

            // Put in the hash
            string guid = System.Guid.NewGuid().ToString();

            CPLicense local_CPLicense = new CPLicense();
            var currentEdition = local_CPLicense.CurrentEdition;
            // The license edition is only logged; it does not change what gets stored.
            if (currentEdition == CPEdition.Enterprise)
            {
                FileLog.WriteDebug(DebugLocation.CommonLibraries, "PortalService.Insert", "theLicense.CurrentEdition = CPEdition.Enterprise");
            }
            else if (currentEdition == CPEdition.Demo)
            {
                FileLog.WriteDebug(DebugLocation.CommonLibraries, "PortalService.Insert", "theLicense.CurrentEdition = CPEdition.Demo");
            }
            string actualKey = cryptoProvider.Key.ToBase64String();
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "PortalService.Insert", "actualKey generated");

            UTF8Encoding utf8 = new UTF8Encoding();
            // The hash is Base64 of the SHA-256 of the GUID's UTF-8 text. That is 32 bytes, so the
            // hash is always 44 characters.
            string hash = Convert.ToBase64String(SHA256.Create().ComputeHash(utf8.GetBytes(guid)));

            Policy theSelectedPolicy = this.UnitOfWork.PolicyRepository.GetOne(e => e.Attribute("Id").ToInt() == policyId);

            // Under the policy named 'Decrypt', the new portal reuses the GUID, hash and key of
            // the newest portal with the same name. Names are compared case-insensitively and
            // deleted portals are included, so both portals carry the same key material.
            // theSelectedPolicy must exist or this line throws.
            if (theSelectedPolicy.PolicyName == "Decrypt")
            {
                Portal latestPortalInTheSameName = this.UnitOfWork.PortalRepository.GetAll(e => e.Attribute("Name").Value.ToLower() == name.ToLower()).OrderByDescending(p => p.CreatedDate).FirstOrDefault();

                if (latestPortalInTheSameName != null)
                {
                    // That earlier portal needs a key record; a null theKey throws on the next
                    // line.
                    Key theKey = this.UnitOfWork.KeyRepository.GetOne(e => e.Attribute("TopoId").ToInt() == latestPortalInTheSameName.Id);
                    guid = theKey.KeyGuid;
                    hash = theKey.Hash;
                    actualKey = theKey.ActualKey;
                }
            }

            // Insert the portal
            Portal portal = new Portal()
            {
                Name = name,
                AccessId = accessId,
                ItemGuid = new Guid(itemGuid),
                PolicyId = policyId,
                IncludeSub = includeSub,
                Type = assignedObjectType,
                CreatedDate = DateTime.Now,
                Active = active,
                DeletedDate = DateTime.MinValue,
                AllowView = allowView
            };
            // The initializer above parses itemGuid, so a malformed value throws FormatException
            // before the portal is stored. Insert returns the stored element read back, which
            // carries the Id the repository assigned.
            portal = this.UnitOfWork.PortalRepository.Insert(portal);

            // Change the InUse property on the AccessList
            var accessList = this.UnitOfWork.AccessListRepository.GetOne(e => e.Attribute("Id").ToInt() == portal.AccessId);
            // InUse is only raised for an active portal; for an inactive one the flag keeps its
            // value. Update runs either way, so the access list must exist.
            if (active)
            {
                accessList.InUse = true;
            }                 
            
            UnitOfWork.AccessListRepository.Update(accessList);

            // Change the InUse property on the policy
            var policy = this.UnitOfWork.PolicyRepository.GetOne(e => (e.Attribute("Id").ToInt() == portal.PolicyId));
            // The same rule applies to the policy, whose ChangeEvery and KeepOldKeys also feed the
            // key below.
            if (active)
            {
                policy.InUse = true;
            }                 

            UnitOfWork.PolicyRepository.Update(policy);

            // Add the key
            Key key = new Key();
            key.KeyGuid = guid;
            key.Hash = hash;
            // The key points at the portal through this Id, which exists only after the insert
            // above. That is why the key is added last.
            key.TopoId = portal.Id;
            key.CreatedDate = DateTime.Now;
            key.DeletedDate = DateTime.MinValue;
            key.ActualKey = actualKey;
            key.ExpirationInterval = policy.ChangeEvery;
            key.DeactivationInterval = policy.KeepOldKeys;
            key.State = KeyState.Active;

            UnitOfWork.KeyRepository.Insert(key);

            return portal;
        }


        public Portal GetById(int id)
        {
            // Returns deleted portals too, and null when no Id matches.
            return this.UnitOfWork.PortalRepository.GetOne(e => e.Attribute("Id").ToInt() == id);
        }

        public bool Exist(string portalName)
        {
            // The name comparison is exact and case-sensitive, unlike the case-insensitive name
            // lookup Insert uses for 'Decrypt' policies.
            return this.UnitOfWork.PortalRepository.Any(e => e.Attribute("Name").Value == portalName && e.Attribute("DeletedDate").ToDateTime() == DateTime.MinValue);
        }

        public void UpdateStatus(int id, bool status)
        {
            Portal portal = this.UnitOfWork.PortalRepository.GetOne(e => e.Attribute("Id").ToInt() == id);
            portal.Active = status;
            this.UnitOfWork.PortalRepository.Update(portal);
            // Changing Active can make this portal the first or last active user of its access
            // list and policy. So both flags are recomputed after the save.
            this.UpdateInUse(portal.AccessId, portal.PolicyId);
        }

        public void UpdateIncludeSub(int id, bool includeSub)
        {
            Portal portal = this.UnitOfWork.PortalRepository.GetOne(e => e.Attribute("Id").ToInt() == id);
            portal.IncludeSub = includeSub;
            // IncludeSub does not change which access list or policy is referenced, so InUse is
            // left alone.
            this.UnitOfWork.PortalRepository.Update(portal);
        }

        public void UpdateAllowView(int id, bool allowView)
        {
            Portal portal = this.UnitOfWork.PortalRepository.GetOne(e => e.Attribute("Id").ToInt() == id);
            portal.AllowView = allowView;
            this.UnitOfWork.PortalRepository.Update(portal);
        }

        public void Update(int id, string name, int accessId, int policyId, string itemGuid, bool includeSub, bool active, bool allowView)
        {
            Portal portal = this.UnitOfWork.PortalRepository.GetOne(e => e.Attribute("Id").ToInt() == id);

            if (portal == null)
            {
                throw new ArgumentException("The portal with id=" + id + " does not exist.");
            }

            // The old ids are kept so that both the previous and the new access list and policy
            // get InUse recomputed. For example, moving a portal from access list 3 to 5 can free
            // 3 and claim 5.
            int oldAccessId = portal.AccessId, oldPolicyId = portal.PolicyId;
            portal.Name = name;
            portal.AccessId = accessId;
            portal.PolicyId = policyId;
            portal.ItemGuid = new Guid(itemGuid);
            portal.IncludeSub = includeSub;
            portal.Active = active;
            portal.AllowView = allowView;
            this.UnitOfWork.PortalRepository.Update(portal);
            this.UpdateInUse(oldAccessId, oldPolicyId);
            this.UpdateInUse(accessId, policyId);
        }

        /// <summary>
        /// An access list and a policy are in use while an active, undeleted portal refers to them
        /// (the rule Insert and Delete keep).
        /// </summary>
        private void UpdateInUse(int accessId, int policyId)
        {
            var accessList = this.UnitOfWork.AccessListRepository.GetOne(e => e.Attribute("Id").ToInt() == accessId && e.Attribute("DeletedDate").ToDateTime() == DateTime.MinValue);
            if (accessList != null)
            {
                // Unlike Insert and Delete, this sets the flag to the exact result, true or false.
                accessList.InUse = this.UnitOfWork.PortalRepository.Any(e => e.Attribute("AccessId").ToInt() == accessId && e.Attribute("DeletedDate").ToDateTime() == DateTime.MinValue && e.Attribute("Active").ToBoolean());
                UnitOfWork.AccessListRepository.Update(accessList);
            }

            var policy = this.UnitOfWork.PolicyRepository.GetOne(e => e.Attribute("Id").ToInt() == policyId && e.Attribute("DeletedDate").ToDateTime() == DateTime.MinValue);
            if (policy != null)
            {
                policy.InUse = this.UnitOfWork.PortalRepository.Any(e => e.Attribute("PolicyId").ToInt() == policyId && e.Attribute("DeletedDate").ToDateTime() == DateTime.MinValue && e.Attribute("Active").ToBoolean());
                UnitOfWork.PolicyRepository.Update(policy);
            }
        }

        public IEnumerable<Portal> GetActivePortal()
        {            
            // The result is deferred and unsorted, and is evaluated when the caller iterates it.
            return this.UnitOfWork.PortalRepository.GetAll(e => (e.Attribute("DeletedDate").ToDateTime() == DateTime.MinValue) && (e.Attribute("Active").ToBoolean()));
        }       
    }
}
