/*
 * Manages encryption keys stored as XML elements through UnitOfWork.KeyRepository, each tied to a
 * TopoId. A key counts as live while its DeletedDate equals DateTime.MinValue, and most lookups
 * filter on that. New keys are generated only while the CPLicense on disk is valid, with their
 * size taken from the portal's policy. UpdateKeyState moves a key between Active, Expired and
 * Deactivated by comparing now with CreatedDate plus its intervals in years. GetNewKey uses that
 * to hand out a current key for a topology whose old key has expired.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DalroFen.Utils.CPEncryptionFiles;
using DalroFen.Utils.Extension;
using DalroFen.Utils.Log;
using DalroFen.Utils.XmlRepositories.Domains;

namespace DalroFen.Utils.XmlServices
{
    public class KeyService : XmlServiceBase
    {
        /// <summary>
        /// Inserts a key dated now and not deleted, without setting ActualKey. A null or empty guid
        /// throws ArgumentNullException.
        /// </summary>
        public void Insert(string keyGuid, int topoId, KeyState state, string hashKey = "", int deactivationInterval = 0, int expirationInterval = 0)
        {
            if (string.IsNullOrEmpty(keyGuid))
            {
                throw new ArgumentNullException("Key Guid");
            }

            var key = new Key();
            key.KeyGuid = keyGuid;
            key.TopoId = topoId;
            key.Hash = hashKey;
            key.State = state;
            key.DeactivationInterval = deactivationInterval;
            key.ExpirationInterval = expirationInterval;
            key.CreatedDate = DateTime.Now;
            key.DeletedDate = DateTime.MinValue;
            UnitOfWork.KeyRepository.Insert(key, true);
        }

        public string GetActualKey(string keyGuid)
        {
            Key key = GetOne(keyGuid);
            // Returns "State#ActualKey", with the state's enum name first.
            return key.State + "#" + key.ActualKey;
        }

        /// <summary>
        /// Only an Expired old key gets a replacement; any other state returns "". With no live
        /// Active key for the topology, a new key is generated. An existing Active key is first
        /// re-evaluated and replaced if it turns out to be expired. The result is "guid#ActualKey",
        /// or null when no key can be created because the license is invalid.
        /// </summary>
        public string GetNewKey(string oldKeyGuid)
        {
            Key oldKey = GetOne(oldKeyGuid);
            if (oldKey.State == KeyState.Expired)
            {
                // State is compared as the enum name text stored in the XML attribute.
                Key activeKey = UnitOfWork.KeyRepository.GetAll(e =>
                        e.Attribute("TopoId").ToInt() == oldKey.TopoId &&
                        e.Attribute("DeletedDate").ToDateTime() == DateTime.MinValue &&
                        e.Attribute("State").Value == KeyState.Active.ToString())
                    .FirstOrDefault();

                if (activeKey == null)
                {
                    Key newKey = CreateNewKeyToEncrypt(oldKey);
                    if (newKey == null)
                    {
                        return null;
                    }
                    return newKey.KeyGuid + "#" + newKey.ActualKey;
                }

                // Recomputes and saves the stored State from the dates before the key is handed
                // out.
                UpdateKeyState(activeKey);
                if (activeKey.State == KeyState.Expired)
                {
                    Key replacementKey = CreateNewKeyToEncrypt(oldKey);
                    if (replacementKey == null)
                    {
                        return null;
                    }
                    return replacementKey.KeyGuid + "#" + replacementKey.ActualKey;
                }
                return activeKey.KeyGuid + "#" + activeKey.ActualKey;
            }
            return "";
        }

        /// <summary>
        /// Creates and inserts an Active key for the old key's topology and copies its two
        /// intervals. Returns null when the license is not valid.
        /// </summary>
        public Key CreateNewKeyToEncrypt(Key oldKey)
        {
            var license = new CPLicense();
            if (license.IsValid())
            {
                Portal portal = new PortalService().GetById(oldKey.TopoId);
                Policy policy = new PolicyService().GetById(portal.PolicyId);

                var aes = new AesCryptoServiceProvider();
                // Only the exact text "256 bits" selects a 256-bit key; any other policy value
                // gives 128.
                aes.KeySize = policy.KeyLength == "256 bits" ? 256 : 128;
                aes.GenerateKey();

                string keyGuid = Guid.NewGuid().ToString();
                // Under the Demo edition, a fixed string's Base64 form is stored instead of the
                // generated AES key.
                string actualKey = license.CurrentEdition == CPEdition.Demo ? "password12345678".ToBase64String() : aes.Key.ToBase64String();
                // The hash is the Base64 SHA-256 of the guid's UTF-8 bytes, not of the key
                // material.
                string hash = Convert.ToBase64String(SHA256.Create().ComputeHash(new UTF8Encoding().GetBytes(keyGuid)));

                var key = new Key();
                key.KeyGuid = keyGuid;
                key.TopoId = oldKey.TopoId;
                key.Hash = hash;
                key.ActualKey = actualKey;
                key.State = KeyState.Active;
                key.DeactivationInterval = oldKey.DeactivationInterval;
                key.ExpirationInterval = oldKey.ExpirationInterval;
                key.CreatedDate = DateTime.Now;
                key.DeletedDate = DateTime.MinValue;
                UnitOfWork.KeyRepository.Insert(key, true);
                return key;
            }
            return null;
        }

        /// <summary>
        /// Works like the other overload, but the intervals come from the portal's policy:
        /// KeepOldKeys becomes DeactivationInterval and ChangeEvery becomes ExpirationInterval.
        /// </summary>
        public Key CreateNewKeyToEncrypt(Portal portal)
        {
            var license = new CPLicense();
            if (license.IsValid())
            {
                Policy policy = new PolicyService().GetById(portal.PolicyId);

                var aes = new AesCryptoServiceProvider();
                aes.KeySize = policy.KeyLength == "256 bits" ? 256 : 128;
                aes.GenerateKey();

                string keyGuid = Guid.NewGuid().ToString();
                string actualKey = license.CurrentEdition == CPEdition.Demo ? "password12345678".ToBase64String() : aes.Key.ToBase64String();
                string hash = Convert.ToBase64String(SHA256.Create().ComputeHash(new UTF8Encoding().GetBytes(keyGuid)));

                var key = new Key();
                key.KeyGuid = keyGuid;
                key.TopoId = portal.Id;
                key.Hash = hash;
                key.ActualKey = actualKey;
                key.State = KeyState.Active;
                key.DeactivationInterval = policy.KeepOldKeys;
                key.ExpirationInterval = policy.ChangeEvery;
                key.CreatedDate = DateTime.Now;
                key.DeletedDate = DateTime.MinValue;
                UnitOfWork.KeyRepository.Insert(key, true);
                return key;
            }
            return null;
        }

        public List<Key> GetAll()
        {
            // Returns live keys that carry a TopoId attribute.
            return UnitOfWork.KeyRepository.GetAll(e =>
                    e.Attribute("DeletedDate").ToDateTime() == DateTime.MinValue &&
                    e.Attribute("TopoId") != null)
                .ToList();
        }

        public Key GetOne(string keyGuid)
        {
            return UnitOfWork.KeyRepository.GetOne(e =>
                e.Attribute("DeletedDate").ToDateTime() == DateTime.MinValue &&
                e.Attribute("KeyGuid").Value == keyGuid);
        }

        public Key GetKeyActiveByTopo(int topoId)
        {
            // Returns the first live Active key for the topology, or null if there is none.
            return UnitOfWork.KeyRepository.GetAll(e =>
                    e.Attribute("TopoId").ToInt() == topoId &&
                    e.Attribute("State").Value == KeyState.Active.ToString() &&
                    e.Attribute("DeletedDate").ToDateTime() == DateTime.MinValue)
                .FirstOrDefault();
        }

        public IList<Key> GetAllKeyByTopo(int topoId)
        {
            return UnitOfWork.KeyRepository.GetAll(e =>
                    e.Attribute("TopoId").ToInt() == topoId &&
                    e.Attribute("DeletedDate").ToDateTime() == DateTime.MinValue)
                .ToList();
        }

        public void Update(Key key, bool autoPersist = true)
        {
            UnitOfWork.KeyRepository.Update(key, autoPersist);
        }

        /// <summary>
        /// DateTime.MinValue and int.MinValue mean "leave unchanged". This lookup ignores
        /// DeletedDate, so deleted keys are updated too.
        /// </summary>
        public void Update(string keyGuid, DateTime createdDate, int expirationInterval, int deactivationInterval)
        {
            Key key = UnitOfWork.KeyRepository.GetOne(e => e.Attribute("KeyGuid").Value == keyGuid);

            if (createdDate != DateTime.MinValue)
            {
                key.CreatedDate = createdDate;
            }
            if (expirationInterval != int.MinValue)
            {
                key.ExpirationInterval = expirationInterval;
            }
            if (deactivationInterval != int.MinValue)
            {
                key.DeactivationInterval = deactivationInterval;
            }
            UnitOfWork.KeyRepository.Update(key, true);
        }

        /// <summary>
        /// With e = ExpirationInterval and d = DeactivationInterval in years from CreatedDate, the
        /// key is Active before CreatedDate+e, Expired up to CreatedDate+e+d, and Deactivated after
        /// that unless already Destroyed. Example: with e=1 and d=2, a key is Active 6 months after
        /// creation, Expired at 18 months and Deactivated at 4 years. Keys with e of 0 or less are
        /// neither changed nor saved. A time exactly on a boundary matches no branch.
        /// </summary>
        public void UpdateKeyState(Key key)
        {
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "KeyService->UpdateKeyState", "key.State->" + key.State);
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "KeyService->UpdateKeyState", "key.State->" + key.State);
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "KeyService->UpdateKeyState", "key.ExpirationInterval->" + key.ExpirationInterval);
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "KeyService->UpdateKeyState", "key.DeactivationInterval->" + key.DeactivationInterval);
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "KeyService->UpdateKeyState", "key.CreatedDate->" + key.CreatedDate);
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "KeyService->UpdateKeyState", "DateTime.Now>" + DateTime.Now);

            if (key.ExpirationInterval > 0)
            {
                FileLog.WriteDebug(DebugLocation.CommonLibraries, "KeyService->UpdateKeyState", "key.CreatedDate < DateTime.Now->" + (key.CreatedDate < DateTime.Now));
                FileLog.WriteDebug(DebugLocation.CommonLibraries, "KeyService->UpdateKeyState", "key.CreatedDate.AddYears(key.ExpirationInterval) < DateTime.Now->" + (key.CreatedDate.AddYears(key.ExpirationInterval) < DateTime.Now));
                FileLog.WriteDebug(DebugLocation.CommonLibraries, "KeyService->UpdateKeyState", "key.CreatedDate.AddYears(key.ExpirationInterval + key.DeactivationInterval) > DateTime.Now->" + (key.CreatedDate.AddYears(key.ExpirationInterval + key.DeactivationInterval) > DateTime.Now));

                // Each branch also requires a different current state, so a matching state is left
                // as it is. Update below still saves the key in every case.
                if (key.CreatedDate < DateTime.Now
                    && key.CreatedDate.AddYears(key.ExpirationInterval) > DateTime.Now
                    && key.State != KeyState.Active)
                {
                    key.State = KeyState.Active;
                }
                else if (key.CreatedDate.AddYears(key.ExpirationInterval) < DateTime.Now
                    && key.CreatedDate.AddYears(key.ExpirationInterval + key.DeactivationInterval) > DateTime.Now
                    && key.State != KeyState.Expired)
                {
                    key.State = KeyState.Expired;
                }
                else if (key.CreatedDate.AddYears(key.ExpirationInterval + key.DeactivationInterval) < DateTime.Now
                    && key.State != KeyState.Deactivated
                    && key.State != KeyState.Destroyed)
                {
                    key.State = KeyState.Deactivated;
                }

                // Saves the key even when its state did not change.
                Update(key, true);
            }
        }

        /// <summary>
        /// Swaps ExpirationInterval and DeactivationInterval on every stored key, deleted ones
        /// included, and saves each key. Running it twice restores the original values.
        /// </summary>
        public void UpgradeFrom172To180()
        {
            IEnumerable<Key> keys = UnitOfWork.KeyRepository.GetAll();
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "KeyService->UpgradeFrom172To180", "Total users have to upgrade->->" + keys.Count());

            int expirationInterval;
            foreach (Key key in keys)
            {
                FileLog.WriteDebug(DebugLocation.CommonLibraries, "KeyService->UpgradeFrom172To180", "Upgrade key->" + key.KeyGuid);
                FileLog.WriteDebug(DebugLocation.CommonLibraries, "KeyService->UpgradeFrom172To180", "Before upgrade");
                FileLog.WriteDebug(DebugLocation.CommonLibraries, "KeyService->UpgradeFrom172To180", "key.ExpirationInterval->" + key.ExpirationInterval);
                FileLog.WriteDebug(DebugLocation.CommonLibraries, "KeyService->UpgradeFrom172To180", "key.DeactivationInterval->" + key.DeactivationInterval);

                // Holds the old expiration value so the swap does not lose it.
                expirationInterval = key.ExpirationInterval;
                key.ExpirationInterval = key.DeactivationInterval;
                key.DeactivationInterval = expirationInterval;
                UnitOfWork.KeyRepository.Update(key, true);

                FileLog.WriteDebug(DebugLocation.CommonLibraries, "KeyService->UpgradeFrom172To180", "After upgrade");
                FileLog.WriteDebug(DebugLocation.CommonLibraries, "KeyService->UpgradeFrom172To180", "key.ExpirationInterval->" + key.ExpirationInterval);
                FileLog.WriteDebug(DebugLocation.CommonLibraries, "KeyService->UpgradeFrom172To180", "key.DeactivationInterval->" + key.DeactivationInterval);
            }
        }
    }
}
