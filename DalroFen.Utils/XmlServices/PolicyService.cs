using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Xml.Linq;
using DalroFen.Utils.Extension;
using DalroFen.Utils.XmlRepositories.Domains;

namespace DalroFen.Utils.XmlServices
{
    /// <summary>
    /// Thin service over the policy repository; every change is written through
    /// UnitOfWork.PolicyRepository, and each write passes true as its second argument.
    /// </summary>
    public class PolicyService : XmlServiceBase
    {
        /// <summary>
        /// Retrieving an exists Policy in the Xml document base on a the Id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public Policy GetById(int id)
        {
            // Matches on Id alone, so a policy whose DeletedDate is set is still returned.
            return UnitOfWork.PolicyRepository.GetOne(e => e.Attribute("Id").ToInt() == id);
        }

        /// <summary>
        /// Retrieving a list policy exists in the Xml document
        /// </summary>
        /// <returns></returns>
        public List<Policy> GetAll()
        {
            // Only rows whose DeletedDate parses to DateTime.MinValue count as live. KeyLength is
            // a string, so the sort is by text: "256 bit" sorts before "56 bit".
            return UnitOfWork.PolicyRepository.GetAll(e => e.Attribute("DeletedDate").ToDateTime() == DateTime.MinValue).OrderBy(p => p.KeyLength).ToList();
        }
        
        /// <summary>
        /// Updating a policy in the Xml document
        /// </summary>
        /// <param name="id"></param>
        /// <param name="policyName"></param>
        /// <param name="algorithm"></param>
        /// <param name="inUse"></param>
        /// <param name="keyLength"></param>
        /// <param name="changeEvery"></param>
        /// <param name="keepOldKeys"></param>
        /// <returns></returns>
        public Policy Update (int id, string policyName, string algorithm, bool inUse, string keyLength, int changeEvery, int keepOldKeys)
        {
            // This lookup runs before the update, so the caller gets the policy as it stood before
            // this call, not the new values.
            var policy = UnitOfWork.PolicyRepository.GetOne(e => e.Attribute("Id").ToInt() == id);

            // Populate the local policy object using the given input parameters.
            var localPolicy = new Policy
            {
                Id = id,
                PolicyName = policyName,
                Algorithm = algorithm,
                InUse = inUse,
                KeyLength = keyLength,
                ChangeEvery = changeEvery,
                KeepOldKeys = keepOldKeys,
                CreatedDate = DateTime.Now
            };
            
            // CreatedDate is reset to now on every update, so it records the time of the last
            // change.
            UnitOfWork.PolicyRepository.Update(localPolicy, true);
            // Returns the pre-update snapshot read above, or whatever GetOne yields when no policy
            // has this Id.
            return policy;
        }

        /// <summary>
        /// Deleting a policy in the Xml document
        /// </summary>
        /// <param name="id"></param>
        public void Delete(int id)
        {
            // Only Id is filled in, so the repository has to locate the element by Id alone.
            var policy = new Policy
            {
                Id = id
            };
            UnitOfWork.PolicyRepository.Delete(policy, true);
        }

        /// <summary>
        /// Inserting a policy in the Xml document
        /// </summary>
        /// <param name="policyName"></param>
        /// <param name="algorithm"></param>
        /// <param name="keyLength"></param>
        /// <param name="changeEvery"></param>
        /// <param name="keepOldKeys"></param>
        public void Insert(string policyName, string algorithm, string keyLength, int changeEvery, int keepOldKeys)
        {
            // Populate the local policy object using the given input parameters.
            var localPolicy = new Policy
            {
                PolicyName = policyName,
                Algorithm = algorithm,
                KeyLength = keyLength,
                ChangeEvery = changeEvery,
                KeepOldKeys = keepOldKeys,
                InUse = false,
                CreatedDate = DateTime.Now
            };
            // Id is left unset here; the repository is expected to assign it.
            UnitOfWork.PolicyRepository.Insert(localPolicy, true);
        }

        /// <summary>
        /// According to ActionPolicy is insert or delete policy None
        /// </summary>
        /// <param name="action"></param>
        public void ActionPolicyKeyDefault(ActionPolicy action)
        {
            // Any value other than Add or Remove does nothing.
            if (action == ActionPolicy.Add)
            {
                // Check if the type policy none exists not, if not then insert this.
                if (!UnitOfWork.PolicyRepository.Any(e => e.Attribute("Algorithm").Value == "None" && e.Attribute("KeyLength").Value == "0 bit" && e.Attribute("DeletedDate").ToDateTime() == DateTime.MinValue))
                {
                    // Populate the local policy object using the given input parameters.
                    var localPolicy = new Policy
                    {
                        InUse = false,
                        PolicyName = "None",
                        Algorithm = "None",
                        KeyLength = "0 bit",
                        CreatedDate = DateTime.Now,
                        ChangeEvery = 0,
                        KeepOldKeys = 0
                    };
                    // Inserted only when no live "None"/"0 bit" row exists, so calling Add
                    // again adds no duplicate.
                    UnitOfWork.PolicyRepository.Insert(localPolicy, true);
                }

                // Check if the policy Decrypt exists not, if not then insert this.
                if (!UnitOfWork.PolicyRepository.Any(e => e.Attribute("Algorithm").Value == "Decrypt" && e.Attribute("KeyLength").Value == "0 bit" && e.Attribute("DeletedDate").ToDateTime() == DateTime.MinValue))
                {
                    // Populate the local policy object using the given input parameters.
                    var localPolicy = new Policy
                    {
                        InUse = false,
                        PolicyName = "Decrypt",
                        Algorithm = "Decrypt",
                        KeyLength = "0 bit",
                        CreatedDate = DateTime.Now,
                        ChangeEvery = 0,
                        KeepOldKeys = 0
                    };
                    // Same check for "Decrypt", so each of the two built-in policies exists at
                    // most once among live rows.
                    UnitOfWork.PolicyRepository.Insert(localPolicy, true);
                }
            }
            else if (action == ActionPolicy.Remove)
            {
                // Only "None" is removed here; a "Decrypt" policy made by Insert stays. The list
                // is materialised before deleting so the loop does not walk a document it is
                // changing.
                var policyNones = UnitOfWork.PolicyRepository.GetAll(e => e.Attribute("Algorithm").Value == "None" && e.Attribute("KeyLength").Value == "0 bit" && e.Attribute("DeletedDate").ToDateTime() == DateTime.MinValue).ToList();

                // If duplicates exist, every one of them is deleted.
                foreach (var policyNone in policyNones)
                {
                    // Deletes one element per call, and each call writes on its own.
                    Delete(policyNone.Id);
                }
            }
        }
    }
}
